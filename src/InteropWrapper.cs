using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Quarevel.Misc.QuarevelCallbacks;
using Quarevel.Utils;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace AldeFen
{
	/// <summary>
	/// This class is a wrapper for the PMLib
	/// </summary>
	public class InteropWrapper
	{
		/// <summary>
		/// Return code of the native library when it runs out of memory
		/// </summary>
		private const int OutOfMemoryErrorCode = -4;

		/// <summary>
		/// Number of parameters in an XMP settings array
		/// </summary>
		private const int XmpParamCount = 60;

		/// <summary>
		/// Lens correction status: camera not found
		/// </summary>
		private const int LensCorrectionCamNotFound = -104;

		/// <summary>
		/// Lens correction status: database not found
		/// </summary>
		private const int LensCorrectionCantFindDatabase = -103;

		/// <summary>
		/// Gets the HDR histogram
		/// </summary>
		/// <param name="w">Width of image</param>
		/// <param name="h">Height of image</param>
		/// <param name="pBuffer">Buffer containing image</param>
		/// <param name="offset">Offset into buffer if needed</param>
		/// <param name="pixDim">Pixel dimensions (min/max/logAvg)</param>
		/// <returns>65536 bin histogram array</returns>
		public static int[] GetHdrHistogram(int w, int h, PBuffer pBuffer, Int64 offset, float[] pixDim)
		{
			// 1 << 16 = 65536 bins, one per 16-bit value.
			int[] hdrHisto = new int[1 << 16];

			// pixDim must already hold the min/max/logAvg triple from GetHdrPixelDimensions.
			int ret = InteropPM.GetHdrHistogram(w, h, pBuffer, pixDim, hdrHisto);
			if (ret < 0)
				throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.ReadExrFile);

			return hdrHisto;
		}

		/// <summary>
		/// Gets info from histogram
		/// </summary>
		/// <param name="pixDim">Pixel dimensions from image</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="histoHDR">Result histogram</param>
		/// <returns>11 entries array of histo info</returns>
		public static float[] GetInfoHdrHisto(float[] pixDim, int bps, int[] histoHDR)
		{
			// Fixed 11-entry output, as filled by the native side.
			float[] histoInfo = new float[11];

			int ret = InteropPM.GetInfoHdrHisto(pixDim, bps, histoHDR, histoInfo);
			if (ret < 0)
				throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.ReadExrFile);

			return histoInfo;
		}

		/// <summary>
		/// Reads a radiance HDR image into a new buffer, frees the buffer on failure
		/// </summary>
		/// <param name="fileName">file name to create new HDR image</param>
		/// <param name="w">image width</param>
		/// <param name="h">image height</param>
		/// <returns>New image</returns>
		public static PBuffer GetHdrImage(string fileName, int w, int h)
		{
			PBuffer newhdrImage = null;
			try
			{
				// Width × height × 4 is computed in Int64, for example 40000 × 40000 × 4 =
				// 6,400,000,000, which would overflow int.
				newhdrImage = MemoryManager.AllocOptimal(((Int64)w * (Int64)h * 4), false);

				int[] dimension = new int[2] {w, h};

				// dimension passes width then height to the native reader.
				int ret = InteropPM.ReadRadianceFileWithLoadingInMem(fileName, dimension, newhdrImage);
				if (ret < 0)
					throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.ReadRadianceFileWithLoadingInMem);

				return newhdrImage;
			}
			catch (Exception)
			{
				// The buffer allocated here is disposed on any failure, so the caller only owns it
				// on success.
				if (null != newhdrImage)
					newhdrImage.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Calls the c++ code to get the Pixel dimensions of a HDR image
		/// </summary>
		/// <param name="w">Width of image</param>
		/// <param name="h">Height of image</param>
		/// <param name="pBuffer">Buffer with image contained</param>
		/// <param name="offset">Offset into image if needed</param>
		/// <returns>Array of Pixel Dimensions (min,max,logAvg)</returns>
		public static float[] GetHdrPixelDimensions(int w, int h, PBuffer pBuffer, Int64 offset)
		{
			// Filled with min, max and logAvg, in that order.
			float[] pixDimensions = new float[3];

			int ret = InteropPM.GetHdrMinMax(w, h, pBuffer, offset, pixDimensions);
			if (ret < 0)
				throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.GetHdrMinMax);

			return pixDimensions;
		}

		/// <summary>
		/// Calls the c++ code to get the Pixel dimensions of a HDR image
		/// </summary>
		/// <param name="w">Width of image</param>
		/// <param name="h">Height of image</param>
		/// <param name="pBuffer">Buffer with image contained</param>
		public static float[] GetHdrPixelDimensions(int w, int h, PBuffer pBuffer)
		{
			// Offset 0 means the image starts at the beginning of the buffer.
			return GetHdrPixelDimensions(w, h, pBuffer, 0);
		}

		/// <summary>
		/// Returns pixel dimensions of a hdr image and fills the buffer with 4 channel RGBW floats
		/// </summary>
		/// <param name="fileName">Name of file</param>
		/// <param name="bufImage">Buffer to fill</param>
		public static float[] GetExrPixelDimensionsAndBuffer(string fileName, PBuffer bufImage)
		{
			// bufImage must already be large enough for the decoded image. The native reader fills
			// it and the three pixel dimensions.
			float[] pixDimension = new float[3];

			int ret = InteropPM.ReadExrFile(fileName, pixDimension, bufImage);
			if (ret < 0)
				throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.GetHdrMinMax);

			return pixDimension;
		}

		/// <summary>
		/// Raw Convert
		/// </summary>
		public static int RawConvert(string fileName, int conversionType, bool highlightRecovery, int outColorSpace, int whiteBalance, int[] infos, int rowOut, bool isBgr, bool applySRGB, PBuffer pImage, Int64 offset)
		{
			// Int32.MinValue stays in ret only if the native call itself throws. The trace in the
			// finally block then shows that no code came back.
			int ret = Int32.MinValue;

			try
			{
				// Order is fixed by the native side: conversion type, output color space, white
				// balance, highlight recovery as 0/1.
				int[] conversionParams = new int[4];
				conversionParams[0] = conversionType;
				conversionParams[1] = outColorSpace;
				conversionParams[2] = whiteBalance;
				conversionParams[3] = (highlightRecovery ? 1 : 0);

				ret = InteropPM.raw_convert(RegistryAccess.NumberOfProcessorsToUse, fileName, conversionParams, infos, rowOut, (isBgr?1:0), (applySRGB?1:0), pImage, offset);
				// -4 becomes OutOfMemoryException. Every other negative becomes
				// CantOpenHdrException. Non-negative values are returned.
				if (ret == OutOfMemoryErrorCode)
					throw new OutOfMemoryException();
				else if (ret < 0)
					throw new CantOpenHdrException(ret, CantOpenHdrException.ExceptionLocation.ReadRadianceFileWithLoadingInMem);
			}
			finally
			{
				// Runs on success and on both throws, so the trace always records the last code.
				MiscUtils.TraceMsg("Out of RawConvert retCode={0}", ret);
			}

			return ret;
		}

		/// <summary>
		/// reads a file into buffer
		/// </summary>
		/// <param name="fileName">Where to read</param>
		public static PBuffer ReadTemporaryBytes(string fileName)
		{
			DateTime startDate = DateTime.Now;
			FileInfo fi = new FileInfo(fileName);
			// FileInfo.Length throws for a missing file before anything is allocated.
			Int64 bufLength = fi.Length;

			PBuffer pBuffer = null;

			try
			{
				// Alloc boot buffer and store
				pBuffer = MemoryManager.AllocMem(bufLength, false);
			
				// One-element IntPtr array used as an out value for the native byte count.
				IntPtr[] bytesRead = new IntPtr[1];
				InteropPM.load_buffer(fileName, pBuffer, bufLength, bytesRead);

				// A short read is an error. The buffer is then disposed by the catch below.
				if (!(bufLength == bytesRead[0].ToInt64()))
					throw new Quarevel.Misc.Exceptions.QuarevelException("Can't load temporary buffer");

				TimeSpan elapsed = DateTime.Now - startDate;
				MiscUtils.TracePerf("Time to read {0} bytes from disk: {1}", bufLength, elapsed);

				return pBuffer;
			}
			catch (System.Exception)
			{
				if (null != pBuffer)
					pBuffer.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Saves a buffer into a file
		/// </summary>
		public static string WriteTemporaryBytes(PBuffer buf, Int64 len)
		{
			DateTime startDate = DateTime.Now;

			// Returns a fresh temporary name. Deleting the file is up to the caller.
			string bootFileName = RegistryAccess.GetTemporaryFileName();

			InteropPM.save_buffer(bootFileName, buf, len);

			TimeSpan elapsed = System.DateTime.Now - startDate;
			Quarevel.Utils.MiscUtils.TracePerf("Time to write {0} bytes to disk: {1}", len, elapsed);

			return bootFileName;
		}

		/// <summary>
		/// Gets EV from Exif buffer
		/// </summary>
		/// <param name="nbImages">Number of images</param>
		/// <param name="exifArray">Exif buffer</param>
		public static void GetEV(int nbImages, float[] exifArray)
		{
			InteropPM.GetEV(nbImages, exifArray);
		}

		/// <summary>
		/// GuessEV
		/// </summary>
		/// <param name="isThumbnail">If created from thumbnail</param>
		/// <param name="nbImages">Number of images</param>
		/// <param name="evSpacing">Desired EV spacing</param>
		/// <param name="averageBuffer">Result averages per image</param>
		/// <param name="exifArray">Exif params</param>
		public static void GuessEV(bool isThumbnail, int nbImages, float evSpacing, int[] averageBuffer, float[] exifArray)
		{
			InteropPM.GuessEV(isThumbnail ? 1 : 0, nbImages, evSpacing, averageBuffer, exifArray);
		}

		/// <summary>
		/// Loads images from disk to an internal buffer for a later record
		/// </summary>
		/// <param name="imageIndex">The image index</param>
		/// <param name="imagesSize">The size of an image</param>
		/// <param name="sourceImage">Where to get the image from</param>
		/// <param name="imagesBuffer">The images buffer internal to FuseWrapper</param>
		/// <returns></returns>
		public static int LoadImagesBufferFlat(int imageIndex, Int64 imagesSize, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			return InteropPM.LoadImagesBufferFlat(imageIndex, imagesSize, sourceImage, imagesBuffer);
		}

		/// <summary>
		/// Loads images from disk to an internal buffer for a later record
		/// </summary>
		/// <param name="imageIndex">The image index</param>
		/// <param name="sourceImage">Where to get the image from</param>
		/// <param name="imagesBuffer">The images buffer internal to FuseWrapper</param>
		/// <returns></returns>
		public static int LoadImagesBuffer(int imageIndex, int width, int height, int rowStride, int spp, int bps, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			return InteropPM.LoadImagesBuffer(imageIndex, width, height, rowStride, spp, bps, sourceImage, imagesBuffer);
		}

		public static int CalculateCurve(int nbImages, int width, int height, int bps, int spp, float[] deltaT, PBuffer imagesBuffer, float[] curve)
		{
			return InteropPM.CalculateCurve(nbImages, width, height, bps, spp, deltaT, imagesBuffer, curve);
		}

		/// <summary>
		/// Gets the exponential lut
		/// </summary>
		/// <param name="expLut">a float array of MaxColorValBits length</param>
		/// <returns>0 on success</returns>
		public static int GetExpLut(float[] expLut)
		{
			return InteropPM.exp_lut(expLut, -8);
		}

		/// <summary>
		/// Gets a TRC from the profile
		/// </summary>
		/// <param name="profileBuffer">The profile</param>
		/// <param name="lenProfile">The size of the profile in bytes</param>
		/// <param name="fgamma">an array of MaxColorValBits size</param>
		/// <returns>0 on success</returns>
		public static int TrcFromProfile(byte[] profileBuffer, int lenProfile, float[] fgamma)
		{
			return InteropPM.trc_from_profile(profileBuffer, lenProfile, fgamma);
		}

		/// <summary>
		/// Extracts an ICC Profile from the disk
		/// </summary>
		/// <param name="outColorSpace">The output color space</param>
		/// <param name="profileBuf">The buffer to fill with the profile</param>
		/// <returns>the length of the profile</returns>
		public static int ExtractColorProfile(EColorProfile outColorSpace, byte[] profileBuf)
		{
			string profileName;

			switch (outColorSpace)
			{
				case EColorProfile.sRGB:
					profileName = "sRGB Profile.icc";
					break;

				case EColorProfile.AdobeRGB:
					profileName = "AdobeRGB1998.icc";
					break;

				// Every value other than sRGB and AdobeRGB, including undefined ones, maps to
				// ProPhoto.
				default:
					profileName = "ProPhoto.icm";
					break;
			}

			// The path and name are joined with no separator, so IccProfilesPath must end with
			// one.
			string fullNameProfile = String.Format("{0}{1}", RegistryAccess.IccProfilesPath, profileName);
			return InteropPM.ExtractColorProfile(fullNameProfile, profileBuf);
		}

		/// <summary>
		/// Extracts an ICC Profile from the disk
		/// </summary>
		/// <param name="iOutColorSpace">The output color space</param>
		/// <param name="profileBuf">The buffer to fill with the profile</param>
		/// <returns>the length of the profile</returns>
		public static int ExtractColorProfile(int iOutColorSpace, byte[] profileBuf)
		{
			// Plain cast with no range check. Out-of-range ints fall into the ProPhoto default
			// above.
			EColorProfile outColorSpace = (EColorProfile)iOutColorSpace;
			return ExtractColorProfile(outColorSpace, profileBuf);
		}

		/// <summary>
		/// Aligns given images using translation only. Fills up the shifts array with a (shiftX,shiftY) couple
		/// </summary>
		/// <param name="maxShift">Maximum Shift allowed</param>
		/// <param name="noCrop">If alignment should avoid cropping</param>
		/// <param name="nbImages">The number of images</param>
		/// <param name="width">image Width</param>
		/// <param name="height">image height</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="imagesBuffer">The images</param>
		/// <returns>an array with a (shiftX,shiftY) tuple</returns>
		public static int[] AlignImagesTranslation(float maxShift, int noCrop, int nbImages, int width, int height, int spp, int bps, PBuffer imagesBuffer, ProgressCallback callback)
		{
			int[] shifts = new int[2];

			// shifts[0] carries the no-crop flag into the native call. On success the array comes
			// back holding the shift.
			shifts[0] = noCrop;

			int ret = InteropPM.tr_align(maxShift, nbImages, width, height, spp, bps, shifts, imagesBuffer, callback);

			MiscUtils.TraceMsg("tr_align returned: {0}", ret);
			// A negative return gives null rather than an exception, so callers must check.
			if (ret < 0)
				return null;

			return shifts;
		}

		/// <summary>
		/// Aligns given images using rotation. Fills up the shifts array with a (shiftX,shiftY) couple
		/// </summary>
		/// <param name="nbProc">Number of processors</param>
		/// <param name="noCrop">If alignment should avoid cropping</param>
		/// <param name="shiftMaxX">Maximum allowed X shift</param>
		/// <param name="shiftMaxY">Maximum allowed Y shift</param>
		/// <param name="perspectiveCorrection">If perspective correction is on or not</param>
		/// <param name="nbImages">The number of image</param>
		/// <param name="width">The image width</param>
		/// <param name="height">The image height</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="imagesBuffer">Source images</param>
		/// <returns>an array with a (shiftX,shiftY) tuple</returns>
		public static int[] AlignImagesRotation(int nbProc, int noCrop, int shiftMaxX, int shiftMaxY, bool perspectiveCorrection, int nbImages, int width, int height, int spp, int bps, PBuffer imagesBuffer, ProgressCallback callback)
		{
			int[] shifts = new int[2];

			// Same in/out use of shifts[0] as AlignImagesTranslation.
			shifts[0] = noCrop;

			int ret = InteropPM.rt_align(nbProc, shiftMaxX, shiftMaxY, (perspectiveCorrection ? 1 : 0), nbImages, width, height, spp, bps, shifts, imagesBuffer, callback);

			MiscUtils.TraceMsg("rt_align returned: {0}", ret);
			if (ret < 0)
				return null;

			return shifts;
		}

		/// <summary>
		/// GetImagesMedian
		/// </summary>
		/// <param name="nbImages">Number of images</param>
		/// <param name="width">Width of each image</param>
		/// <param name="height">Height of each image</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="imageBuf">Data for each image</param>
		/// <returns>Array of YBar per image</returns>
		public static int[] GetImageMedian(int nbImages, int width, int height, int rowStride, int spp, int bps, PBuffer imageBuf)
		{
			// One median per image, so the length is nbImages.
			int[] yBars = new int[nbImages];
			InteropPM.ImageMedian(nbImages, width, height, rowStride, spp, bps, imageBuf, yBars);

			return yBars;
		}

		/// <summary>
		/// Downsample an image
		/// </summary>
		/// <param name="factor">Factor of increase or decrease. example if the image is 4 times bigger, factor is 4.0 and if image is 3 times smaller factor is 1/3.0</param>
		/// <param name="inWidth">width of source image</param>
		/// <param name="inHeight">height of source image</param>
		/// <param name="inRowStride">input row stride</param>
		/// <param name="outWidth">width after zoom</param>
		/// <param name="outHeight">height after zoom</param>
		/// <param name="outRowStride">out row stride</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="inImage">input image buffer</param>
		/// <returns></returns>
		public static PBuffer GetZoomedImage(float factor, int inWidth, int inHeight, int inRowStride, int outWidth, int outHeight, int outRowStride, int spp, int bps, PBuffer inImage)
		{
			// Alloc our buffer
			PBuffer outImage = MemoryManager.AllocOptimal((Int64)outHeight * (Int64)outRowStride, false);

			// Resize
			InteropPM.pm_downsample(inWidth, inHeight, inRowStride, outWidth, outHeight, outRowStride, spp, bps, inImage, 0, outImage, 0);
			// The output buffer is outHeight × outRowStride, for example 1000 × 3000 = 3,000,000,
			// with no bits-per-sample factor. The caller owns the returned buffer.
			return outImage;
		}

		/// <summary>
		/// Allocates an uninitialized image buffer
		/// </summary>
		/// <param name="isBatch">Indicates if we're going to be using this with the command line or with the interactive mode</param>
		/// <param name="w">image width</param>
		/// <param name="h">image height</param>
		/// <param name="rowStride">row stride of the image</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="nBytes">of 1 byte when pixelmap from GDI+, 1 when tiff</param>
		/// <returns>allocated buffer</returns>
		public static PBuffer AllocateImageBuffer(bool isBatch, int w, int h, int rowStride, int spp, int nBytes)
		{
			return AllocateImageBuffer(isBatch, w, h, rowStride, spp, nBytes, false);
		}

		/// <summary>
		/// Allocates an uninitialized image buffer
		/// </summary>
		/// <param name="isBatch">Indicates if we're going to be using this with the command line or with the interactive mode</param>
		/// <param name="w">image width</param>
		/// <param name="h">image height</param>
		/// <param name="rowStride">row stride of the image</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="nBytes">of 1 byte when pixelmap from GDI+, 1 when tiff</param>
		/// <param name="shareable">Indicates if the result should be a shared buffer between procesess or not</param>
		/// <returns>allocated buffer</returns>
		public static PBuffer AllocateImageBuffer(bool isBatch, int w, int h, int rowStride, int spp, int nBytes, bool shareable)
		{
			PBuffer pBuffer = null;

			try
			{
				MiscUtils.TraceMsg("In alloc buff: ib={0}, w={1}, h={2}, rs={3}, spp={4}, nb={5}", isBatch, w, h, rowStride, spp, nBytes);
				// The size depends on isBatch as well as on the dimensions, so batch and UI
				// buffers for the same image can differ.
				Int64 bufLen = QuarevelLib.GetImageBufferSize(isBatch, w, h, rowStride, spp, nBytes);
				MiscUtils.TraceMsg("BufLen is: {0}", bufLen);

				// Alloc buffer
				pBuffer = MemoryManager.AllocOptimal(bufLen, shareable);

				MiscUtils.TraceMsg("Allocated image buffer of {0} length", pBuffer.Length);

				return pBuffer;
			}
			catch (Exception)
			{
				if (null != pBuffer)
					pBuffer.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Reads a jpeg file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="w">Temporary image width</param>
		/// <param name="h">Temporary image height</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <param name="spp">Spp</param>
		/// <param name="pImage">Buffer to fill, must be pre-allocated with large enough size</param>
		public static void ReadJpegFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, PBuffer pImage, Int64 offset)
		{
			// Batch reads packed rows and ignores rowStride. The UI path reads a DIB laid out with
			// rowStride.
			if (isBatch)
			{
				InteropPM.ReadJpegFile(fileName, pImage, offset);
			}
			else
			{
				InteropPM.ReadJpegFileAsDib(fileName, rowStride, pImage, offset);
			}
		}

		/// <summary>
		/// Reads a jpeg file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="w">Temporary image width</param>
		/// <param name="h">Temporary image height</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <param name="spp">Spp</param>
		/// <returns></returns>
		public static PBuffer ReadJpegFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp)
		{
			PBuffer pImage = null;
			try
			{
				pImage = AllocateImageBuffer(isBatch, w, h, rowStride, spp, 1);

				if (isBatch)
				{
					InteropPM.ReadJpegFile(fileName, pImage, 0);
				}
				else
				{
					InteropPM.ReadJpegFileAsDib(fileName, rowStride, pImage, 0);
				}
				return pImage;
			}
			catch (Exception)
			{
				if (null != pImage)
					pImage.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Reads a tiff file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="w">Temporary image width</param>
		/// <param name="h">Temporary image height</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <param name="spp">Spp</param>
		/// <param name="pImage">Buffer to fill, must be pre-allocated with large enough size</param>
		/// <param name="offset">Where in the buffer the data should start</param>
		public static void ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes, PBuffer pImage, Int64 offset)
		{
			int ret;

			if (isBatch)
			{
				MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
				// nBytes is bytes per sample. Times 8 gives bits, so 2 gives 16.
				ret = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes * 8, pImage, offset);
			}
			else
			{
				MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
				ret = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes * 8, pImage, offset);
			}
			// Any negative native return is reported with the generic undefined loading error.
			if (ret < 0)
				throw new CantOpenImageException(CantOpenImageException.ELoadingImageError.undefined, fileName);
		}

		/// <summary>
		/// Reads a tiff file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="w">Temporary image width</param>
		/// <param name="h">Temporary image height</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <param name="spp">Spp</param>
		/// <returns></returns>
		public static PBuffer ReadTiffFile(bool isBatch, string fileName, int w, int h, int rowStride, int spp, int nBytes)
		{
			PBuffer pImage = null;
			try
			{
				MiscUtils.TraceMsg("In read tiff file: ib={0}, w={1}, h={2}, rs={3}, nb={4}", isBatch, w, h, rowStride, spp, nBytes);

				pImage = AllocateImageBuffer(isBatch, w, h, rowStride, spp, nBytes);

				MiscUtils.TraceMsg("read tiff before pinning");

				MiscUtils.TraceMsg("read tiff after pinning");

				int ret;

				if (isBatch)
				{
					MiscUtils.TraceMsg("Reading tiff file RGB: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
					ret = InteropPM.ReadTiffFile(fileName, 0, w, h, spp, nBytes * 8, pImage, 0);
				}
				else
				{
					MiscUtils.TraceMsg("Reading tiff file BGR: fn={0}, w={1}, h={2}, spp={3}, nb={4}", fileName, w, h, spp, nBytes * 8);
					ret = InteropPM.ReadTiffFileAsDib(fileName, 0, w, h, rowStride, spp, nBytes * 8, pImage, 0);
				}

				MiscUtils.TraceMsg("read tiff after read");
				if (ret < 0)
					throw new CantOpenImageException(CantOpenImageException.ELoadingImageError.undefined, fileName);

				return pImage;
			}
			catch (Exception)
			{
				if (null != pImage)
					pImage.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Reads a psd file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="isBgr">If the image is BGR</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="psdInfo">Image information</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <param name="pImage">Buffer to fill, must be pre-allocated with large enough size</param>
		public static void ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride, PBuffer pImage, Int64 offset)
		{
			int toBGR = isBgr ? 0 : 1;
			// Batch rows are packed at Width × SamplesPerPixel, for example 100 × 3 = 300. The UI
			// path uses the padded rowStride.
			int rowWidth = isBatch ? psdInfo.Width * psdInfo.SamplesPerPixel : rowStride;

			int ret = InteropPM.ReadPsdFile(toBGR, fileName, psdInfo.InfoBuffer, rowWidth, pImage, offset);
			if (ret < 0)
				throw new CantOpenImageException(CantOpenImageException.ELoadingImageError.badPsdFormat, fileName);
		}

		/// <summary>
		/// Reads a psd file to an image buffer
		/// </summary>
		/// <param name="isBatch">If the target is the console executable or the Ui</param>
		/// <param name="isBgr">If the image is BGR</param>
		/// <param name="fileName">File to Read from</param>
		/// <param name="psdInfo">Image information</param>
		/// <param name="rowStride">Temporary image row stride</param>
		/// <returns></returns>
		public static PBuffer ReadPsdFile(bool isBatch, bool isBgr, string fileName, ImageInfo psdInfo, int rowStride)
		{
			PBuffer pImage = null;
			try
			{
				// Alloc buffer
				pImage = psdInfo.BitsPerSample >= 32
					? MemoryManager.AllocOptimal(psdInfo.Width * psdInfo.Height * 4, false) // 32 bit
					: AllocateImageBuffer(isBatch, psdInfo.Width, psdInfo.Height, rowStride, psdInfo.SamplesPerPixel, psdInfo.BitsPerSample / 8);

				ReadPsdFile(isBatch, isBgr, fileName, psdInfo, rowStride, pImage, 0);

				return pImage;
			}
			catch (Exception)
			{
				if (null != pImage)
					pImage.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Converts an image from BGR to RGB
		/// </summary>
		/// <param name="w">Width of image</param>
		/// <param name="h">Height of image</param>
		/// <param name="rowStride">Row Stride of image</param>
		/// <param name="spp">Samples per Pixel</param>
		/// <param name="bps">Bits per Pixel</param>
		/// <param name="pImage">Image to Convert</param>
		/// <returns></returns>
		public static int BgrToRgb(int w, int h, int rowStride, int spp, int bps, PBuffer pImage)
		{
			return InteropPM.BgrToRgb(w, h, rowStride, spp, bps, pImage);
		}

		/// <summary>
		/// Crops an image, (and it's adjustment map) and re-alocates (if necessary) the Buffer 
		/// </summary>
		/// <param name="w">Width to crop to</param>
		/// <param name="h">Height to crop to</param>
		/// <param name="wIn">Width of Source Image</param>
		/// <param name="hIn">Height ...height</param>
		/// <param name="offset">where to start in input image</param>
		/// <param name="imageIndex">optional adjustment map index, you need to pass the location of the IFD buffer in common</param>
		/// <param name="bps">Source image bps</param>
		/// <param name="bpsOut">target image bps</param>
		/// <param name="spp">source image spp</param>
		/// <param name="sppOut">target image spp</param>
		/// <param name="pImage">image to crop</param>
		/// <param name="pDestination">destination buffer</param>
		/// <returns>Returns a proper error code</returns>
		public static int CropAndMoveImage(int w, int h, int wIn, int hIn, int offset, int imageIndex, int bps, int bpsOut, int spp, int sppOut, PBuffer pImage, PBuffer pDestination)
		{
			return InteropPM.CropAndMoveImage(pImage, pDestination, w, h, wIn, hIn, offset, imageIndex, bps, bpsOut, spp, sppOut);
		}

		/// <summary>
		/// Writes a jpeg file
		/// </summary>
		/// <param name="fileName">File Name</param>
		/// <param name="quality">Jpeg quality</param>
		/// <param name="infos">data infos (width,height,spp,bps)</param>
		/// <param name="rowStride">row stride</param>
		/// <param name="profileBuf">icc profile</param>
		/// <param name="exifBuffer">Exif data</param>
		/// <param name="gpsBuffer">GPS data</param>
		/// <param name="iptcLen">length of Iptc data</param>
		/// <param name="iptcBuf">Iptc data</param>
		/// <param name="method">Tone mapping method (0=tif,1=jpg,2=png)</param>
		/// <param name="tmParam">Tone Mapping params</param>
		/// <param name="imageBuffer">buffer with the image data</param>
		/// <returns></returns>
		public static int WriteJpeg(string fileName, int quality, int[] infos, int rowStride, byte[] profileBuf, int[] exifBuffer, int[] gpsBuffer, int iptcLen, byte[] iptcBuf, int method, float[] tmParam, PBuffer imageBuffer)
		{
			return InteropPM.WriteJpeg(fileName, quality, infos, rowStride, profileBuf, exifBuffer, gpsBuffer, iptcLen, iptcBuf, method, tmParam, imageBuffer);
		}

		/// <summary>
		/// Writes a Tiff file
		/// </summary>
		/// <param name="imageBuffer">Buffer containing RGB pixels</param>
		/// <param name="dimInfos">width,height,spp,bps</param>
		/// <param name="rowStride">row stride</param>
		/// <param name="profileBuf">icc profile</param>
		/// <param name="exifBuf">Array of Exif data</param>
		/// <param name="gpsBuf">Array of GPS data</param>
		/// <param name="iptcLen">Size of Iptc data</param>
		/// <param name="iptcBuf">Iptc Data</param>
		/// <param name="tmMethod">Tone mapping method</param>
		/// <param name="tmParam">Array of tone mapping params</param>
		/// <param name="xmpLen">Size of Xmp data</param>
		/// <param name="xmpData">Xmp Data</param>
		/// <param name="fileName">Name of file</param>
		/// <returns></returns>
		public static int Buf2Tif(PBuffer imageBuffer, int[] dimInfos, int rowStride, byte[] profileBuf, int[] exifBuf, int[] gpsBuf, int iptcLen, byte[] iptcBuf, int tmMethod, float[] tmParam, int xmpLen, byte[] xmpData, string fileName)
		{
			MiscUtils.TraceMsg("In But2Tif");

			MiscUtils.TraceMsg("dim={0}", MiscUtils.DumpArray(dimInfos));
			MiscUtils.TraceMsg("profile={0}", MiscUtils.DumpArray(profileBuf));
			MiscUtils.TraceMsg("exif={0}", MiscUtils.DumpArray(exifBuf));
			MiscUtils.TraceMsg("gps={0}", MiscUtils.DumpArray(gpsBuf));
			MiscUtils.TraceMsg("iptc={0}", MiscUtils.DumpArray(iptcBuf));
			MiscUtils.TraceMsg("tmparam={0}", MiscUtils.DumpArray(tmParam));

			MiscUtils.TraceMsg("blen={0}, stride={1}, ilen={2}, method={3}, filename={4}", imageBuffer.Length, rowStride, iptcLen, tmMethod, fileName);

			// Before Call
			MiscUtils.TraceMsg("ints pinned");
			MiscUtils.TraceMsg("bytes pinned: fileName={0}", fileName);
			
			// Actual call with pinned pointers in buffers
			int ret = InteropPM.Buf2Tif(imageBuffer, dimInfos, rowStride, profileBuf, exifBuf, gpsBuf, iptcLen, iptcBuf, tmMethod, tmParam, xmpLen, xmpLen > 0 ? xmpData : null, fileName);
			MiscUtils.TraceMsg("ret={0}", ret);

			MiscUtils.TraceMsg("OutBut2Tif");

			return ret;
		}

		/// <summary>
		/// Writes a bitmap file
		/// </summary>
		/// <param name="fileName">file to write</param>
		/// <param name="w">width</param>
		/// <param name="h">height</param>
		/// <param name="rowStride">row stride</param>
		/// <param name="spp">samples per pixels</param>
		/// <param name="bps">bits per sample</param>
		/// <param name="imageBuffer">image buffer</param>
		/// <returns></returns>
		public static int WriteBmp(string fileName, int w, int h, int rowStride, int spp, int bps, PBuffer imageBuffer)
		{
			return InteropPM.WriteBmp(fileName, w, h, rowStride, spp, bps, imageBuffer);
		}

		/// <summary>
		/// Pass the color space profile
		/// result is a 32 char long, null padded ascii color profile name
		/// </summary>
		/// <param name="profileLen">Length of the profile</param>
		/// <param name="profileBuf">Color Profile</param>
		/// <param name="profileName32">Output name</param>
		public static int GetProfileName(int profileLen, byte[] profileBuf, byte[] profileName32)
		{
			return InteropPM.GetProfileName(profileLen, profileBuf, profileName32);
		}

		/// <summary>
		/// Writes a rgbe file
		/// </summary>
		/// <param name="fileName">Name of the file</param>
		/// <param name="w">Width</param>
		/// <param name="h">Height</param>
		/// <param name="exifBuffer">Array of 0 terminated Exif values</param>
		/// <param name="rgbwCoords">array of 8 rgbw coordinates. Should be 0 if from camera so LibExif can add it</param>
		/// <param name="profileName32">Profile Name, should be 0 if from camera so LibExif can add it</param>
		/// <param name="imageBuffer">buffer to write</param>
		public static int WriteRgbe(string fileName, int w, int h, int[] exifBuffer, float[] rgbwCoords, byte[] profileName32, PBuffer imageBuffer)
		{
			return InteropPM.WriteRgbe(fileName, w, h, exifBuffer, rgbwCoords, profileName32, imageBuffer);
		}

		/// <summary>
		/// Writes an exr file
		/// </summary>
		/// <param name="fileName">Name of the file</param>
		/// <param name="w">Width</param>
		/// <param name="h">Height</param>
		/// <param name="compressionType">Compression type</param>
		/// <param name="imageBuffer">buffer to write</param>
		public static int WriteExr(string fileName, int w, int h, int compressionType, PBuffer imageBuffer)
		{
			return InteropPM.WriteExr(fileName, w, h, compressionType, imageBuffer);
		}

		/// <summary>
		/// Writes a raw floating point tiff
		/// </summary>
		/// <param name="fileName">Destination file</param>
		/// <param name="w">Image width</param>
		/// <param name="h">Image height</param>
		/// <param name="imageBuffer">Image Buffer</param>
		public static int WriteFloatingPointTiff(string fileName, int w, int h, int needNormalise, PBuffer imageBuffer)
		{
			return InteropPM.WriteFloatingPointTiff(fileName, w, h, needNormalise, imageBuffer);
		}

		/// <summary>
		/// Called just after Raw Conversion to enhance the converted image 
		/// </summary>
		/// <param name="nbProc">count of cpu to use, IMPORTANT: only one in this wrapper(for memory reason)</param>
		/// <param name="wImage">width of image</param>
		/// <param name="hImage">height of image</param>
		/// <param name="rowStride">row stride</param>
		/// <param name="bps">Bits per sample of image to convert</param>
		/// <param name="rawColorScalingNoHL">if highlight recovery is asked then must be passed in here</param>
		/// <param name="gamma">target gamma</param>
		/// <param name="convertedImage">converted image to be fixed up</param>
		/// <returns></returns>
		public static int EnhanceRawConvertedImage(int nbProc, int wImage, int hImage, int rowStride, int bps, float rawColorScalingNoHL, float gamma, PBuffer convertedImage, Int64 offset)
		{
			return InteropPM.enhanceRawConvertedImage(nbProc, wImage, hImage, rowStride, bps, rawColorScalingNoHL, gamma, convertedImage, offset);
		}

		/// <summary>
		/// Averages neigboring pixels together using an input buffer with image data, and output a buffer with a result
		/// </summary>
		/// <param name="nbProc">Number of processors to use</param>
		/// <param name="fusionParam"> Array containing all the fusion params</param>
		/// <param name="localAdjustmentMap">the local adjustment map</param>
		/// <param name="localMapOffset">the offset into the adjustment map specified</param>
		/// <param name="nbImages">The number of images to fuse</param>
		/// <param name="w">Width of all images</param>
		/// <param name="h">Height of all images</param>
		/// <param name="spp">Samples per pixel</param>
		/// <param name="bps">Bits per sample</param>
		/// <param name="bpsOut">Output bits per sample</param>
		/// <param name="imagesBuffer">Buffer of images data, flat</param>
		/// <param name="resImage">Resulting image from averaging</param>
		/// <param name="resImageOffset">Offset into Result image if needed</param>
		public static void Average(int nbProc, float[] fusionParam, PBuffer localAdjustmentMap, Int64 localMapOffset, int nbImages, int w, int h, int hRendered, int outRowStride, int rgb2bgr, int spp, int bps, int bpsOut, PBuffer imagesBuffer, PBuffer resImage, Int64 resImageOffset)
		{
			try
			{
				InteropPMStructs.dim_param_struct dimParams = new InteropPMStructs.dim_param_struct();
				dimParams.bpsIn = bps;
				dimParams.bpsOut = bpsOut;
				// The native side processes hRendered rows. h itself is not used.
				dimParams.hImage = hRendered;
				dimParams.wImage = w;
				dimParams.isBGR = rgb2bgr;
				// Input rows are packed at w × spp. Only the output uses outRowStride.
				dimParams.rowIn = (w * spp);
				dimParams.rowOut = outRowStride;
                dimParams.spp = spp;
				dimParams.colorPlanes = 0;
				dimParams.pluginPS = 0;

				int ret = InteropPM.Average(nbProc, fusionParam, localAdjustmentMap, localMapOffset, nbImages, dimParams, imagesBuffer, resImage, resImageOffset);

				if (ret < 0)
				{
					throw new ProcessException(ret);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Do the HSAuto fusion process
		/// </summary>
		/// <param name="nbImages">Number of images</param>
		/// <param name="w">width of each image</param>
		/// <param name="h">height of each image</param>
		/// <param name="hRendered">rendered height</param>
		/// <param name="outRowStride">image stride</param>
		/// <param name="rgb2bgr">To convert or not</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="bpsIn">Input bits per sample</param>
		/// <param name="bpsOut">Output bits per sample</param>
		/// <param name="imagesBuffer">Buffer of images</param>
		/// <param name="memProcessingWork">"Working buffer"</param>
		/// <param name="workBufOffset">Offset into the working buffer</param>
		/// <param name="resImage">Result buffer</param>
		/// <param name="resImageOffset">Offset into the result scan after which the processing will be done</param>
		/// <returns></returns>
		public static void HSAuto(int nbImages, int w, int h, int hRendered, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer, PBuffer memProcessingWork, Int64 workBufOffset, PBuffer resImage, Int64 resImageOffset)
		{
			try
			{
				// The native argument order differs from this method's: bpsIn and bpsOut come
				// before spp. hRendered is passed as the height.
				int ret = InteropPM.HSAuto(nbImages, w, hRendered, outRowStride, rgb2bgr, bpsIn, bpsOut, spp, memProcessingWork, workBufOffset, imagesBuffer, resImage, resImageOffset);

				if (ret < 0)
					throw new ProcessException(ret);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Do the Highlight Smoothing 2-images fusion process 
		/// </summary>
		/// <param name="nbProc">Number of processors</param>
		/// <param name="nbImages">Number of images</param>
		/// <param name="w">Width of each image</param>
		/// <param name="h">Height of each image</param>
		/// <param name="rowOut">image stride</param>
		/// <param name="rgb2bgr">To convert or not</param>
		/// <param name="bpsIn">Input bits per sample</param>
		/// <param name="bpsOut">Output bits per sample</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="imagesBuffer">Buffer of images</param>
		/// <param name="resImage">Result buffer</param>
		/// <param name="resImageOffset">Offset into the result scan after which the processing will be done</param>
		/// <returns></returns>
		public static void HS2images(int nbProc, int nbImages, float[] fusionParam, PBuffer localAdjustmentMap, Int64 localMapOffset, int w, int h, int hRendered, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer imagesBuffer, PBuffer resImage, Int64 resImageOffset)
		{
			// Input rows are packed, with no padding.
			int rowIn = w * spp;

			try
			{
				InteropPMStructs.dim_param_struct dimParams = new InteropPMStructs.dim_param_struct();
				dimParams.bpsIn = bpsIn;
				dimParams.bpsOut = bpsOut;
				dimParams.hImage = hRendered;
				dimParams.wImage = w;
				dimParams.isBGR = rgb2bgr;
				dimParams.rowIn = rowIn;
				dimParams.rowOut = rowOut;
				dimParams.spp = spp;
				dimParams.colorPlanes = 0;
				dimParams.pluginPS = 0;

				int ret = InteropPM.HS2images(nbProc, fusionParam, localAdjustmentMap, localMapOffset, nbImages, dimParams, imagesBuffer, resImage, resImageOffset);

				if (ret < 0)
				{
					throw new ProcessException(ret);
				}
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// HSAdjust: 
		/// </summary>
		/// <param name="nbProc">count of cpu to use</param>
		/// <param name="nbImages">Number of images</param>
		/// <param name="w">Width of each image</param>
		/// <param name="h">Height of each image</param>
		/// <param name="outRowStride">image stride</param>
		/// <param name="rgb2bgr">To convert or not</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="bpsIn">Input bits per sample</param>
		/// <param name="bpsOut">Output bits per sample</param>
		/// <param name="imagesBuffer">Buffer of images</param>
		/// <param name="memProcessingWork">"Working buffer"</param>
		/// <param name="resImage">Result buffer</param>
		/// <param name="resImageOffset">Offset into the result scan after which the processing will be done</param>
		/// <returns>The result image</returns>
		public static PBuffer HSAdjust(int nbProc, ProgressCallback callback, float[] adjustParam, PBuffer localAdjustmentMap, Int64 localMapOffset, int nbImages, int w, int h, int hRendered, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer, int[] indexFixedExpo, PBuffer ghostMask, bool useScratchDisk, PBuffer memProcessingWork, Int64 workBufOffset, bool isPreview, PBuffer resImage, Int64 resImageOffset)
		{
			InteropPMStructs.optim_param_struct optimParams = new InteropPMStructs.optim_param_struct();

			try
			{
				optimParams.nbProc = nbProc;
				// The requested processor count is clamped to the machine's count. A lower value
				// is passed through unchanged.
				if (optimParams.nbProc > RegistryAccess.NumberOfProcessors)
					optimParams.nbProc = RegistryAccess.NumberOfProcessors;

				// Temp files are used only with the scratch disk. Otherwise every file name passed
				// to the native side is null.
				optimParams.readFromDisk = useScratchDisk ? 1 : 0;

				// Method type
				optimParams.methodType = 0; 

				// Use files
				string[] fileNames = new string[6];
				// Only slots 0 to 2 get temporary names. Slots 3 to 5 always stay null.
				if (useScratchDisk)
				{
					for (int i=0;i<3;i++)
						fileNames[i] = RegistryAccess.GetTemporaryFileName();
				}

				// The file names
				optimParams.sourceFile = fileNames[0];
				// tempFile0 is always null, whatever the scratch-disk setting.
				optimParams.tempFile0 = null;
				optimParams.tempFile1 = fileNames[1];
				optimParams.tempFile2 = fileNames[2];
				optimParams.tempFile3 = fileNames[3];
				optimParams.tempFile4 = fileNames[4];
				optimParams.tempFile5 = fileNames[5];

				// Allocate memories 
				InteropPMStructs.dim_param_struct dimParams;
				dimParams.bpsIn = bpsIn;
				dimParams.bpsOut = bpsOut;
				// The native side works on hRendered rows, not the full image height h.
				dimParams.hImage = hRendered;
				dimParams.wImage = w;
				dimParams.isBGR = rgb2bgr;
				// Input rows are tightly packed at w * spp with no padding. Only the output uses
				// outRowStride.
				dimParams.rowIn = (w * spp);
				dimParams.rowOut = outRowStride;
                dimParams.spp = spp;
				dimParams.colorPlanes = 0;
				dimParams.pluginPS = 0;

				int ret = 0;
				bool allocWork = true;
				Int64 pyramLen = 0;

				// A result buffer is allocated here only when the caller passed none. In that case
				// this method owns it and returns it.
				if (null == resImage)
				{
					// Base size from pyram_len2. It is multiplied below by spp and by 2, with the
					// native pyramid length added on top.
					Int64 size = GetPyramLen2(w, h);

					if (allocWork)
					{
						IntPtr[] pyramLenOut = new IntPtr[1];
						// The first argument is 1 when adjustParam[9] is 0 and 2 otherwise.
						// pyramLen stays 0 unless the native call returns a positive value.
						ret = InteropPM.mem4fusion((adjustParam[9]==0?1:2), nbImages, dimParams, 16, 16, pyramLenOut);
						if (ret > 0)
							pyramLen = pyramLenOut[0].ToInt64();

						// All terms are Int64, so large images do not overflow int. For example,
						// size 1,000,000 with spp 3 and pyramLen 500,000 gives 6,500,000.
						resImage = MemoryManager.AllocOptimal(size * spp * 2 + pyramLen, false);
					}
					else
						resImage = MemoryManager.AllocOptimal(size * spp * 2, false);
				}

				// adjustParam[7] selects the local map type: exactly 0.0 gives 0, and any other
				// value gives 1.
				int localMapType = adjustParam[7] == 0.0f ? 0 : 1; 

				// pyramLen must be the same value used to size resImage above, because it tells
				// the native side how much of that buffer it may use.
				ret = InteropPM.pm_fusion5(optimParams, callback, adjustParam, localAdjustmentMap, localMapOffset, nbImages, dimParams, 16, 16, localMapType, 0.0f, null, 
				memProcessingWork, workBufOffset, imagesBuffer, indexFixedExpo, ghostMask, pyramLen, resImage, resImageOffset);

				// If using disk, we need to delete the temp files
				if (useScratchDisk)
				{
					// Only the first three names were filled, so only those are deleted. This runs
					// before the return-code check, so the files are removed on native failure
					// too.
					for (int i=0;i<3;i++)
						FileUtils.DeleteFile(fileNames[i]);
				}

				// A negative return throws. Zero means the result is still laid out in packed w *
				// spp rows and must be repacked. A positive return hands resImage back as the
				// native side left it.
				if (ret < 0)
					throw new ProcessException(ret);
				else if (ret == 0)
				{
					// Copying the rows into a buffer of the output size
					PBuffer retbuf = MemoryManager.AllocMem((Int64)outRowStride * (Int64)h * (bpsOut >> 3));

                    // The size is outRowStride × h × (bpsOut / 8), for example 3000 × 2000 × 2 =
                    // 12,000,000 for 16-bit output. It uses h, not hRendered.
                    InteropPM.copyAndConvertImageRows(w, h, w * spp, outRowStride, spp, bpsOut, 0, resImage, retbuf);

					// The fusion buffer is released and replaced, so callers always get back the
					// repacked buffer on this path, even if they passed their own.
					resImage.Dispose();
					resImage = retbuf;
				}

				return resImage;
			}
			catch (Exception)
			{
				// On any failure resImage is disposed, whether it came from the caller or from the
				// allocation above.
				if (null != resImage)
					resImage.Dispose();

				throw;
			}
			finally
			{

			}
		}

		public static void HSIntensive(int nbProc, float[] fusionParam, PBuffer localAdjustmentMap, Int64 localMapOffset, int nbImages, int w, int h, int hRendered, int outRowStride, int rgb2bgr, int spp, int bpsIn, int bpsOut, PBuffer imagesBuffer, PBuffer memProcessingWork, Int64 workBufOffset, PBuffer resImage, Int64 resImageOffset)
		{
			try
			{
				InteropPMStructs.dim_param_struct dimParams = new InteropPMStructs.dim_param_struct();
				dimParams.bpsIn = bpsIn;
				dimParams.bpsOut = bpsOut;
				dimParams.hImage = hRendered;
				dimParams.wImage = w;
				dimParams.isBGR = rgb2bgr;
				dimParams.rowIn = (w * spp);
				dimParams.rowOut = outRowStride;
                dimParams.spp = spp;
				dimParams.colorPlanes = 0;
				dimParams.pluginPS = 0;

				InteropPM.HSIntensive(nbProc, fusionParam, localAdjustmentMap, localMapOffset, nbImages, dimParams, memProcessingWork, workBufOffset, imagesBuffer, resImage, resImageOffset);
			}
			catch (Exception)
			{
				throw;
			}
		}

		/// <summary>
		/// Parses an XMP datafile and gets the setting, back in an array of floats
		/// </summary>
		/// <param name="xmpFileName">File to read</param>
		/// <param name="method">Either EToneMappingMethod or EBlendingType(Normal output only)</param>
		/// <returns>an array of 60 parameters in a float</returns>
		public static float[] GetXmpParams(string xmpFileName, EToneMappingMethod method)
		{
			// The native parser fills exactly XmpParamCount (60) floats.
			float[] xmpParams = new float[XmpParamCount];

			int ret = InteropPM.ParseXmp(xmpFileName, (int)method, xmpParams);

			if (ret < 0)
			{
				throw new XmpSettingsException(ret, xmpFileName, (int)method);
			}

			return xmpParams;
		}

		/// <summary>
		/// Parses an XMP datafile and gets the setting, back in an array of floats
		/// </summary>
		/// <param name="xmpFileName">File to read</param>
		/// <param name="method">Either EToneMappingMethod or EBlendingType(Normal output only)</param>
		/// <returns>an array of 60 parameters in a float</returns>
		public static float[] GetXmpParams(string xmpFileName, EBlendingType method)
		{
			float[] xmpParams = new float[XmpParamCount];

			// Blending types have no sliders
			if (!(method == EBlendingType.NormalOutputOnly || method == EBlendingType.NormalNB || method == EBlendingType.WhiteBalanceOnly || method == EBlendingType.WhiteBalanceNB || method == EBlendingType.Normal ||
				method == EBlendingType.Adjust || method == EBlendingType.Intensive || method == EBlendingType.Realistic))
				return xmpParams;

			int ret = InteropPM.ParseXmp(xmpFileName, (int)method, xmpParams);

			if (ret < 0)
			{
				throw new XmpSettingsException(ret, xmpFileName, (int)method);
			}

			return xmpParams;
		}

		/// <summary>
		/// Gets the Default XMP Settings for that method
		/// </summary>
		/// <param name="method">tone mapping method</param>
		/// <returns>an array of floats representing the method</returns>
		public static float[] GetDefaultXmpParams(int method, int docType)
		{
			// The array is always XmpParamCount long, whatever the method.
			float[] xmpParams = new float[XmpParamCount];
			InteropPM.SetDefaultXmp(method, xmpParams);
			return xmpParams;
		}
		/// <summary>
		/// Gets the Default XMP Settings for that method
		/// </summary>
		/// <param name="method">tone mapping method</param>
		/// <returns>an array of floats representing the method</returns>
		public static float[] GetDefaultXmpParams(int method)
		{
			return GetDefaultXmpParams(method, 0);
		}

		/// <summary>
		/// Creates a new Iptc Buffer with an added Keyword from the input buffer
		/// </summary>
		/// <param name="iptcBufIn">Buffer to modify</param>
		/// <param name="bufLenIn">input buffer length</param>
		/// <param name="bufLenOut">input buffer length + length of keyword + a safety margin</param>
		/// <param name="strKeyword">Keyword to add</param>
		/// <returns></returns>
		public static byte[] AddIptcKeyword(byte[] iptcBufIn, int bufLenIn, int bufLenOut, string strKeyword)
		{
			// An unset keyword returns null without calling the native side, just like a failed
			// insert.
			if (!MiscUtils.StringIsSet(strKeyword))
				return null;

			// bufLenOut must already include the keyword length plus margin. The native side
			// writes into this fixed-size array.
			byte[] iptcBufOut = new byte[bufLenOut];
			int ret = InteropPM.AddIptcKeyword(bufLenIn, iptcBufIn, strKeyword.Length, strKeyword, iptcBufOut);

			// Zero counts as failure as well as negatives.
			if (ret <= 0)
				return null;

			return iptcBufOut;
		}

		/// <summary>
		/// Gets a scaled version of the image
		/// </summary>
		/// <param name="srcImage">Image to scale</param>
		/// <param name="newWidth">new width</param>
		/// <param name="newHeight">new height</param>
		/// <returns></returns>
		public static PBuffer GetResizedImage(PhotoImage srcImage, int newWidth, int newHeight)
		{
			// RGBE rows are 4 bytes a pixel, unpadded
			if (srcImage.BitsPerSample == 32)
				return GetResizedImage(srcImage, srcImage.Width * 4, newWidth, newHeight, newWidth * 4);
			// Other depths keep the source stride and compute a fresh padded stride for the new
			// width.
			return GetResizedImage(srcImage, srcImage.RowStride, newWidth, newHeight, QuarevelLib.CalcRowStride(newWidth, srcImage.SamplesPerPixel));
		}

		/// <summary>
		/// Gets a scaled version of the image
		/// </summary>
		/// <param name="srcImage">Image to scale</param>
		/// <param name="newWidth">new width</param>
		/// <param name="newHeight">new height</param>
		/// <returns></returns>
		public static PBuffer GetResizedImage(PhotoImage srcImage, int inRowStride, int newWidth, int newHeight, int newRowStride)
		{
			PBuffer destination = null;

			try
			{
				destination = AllocateImageBuffer(false, newWidth, newHeight, newRowStride, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);

				InteropPM.pm_downsample(srcImage.Width, srcImage.Height, inRowStride, newWidth, newHeight, newRowStride, srcImage.SamplesPerPixel, srcImage.BitsPerSample, srcImage.ImageBuffer, 0, destination, 0);

				return destination;
			}
			catch (Exception)
			{
				if (null != destination)
					destination.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Rotates an Ldr image
		/// </summary>
		/// <param name="srcImage">Image to rotate</param>
		/// <param name="angle">Rotation we want, must be 90, 180, 270</param>
		/// <returns></returns>
		public static PBuffer GetRotatedLdr(PhotoImage srcImage, int angle)
		{
			// Width and height are swapped for the destination, and the stride is recomputed for
			// the new width.
			int wTmp = srcImage.Height;
			int hTmp = srcImage.Width;
			int rowStrideTmp = QuarevelLib.CalcRowStride(wTmp, srcImage.SamplesPerPixel);
			PBuffer destination = null;

			try
			{
				// Size is stride × new height × bytes per pixel, computed in Int64.
				destination = MemoryManager.AllocOptimal((Int64)rowStrideTmp * (Int64)hTmp * srcImage.BytesPerPixel, false);

				InteropPM.RotateLdr(angle, srcImage.BitsPerSample, srcImage.Width, srcImage.Height, srcImage.RowStride, srcImage.SamplesPerPixel, rowStrideTmp, srcImage.ImageBuffer, destination);

				return destination;
			}
			catch (Exception)
			{
				if (null != destination)
					destination.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Rotates a Hdr image. Uses the multiprocess version
		/// </summary>
		/// <param name="srcImage">Image</param>
		/// <param name="angle">Angle to rotate in the proper orientation</param>
		/// <returns></returns>
		public static PBuffer GetRotatedHdr(PhotoImage srcImage, int angle)
		{
			int wTmp = srcImage.Height;
			int hTmp = srcImage.Width;
			PBuffer destination = null;

			try
			{
				// 4 per pixel with swapped dimensions, for example 4000 × 3000 gives 48,000,000.
				destination = MemoryManager.AllocOptimal((Int64)wTmp * (Int64)hTmp * 4, false);

				InteropPM.RotateHdr(angle, srcImage.Width, srcImage.Height, srcImage.ImageBuffer, destination);

				return destination;
			}
			catch (Exception)
			{
				if (null != destination)
					destination.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Rotates an image buffer
		/// </summary>
		/// <param name="srcImage">Image to rotate</param>
		/// <param name="angle">Rotation we want, must be 90, 180, 270</param>
		/// <returns></returns>
		public static PBuffer GetRotatedBuffer(PhotoImage srcImage, int angle)
		{
			int wTmp = srcImage.Height;
			int hTmp = srcImage.Width;
			int rowStrideTmp = QuarevelLib.CalcRowStride(wTmp, srcImage.SamplesPerPixel);
			PBuffer destination = null;

			try
			{
				destination = AllocateImageBuffer(false, wTmp, hTmp, rowStrideTmp, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);

				InteropPM.pm_rotate(angle, srcImage.Width, srcImage.Height, srcImage.SamplesPerPixel, srcImage.BitsPerSample, srcImage.ImageBuffer, 0, destination, 0);

				return destination;
			}
			catch (Exception)
			{
				if (null != destination)
					destination.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Gets a cropped image
		/// </summary>
		/// <param name="srcImage">Image to crop</param>
		/// <param name="cropRect">The rectangle to crop to</param>
		/// <returns></returns>
		public static PBuffer GetCroppedImage(PhotoImage srcImage, Rectangle cropRect)
		{
			// The destination stride is derived from the crop width. The source keeps its own
			// RowStride, and cropRect.X and cropRect.Y give the start.
			int rowStrideTmp = QuarevelLib.CalcRowStride(cropRect.Width, srcImage.SamplesPerPixel);
			PBuffer destination = null;

			try
			{
				destination = AllocateImageBuffer(false, cropRect.Width, cropRect.Height, rowStrideTmp, srcImage.SamplesPerPixel, srcImage.BytesPerPixel);

				InteropPM.CropLdr(srcImage.BitsPerSample, srcImage.RowStride, cropRect.Width, cropRect.Height, rowStrideTmp, srcImage.SamplesPerPixel, cropRect.X, cropRect.Y, srcImage.ImageBuffer, destination);

				return destination;
			}
			catch (Exception)
			{
				if (null != destination)
					destination.Dispose();

				throw;
			}
		}

		/// <summary>
		/// This is the image dewarping / unwrapping / unfisheying 
		/// </summary>
		/// <param name="interpMethod">type of interpolation to use</param>
		/// <param name="bps">bps</param>
		/// <param name="width">image width</param>
		/// <param name="height">image height</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="rowStrideIn">source row stride</param>
		/// <param name="rowStrideOut">dest row stride</param>
		/// <param name="sourceImage">source image</param>
		/// <returns>dest image</returns>
		public static PBuffer getUnwrappedImage(int interpMethod, int bps, int width, int height, int spp, int rowStrideIn, int rowStrideOut, PBuffer sourceImage)
		{
			// Only 8, 16 and 32 bits per sample are accepted. Anything else returns null without
			// allocating.
			if (8 != bps && 16 != bps && 32 != bps)
				return null;

			Int64 destbytes;

			// LDR gives rowStrideOut × height × bytes per sample, for example 6000 × 4000 × 2 =
			// 48,000,000 for 16-bit. HDR allocates twice the source length.
			if (bps < 32)
				destbytes = (Int64)rowStrideOut * height * (bps >> 3);
			else
				destbytes = sourceImage.Length << 1;

			PBuffer destImage = null;

			try
			{
				destImage = MemoryManager.AllocOptimal(destbytes, false);

				// Get the read in using the interpolation we used for the tone mapping
				if (32 == bps)
				{
					InteropPM.remap_hdr(interpMethod, width, height, sourceImage, destImage);
				}
				else
				{
					InteropPM.remap_ldr(interpMethod, bps, width, height, rowStrideIn, rowStrideOut, spp, sourceImage, destImage);
				}

				return destImage;
			}
			catch (Exception)
			{
				if (null != destImage)
					destImage.Dispose();

				throw;
			}
		}

		/// <summary>
		/// Gets a preview of the cam curve, used to remap the preview image representation after saving the cam curve image
		/// A pre-allocation of the result vector will be made according to data type specified
		/// </summary>
		/// <param name="isLinear">if the camera curve is linear</param>
		/// <param name="docType">the hdr documenttype</param>
		/// <returns></returns>
		public static float[] GetCamCurve(bool isLinear, EHdrDocumentType docType)
		{
			// Table sizes: 65536 entries for post-linearized documents, 256 for normal ones, 10
			// for rotated ones.
			const int maxPostCurveSize = (1 << 16);
			const int maxNormalCurveSize = (1 << 8);
			const int maxRotatedCurveSize = 10;

			int tableSize;

			switch (docType)
			{
				case EHdrDocumentType.Rotaded:
					tableSize = maxRotatedCurveSize;
					break;

				case EHdrDocumentType.PostLinearized:
					tableSize = maxPostCurveSize;
					break;

				default:
					tableSize = maxNormalCurveSize;
					break;
			}

			// Allocate result buffer
			float[] curve = new float[tableSize];

			// get the preview curve
			if (EHdrDocumentType.Rotaded != docType)
			{
				// Rotated documents skip the native call, so their 10-entry curve stays all zeros.
				InteropPM.CamCurve(isLinear ? 1 : 0, curve.Length, curve);
			}

			return curve;
		}

		/// <summary>
		/// Returns necessary image buffer size
		/// </summary>
		/// <param name="width">Width of image</param>
		/// <param name="height">Height of image</param>
		/// <returns>Length of buffer</returns>
		public static Int64 GetPyramLen(int width, int height)
		{
			return InteropPM.pyram_len(width, height);
		}

		/// <summary>
		/// Returns necessary image buffer size with tacit row stride at 16
		/// </summary>
		/// <param name="width">Width of image</param>
		/// <param name="height">Height of image</param>
		/// <returns>Length of buffer</returns>
		public static Int64 GetPyramLen2(int width, int height)
		{
			// The base unit is used by HSAdjust when it allocates its own result buffer.
			return InteropPM.pyram_len2(width, height);
		}

		/// <summary>
		/// corrects Cromatic abberations
		/// </summary>
		/// <param name="w">Image width</param>
		/// <param name="h">image height</param>
		/// <param name="bpr">bytes per row</param>
		/// <param name="bps">bit per sample</param>
		/// <param name="workBuff">a pre-allocated work buffer of width * height * 17</param>
		/// <param name="imageBuff">an hdr image</param>
		/// <returns></returns>
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer workBuff, PBuffer imageBuff, int debugMode)
		{
			int iret = 0;
			// An image of w × h at 4 per pixel, for example 1000 × 500 gives 2,000,000.
			Int64 imageSize = ((Int64)w * (Int64)h) << 2;
			Int64 bufferSize = (Int64)bpr * (Int64)h;

			// For every depth except 16-bit, the result buffer is raised to at least w × h × 4.
			// For example, bpr 3000 and h 500 give 1,500,000, which is raised to 2,000,000. 16-bit
			// keeps bpr × h.
			if (16 != bps && bufferSize < imageSize)
				bufferSize = imageSize;

			PBuffer destBuffer = null;

			try
			{
				destBuffer = MemoryManager.AllocMem(bufferSize, false);

				// The native call writes into destBuffer. The result is then copied over
				// imageBuff, so imageBuff is only changed on success.
				iret = InteropPM.ca_correct(w, h, bpr, bps, workBuff, imageBuff, debugMode, destBuffer);

				// Zero counts as success here. Only bpr × h is copied back, even when destBuffer
				// was enlarged above.
				if (iret >= 0)
					iret = InteropPM.CopyMem(destBuffer, 0L, (Int64)bpr * (Int64)h, imageBuff, 0L);
				else
				{
					// Out of memory maps to a CA-specific exception so callers can tell it apart
					// from other failures.
					if (iret == OutOfMemoryErrorCode)
						throw new OutOfMemoryHdrGenerationReduceCA();
					else
						throw new ProcessException(iret);
				}

				// On success this is the CopyMem return value, not the ca_correct one.
				return iret;
			}
			finally
			{
				// destBuffer is freed on every path, including the throws above.
				if (null != destBuffer)
					MemoryManager.FreeMem(destBuffer);
			}
		}

		/// <summary>
		/// corrects Cromatic abberations
		/// </summary>
		/// <param name="w">Image width</param>
		/// <param name="h">image height</param>
		/// <param name="bpr">bytes per row</param>
		/// <param name="bps">bit per sample</param>
		/// <param name="workBuff">a pre-allocated work buffer of width * height * 17</param>
		/// <param name="imageBuff">an hdr image</param>
		/// <returns></returns>
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer workBuff, PBuffer imageBuff)
		{
			return CorrectCA(w, h, bpr, bps, workBuff, imageBuff, 0);
		}

		/// <summary>
		/// corrects Cromatic abberations
		/// </summary>
		/// <param name="w">Image width</param>
		/// <param name="h">image height</param>
		/// <param name="bpr">bytes per row</param>
		/// <param name="bps">bit per sample</param>
		/// <param name="imageBuff">an hdr image</param>
		/// <returns></returns>
		public static int CorrectCA(int w, int h, int bpr, int bps, PBuffer imageBuff)
		{
			// The work buffer is 17 per pixel, for example 1000 × 500 gives 8,500,000. It is freed
			// after the call whatever the outcome.
			Int64 workLen = ((Int64)w * (Int64)h) * 17;
			PBuffer workBuff = null;

			try
			{
				workBuff = MemoryManager.AllocMem(workLen, false);

				return CorrectCA(w, h, bpr, bps, workBuff, imageBuff, 0);
			}
			finally
			{
				MemoryManager.FreeMem(workBuff);
			}
		}

		/// <summary>
		/// Denoises a 32 bits image
		/// </summary>
		/// <param name="denoisingType">Type of denoising</param>
		/// <param name="w">image width</param>
		/// <param name="h">image height</param>
		/// <param name="rowStride">Row stride</param>
		/// <param name="spp">samples per pixel</param>
		/// <param name="bps">bits per sample</param>
		/// <param name="imageBuff">Hdr image buffer</param>
		/// <returns></returns>
		public static int Denoise1(int denoisingType, int w, int h, int rowStride, int spp, int bps, PBuffer imageBuff)
		{
			// Only 32-bit images are handled. Any other depth returns -1 without touching the
			// buffer or allocating.
			if (bps != 32)
				return -1;

			int iret = 0;
			// 4 per pixel, for example 2000 × 1000 gives 8,000,000.
			Int64 bufferSize = ((Int64)w * (Int64)h) << 2;
			PBuffer destBuffer = null;

			try
			{
				destBuffer = MemoryManager.AllocMem(bufferSize, false);

				iret = InteropPM.Denoise1(denoisingType, w, h, rowStride, spp, bps, imageBuff, destBuffer);

				// Only a positive return counts as success here. Zero falls through to
				// ProcessException(0).
				if (iret > 0)
					iret = InteropPM.CopyMem(destBuffer, 0L, (Int32)bufferSize, imageBuff, 0L);
				else
				{
					if (iret == OutOfMemoryErrorCode)
						throw new OutOfMemoryHdrGenerationReduceNoise();
					else
						throw new ProcessException(iret);
				}

				return iret;
			}
			finally
			{
				if (null != destBuffer)
					MemoryManager.FreeMem(destBuffer);
			}
		}

		/// <summary>
		/// One candidate lens from GetMatchingLenses. CorrectionIndex is the value to pass back to
		/// LensCorrection as correctionIndex.
		/// </summary>
		public class LensInfo
        {
			public string LensName;
			public int CorrectionIndex;
			public bool IsMatching;

			/// <summary>
			/// Returns just the lens name, so the object displays as its name wherever it is
			/// converted to text.
			/// </summary>
			public override string ToString()
            {
				return LensName;
            }
		}

		/// <summary>
		/// Outcome of a lens lookup. StatusCode is 0 on success and negative otherwise. Lenses is
		/// never null once GetMatchingLenses returns.
		/// </summary>
		public class LensMatchResult
        {
			public String StatusMessage;
			public int StatusCode;
			public LensInfo[] Lenses;
        }

		unsafe public static LensMatchResult GetMatchingLenses(string fileName, string model, string lensInfo, float aperture, float focalLength)
        {
			LensMatchResult result = new LensMatchResult();

			// Without a camera model no native lookup is made. The result carries -1, a localized
			// message, and an empty (non-null) lens array.
			if (null == model || model == "")
            {
				result.StatusCode = -1;
				result.StatusMessage = LocalText.TextMsgErrLensCorrectionNoCamera;
				result.Lenses = new LensInfo[0];
				return result;
            }

			// 2 MiB scratch buffer for the native text output. It is allocated shareable, and the
			// same size is passed in through bufLength.
			PBuffer buf = MemoryManager.AllocMem(2 * 1024 * 1024, true);
			int[] bufLength = new int[1];
			bufLength[0] = 2 * 1024 * 1024;

			// bufLength is in/out: it goes in as the capacity and comes back as the number of
			// bytes the native side wrote, which bounds the parse below.
			int ret = InteropPM.getMatchingLenses(fileName, model, lensInfo, aperture, focalLength, buf, bufLength);

			int buflen = bufLength[0];

			List<LensInfo> lenses = new List<LensInfo>();
			bool isMatching = true;
			
			byte* ptr = (byte*)buf.Address.ToPointer();
			int curIndex = 0;
			// The native buffer holds a run of NUL-terminated text entries. The first one
			// (lensIndex -1) is the status line, and every entry after it is a lens name, an empty
			// entry, or a "-" marker. Because lensIndex also advances on the "-" marker, the
			// CorrectionIndex of each lens after it is one higher than its position among the
			// names.
			for(int lensIndex = -1; ; ++lensIndex)
            {
				List<byte> bytes = new List<byte>();
				// Each entry is stored as two characters per byte. Reading stops at the
				// terminating NUL or at buflen - 1, whichever comes first, so a missing terminator
				// cannot run past the length the native side reported.
				while (*ptr != 0 && curIndex < buflen - 1)
                {
					// Turns one character pair into a byte. Digits drop by 48 and a-f drop by 87,
					// so "3f" gives 3 << 4 plus 15, which is 63. The buffer is expected to hold
					// only digits and lowercase a-f.
					int val = *ptr - (*ptr >= 58 ? 87 : 48);
					val <<= 4;
					ptr++;
					val += *ptr - (*ptr >= 58 ? 87 : 48);
					ptr++;
					curIndex += 2;
					bytes.Add((byte)val);
				}
				// Steps over the NUL that ends the entry. It also counts toward curIndex, so once
				// curIndex reaches buflen - 1 every later entry decodes as empty.
				ptr++;
				++curIndex;

				// The decoded bytes are read with the system default ANSI code page, not UTF-8.
				String v = System.Text.Encoding.Default.GetString(bytes.ToArray());

				// Only the first entry is a status line. It is never added to the lens list, even
				// when it is empty.
				if (lensIndex == -1)
				{
					if (v.StartsWith("OK:"))
					{
						result.StatusCode = 0;
						// The prefix test uses "OK:" (3 chars), but the substring skips "OK: " (4
						// chars). So "OK: done" gives "done", while a bare "OK:" or "OK: " leaves
						// StatusMessage null.
						if (v.Length > "OK: ".Length)
							result.StatusMessage = v.Substring("OK: ".Length);
					}
					else
					{
						// Expected form is "ERR: <code> <text>", for example "ERR: -104 text"
						// gives code -104. The two known codes then swap the native text for a
						// localized message.
						Match m = System.Text.RegularExpressions.Regex.Match(v, @"ERR: (-?\d+) (.*)");
						if (m.Success)
						{
							result.StatusCode = Convert.ToInt32(m.Groups[1].Value);
							result.StatusMessage = m.Groups[2].Value;
							switch (result.StatusCode)
							{
								case LensCorrectionCamNotFound:
									result.StatusMessage = String.Format(LocalText.TextMsgErrLensCorrectionCantFindCamera, model);
									break;

								case LensCorrectionCantFindDatabase:
									result.StatusMessage = LocalText.TextMsgErrLensCorrectionNoDatabase;
									break;
							}
						}
						else
                        {
							// Fallback for a status line that carries a code but no text. Anything
							// else that does not start with "OK:" becomes the generic -1.
							m = System.Text.RegularExpressions.Regex.Match(v, @"ERR: (-?\d+)");
							if (m.Success)
								result.StatusCode = Convert.ToInt32(m.Groups[1].Value);
							else
								result.StatusCode = -1;
						}
					}
				}
				else if (v == "-")
					isMatching = false;
				else if (v == "")
                {
					// An empty entry ends the list. When the reported length is used up, the
					// remaining entries also decode empty, so the loop ends there too.
					break;
                }
				else  
				{
						// Lenses read before the "-" marker are flagged as matching. Every lens
						// read after it is flagged as not matching.
						lenses.Add(new LensInfo { CorrectionIndex = lensIndex, IsMatching = isMatching, LensName = v });
				}
			}

			MemoryManager.FreeMem(buf);
			result.Lenses = lenses.ToArray();

			return result;
        }

		public static int LensCorrection(string fileName, string model, string lensInfo, float aperture, float focalLength, int correctionIndex, ref int wImage, ref int hImage, ref int rowStride, bool alignRowStride, int spp, int bps, PBuffer image, Int64 offset)
		{
			PBuffer destBuffer = null;

			try
			{
				// The scratch output is the same length as the source buffer, not sized from the
				// dimensions.
				destBuffer = MemoryManager.AllocMem(image.Length, false);

				// dims is in/out: width, height and row stride go in, and the corrected values
				// come back.
				int [] dims = new int[3];
				dims[0] = wImage;
				dims[1] = hImage;
				dims[2] = rowStride;
				int iret = InteropPM.lensCorrectionWithLens(fileName, model, lensInfo, aperture, focalLength, correctionIndex, dims, (alignRowStride ? 1 : 0), spp, bps, image, offset, destBuffer);

				// The ref arguments are updated only on success. On failure they keep the caller's
				// values.
				if (iret >= 0)
				{
					wImage = dims[0];
					hImage = dims[1];
					rowStride = dims[2];
					// The copy length uses the new dimensions: rowStride × (bps / 8) × hImage, for
					// example 3000 × 2 × 2000 = 12,000,000. It is written at offset in image.
					InteropPM.CopyMem(destBuffer, 0L, (Int64)rowStride * (Int64)(bps >> 3) * (Int64)hImage, image, offset);
				}
				else
				{
					// Out of memory raises the same reduce-CA exception as CorrectCA.
					if (iret == OutOfMemoryErrorCode)
						throw new OutOfMemoryHdrGenerationReduceCA();
					else
						throw new ProcessException(iret);
				}

				// Success always returns 1. Failures never return; they throw.
				return 1;
			}
			finally
			{
				if (null != destBuffer)
					MemoryManager.FreeMem(destBuffer);
			}
		}
    }
}
