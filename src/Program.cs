using System;

namespace AldeFen
{
	/// <summary>
	/// The start: runs one job of the processing layer from the command line
	/// </summary>
	public static class Program
	{
		private const string Usage =
@"Usage: AldeFen.exe VERB ARGS";

		public static int Main(string[] args)
		{
			string verb = args.Length > 0 ? args[0] : string.Empty;
			switch (verb)
			{
				default:
					Console.Error.WriteLine(Usage);
					return 1;
			}
		}
	}
}
