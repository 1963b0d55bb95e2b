/*
 * Holds the English texts shown to the user as static properties, several of them format strings
 * whose placeholders are noted beside them, and turns tone mapping and exposure fusion method
 * values into readable names. GetMethodNameShort derives file-name-friendly names from the fusion
 * names, and ToneMappingSettings.StickyFileName strips the spaces from the tone mapping names, so
 * renaming a method here also renames those sticky settings files. Since enum aliases share
 * values, each switch case also serves the aliases of its value.
 */
using System.Text;

namespace Quarevel.Misc
{
	/// <summary>
	/// The texts shown to the user (English)
	/// </summary>
	public static class LocalText
	{
		// Progress, {0} = the method's name
		public static string TextToneMappingProcessingStatus => "Tone mapping with {0}...";
		public static string TextBlendingProcessingStatus => "Exposure fusion ({0})...";
		/// <summary>
		/// These status texts take no placeholder, unlike the two method-specific ones above.
		/// </summary>
		public static string TextTxtCombiHdr => "Merging the photos to HDR...";
		public static string TextHdrProcessingDetectGhosts => "Detecting ghosts...";
		public static string TextTxtGenerateExposures => "Generating exposures from the RAW file...";
		public static string TextTxtReduceCA => "Reducing chromatic aberrations...";
		public static string TextTxtReduceNoise => "Reducing noise...";

		// Out of memory
		public static string TextMsgOutOfMemory => "There is not enough memory to merge the photos.";
		/// <summary>{0} = the number of photos</summary>
		public static string TextMsgOutOfMemoryTooManyPhotos => "You are merging {0} photos: try again with fewer photos (3 are usually enough).";
		/// <summary>{0} = "PSD" or "TIFF"</summary>
		public static string TextMsgOutOfMemory16bitDepth => "The photos are 16-bit {0} files: converting them to 8 bits halves the memory needed.";
		/// <summary>
		/// The out-of-memory advice texts from here on are complete sentences with no placeholders.
		/// </summary>
		public static string TextMsgOutOfMemoryRawPhotos => "RAW photos need much memory: try converting them to TIFF or JPEG first, or merge fewer photos.";
		public static string TextMsgOutOfMemoryDeghosting => "There is not enough memory to remove ghosts. Merge without ghost removal or with fewer photos.";
		public static string TextMsgOutOfMemCombine => "There is not enough memory to tone map this large image.";

		// Lens correction
		public static string TextMsgErrLensCorrectionNoCamera => "The photo does not say which camera took it, so its lens cannot be corrected.";
		/// <summary>{0} = the camera model</summary>
		public static string TextMsgErrLensCorrectionCantFindCamera => "The camera \"{0}\" is not in the lens correction database.";
		/// <summary>
		/// Of the lens correction texts only the camera one takes an argument, the camera model.
		/// </summary>
		public static string TextMsgErrLensCorrectionNoDatabase => "The lens correction database cannot be found.";

		// Advice on a set of bracketed photos (HTML list items)
		public static string TextExposureReportFirstSentence => "Analysis of the exposures of your bracketed photos:";
		/// <summary>
		/// The EV limits and the advised 1 to 2 EV spacing are only words; nothing in this class
		/// tests them, so changing a limit in the analysis means changing this text too.
		/// </summary>
		public static string TextExposureReportSpacingTooLarge => "The photos are more than 2.5 EV apart. A spacing of 1 to 2 EV gives smoother results.";
		public static string TextExposureReportSpacingTooNarrow => "The photos are less than 0.6 EV apart. Fewer photos spaced 1 to 2 EV apart would cover the same range faster.";
		public static string TextExposureReportApertureChanged => "The aperture changes between the photos, and with it the depth of field. Use aperture priority so that only the shutter speed varies.";
		public static string TextExposureReportIsoChanged => "The ISO changes between the photos, and with it the noise. Set a fixed ISO so that only the shutter speed varies.";
		/// <summary>{0} = the ISO</summary>
		public static string TextExposureReportIsoTooHigh => "The photos were taken at ISO {0}, which adds noise. Use a lower ISO (800 or less), with a tripod if needed.";
		/// <summary>
		/// None of these list items has a placeholder.
		/// </summary>
		public static string TextExposureReportMostUnderGood => "The darkest photo is dark enough: the highlights are well covered.";
		public static string TextExposureReportMostUnderNotLightEnough => "The darkest photo is not quite dark enough: its brightest areas are close to clipping, so some highlights may lack detail.";
		public static string TextExposureReportBrightNotCovered => "The brightest areas are clipped even in the darkest photo, so the highlights are not covered. Add a darker photo (shorter shutter speed).";
		public static string TextExposureReportMostOverGood => "The brightest photo is bright enough: the shadows are well covered.";
		public static string TextExposureReportMostOverNotDarkEnough => "The brightest photo still has some dark areas, so the deepest shadows are not fully covered.";
		public static string TextExposureReportIfTooDarkOrISO400 => "If the shadows look too dark in the result, add a brighter photo (longer shutter speed) or shoot at ISO 400.";
		public static string TextExposureReportIfTooDarkAddMore => "If the shadows look too dark in the result, add a brighter photo (longer shutter speed).";
		public static string TextExposureReportMostOverMayNotCover => "The brightest photo still has black areas: it may not be bright enough to cover the shadows.";
		public static string TextExposureReportIncreaseISO => "Add a brighter photo, or raise the ISO to 400 if the shutter speed cannot be longer.";
		public static string TextExposureReportBetterAddOver => "It would be better to add a brighter photo (longer shutter speed).";
		/// <summary>
		/// The Single and Multi texts give the same advice for one dark photo or for several.
		/// </summary>
		public static string TextExposureReportUnderQuiteDarkSingle => "The darkest photo is quite dark, but it is still needed to cover the brightest areas.";
		public static string TextExposureReportUnderQuiteDarkMulti => "Some photos are quite dark, but the least dark of them is still needed to cover the brightest areas.";
		public static string TextExposureReportUnderTooDarkSingle => "The darkest photo is very dark: the other photos already cover the highlights, so you may leave it out.";
		public static string TextExposureReportUnderTooDarkMulti => "Some photos are very dark: the other photos already cover the highlights, so you may leave the darkest of them out.";

