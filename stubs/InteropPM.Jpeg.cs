// Stand-in for the native engine (PMLib): Jpeg group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int AddIptcKeyword(int bufLenIn, byte[] iptcBufIn, int keywordLength, string keyword, byte[] iptcBufOut)
		{
			throw new NotImplementedException("AddIptcKeyword: issue 3, image files");
		}

		public static int ExtractColorProfile(string profileFileName, byte[] profileBuffer)
		{
			throw new NotImplementedException("ExtractColorProfile: issue 3, image files");
		}

		public static int get_exif_count(int[] exifBuffer, int[] nFields, int[] exifSize, int[] gpsBuffer, int[] gpsSize, int[] gpsStrLen, int[] exifStrLen, int[] subExifStrLen, int[] strUserCommentLen, int[] iptcLen, int[] iccLen, byte[] version)
		{
			throw new NotImplementedException("get_exif_count: issue 3, image files");
		}

		public static int GetBmpInfo(string fileName, int[] infoBuffer)
		{
			throw new NotImplementedException("GetBmpInfo: issue 3, image files");
		}

		public static int GetExifData(string fileName, int fileType, int[] exifBuffer, int[] gpsBuffer)
		{
			throw new NotImplementedException("GetExifData: issue 3, image files");
		}

		public static unsafe int GetIptcData(string fileName, int iptcLen, int iptcOffset, byte* buffer)
		{
			throw new NotImplementedException("GetIptcData: issue 3, image files");
		}

		public static unsafe int GetJpegIccProfile(string fileName, byte* buffer)
		{
			throw new NotImplementedException("GetJpegIccProfile: issue 3, image files");
		}

		public static int GetJpegInfo(string fileName, int[] infoBuffer)
		{
			throw new NotImplementedException("GetJpegInfo: issue 3, image files");
		}

		public static int GetProfileName(int profileLen, byte[] profileBuffer, byte[] profileName32)
		{
			throw new NotImplementedException("GetProfileName: issue 3, image files");
		}

		public static unsafe int GetPsdIccProfile(string fileName, byte* buffer)
		{
			throw new NotImplementedException("GetPsdIccProfile: issue 3, image files");
		}

		public static int GetRadianceMetadata(string fileName, int[] exifBuffer)
		{
			throw new NotImplementedException("GetRadianceMetadata: issue 3, image files");
		}

		public static unsafe int GetTiffIccProfile(string fileName, int directory, byte* buffer)
		{
			throw new NotImplementedException("GetTiffIccProfile: issue 3, image files");
		}

		public static int ReadJpegFile(string fileName, PBuffer image, long offset)
		{
			throw new NotImplementedException("ReadJpegFile: issue 3, image files");
		}

		public static int ReadJpegFileAsDib(string fileName, int rowStride, PBuffer image, long offset)
		{
			throw new NotImplementedException("ReadJpegFileAsDib: issue 3, image files");
		}

		public static int trc_from_profile(byte[] profileBuffer, int profileLen, float[] gamma)
		{
			throw new NotImplementedException("trc_from_profile: issue 3, image files");
		}

		public static int write_exif_buf(int nFields, int exifSize, int gpsSize, int gpsStrLen, int exifStrLen, int subExifStrLen, int strUserCommentLen, int iptcLen, int orientation, int[] exifBuffer, int[] gpsBuffer, byte[] version, byte[] metaBuffer)
		{
			throw new NotImplementedException("write_exif_buf: issue 3, image files");
		}

		public static int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, PBuffer image)
		{
			throw new NotImplementedException("WriteBmp: issue 3, image files");
		}

		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride, byte[] profile, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuffer, int method, float[] tmParams, PBuffer image)
		{
			throw new NotImplementedException("WriteJpeg: issue 3, image files");
		}
	}
}
