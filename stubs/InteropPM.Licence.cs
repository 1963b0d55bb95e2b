// Stand-in for the native engine (PMLib): Licence group of InteropPM. Every licence check refuses (0):
// no key, setting, file or environment variable changes that, so outputs carry the trial watermark.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int clef20(int productCode, string key)
		{
			return 0;
		}

		public static int gjcheck_psplugin(string key, string userId, int userIdLength)
		{
			return 0;
		}

		public static int pm_check_old(string userId, string key)
		{
			return 0;
		}

		public static int pm_check_v4(string key)
		{
			return 0;
		}

		public static int ser_pml(string key)
		{
			return 0;
		}

		public static int ser_pmp32(string key)
		{
			return 0;
		}
	}
}
