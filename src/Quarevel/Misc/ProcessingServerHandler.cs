using System;
using System.IO;

namespace Quarevel.Misc
{
	/// <summary>
	/// Answers questions about the resources of the processing (this process)
	/// </summary>
	public class ProcessingServerHandler
	{
		private static readonly ProcessingServerHandler instance = new ProcessingServerHandler();

		private ProcessingServerHandler()
		{
		}

		/// <summary>
		/// The single instance
		/// </summary>
		public static ProcessingServerHandler Instance
		{
			get { return instance; }
		}

		/// <summary>
		/// The memory, in bytes, this process may still allocate: MemAvailable of /proc/meminfo,
		/// limited by what is left of the address space in a 32-bit process
		/// </summary>
		public long GetLargestFreeVirtualBlock()
		{
			long left = IntPtr.Size == 4 ? Math.Max(0L, (2L << 30) - Environment.WorkingSet) : long.MaxValue;
			if (File.Exists("/proc/meminfo"))
			{
				foreach (string line in File.ReadAllLines("/proc/meminfo"))
				{
					long kb;
					if (line.StartsWith("MemAvailable:", StringComparison.Ordinal) &&
						long.TryParse(line.Substring(13).Trim().Split(' ')[0], out kb))
						return Math.Min(kb * 1024L, left);
				}
			}
			return left;
		}
	}
}
