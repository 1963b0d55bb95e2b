// Stand-in for the native engine (PMLib): Xmp group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int EmbedXmp(int mode, int method, float[] xmpParams, int hasLens, byte[] lensInfo, byte[] outBuffer)
		{
			throw new NotImplementedException("EmbedXmp: issue 5, presets");
		}

		public static int GetSettingsFromXmp(int method, int xmpLength, byte[] xmpData, byte[] methodName, float[] xmpParams)
		{
			throw new NotImplementedException("GetSettingsFromXmp: issue 5, presets");
		}

		public static int InsertXmp(int section, int method, float[] xmpParams, int xmpLength, int extraLength, byte[] xmpBuffer)
		{
			throw new NotImplementedException("InsertXmp: issue 5, presets");
		}

		public static int ParseXmp(string xmpFileName, int method, float[] xmpParams)
		{
			throw new NotImplementedException("ParseXmp: issue 5, presets");
		}

		public static int pmsettings_occurences_in_xmp(int xmpLength, byte[] xmpData)
		{
			throw new NotImplementedException("pmsettings_occurences_in_xmp: issue 5, presets");
		}

		public static int SetDefaultXmp(int method, float[] xmpParams)
		{
			throw new NotImplementedException("SetDefaultXmp: issue 5, presets");
		}

		public static int WriteXmp(string xmpFileName, int method, float[] xmpParams)
		{
			throw new NotImplementedException("WriteXmp: issue 5, presets");
		}
	}
}
