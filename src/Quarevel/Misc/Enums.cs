namespace Quarevel.Misc
{
	public enum EAlignmentType
	{
		None = 0,
		Translation = 1,
		Rotation = 2
	}

	/// <summary>
	/// Exposure fusion methods (from 10 up, above the tone mapping methods); the k* names are the engine's names of the same methods
	/// </summary>
	public enum EBlendingType
	{
		None = 0,
		NaturalBlending = 10,
		Adjust = 11,
		Intensive = 12,
		TwoImages = 13,
		Realistic = 14,
		RealEstate = 15,
		Vivid = 16,
		Normal = 17,
		NormalNB = 18,
		NormalOutputOnly = 19,
		WhiteBalanceOnly = 20,
		WhiteBalanceNB = 21,
		kHS_AUTOGHOSTING = 22,
		kAVERAGE_W_WEIGHTS = NaturalBlending,
		kHS_CONTRAST = Adjust,
		kHS_SPECIALGAIN = Intensive,
		kHS_TWOIMAGESTRANSFER = TwoImages,
		kHS_ENHANCEDETAILS = Realistic
	}

	public enum EColorProfile
	{
		ProPhoto = 0,
		sRGB = 1,
		AdobeRGB = 2,
		eSrgb = sRGB,
		eAdobeRgb = AdobeRGB
	}

	public enum EConvertType
	{
		Process = 0
	}

	public enum ECurveType
	{
		NONE = 0,
		CONST_FIELD = 1
	}

	public enum EDefaultNameSuffixType
	{
		AddToFilename = 0,
		THDNameSuffixType = 1
	}

	public enum EEXposureSide
	{
		NegativeSide = -1,
		Zero = 0,
		PositiveSide = 1
	}

	public enum EExposureInfo
	{
		ALL_AVAIL = 0,
		NONE_AVAIL = 1,
		SOME_AVAIL = 2
	}

	public enum EGhostingDetection
	{
		Normal = 0,
		High = 1
	}

	public enum EGhostingType
	{
		NO = 0,
		DETECTION = 1,
		REMOVAL = 2
	}

	public enum EHdrDocumentType
	{
		TypeHDR = 0,
		TypeMERGE16 = 1,
		TypePFM16 = 2,
		Rotaded = 3,
		PostLinearized = 4
	}

	/// <summary>
	/// Image file formats; 0 is no known format. Names that stand for one format share its value.
	/// </summary>
	public enum EImageFormatType
	{
		Unknown = 0,
		cJPEG = 1,
		cTIFF = 2,
		cPSD = 3,
		cLayeredPSD = 4,
		cBMP = 5,
		cEXR = 6,
		cRadiance = 7,
		cDNG = 8,
		JPEG = cJPEG,
		TIFF = cTIFF,
		Tif = cTIFF,
		PSD = cPSD,
		HDR = cRadiance,
		RAW = cDNG,
		Raw = cDNG
	}

	public enum EInterpolationMethod
	{
		LatitudeLongitude = 0,
		Cylindric = 1,
		Stereographic = 2
	}

	public enum ELoggingType
	{
		Info = 0,
		Warning = 1,
		Error = 2
	}

	public enum ENoiseReductionType
	{
		kNone = 0,
		Medium = 1,
		kCanon = 2,
		ENLIGHTIZER = 3
	}

	public enum EPhotoImageType
	{
		LddrP = 0,
		HDR_IMAGE = 1
	}

	public enum EProcessDoneState
	{
		Done = 0,
		Cancelled = 1,
		Failed = 2
	}

	public enum EProductType
	{
		Application = 0,
		Plugin = 1
	}

	/// <summary>
	/// The colours of the colour adjustments; DefaultSettings holds the global ones
	/// </summary>
	public enum ESettingsColorNames
	{
		DefaultSettings = 0,
		Red,
		Orange,
		Yellow,
		Green,
		Aqua,
		Blue,
		Purple,
		Magenta
	}

	/// <summary>
	/// Tone mapping methods (1 to 9); names that stand for one method share its value
	/// </summary>
	public enum EToneMappingMethod
	{
		Details = 1,
		ToneCompressor = 2,
		Contrast = 3,
		ToneBalancer = 4,
		Exposure = 5,
		FlexToneHDR = 6,
		Natural = 7,
		DetailsEnhancer = Details,
		HDRDetails = Details,
		Exponential = ToneCompressor,
		ContrastOptimizer = Contrast
	}

	/// <summary>
	/// White balance: as shot, the same for all, a temperature, or a preset whose value is its temperature in Kelvin
	/// </summary>
	public enum EWhiteBalance
	{
		AsShot = 0,
		ApplyAll = 1,
		Temperature = 2,
		Tungsten = 3200,
		Fluorescent = 4000,
		Daylight = 5500,
		Flash = 6000,
		Cloudy = 6500,
		Shade = 7500
	}

	/// <summary>
	/// Return codes of the engine that the program acts on
	/// </summary>
	public enum ReturnCode
	{
		OUTOFMEMORY = -4,
		XMPNOMETHOD = -100
	}
}