		/// <summary>
		/// The readable name of a tone mapping method
		/// </summary>
		public static string GetMethodName(EToneMappingMethod method)
		{
			// Seven cases for the seven values; DetailsEnhancer and HDRDetails reach the Details
			// case, Exponential the ToneCompressor case and ContrastOptimizer the Contrast case,
			// since aliases share values.
			switch (method)
			{
				case EToneMappingMethod.Details: return "Details Enhancer";
				case EToneMappingMethod.ToneCompressor: return "Tone Compressor";
				case EToneMappingMethod.Contrast: return "Contrast Optimizer";
				case EToneMappingMethod.ToneBalancer: return "Tone Balancer";
				case EToneMappingMethod.Exposure: return "Exposure";
				case EToneMappingMethod.FlexToneHDR: return "FlexTone HDR";
				case EToneMappingMethod.Natural: return "Natural";
				// Only undefined values get here; ToString of such a value gives its digits, e.g.
				// (EToneMappingMethod)9 gives 9.
				default: return method.ToString();
			}
		}

		/// <summary>
		/// The readable name of an exposure fusion method
		/// </summary>
		public static string GetMethodName(EBlendingType method)
		{
			// Every value has a case; the k* aliases land in the cases of their values, so
			// kHS_CONTRAST returns Adjust and kAVERAGE_W_WEIGHTS returns Natural.
			switch (method)
			{
				case EBlendingType.None: return "None";
				case EBlendingType.NaturalBlending: return "Natural";
				case EBlendingType.Adjust: return "Adjust";
				case EBlendingType.Intensive: return "Intensive";
				case EBlendingType.TwoImages: return "Two Images";
				case EBlendingType.Realistic: return "Realistic";
				case EBlendingType.RealEstate: return "Real Estate";
				case EBlendingType.Vivid: return "Vivid";
				case EBlendingType.Normal: return "Normal";
				case EBlendingType.NormalNB: return "Normal NB";
				case EBlendingType.NormalOutputOnly: return "Normal Output Only";
				case EBlendingType.WhiteBalanceOnly: return "White Balance Only";
				case EBlendingType.WhiteBalanceNB: return "White Balance NB";
				case EBlendingType.kHS_AUTOGHOSTING: return "Auto Ghosting";
				// An undefined value such as 5 returns 5.
				default: return method.ToString();
			}
		}

		/// <summary>
		/// A short name of an exposure fusion method, letters and digits only, for file names (e.g. "FusionTwoImages")
		/// </summary>
		public static string GetMethodNameShort(EBlendingType method)
		{
			// Prefix first, then only the letters and digits of the readable name, dropping
			// spaces: Normal NB gives FusionNormalNB, Auto Ghosting gives FusionAutoGhosting and
			// an undefined 30 gives Fusion30.
			StringBuilder name = new StringBuilder("Fusion");
			foreach (char c in GetMethodName(method))
				if (char.IsLetterOrDigit(c))
					name.Append(c);
			// None gives FusionNone, so every result starts with Fusion.
			return name.ToString();
		}
	}
}
