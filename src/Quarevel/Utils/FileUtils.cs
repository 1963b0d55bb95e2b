using System;
using System.IO;

namespace Quarevel.Utils
{
	/// <summary>
	/// File name and temporary file helpers
	/// </summary>
	public static class FileUtils
	{
		/// <summary>
		/// The file name with the suffix put before its extension
		/// </summary>
		public static string AddSuffixToImage(string fileName, string suffix)
		{
			return Path.Combine(Path.GetDirectoryName(fileName) ?? string.Empty,
				Path.GetFileNameWithoutExtension(fileName) + suffix + Path.GetExtension(fileName));
		}

		public static void CleanTempFiles(string[] fileNames)
		{
			foreach (string fileName in fileNames)
				DeleteFile(fileName);
		}

		/// <summary>
		/// Deletes the file when it exists; a file that cannot be deleted is left
		/// </summary>
		public static void DeleteFile(string fileName)
		{
			try
			{
				if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
					File.Delete(fileName);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// The extension without its dot
		/// </summary>
		public static string GetFileExtension(string fileName)
		{
			return Path.GetExtension(fileName).TrimStart('.');
		}

		public static string GetFilePath(string fileName)
		{
			return Path.GetDirectoryName(Path.GetFullPath(fileName));
		}
	}

	public static class MemoryUtils
	{
		public static bool ProcessHas32BitAddressSpace
		{
			get { return IntPtr.Size == 4; }
		}
	}
}
