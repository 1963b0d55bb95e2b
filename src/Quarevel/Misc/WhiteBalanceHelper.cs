using System;
using System.Collections.Generic;
using System.Globalization;

namespace Quarevel.Misc
{
	/// <summary>
	/// White balance choices and their texts, and EV texts, for display
	/// </summary>
	public static class WhiteBalanceHelper
	{
		private static readonly EWhiteBalance[] values;
		private static readonly string[] texts;

		static WhiteBalanceHelper()
		{
			// As shot first (the texts' fallback), then every other member in order of value
			List<EWhiteBalance> list = new List<EWhiteBalance> { EWhiteBalance.AsShot };
			foreach (EWhiteBalance wb in Enum.GetValues(typeof(EWhiteBalance)))
				if (!list.Contains(wb))
					list.Add(wb);
			values = list.ToArray();
			texts = new string[values.Length];
			for (int i = 0; i < values.Length; i++)
				texts[i] = GetText(values[i]);
		}

		/// <summary>
		/// The white balance choices, in the order of WhiteBalanceTexts
		/// </summary>
		public static EWhiteBalance[] WhiteBalanceValues
		{
			get { return values; }
		}

		/// <summary>
		/// The texts of the white balance choices, one for each of WhiteBalanceValues
		/// </summary>
		public static string[] WhiteBalanceTexts
		{
			get { return texts; }
		}

		private static string GetText(EWhiteBalance wb)
		{
			switch (wb)
			{
				case EWhiteBalance.AsShot: return "As Shot";
				case EWhiteBalance.ApplyAll: return "Apply to All";
				case EWhiteBalance.Temperature: return "Custom";
				default: return string.Format(CultureInfo.InvariantCulture, "{0} ({1} K)", wb, (int)wb);		// a preset: its value is in Kelvin
			}
		}

		/// <summary>
		/// An exposure difference as text with one decimal at most, e.g. "+1.3 EV", "-2 EV", "0 EV"
		/// </summary>
		public static string GetHumanReadableEV(float ev)
		{
			if (float.IsNaN(ev) || float.IsInfinity(ev))
				return "? EV";
			double rounded = Math.Round(ev, 1);
			if (rounded == 0)
				return "0 EV";
			return (rounded > 0 ? "+" : "") + rounded.ToString("0.#", CultureInfo.InvariantCulture) + " EV";
		}
	}
}
