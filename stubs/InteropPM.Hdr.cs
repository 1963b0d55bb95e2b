// Stand-in for the native engine (PMLib): Hdr group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int CalculateCurve(int nbImages, int w, int h, int bps, int spp, float[] deltaT, PBuffer images, float[] curve)
		{
			throw new NotImplementedException("CalculateCurve: issue 4, HDR merge");
		}

		public static int CropAndMoveImage(PBuffer image, PBuffer destination, int w, int h, int wIn, int hIn, int offset, int imageIndex, int bps, int bpsOut, int spp, int sppOut)
		{
			throw new NotImplementedException("CropAndMoveImage: issue 4, HDR merge");
		}

		public static int enhanceRawConvertedImage(int nbProc, int w, int h, int rowStride, int bps, float rawColorScalingNoHL, float gamma, PBuffer image, long offset)
		{
			throw new NotImplementedException("enhanceRawConvertedImage: issue 4, HDR merge");
		}

		public static int fClassementCroissant(int count, float[] values, int[] order)
		{
			throw new NotImplementedException("fClassementCroissant: issue 4, HDR merge");
		}

		public static int from16to8copy(int w, int h, int spp, int rowBytes, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			throw new NotImplementedException("from16to8copy: issue 4, HDR merge");
		}

		public static int GetEV(int nbImages, float[] exifArray)
		{
			throw new NotImplementedException("GetEV: issue 4, HDR merge");
		}

		public static int GetHdrHistogram(int w, int h, PBuffer image, float[] pixDimensions, int[] histogram)
		{
			throw new NotImplementedException("GetHdrHistogram: issue 4, HDR merge");
		}

		public static int GetHdrMinMax(int w, int h, PBuffer image, long offset, float[] pixDimensions)
		{
			throw new NotImplementedException("GetHdrMinMax: issue 4, HDR merge");
		}

		public static int GetInfoHdrHisto(float[] pixDimensions, int bps, int[] histogram, float[] histoInfo)
		{
			throw new NotImplementedException("GetInfoHdrHisto: issue 4, HDR merge");
		}

		public static int GuessEV(int isThumbnail, int nbImages, float evSpacing, int[] averages, float[] exposures)
		{
			throw new NotImplementedException("GuessEV: issue 4, HDR merge");
		}

		public static int ImageMedian(int nbImages, int w, int h, int rowStride, int spp, int bps, PBuffer images, int[] medians)
		{
			throw new NotImplementedException("ImageMedian: issue 4, HDR merge");
		}

		public static int LoadImagesBuffer(int imageIndex, int w, int h, int rowStride, int spp, int bps, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			throw new NotImplementedException("LoadImagesBuffer: issue 4, HDR merge");
		}

		public static int LoadImagesBufferFlat(int imageIndex, long imageSize, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			throw new NotImplementedException("LoadImagesBufferFlat: issue 4, HDR merge");
		}

		public static int mergeBlocksWithOr(int length, byte[] source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			throw new NotImplementedException("mergeBlocksWithOr: issue 4, HDR merge");
		}

		public static int pm_deghost(InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] prms, int nbImages, int w, int h, int method, int shrinkRange, int maxPyramidLevels, int thresholdTexture, int thresholdFill2, int thresholdContact, int thresholdOverlap, long pyramidLength, int fillBackground, float offThreshold, float[] exposureTimes, PBuffer images, int[] indexFixedExpo, PBuffer ghostMask, float[] normalizedExposures, PBuffer result)
		{
			throw new NotImplementedException("pm_deghost: issue 4, HDR merge");
		}

		public static int pm_ghost_detect(float[] prms, int nbImages, int w, int h, int spp, int bps, int method, float threshold, float[] deltaT, PBuffer images, PBuffer ghostMask)
		{
			throw new NotImplementedException("pm_ghost_detect: issue 4, HDR merge");
		}

		public static int pm_hdr_merge(ProgressCallback callback, int curveType, int nbImages, int w, int h, int spp, int bps, int weightType, float[] optimCurve, float weightSpread, float[] deltaT, PBuffer images, float[] normalizedExposures, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("pm_hdr_merge: issue 4, HDR merge");
		}

		public static long pyram_len(int w, int h)
		{
			throw new NotImplementedException("pyram_len: issue 4, HDR merge");
		}

		public static int rt_align(int nbProc, int shiftMaxX, int shiftMaxY, int perspectiveCorrection, int nbImages, int w, int h, int spp, int bps, int[] shifts, PBuffer images, ProgressCallback callback)
		{
			throw new NotImplementedException("rt_align: issue 4, HDR merge");
		}

		public static int tr_align(float maxShift, int nbImages, int w, int h, int spp, int bps, int[] shifts, PBuffer images, ProgressCallback callback)
		{
			throw new NotImplementedException("tr_align: issue 4, HDR merge");
		}
	}
}
