using System;

namespace Quarevel.Misc.Exceptions
{
	/// <summary>
	/// An error of the program or of its engine
	/// </summary>
	public class QuarevelException : Exception
	{
		public QuarevelException(string message)
			: base(message)
		{
		}

		public QuarevelException(string format, params object[] args)
			: base(string.Format(format, args))
		{
		}
	}

	/// <summary>
	/// A processing step of the engine failed with a return code
	/// </summary>
	public class ProcessException : QuarevelException
	{
		public ProcessException(int returnCode)
			: base("Processing failed (error {0})", returnCode)
		{
			ReturnCode = (ReturnCode)returnCode;
		}

		public ReturnCode ReturnCode { get; private set; }
	}

	/// <summary>
	/// An XMP settings file could not be read or written
	/// </summary>
	public class XmpSettingsException : QuarevelException
	{
		public XmpSettingsException(int returnCode, string xmpFileName, int method)
			: base("Cannot use the settings file {0} for method {1} (error {2})", xmpFileName, method, returnCode)
		{
		}

		public XmpSettingsException(ReturnCode returnCode, string xmpFileName, int method)
			: this((int)returnCode, xmpFileName, method)
		{
		}
	}

	/// <summary>
	/// An HDR image could not be read
	/// </summary>
	public class CantOpenHdrException : QuarevelException
	{
		public enum ExceptionLocation
		{
			ReadExrFile,
			ReadRadianceFileWithLoadingInMem,
			GetHdrMinMax
		}

		public CantOpenHdrException(int returnCode, ExceptionLocation location)
			: base("Cannot open the HDR image: {0} failed (error {1})", location, returnCode)
		{
		}
	}

	/// <summary>
	/// An image file could not be opened
	/// </summary>
	public class CantOpenImageException : QuarevelException
	{
		public enum ELoadingImageError
		{
			undefined,
			badPsdFormat,
			badRawFileFormat,
			lossyDngFormat
		}

		public CantOpenImageException(ELoadingImageError error, string fileName)
			: base("Cannot open the image {0} ({1})", fileName, error)
		{
		}
	}

	public class OutOfMemoryHdrGenerationDeghost : OutOfMemoryException
	{
		public OutOfMemoryHdrGenerationDeghost()
			: base("Not enough memory to remove the ghosts")
		{
		}
	}

	public class OutOfMemoryHdrGenerationReduceCA : OutOfMemoryException
	{
		public OutOfMemoryHdrGenerationReduceCA()
			: base("Not enough memory to reduce the chromatic aberrations")
		{
		}
	}

	public class OutOfMemoryHdrGenerationReduceNoise : OutOfMemoryException
	{
		public OutOfMemoryHdrGenerationReduceNoise()
			: base("Not enough memory to reduce the noise")
		{
		}
	}
}
