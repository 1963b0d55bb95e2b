/*
 * Reads image files through native calls into an ImageInfo record, and provides the pixel-buffer,
 * resizing-level and metadata helpers used around it. GetImageFileInfo is the entry point. It
 * calls the format's native info reader to fill an int array, wraps it in ImageInfo, and then runs
 * SetExif, SetIptcData and SetIccProfile in that order. That order matters because IPTC reads its
 * offset and length from ExifBuffer[18] and [19], ICC reads the output color space from
 * ExifBuffer[7], and SetExif sets the Radiance ICC length that SetIccProfile needs. ImageInfo
 * properties read and write slots of the shared info array, so changing a property changes the
 * array that the static helpers also index.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;

using QuarevelMisc = Quarevel.Misc;
using AldeFen;
using PmUtils = Quarevel.Utils.MiscUtils;

using Quarevel.Misc;
using Quarevel.Utils;
using Quarevel.Misc.Exceptions;

using System.Windows.Forms;

namespace AldeFen
{
    /// <summary>
    /// Event data holding a progress value and a message text as public fields, both set by the
    /// constructor.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public int val;
        public String txt;

        public ProgressEventArgs(int v, String s)
        {
            val = v;
            txt = s;
        }
    }

    

	/// <summary>
	/// Static helpers only; they keep no state between calls, and results go back through return
	/// values, ref parameters or the ImageInfo and PhotoImage objects passed in.
	/// </summary>
	public class QuarevelLib
	{
        /// <summary>
        /// Returns true for every input without looking at the photos.
        /// </summary>
        public static bool CheckPhotoSimilarity(PhotoImage[] photos)
        {
            return true;
        }


        /// <summary>
        /// Averages nbImages images stored back to back in imgs, each rowStride*h bytes, byte
        /// position by byte position into resImage, which must hold rowStride*h bytes. For example,
        /// bytes 10, 11 and 13 at the same offset give 34/3 = 11 after integer division. Padding
        /// bytes are averaged too. w, bps and sppImage do not enter the arithmetic.
        /// </summary>
        public static unsafe long Average(int nbImages, int w, int h,
									int rowStride, int bps, int sppImage, byte[] imgs, IntPtr resImage)
		{
			long avgVal = 0;
			// Pinning keeps the managed array from moving while the raw pointer reads it; the
			// handle is released at the end.
			GCHandle hArray = GCHandle.Alloc(imgs, GCHandleType.Pinned);
			int nBytesPerImage = rowStride * h;
			byte* ptrIn = (byte*)hArray.AddrOfPinnedObject().ToPointer();
			byte* resptr = (byte*)resImage.ToPointer();
			for (int row = 0; row < h; row++)
			{
				for (int col = 0; col < rowStride; col++)
				{
					int t = 0;
					for (int k = 0; k < nbImages; k++)
					{
						t += ptrIn[nBytesPerImage * k + row * rowStride + col];
						// This store runs on every k, but the value left after the loop uses the
						// full sum, so resImage ends up with the mean over all images.
						resptr[row * rowStride + col] = (byte)(t / nbImages);
					}
				}
			}

			hArray.Free();
			// avgVal is never changed, so this method returns 0.
			return avgVal;
		}

		/// <summary>
		/// Same averaging as Average, but it indexes the managed array directly, so no pinning is
		/// needed; only the output goes through a pointer.
		/// </summary>
		public static unsafe long Average2(int nbImages, int w, int h,
									int rowStride, int bps, int sppImage, byte[] imgs, IntPtr resImage)
		{
			long avgVal = 0;
			int nBytesPerImage = rowStride * h;
			byte* resptr = (byte*)resImage.ToPointer();
			for (int row = 0; row < h; row++)
			{
				for (int col = 0; col < rowStride; col++)
				{
					int t = 0;
					for (int k = 0; k < nbImages; k++)
					{
						t += imgs[nBytesPerImage * k + row * rowStride + col];
						resptr[row * rowStride + col] = (byte)(t / nbImages);
					}
				}
			}

			return avgVal;
		}



        #region image buffer access methods

        /// <summary>
        /// Rounds the row length in samples up to a multiple of 4. For example, w=5 and spp=3 give
        /// 15 samples, ceil(3.75)*4 = 16. Bits per sample play no part here.
        /// </summary>
        public static int CalcRowStride(int w, int spp)
        {
            return (int)Math.Ceiling((float)w * spp / 4) * 4;
        }

        /// <summary>
        /// Passes straight to the native routine, which copies rows from inRowStride spacing to
        /// outRowStride spacing.
        /// </summary>
        public static void FillRowStride(int w, int h, int spp, int bps, int inRowStride, int outRowStride, PBuffer flatBuffIn, PBuffer stridedBuff)
        {
            InteropPM.fillRowStride(w, h, spp, bps,
                        inRowStride, outRowStride, flatBuffIn, stridedBuff);
        }

        /// <summary>
        /// Managed-array version: copies the input into a temporary unmanaged PBuffer, runs the
        /// native routine, and copies the whole output buffer back. stridedBuff must already be
        /// sized for the strided layout.
        /// </summary>
        public static void FillRowStride(int w, int h, int spp, int bps, 
                            int inRowStride, int outRowStride,
                            byte[] flatBuffIn, byte[] stridedBuff)
        {
            using (PBuffer input = new PBuffer(flatBuffIn.Length), output = new PBuffer(stridedBuff.Length))
            {
                Marshal.Copy(flatBuffIn, 0, input.Address, flatBuffIn.Length);
                InteropPM.fillRowStride(w, h, spp, bps, inRowStride, outRowStride, input, output);
                Marshal.Copy(output.Address, stridedBuff, 0, stridedBuff.Length);
            }
        }

        /// <summary>
        /// In-place variant: the same PBuffer is passed as both source and destination, so it must
        /// be large enough for the wider outRowStride layout.
        /// </summary>
        public static void FillRowStride(int w, int h, int spp, int bps, 
                            int inRowStride, int outRowStride,
                            PBuffer buffInOut)
        {
            FillRowStride(w, h, spp, bps, inRowStride, outRowStride, buffInOut, buffInOut);
        }
        
        /// <summary>
        /// Converts tightly packed rows (w*spp) to rows padded to CalcRowStride's 4-aligned length,
        /// in place.
        /// </summary>
        public static void FillRowStride(int w, int h, int spp, int bps,
                            PBuffer buffInOut)
        {
            FillRowStride(w, h, spp, bps,
                            w * spp, CalcRowStride(w, spp), buffInOut);
        }

        /// <summary>
        /// Batch buffers are tightly packed (w*h*spp*nBytes); other buffers use padded rows
        /// (rowStride*h*nBytes). For w=5, h=2, spp=3 and nBytes=2, that is 60 versus 16*2*2 = 64.
        /// The long casts stop large images from overflowing int.
        /// </summary>
        public static long GetImageBufferSize(bool isBatch, int w, int h, int rowStride, int spp, int nBytes)
        {
            return isBatch ? (long)w * (long)h * spp * nBytes : (long)rowStride * h * nBytes;
        }

        public static long GetImageBufferSize(bool isBatch, int w, int h, int spp, int nBytes)
        {
            return GetImageBufferSize(isBatch, w, h, CalcRowStride(w, spp), spp, nBytes);
        }

        #endregion


		/// <summary>
		/// The histogram index is the 8-bit level; the mean is sum(count*level)/area. The median
		/// scan starts at the caller's incoming median value, so callers pass 0 to scan from the
		/// first bin. Both results are multiplied by 256 when bps is 16.
		/// </summary>
		public static void CalcMeanAndMedian(int[] histogram, int w, int h, int bps, ref int mean, ref int median)
		{
			long total = 0;
			int area = w * h;

			for (int i = 0; i < histogram.Length; i++)
			{
				// Mean
				total += (long)histogram[i] * i;
			}
			int sum = 0;
			// The scan stops at 0x100, so at most 256 bins are used. median is incremented before
			// the test, so it ends one past the bin where the running count reaches half the area.
			// For example, with area 100 and bins 0 and 1 each holding 30, the sum reaches 60 at
			// bin 1 and median becomes 2.
			while (median < 0x100)
			{
				sum += histogram[median];
				median++;
				if (sum >= area / 2) break;
			}

			// An area of zero makes this long division throw DivideByZeroException.
			mean = (int)(total / area);
			int scale = (bps == 16) ? 0x100 : 1;

			mean *= scale;
			median *= scale;
		}

		/// <summary>
		/// Sets the longer side to size and scales the other by the height/width ratio, truncating.
		/// For example, 400x300 with size 200 gives ratio 0.75 and 200x150, while 300x400 gives
		/// 150x200.
		/// </summary>
		public static Size GetProportionalSize(Size originalSize, int size)
		{
			int width = size;
			int height = size;
			float ratio = (float)originalSize.Height / originalSize.Width;

			if (originalSize.Width > originalSize.Height)
				height = (int)(ratio * width);
			else
				width = (int)((1 / ratio) * height);

			return new Size(width, height);
		}

		/// <summary>
		/// Picks fitSize.Width for landscape originals and fitSize.Height otherwise; the resulting
		/// other dimension is not compared against fitSize.
		/// </summary>
		public static Size GetProportionalSize(Size originalSize, Size fitSize)
		{
			if (originalSize.Width > originalSize.Height)
				return GetProportionalSize(originalSize, fitSize.Width);
			return GetProportionalSize(originalSize, fitSize.Height);
		}

		/// <summary>
		/// Adjusts a preview size so that its chain of ceiling halvings lines up with the image's
		/// own chain at the two smallest levels. Sizes are handled as long side and short side, and
		/// the result keeps the image's aspect ratio.
		/// </summary>
		public static Size GetBasePreviewSizeForContrastOptimizer(Size basePreviewSize, Size origImageDim)
		{
			int wImg = origImageDim.Width;
			int hImg = origImageDim.Height;

			int wTarg = basePreviewSize.Width;
			int hTarg = basePreviewSize.Height;

			int w0 = wImg;
			int h0 = hImg;
			int wTarg1 = wTarg;
			int hTarg1 = hTarg;

			int i = 0;
			// For portrait images the axes are swapped, so w0/wTarg1 always refer to the long side
			// and h0/hTarg1 to the short side.
			if (hImg > wImg)
			{
				w0 = hImg;
				wTarg1 = hTarg;
				h0 = wImg;
				hTarg1 = wTarg;
			}

			// Each count is floor(log2(short side)) + 1, the number of halving levels. Both counts
			// must be at least 2, and nLevAvail must not exceed nLevMax, because hAvail is sized
			// by nLevMax.
			int nLevMax = (int)(Math.Log((float)h0) / Math.Log(2) + 1);
			int nLevAvail = (int)(Math.Log((float)hTarg1) / Math.Log(2) + 1);

			int[] wAvail = new int[nLevMax];
			int[] hAvail = new int[nLevMax];
			wAvail[0] = w0;
			// Each level is the previous one halved and rounded up, so 1000 gives 500, 250, 125,
			// 63, 32, 16, 8, 4, 2.
			for (i = 1; i < nLevMax; i++) wAvail[i] = wAvail[i - 1] / 2 + (wAvail[i - 1] % 2);

			hAvail[0] = wTarg1;
			for (i = 1; i < nLevAvail; i++) hAvail[i] = hAvail[i - 1] / 2 + (hAvail[i - 1] % 2);

			// If the two last levels already match, the requested size is kept. For example, image
			// 1000x600 with target 500x300 ends both chains in 4 and 2.
			if (wAvail[nLevMax - 1] == hAvail[nLevAvail - 1] &&
				wAvail[nLevMax - 2] == hAvail[nLevAvail - 2])
				return basePreviewSize;

			// Otherwise the next-to-last target level is set to the image's value, and the levels
			// above are rebuilt as 2x-1; an odd value halved and rounded up returns exactly x. For
			// image 1000x600 with target 400x240, this gives 4, 7, 13, 25, 49, 97, 193.
			hAvail[nLevAvail - 2] = wAvail[nLevMax - 2];
			for (i = nLevAvail - 2; i > 0; i--)
			{
				hAvail[i - 1] = hAvail[i] * 2;
				if (hAvail[i - 1] % 2 == 0) hAvail[i - 1]--;
			}

			// One more 2x-1 step when the rebuilt top is still below the target long side. In the
			// example above, 193 becomes 385, and the preview is 385x231 (385*600/1000 truncated).
			if (hAvail[0] < wTarg1)
			{
				hAvail[0] *= 2;
				if (hAvail[0] % 2 == 0) hAvail[0]--;
			}

			int w = hAvail[0];
			int wBasePreview = w;
			int hBasePreview = w;
			if (hImg > wImg)
				wBasePreview = (int)((float)hBasePreview * wImg / hImg);
			else
				hBasePreview = (int)((float)wBasePreview * hImg / wImg);

			return new Size(wBasePreview, hBasePreview);
		}

		/// <summary>
		/// Halves both sides, rounding up, once for each power of two in ratioToOriginal, counted
		/// by shifting until it is no longer above 1 (ratio 4 or 6 both give 2 levels). Sides of 3
		/// or less stop the shrinking. For example, 1001x600 at ratio 4 becomes 501x300, then
		/// 251x150.
		/// </summary>
		public static Size GetBasePreviewSize(Size originalSize, int ratioToOriginal)
		{
			int wImg = originalSize.Width;
			int hImg = originalSize.Height;

			int i = 0;
			int nLev = 0;
			while (ratioToOriginal > 1)
			{
				ratioToOriginal = ratioToOriginal >> 1;
				nLev++;
			}

			for (i = 0; i < nLev; i++)
			{
				if (wImg > 3 && hImg > 3)
				{
					wImg = (wImg >> 1) + (wImg % 2);
					hImg = (hImg >> 1) + (hImg % 2);
				}
			}

			return new Size(wImg, hImg);
		}


		/// <summary>
		/// Halves the image, rounding up, until the larger side is at or below targetDim, then
		/// steps back one level when the previous size was closer. For 4000x3000 with target 1800,
		/// lev 0 gives 2000 and lev 1 gives 1000 and stops; 2000 is closer, so 0 is returned. With
		/// target 1000 the result is 1.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wImage, int hImage)
		{
			int lev = 0;
			// maxLev is floor(log2 of the average side) and caps the loop; if no level fits, lev
			// ends equal to maxLev.
			int maxLev = (int)(Math.Log((float)(wImage + hImage) / 2) / Math.Log(2));

			int curImageSize = wImage;
			int prevSize = curImageSize;
			for (lev = 0; lev < maxLev; lev++)
			{
				prevSize = curImageSize;

				if (wImage > 3 && hImage > 3)
				{
					wImage = (wImage >> 1) + (wImage % 2);
					hImage = (hImage >> 1) + (hImage % 2);
				}

				curImageSize = (wImage < hImage) ? hImage : wImage;
				if (curImageSize <= targetDim) break;
			}

			// prevSize starts as the width, not the larger side, so on the first iteration this
			// comparison uses the width.
			if (prevSize - targetDim < targetDim - curImageSize)
				lev--;

			if (lev < 0) lev = 0;

			return lev;
		}


		/// <summary>
		/// Same level choice as the overload above, but the side compared follows the original
		/// orientation (height for portrait). It also returns through the ref parameters the size
		/// after nLev halvings, which is one level larger than the chosen one.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wOrig, int hOrig, ref int wTargetTimes2, ref int hTargetTimes2)
		{
			int w = wOrig;
			int h = hOrig;
			int lev = 0;
			int maxLev = (int)(Math.Log((float)(w + h) / 2) / Math.Log(2));

			int curImageSize = w;
			int prevSize = curImageSize;
			int wPrev = w;
			int hPrev = h;

			curImageSize = (wOrig < hOrig) ? hOrig : wOrig;

			// When the original already fits, level 0 and the original size are returned and the
			// loop is skipped.
			if (curImageSize <= targetDim)
			{
				wTargetTimes2 = wOrig;
				hTargetTimes2 = hOrig;
				return 0;
			}

			for (lev = 0; lev < maxLev; lev++)
			{
				wPrev = w;
				hPrev = h;

				if (w > 3 && h > 3)
				{
					w = (w >> 1) + (w % 2);
					h = (h >> 1) + (h % 2);
				}

				curImageSize = (wOrig < hOrig) ? h : w;
				if (curImageSize <= targetDim) break;
			}

			int nLev = lev;
			prevSize = (wOrig < hOrig) ? hPrev : wPrev;

			// Example: 4000x3000 with target 1800 stops at lev 1 (1000), with prevSize 2000. 200 <
			// 800, so nLev becomes 0 and the ref outputs stay 4000x3000.
			if (prevSize - targetDim < targetDim - curImageSize)
				nLev--;

			if (nLev < 0) nLev = 0;

			// Recomputes the size from the original with nLev halvings, using the same rounding-up
			// rule and the same limit of sides above 3.
			w = wOrig;
			h = hOrig;
			for (lev = 0; lev < nLev; lev++)
			{
				if (w > 3 && h > 3)
				{
					w = (w >> 1) + (w % 2);
					h = (h >> 1) + (h % 2);
				}
			}

			wTargetTimes2 = w;
			hTargetTimes2 = h;

			return nLev;
		}

		/// <summary>
		/// Size wrapper around the ref int overload; the incoming Size values are overwritten by
		/// the result.
		/// </summary>
		public static int LevelForTargetDim(int targetDim, int wOrig, int hOrig, ref Size targetTimes2)
		{
			int wTarget = targetTimes2.Width;
			int hTarget = targetTimes2.Height;
			int retVal = LevelForTargetDim(targetDim, wOrig, hOrig, ref wTarget, ref hTarget);

			targetTimes2 = new Size(wTarget, hTarget);

			return retVal;
		}


		/// <summary>
		/// Swaps samples 0 and 2 of every pixel in place, so spp must be at least 3. Samples are 2
		/// bytes when bps is 16 and 1 byte otherwise.
		/// </summary>
		public static unsafe void RgbToBgr(int w, int h, int stride, int bps, int spp, byte* img)
		{
			int BytePerSample = bps / 8;
			// The padding is added in the pointer's own unit, so stride counts samples. For 16-bit
			// data it is ushorts, not bytes.
			int stridePadding = stride - w * spp;
			ushort* imgShort = null;

			byte* imgByte = img;
			if (BytePerSample == 2)
			{
				imgShort = (ushort*)img;
				for (int j = 0; j < h; ++j)
				{
					for (int i = 0; i < w; ++i)
					{
						ushort t = *imgShort;

						*imgShort = *(imgShort + 2);
						*(imgShort + 2) = t;
						imgShort += spp;
					}
					imgShort += stridePadding;
				}
			}
			else
			{
				for (int j = 0; j < h; ++j)
				{
					for (int i = 0; i < w; ++i)
					{
						byte t = *imgByte;
						*imgByte = *(imgByte + 2);
						*(imgByte + 2) = t;
						imgByte += spp;
					}
					imgByte += stridePadding;
				}
			}
		}



		/// <summary>
		/// Reads iptcLen bytes at iptcOffset from the file into IptcBuffer. IptcLen is set only
		/// when the native read returns a positive count; with no IPTC the buffer is a single
		/// placeholder byte.
		/// </summary>
		public static unsafe void SetIptcData(ImageInfo info, string fileName, int iptcOffset, int iptcLen)
		{
			byte[] data = null;
			int nBytes = 0;
			if (iptcLen > 0)
			{
				data = new byte[iptcLen];
				fixed (byte* buff = data)
				{
					nBytes = InteropPM.GetIptcData(fileName, iptcLen, iptcOffset, buff);
				}
			}
			else
				data = new byte[1];

			if (nBytes > 0)
				info.IptcLen = iptcLen;
			else
				info.IptcLen = 0;

			info.IptcBuffer = data;
		}

		/// <summary>
		/// Expected byte sizes per profile: 940 for eAdobeRgb, 560 for eSrgb and 1076 otherwise.
		/// null is returned unless the extracted count matches exactly.
		/// </summary>
		public static byte[] GetColorProfileBuffer(EColorProfile profile)
		{
			int nBytes = profile == EColorProfile.eAdobeRgb ? 940 : (profile == EColorProfile.eSrgb ? 560 : 1076);

			byte[] ret = new byte[nBytes];
			int n = InteropWrapper.ExtractColorProfile(profile, ret);
			if (n == nBytes)
				return ret;

			return null;
		}

		/// <summary>
		/// Fills IccProfile with IccProfileLength bytes for JPEG, PSD and TIFF files. 32-bit images
		/// other than Radiance get a one-byte placeholder.
		/// </summary>
		public static unsafe void SetIccProfile(ImageInfo info, string fileName, QuarevelMisc.EImageFormatType format, int outputColorSpace)
		{
			byte[] iccProfile=null;

			// The length comes from the earlier info and Exif reads; for Radiance, SetExif chooses
			// it from the color profile id.
			if ((info.BitsPerSample != 32 || format == QuarevelMisc.EImageFormatType.cRadiance) && info.IccProfileLength > 0)
			{
				int n = 0;
				iccProfile = new byte[info.IccProfileLength];
				fixed (byte* buff = iccProfile)
				{
					if (format == QuarevelMisc.EImageFormatType.cJPEG)
					{
						n = InteropPM.GetJpegIccProfile(fileName, buff);
					}
					if (format ==QuarevelMisc.EImageFormatType.cPSD)
					{
						n = InteropPM.GetPsdIccProfile(fileName, buff);
                    }
                    if (format == QuarevelMisc.EImageFormatType.cTIFF)
                    {
                        n = InteropPM.GetTiffIccProfile(fileName, 0, buff);
                    }
					// Radiance files get the profile generated for outputColorSpace instead of
					// read from the file. On failure the length is cleared and a placeholder is
					// stored.
					if (format == QuarevelMisc.EImageFormatType.cRadiance)
					{
						if (info.IccProfileLength > 0)
						{
                            n = InteropWrapper.ExtractColorProfile(outputColorSpace, iccProfile);
							if (n <= 0) { info.IccProfileLength = 0; iccProfile = new byte[1]; }
						}
					}

				}

			}
			else
				iccProfile = new byte[1];

			info.IccProfile = iccProfile;
		}

        /// <summary>
        /// Gets the display's ICM profile path through a device context created for the screen's
        /// device name. It returns null if any step fails or the name has 6 characters or fewer.
        /// </summary>
        public static unsafe string GetDefaultDisplayProfileName(Screen screen)
        {
            string deviceName = screen.DeviceName;
            int hDC = InteropPM.Cms.CreateDC(deviceName, String.Empty, 0, 0);

            if (hDC != 0)
            {
                int ok = InteropPM.Cms.SetICMMode(hDC, 2);  // ICM_ON
                if (ok > 0)
                {
                    int[] length = new int[2];
                    byte[] iccProfile = new byte[2 * 256];
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(String.Empty);

                    fixed (int* pLen = length)
                    fixed (byte* pIcc = iccProfile)
                    {
                        ok = InteropPM.Cms.GetProfileForDC(hDC, pLen, pIcc);
                    }

                    if (ok != 0)
                    {
                        // Each byte becomes one char, and the last byte counted in length[0] is
                        // not copied.
                        for (int i = 0; i < length[0] - 1; i++)
                        {
                            sb.Append((char)iccProfile[i]);
                        }

                        if (length[0] > 6)  // default when there is no ICC profile is ~\color\srgb.icm
                        {
                            return sb.ToString();
                        }
                    }
                }
            }
            return null;
        }



        /// <summary>
        /// Adds the processing method and its tone-mapping parameters to the photo's XMP. Both
        /// native calls follow a size-then-write pattern: mode 0 with a null buffer returns the
        /// bytes needed, then a second call fills the allocated buffer. The photo is changed only
        /// when the writing call returns a positive length.
        /// </summary>
        public static void InsertXmpData(int curMethod, float[] tmParams, PhotoImage outPhoto)
        {
            int xmpLen = -1;

            if (outPhoto.XmpData == null)
            {
                bool hasLens;

                if (outPhoto.LensInfo == null) hasLens = false; else hasLens = true;

                // New XMP: the buffer gets one byte more than reported, and XmpLen is set to 0 on
                // this path.
                int nBytesNeeded = InteropPM.EmbedXmp(0, curMethod, tmParams, hasLens?1:0, outPhoto.LensInfo,null);
                if (nBytesNeeded > 0)
                {
                    byte[] buff = new byte[nBytesNeeded + 1];
                    xmpLen = InteropPM.EmbedXmp(1, curMethod, tmParams, hasLens?1:0, outPhoto.LensInfo, buff);
                    if (xmpLen > 0)
                    {
                        outPhoto.XmpData = buff;
                        outPhoto.XmpLen = 0;
                        outPhoto.ProcessingMethod = curMethod;
                    }
                }
            }
            else
            {
                // Existing XMP: mode 0 reports how many bytes the new section adds, and the old
                // bytes are copied to the front of a larger array.
                int xmpLenNew = InteropPM.InsertXmp(0, curMethod, tmParams, outPhoto.XmpData.Length, 0, null);
                int newLen = outPhoto.XmpData.Length + xmpLenNew;
                byte[] xmpDataNew = new byte[newLen];

                int numOccurences;
                int numQuarevelSection;

                numOccurences = InteropPM.pmsettings_occurences_in_xmp(outPhoto.XmpData.Length, outPhoto.XmpData);
                numQuarevelSection = 1;
                // The new section number is one past the number of existing ones when that number
                // is between 1 and 19; otherwise 1 is used.
                if (numOccurences > 0 && numOccurences < 20)
                    numQuarevelSection = numOccurences + 1;


                for (int i = 0; i < outPhoto.XmpData.Length; i++)
                    xmpDataNew[i] = outPhoto.XmpData[i];
                xmpLen = InteropPM.InsertXmp(numQuarevelSection, curMethod, tmParams, outPhoto.XmpData.Length, xmpLenNew, xmpDataNew);
                if (xmpLen > 0)
                {
                    outPhoto.XmpData = xmpDataNew;
                    outPhoto.XmpLen = xmpDataNew.Length;
                    outPhoto.ProcessingMethod = curMethod;
                }
            }

        }

        /// <summary>
        /// Builds a TIFF-structured Exif block. Native code first reports field counts and string
        /// lengths; this method sizes the buffer, and write_exif_buf fills it.
        /// </summary>
        public static byte[] GetBinaryMetadata(int[] exifBuffer, int[] gpsBuffer, int orientation)
        {
            int[] nFields = new int[1];
            int[] exifSize = new int[1];
            int[] exifStrLen = new int[1];
            int[] gpsSize = new int[1];
            int[] gpsStrLen = new int[1];
            int[] subExifStrLen = new int[1];
            int[] strUserCommentLen = new int[1];
            int[] iptcLen = new int[1];
            int[] iccLen = new int[1];
            byte[] version = new byte[64];

            InteropPM.get_exif_count(exifBuffer, nFields, exifSize, gpsBuffer, gpsSize, gpsStrLen, exifStrLen, subExifStrLen, strUserCommentLen, iptcLen, iccLen, version);

            // build IFD 0
            int nIfd0Fields = 0;
            // IFD0 holds one entry for each part present, plus the version entry that is always
            // there.
            if (exifStrLen[0] > 0) nIfd0Fields++;
            if (subExifStrLen[0] > 0) nIfd0Fields++;
            if (nFields[0] > 0) nIfd0Fields++;
            if (gpsSize[0] > 0) nIfd0Fields++;
            nIfd0Fields++; // for version field

            // Each IFD is a 2-byte entry count, 12 bytes per entry and a 4-byte next-IFD offset.
            int SubExifLength = 2 + 12 * nFields[0] + 4; // num terms + nfields + ...
            int GpsLength = 2 + 12 * gpsSize[0] + 4; // num terms + nfields + ...

            int exifIfdLength = nFields[0] > 0 ? SubExifLength + exifSize[0] : 0;
            int gpsInfoLength = gpsSize[0] > 0 ? GpsLength + gpsStrLen[0] : 0;

            // total length of buffer
            int nTagLen = 2 + 12 * nIfd0Fields + 4; // num terms + nfields + ...
            int nTifHeader = 8;
            // Example: 10 Exif fields with 50 data bytes, no GPS, string length 20 and no
            // sub-string give 3 IFD0 entries (42 bytes). The Exif IFD is 2+120+4+50 = 176, for a
            // total of 8+42+20+176 = 246.
            int nLen = nTifHeader + nTagLen + exifStrLen[0] + subExifStrLen[0] +  exifIfdLength + gpsInfoLength;

            byte[] metaBuff = new byte[nLen];

            InteropPM.write_exif_buf(nFields[0], exifSize[0], gpsSize[0], gpsStrLen[0],
                exifStrLen[0], subExifStrLen[0], strUserCommentLen[0], iptcLen[0], orientation, exifBuffer, gpsBuffer, version, metaBuff);
            return metaBuff;
        }

        /////////////////////////////////////////////////////////////
        //
        //	Populate Exif from file
        //
        public static void SetExif(ImageInfo info, string fileName, QuarevelMisc.EImageFormatType format)
        {
            // Buffers are assigned before any format check, so every format gets zeroed Exif and
            // GPS arrays and an ExifInfo built by the ExifBuffer setter. GetImageFileInfo reads
            // slots 7, 18 and 19 of this array afterwards.
            int[] infoExif = new int[60];
            info.ExifBuffer = infoExif;

            int[] infoGps = new int[6 * 4];
            info.GpsBuffer = infoGps;

            if (format == QuarevelMisc.EImageFormatType.cTIFF || format == QuarevelMisc.EImageFormatType.cJPEG ||
                format == QuarevelMisc.EImageFormatType.cPSD || format == QuarevelMisc.EImageFormatType.cDNG ||
				format == QuarevelMisc.EImageFormatType.cRadiance)
            {
                int ok = 0;
                if (format == QuarevelMisc.EImageFormatType.cDNG)
                {
                    int[] infoBuff = info.InfoBuffer;

                    // DNG values come from the info buffer already read; each rational gets a
                    // denominator of 100000 only when its numerator is positive.
                    infoExif[0] = infoBuff[7];
                    if (infoExif[0] > 0) infoExif[1] = 100000;
                    infoExif[2] = infoBuff[8];
                    if (infoExif[2] > 0) infoExif[3] = 100000;
                    infoExif[5] = infoBuff[9];
                    infoExif[6] = 0;
                    infoExif[4] = 0;
                    infoExif[10] = infoBuff[11];
                    if (infoExif[10] > 0) infoExif[11] = 100000;
                    infoExif[12] = infoBuff[12];
                    infoExif[13] = infoBuff[13];
                    if (infoExif[13] > 0) infoExif[14] = 100000;
                    infoExif[15] = infoBuff[14];
                    infoExif[16] = infoBuff[16];
                    infoExif[17] = infoBuff[17];

                    info.Flip = infoBuff[18];

                    // The model, time and lens blocks sit 12 slots further on in the info buffer
                    // than in the Exif array.
                    for (int i = ExifInfo.IndexModel; i < ExifInfo.IndexModel + 16; i++)
                        infoExif[i] = infoBuff[i + 12];

                    for (int i = ExifInfo.IndexTime; i < ExifInfo.IndexTime + 5; i++)
                        infoExif[i] = infoBuff[i + 12];
                    for (int i = ExifInfo.IndexLens; i < ExifInfo.IndexLens + 16; i++)
                        infoExif[i] = infoBuff[i + 12];

                }
                else if (format == QuarevelMisc.EImageFormatType.cTIFF || format == QuarevelMisc.EImageFormatType.cJPEG || 
						 format == QuarevelMisc.EImageFormatType.cPSD)
                {
					int fileType=0;
					if(format == QuarevelMisc.EImageFormatType.cTIFF) fileType=0;
					else if(format == QuarevelMisc.EImageFormatType.cJPEG) fileType=1;
					else if(format == QuarevelMisc.EImageFormatType.cPSD) fileType=2;
					
					ok = InteropPM.GetExifData(fileName, fileType, infoExif, infoGps);

                    if (format == QuarevelMisc.EImageFormatType.cJPEG)
                        info.Orientation = infoExif[20];

                    if (format == QuarevelMisc.EImageFormatType.cJPEG)
                    {
                        // A landscape JPEG whose Exif orientation is 6 or 8 is recorded as Flip 6
                        // or 5, and its orientation is reset to 1.
                        if ((info.Orientation == 6 || info.Orientation == 8) && info.Width > info.Height)
                        {
                            info.Flip = info.Orientation == 6 ? 6 : 5;
                            info.Orientation = 1;
                        }
                    }
                } else if (format == QuarevelMisc.EImageFormatType.cRadiance)
					ok=InteropPM.GetRadianceMetadata(fileName, infoExif);
				

                if (ok >= 0)
                {
                    info.ExifBuffer = infoExif;
                    info.GpsBuffer = infoGps;
					if(format == QuarevelMisc.EImageFormatType.cRadiance)
					{
						// Slot 7 holds a color profile id; the ICC lengths chosen here match the
						// sizes that GetColorProfileBuffer expects.
						if(infoExif[7]>=0)
						{
							switch(infoExif[7])
							{
								case (int)EColorProfile.ProPhoto:info.IccProfileLength = 1076;break;
								case (int)EColorProfile.sRGB:info.IccProfileLength = 560; break;
								case (int)EColorProfile.AdobeRGB: info.IccProfileLength = 940; break;
							}							
						}
					}
				}
			}
		}

        /// <summary>
        /// Loads dimensions and format info for a file and attaches its Exif, IPTC and ICC data. It
        /// throws CantOpenImageException when the info read fails or the TIFF compression code is
        /// rejected.
        /// </summary>
        public static ImageInfo GetImageFileInfo(string fileName, QuarevelMisc.EImageFormatType format)
        {
            ImageInfo info = null;

            int[] infoBuffer = new int[72];

            float[] rgbwCoords = null;

            int ok = -1;

            PmUtils.TraceMsg("Getting imageFileInfo({0})", (int)format);

            if (format == QuarevelMisc.EImageFormatType.cJPEG)
            {
                ok = InteropPM.GetJpegInfo(fileName, infoBuffer);
            }
            if (format == QuarevelMisc.EImageFormatType.cTIFF)
            {
                ok = InteropPM.GetTiffInfo(fileName, 0, infoBuffer);
            }
            if (format == QuarevelMisc.EImageFormatType.cPSD || format == QuarevelMisc.EImageFormatType.cLayeredPSD)
            {
                ok = InteropPM.GetPsdInfo(fileName, infoBuffer);
                // For PSD, a positive result is replaced by 32 for a .psd extension and by 64
                // otherwise; the ImageInfo constructor then stores that value in slot 10.
                if (ok > 0) ok = FileUtils.GetFileExtension(fileName).ToLower() == "psd" ? 32 : 64;
            }
            if (format == QuarevelMisc.EImageFormatType.cBMP)
            {
                ok = InteropPM.GetBmpInfo(fileName, infoBuffer);
            }
            if (format == QuarevelMisc.EImageFormatType.cEXR)
            {
                ok = InteropPM.GetExrInfo(fileName, infoBuffer);
            }

            // Allocated for every format but filled only by the Radiance and DNG readers.
            rgbwCoords = new float[13];

            if (format == QuarevelMisc.EImageFormatType.cRadiance)
            {
                ok = InteropPM.GetRgbeInfo(fileName, rgbwCoords, infoBuffer);
            }
            if (format == QuarevelMisc.EImageFormatType.cDNG)
            {
                ok = InteropPM.GetRawInfo(fileName, rgbwCoords, infoBuffer);
            }

            // TIFFs with compression code 8 or 32946 in slot 7 are rejected and reported as
            // lossyDngFormat.
            bool compressedTiff = format == QuarevelMisc.EImageFormatType.cTIFF && ok > 0 && (infoBuffer[7] == 8 || infoBuffer[7] == 32946);

            if (ok > 0 && compressedTiff == false)
            {
                PmUtils.TraceMsg("Getting image info ({0})", PmUtils.DumpArray(infoBuffer));
                info = new ImageInfo(infoBuffer, ok, format, rgbwCoords);
            }
            else
            {
                PmUtils.TraceMsg("Couldn't open image ({0})", ok);
                QuarevelMisc.Exceptions.CantOpenImageException.ELoadingImageError err =
                                QuarevelMisc.Exceptions.CantOpenImageException.ELoadingImageError.undefined;

                // Error kinds: -3 for PSD gives badPsdFormat and -1300 for DNG gives
                // badRawFileFormat; any other failure is undefined.
                if (ok == -3 && (format == QuarevelMisc.EImageFormatType.cPSD || format == QuarevelMisc.EImageFormatType.cLayeredPSD))
                    err = QuarevelMisc.Exceptions.CantOpenImageException.ELoadingImageError.badPsdFormat;
				else if (ok == -1300 && format == EImageFormatType.cDNG)
					err = QuarevelMisc.Exceptions.CantOpenImageException.ELoadingImageError.badRawFileFormat;
				else if (compressedTiff)
					err = QuarevelMisc.Exceptions.CantOpenImageException.ELoadingImageError.lossyDngFormat;

				throw new CantOpenImageException(err, fileName);
            }

            // EXR is forced to 3 samples of 32 bits after construction, overriding the values the
            // constructor stored.
            if (format == QuarevelMisc.EImageFormatType.cEXR)
            {
                info.SamplesPerPixel = 3;
                info.BitsPerSample = 32;
            }

            PmUtils.TraceMsg("Getting Exif");
            QuarevelLib.SetExif(info, fileName, format);

            PmUtils.TraceMsg("Getting Iptc");
            QuarevelLib.SetIptcData(info, fileName, info.ExifBuffer[18], info.ExifBuffer[19]);

            PmUtils.TraceMsg("Getting ICC");
            QuarevelLib.SetIccProfile(info, fileName, format, info.ExifBuffer[7]);

            return info;
        }

    }

    /// <summary>
    /// Wraps the native info array; most properties are fixed slots in it, and PSD swaps the
    /// bits-per-sample and samples-per-pixel slots. It also holds the Exif, GPS, IPTC and ICC
    /// buffers that the static helpers attach.
    /// </summary>
    public class ImageInfo : IDisposable
    {
        private int[] infoBuffer;
        private float[] rgbwCoords;              // X,Y and max values for red,green,blue and white
        private int[] exifBuffer;
        private ExifInfo exifInfo;          
        private int[] gpsBuffer;
        private int infoStatus;
        private int iptcLen;
        private byte[] iccProfile;          // ICC profile, read from JPEG
        private byte[] iptcBuffer;
        private EImageFormatType imageFormat;
        private int dataOffset;

        public ImageInfo(int[] infoBuffer, int infoStatus, QuarevelMisc.EImageFormatType format, float[] rgbwCoords)
        {
            this.infoBuffer = infoBuffer;

            this.infoStatus = infoStatus;
            imageFormat = format;
            this.rgbwCoords = rgbwCoords;

            // For PSD, slot 7 is the pixel data offset and the native status goes into slot 10.
            if (format == QuarevelMisc.EImageFormatType.cPSD || format == QuarevelMisc.EImageFormatType.cLayeredPSD)
            {
                dataOffset = infoBuffer[7];
                infoBuffer[10] = infoStatus;
                // This assigns the parameter, not the field. For PSD the parameter is reloaded
                // with the buffer's own bits per sample, so the final else writes that value back
                // unchanged. For other non-Radiance formats, BitsPerSample becomes the native
                // status value.
                infoStatus = BitsPerSample;
            }
			if(format == QuarevelMisc.EImageFormatType.cRadiance)
			{
				SamplesPerPixel = 3;
				BitsPerSample = 32;
			}
			else
				BitsPerSample = infoStatus;
        }

        /// <summary>
        /// Stored as thousandths in slot 19: 1.25 is kept as 1250 and read back as 1.25.
        /// </summary>
        public float RawColorScalingNoHL
        {
            get { return (float)infoBuffer[19] / 1000; }
            set { infoBuffer[19] = (int)(value * 1000); }
        }
        public int Width
        {
            get { return infoBuffer[0]; }
            set { infoBuffer[0] = value; }
        }
        public int Height
        {
            get { return infoBuffer[1]; }
            set { infoBuffer[1] = value; }
        }
        /// <summary>
        /// Slot 3 for PSD and slot 2 otherwise; BpsIndex uses the opposite pair.
        /// </summary>
        private int SppIndex
        {
            get { return imageFormat==QuarevelMisc.EImageFormatType.cPSD ||imageFormat == QuarevelMisc.EImageFormatType.cLayeredPSD ? 3:2; }
        }
        private int BpsIndex
        {
            get { return imageFormat == QuarevelMisc.EImageFormatType.cPSD || imageFormat == QuarevelMisc.EImageFormatType.cLayeredPSD ? 2 : 3; }
        }
        public int SamplesPerPixel
        {
            get { return infoBuffer[SppIndex]; }
            set { infoBuffer[SppIndex] = value; }
        }
        public int BitsPerSample
        {
            get { return infoBuffer[BpsIndex]; }
            set { infoBuffer[BpsIndex] = value; }
        }
        public int DataOffset
        {
            get { return dataOffset; }
            set { dataOffset = value; }
        }
        public int XResolution
        {
            get { return infoBuffer[4]; }
            set { infoBuffer[4] = value; }
        }
        public int YResolution
        {
            get { return infoBuffer[5]; }
            set { infoBuffer[5] = value; }
        }
        public int Orientation
        {
            get { return infoBuffer[10]; }
            set { infoBuffer[10] = value; }
        }
        public int Flip
        {
            get { return infoBuffer[18]; }
            set { infoBuffer[18] = value; }
        }
        public int IccProfileLength
        {
            get { return infoBuffer[6]; }
            set { infoBuffer[6] = value; }
        }
        public int IptcLen
        {
            get { return iptcLen; }
            set { iptcLen=value; }
        }
        /// <summary>
        /// Only code 8 in slot 7 counts here, and only for TIFF with a positive status.
        /// </summary>
        public bool IsCompressed
        {
            get { return imageFormat == QuarevelMisc.EImageFormatType.cTIFF && infoStatus > 0 && infoBuffer[7] == 8; }
        }
        public bool IsTiff16FloatingPointFormat
        {
            get { return imageFormat == QuarevelMisc.EImageFormatType.cTIFF && infoStatus > 0 && infoBuffer[12] == 3; }
        }
        public bool IsLossyCompressionDNG
        {
            get { return imageFormat == QuarevelMisc.EImageFormatType.cDNG && infoStatus == -1300; }
        }

        public float[] RgbwCoords
        {
            get { return rgbwCoords; }
            set { rgbwCoords=value;}
        }
        /// <summary>
        /// Each assignment builds a new ExifInfo from the array, so ExifInfo stays null until the
        /// first assignment.
        /// </summary>
        public int[] ExifBuffer
        {
            get { return exifBuffer; }
            set {
                exifBuffer=value;
                exifInfo = new ExifInfo(exifBuffer);
            }
        }
        public ExifInfo ExifInfo
        {
            get { return exifInfo;  }
        }
        public int[] GpsBuffer
        {
            get { return gpsBuffer; }
            set { gpsBuffer=value;}
        }
        public byte[] IccProfile
        {
            get { return iccProfile; }
            set { iccProfile = value; }
        }
        public byte[] IptcBuffer
        {
            get { return iptcBuffer; }
            set { iptcBuffer = value; }
        }
        public int[] InfoBuffer
        {
            get { return infoBuffer; }
            set { infoBuffer = value; }
        }



        #region IDisposable Members

        /// <summary>
        /// Drops every buffer reference, then forces a full collection and waits for pending
        /// finalizers; ExifInfo is left as it was.
        /// </summary>
        public void Dispose()
        {
            infoBuffer = null;
            exifBuffer = null;
            rgbwCoords = null;
            iptcBuffer = null;
            gpsBuffer = null;
            iccProfile = null;

            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        #endregion
    }
	

}
