using System;
using System.Text;
using Quarevel.Misc;

namespace Quarevel.Utils
{
	/// <summary>
	/// Tracing helpers: messages go to standard error only when the "Trace" preference is on
	/// </summary>
	public static class MiscUtils
	{
		private static readonly bool tracing = RegistryAccess.GetValue(null, "Trace", 0) != 0;

		public static void TraceMsg(string format, params object[] args)
		{
			if (tracing)
				Console.Error.WriteLine(args.Length == 0 ? format : string.Format(format, args));
		}

		public static void TracePerf(string format, params object[] args)
		{
			TraceMsg(format, args);
		}

		public static void TraceMemory(string message)
		{
			if (tracing)
				TraceMsg("{0} (managed memory {1} bytes)", message, GC.GetTotalMemory(false));
		}

		/// <summary>
		/// The array's elements separated by commas, for tracing
		/// </summary>
		public static string DumpArray(Array array)
		{
			if (array == null)
				return "null";
			StringBuilder sb = new StringBuilder();
			foreach (object o in array)
				sb.Append(sb.Length > 0 ? "," : string.Empty).Append(o);
			return sb.ToString();
		}

		public static bool StringIsSet(string s)
		{
			return !string.IsNullOrEmpty(s);
		}
	}
}
