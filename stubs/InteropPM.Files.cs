// Stand-in for the native engine (PMLib): Files group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int applyGammaToHDR(int w, int h, float[] lut, int strideDiff, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("applyGammaToHDR: issue 3, image files");
		}

		public static int BgrToRgb(int w, int h, int rowStride, int spp, int bps, PBuffer image)
		{
			throw new NotImplementedException("BgrToRgb: issue 3, image files");
		}

		public static int Buf2Tif(PBuffer image, int[] dimInfos, int rowStride, byte[] profile, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuffer, int tmMethod, float[] tmParams, int xmpLen, byte[] xmpData, string fileName)
		{
			throw new NotImplementedException("Buf2Tif: issue 3, image files");
		}

		public static int CopyMem(PBuffer source, long sourceOffset, long length, PBuffer destination, long destinationOffset)
		{
			throw new NotImplementedException("CopyMem: issue 3, image files");
		}

		public static int CropLdr(int bps, int rowStrideIn, int w, int h, int rowStrideOut, int spp, int x, int y, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("CropLdr: issue 3, image files");
		}

		public static int Extract_Preview(int documentType, int w, int h, int spp, int rowStrideIn, int rowStrideOut, int wOut, int hOut, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("Extract_Preview: issue 3, image files");
		}

		public static int fillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, PBuffer input, PBuffer output)
		{
			throw new NotImplementedException("fillRowStride: issue 3, image files");
		}

		public static int GetExrInfo(string fileName, int[] infoBuffer)
		{
			throw new NotImplementedException("GetExrInfo: issue 3, image files");
		}

		public static int getMatchingLenses(string fileName, string model, string lensInfo, float aperture, float focalLength, PBuffer buffer, int[] bufferLength)
		{
			throw new NotImplementedException("getMatchingLenses: issue 3, image files");
		}

		public static int GetPsdInfo(string fileName, int[] infoBuffer)
		{
			throw new NotImplementedException("GetPsdInfo: issue 3, image files");
		}

		public static int GetRawInfo(string fileName, float[] rgbwCoords, int[] infoBuffer)
		{
			throw new NotImplementedException("GetRawInfo: issue 3, image files");
		}

		public static int GetRgbeInfo(string fileName, float[] rgbwCoords, int[] infoBuffer)
		{
			throw new NotImplementedException("GetRgbeInfo: issue 3, image files");
		}

		public static int GetTiffInfo(string fileName, int directory, int[] infoBuffer)
		{
			throw new NotImplementedException("GetTiffInfo: issue 3, image files");
		}

		public static int lensCorrectionWithLens(string fileName, string model, string lensInfo, float aperture, float focalLength, int correctionIndex, int[] dims, int alignRowStride, int spp, int bps, PBuffer image, long offset, PBuffer destination)
		{
			throw new NotImplementedException("lensCorrectionWithLens: issue 3, image files");
		}

		public static int load_buffer(string fileName, PBuffer buffer, long length, IntPtr[] bytesRead)
		{
			throw new NotImplementedException("load_buffer: issue 3, image files");
		}

		public static int pm_downsample(int inW, int inH, int inRowStride, int outW, int outH, int outRowStride, int spp, int bps, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			throw new NotImplementedException("pm_downsample: issue 3, image files");
		}

		public static int pm_rotate(int angle, int w, int h, int spp, int bps, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			throw new NotImplementedException("pm_rotate: issue 3, image files");
		}

		public static int raw_convert(int nbProc, string fileName, int[] conversionParams, int[] infos, int rowOut, int isBgr, int applySrgb, PBuffer image, long offset)
		{
			throw new NotImplementedException("raw_convert: issue 3, image files");
		}

		public static int ReadExrFile(string fileName, float[] pixDimensions, PBuffer image)
		{
			throw new NotImplementedException("ReadExrFile: issue 3, image files");
		}

		public static int ReadPsdFile(int toBgr, string fileName, int[] infoBuffer, int rowWidth, PBuffer image, long offset)
		{
			throw new NotImplementedException("ReadPsdFile: issue 3, image files");
		}

		public static int ReadRadianceFileWithLoadingInMem(string fileName, int[] dimensions, PBuffer image)
		{
			throw new NotImplementedException("ReadRadianceFileWithLoadingInMem: issue 3, image files");
		}

		public static int ReadTiffFile(string fileName, int directory, int w, int h, int spp, int bps, PBuffer image, long offset)
		{
			throw new NotImplementedException("ReadTiffFile: issue 3, image files");
		}

		public static int ReadTiffFileAsDib(string fileName, int directory, int w, int h, int rowStride, int spp, int bps, PBuffer image, long offset)
		{
			throw new NotImplementedException("ReadTiffFileAsDib: issue 3, image files");
		}

		public static int RotateHdr(int angle, int w, int h, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("RotateHdr: issue 3, image files");
		}

		public static int RotateLdr(int angle, int bps, int w, int h, int rowStride, int spp, int rowStrideOut, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("RotateLdr: issue 3, image files");
		}

		public static int save_buffer(string fileName, PBuffer buffer, long length)
		{
			throw new NotImplementedException("save_buffer: issue 3, image files");
		}

		public static int WriteExr(string fileName, int w, int h, int compressionType, PBuffer image)
		{
			throw new NotImplementedException("WriteExr: issue 3, image files");
		}

		public static int WriteFloatingPointTiff(string fileName, int w, int h, int needNormalise, PBuffer image)
		{
			throw new NotImplementedException("WriteFloatingPointTiff: issue 3, image files");
		}

		public static int WriteRgbe(string fileName, int w, int h, int[] exifBuffer, float[] rgbwCoords, byte[] profileName32, PBuffer image)
		{
			throw new NotImplementedException("WriteRgbe: issue 3, image files");
		}
	}
}
