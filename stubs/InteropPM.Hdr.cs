// Stand-in for the native engine (PMLib): Hdr group of InteropPM (exposures, alignment, HDR merge, ghosts).
// Images of the global buffer lie one after the other, RGB (or grey), rows unpadded, 8 or 16 bits.
// LDR samples are linearised with a plain gamma 2.2 curve; HDR images are RGBE, 4 bytes a pixel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Gamma of the plain response curve of the LDR photos
		/// </summary>
		private const double ResponseGamma = 2.2;

		/// <summary>
		/// Fills curve with the linear values of the 1 &lt;&lt; bps sample values (gamma 2.2);
		/// returns the smallest scene luminance of the images (linear luminance / deltaT) x 1000
		/// </summary>
		public static unsafe int CalculateCurve(int nbImages, int w, int h, int bps, int spp, float[] deltaT, PBuffer images, float[] curve)
		{
			float[] lut = PowerLut(bps, ResponseGamma);
			Array.Copy(lut, curve, Math.Min(lut.Length, curve.Length));
			long n = (long)w * h, size = n * spp * (bps >> 3);
			float low = float.MaxValue;
			for (int i = 0; i < nbImages; i++)
			{
				byte* p = Ptr(images, i * size);
				for (long k = 0; k < n; k++)
					low = Math.Min(low, PixelLuma(p, k * spp, spp, bps, lut) / deltaT[i]);
			}
			return (int)(low * 1000 + 0.5f);
		}

		/// <summary>
		/// Copies the w x h part starting at pixel offset (y * wIn + x) of image imageIndex (wIn x hIn, unpadded)
		/// into slot imageIndex (w x h, unpadded) of destination, converting bps and spp; may work in place
		/// </summary>
		public static unsafe int CropAndMoveImage(PBuffer image, PBuffer destination, int w, int h, int wIn, int hIn, int offset, int imageIndex, int bps, int bpsOut, int spp, int sppOut)
		{
			int bytes = bps >> 3, bytesOut = bpsOut >> 3;
			byte* src = Ptr(image, (long)imageIndex * wIn * hIn * spp * bytes + (long)offset * spp * bytes);
			ConvertRows(src, (long)wIn * spp * bytes, bps, spp, Ptr(destination, (long)imageIndex * w * h * sppOut * bytesOut), (long)w * sppOut * bytesOut, bpsOut, sppOut, w, h);
			return 0;
		}

		/// <summary>
		/// Gamma lift of a converted raw image at byte offset: v' = min(1, v * rawColorScalingNoHL) ^ (1 / gamma)
		/// </summary>
		public static unsafe int enhanceRawConvertedImage(int nbProc, int w, int h, int rowStride, int bps, float rawColorScalingNoHL, float gamma, PBuffer image, long offset)
		{
			float[] lut = PowerLut(bps, 1 / gamma);
			float scale = rawColorScalingNoHL > 0 ? rawColorScalingNoHL : 1;
			int top = lut.Length - 1;
			byte* p = Ptr(image, offset);
			for (long i = 0, n = (long)rowStride * h; i < n; i++)
				SetSample(p, i, bps, lut[Math.Min(top, (int)(RawSample(p, i, bps) * scale + 0.5f))]);
			return 0;
		}

		/// <summary>
		/// order[k] = index of the k-th smallest of the count values (stable); values are left as they are
		/// </summary>
		public static int fClassementCroissant(int count, float[] values, int[] order)
		{
			for (int i = 0; i < count; i++)
				order[i] = i;
			Array.Sort(order, 0, count, Comparer<int>.Create((a, b) => values[a] != values[b] ? values[a].CompareTo(values[b]) : a - b));
			return 0;
		}

		/// <summary>
		/// Copies a 16-bit image (rows of rowBytes bytes) into an unpadded 8-bit image
		/// </summary>
		public static unsafe int from16to8copy(int w, int h, int spp, int rowBytes, PBuffer source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			ConvertRows(Ptr(source, sourceOffset), rowBytes, 16, spp, Ptr(destination, destinationOffset), (long)w * spp, 8, spp, w, h);
			return 0;
		}

		/// <summary>
		/// exifArray holds six values a photo, laid out as the Exif buffer's first six (exposure 0/1, aperture 2/3, ISO 5);
		/// on return exifArray[i] is photo i's EV (log2(N^2 / t) - log2(ISO / 100)); -1 when a photo lacks exposure or aperture
		/// </summary>
		public static int GetEV(int nbImages, float[] exifArray)
		{
			float[] ev = new float[nbImages];
			int ret = 0;
			for (int i = 0; i < nbImages; i++)
			{
				int j = i * 6;
				if (exifArray[j] > 0 && exifArray[j + 1] > 0 && exifArray[j + 2] > 0 && exifArray[j + 3] > 0)
				{
					double t = exifArray[j] / exifArray[j + 1], f = exifArray[j + 2] / exifArray[j + 3];
					double iso = exifArray[j + 5] > 0 ? exifArray[j + 5] : 100;
					ev[i] = (float)Math.Log(f * f / t * 100 / iso, 2);
				}
				else
					ret = Failed;
			}
			Array.Copy(ev, exifArray, nbImages);
			return ret;
		}

		/// <summary>
		/// Histogram of the log luminance of an RGBE image between pixDimensions[0] and [1] (computed when max &lt;= min)
		/// </summary>
		public static unsafe int GetHdrHistogram(int w, int h, PBuffer image, float[] pixDimensions, int[] histogram)
		{
			long n = (long)w * h;
			byte* p = Ptr(image);
			if (pixDimensions[1] <= pixDimensions[0])
				RgbeStats(p, n, pixDimensions, true);
			double low = Math.Log(Math.Max(pixDimensions[0], 1e-20f)), range = Math.Max(Math.Log(Math.Max(pixDimensions[1], 1e-20f)) - low, 1e-6);
			int top = histogram.Length - 1;
			Array.Clear(histogram, 0, histogram.Length);
			for (long k = 0; k < n; k++)
			{
				float r, g, b;
				FromRgbe(p + 4 * k, out r, out g, out b);
				float y = Luminance(r, g, b);
				histogram[y > 0 ? Math.Max(0, Math.Min(top, (int)((Math.Log(y) - low) / range * top + 0.5))) : 0]++;
			}
			return 0;
		}

		/// <summary>
		/// pixDimensions = minimum (positive), maximum and log-average luminance of the RGBE image at byte offset
		/// </summary>
		public static unsafe int GetHdrMinMax(int w, int h, PBuffer image, long offset, float[] pixDimensions)
		{
			RgbeStats(Ptr(image, offset), (long)w * h, pixDimensions, true);
			return 0;
		}

		/// <summary>
		/// histoInfo[k] = luminance at the 10 k percentile (k = 0..10) of a GetHdrHistogram histogram of pixDimensions' range
		/// </summary>
		public static int GetInfoHdrHisto(float[] pixDimensions, int bps, int[] histogram, float[] histoInfo)
		{
			long total = 0, sum = 0;
			foreach (int c in histogram)
				total += c;
			double low = Math.Log(Math.Max(pixDimensions[0], 1e-20f)), range = Math.Log(Math.Max(pixDimensions[1], 1e-20f)) - low;
			int top = histogram.Length - 1, bin = 0;
			for (int k = 0; k <= 10; k++)
			{
				long target = Math.Max(1, (total * k + 5) / 10);
				while (bin < top && sum + histogram[bin] < target)
					sum += histogram[bin++];
				histoInfo[k] = (float)Math.Exp(low + range * bin / top);
			}
			return 0;
		}

		/// <summary>
		/// Writes exposures (relative, 1 for the middle one) from the medians' order; evSpacing &lt;= 0 is
		/// estimated from the brightest and darkest medians through the gamma 2.2 curve
		/// </summary>
		public static int GuessEV(int isThumbnail, int nbImages, float evSpacing, int[] averages, float[] exposures)
		{
			float[] m = new float[nbImages];
			int[] order = new int[nbImages];
			for (int i = 0; i < nbImages; i++)
				m[i] = Math.Max(averages[i], 1);
			fClassementCroissant(nbImages, m, order);
			if (evSpacing <= 0 && nbImages > 1)
				evSpacing = (float)(ResponseGamma * Math.Log(m[order[nbImages - 1]] / m[order[0]], 2) / (nbImages - 1));
			for (int r = 0; r < nbImages; r++)
				exposures[order[r]] = (float)Math.Pow(2, evSpacing * (r - (nbImages - 1) / 2f));
			return 0;
		}

		/// <summary>
		/// medians[i] = median luma (0..255) of image i; images are h rows of rowStride samples
		/// </summary>
		public static unsafe int ImageMedian(int nbImages, int w, int h, int rowStride, int spp, int bps, PBuffer images, int[] medians)
		{
			long size = (long)rowStride * h * (bps >> 3);
			for (int i = 0; i < nbImages; i++)
			{
				int[] hist = new int[256];
				LumaBytes(Ptr(images, i * size), w, h, rowStride, spp, bps, hist);
				long sum = 0, half = ((long)w * h + 1) / 2;
				int v = 0;
				while ((sum += hist[v]) < half)
					v++;
				medians[i] = v;
			}
			return 0;
		}

		/// <summary>
		/// Copies a photo's buffer (rows of rowStride samples) unpadded into slot imageIndex of the images buffer
		/// </summary>
		public static unsafe int LoadImagesBuffer(int imageIndex, int w, int h, int rowStride, int spp, int bps, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			int bytes = bps >> 3;
			long row = (long)w * spp * bytes;
			ConvertRows(Ptr(sourceImage), (long)rowStride * bytes, bps, spp, Ptr(imagesBuffer, imageIndex * row * h), row, bps, spp, w, h);
			return 0;
		}

		/// <summary>
		/// Copies imageSize bytes of a photo's buffer into slot imageIndex of the images buffer
		/// </summary>
		public static int LoadImagesBufferFlat(int imageIndex, long imageSize, PBuffer sourceImage, PBuffer imagesBuffer)
		{
			MemoryManager.CopyPBuffer(sourceImage, 0, imagesBuffer, imageIndex * imageSize, imageSize);
			return 0;
		}

		/// <summary>
		/// ORs length bytes of source into destination
		/// </summary>
		public static unsafe int mergeBlocksWithOr(int length, byte[] source, long sourceOffset, PBuffer destination, long destinationOffset)
		{
			byte* d = Ptr(destination, destinationOffset);
			for (int i = 0; i < length; i++)
				d[i] |= source[sourceOffset + i];
			return 0;
		}

		/// <summary>
		/// images: nbImages - 1 reference exposures (8-bit RGB, unpadded) then their RGBE merge; ghostMask: one
		/// w * h bit mask (first pixel in the high bit) per reference, at byte j * w * h / 8. Pixels marked in mask j
		/// take reference j alone (linear / exposureTimes[j], at the merge's scale), the others the merge; result is RGBE,
		/// normalizedExposures its minimum, maximum and average luminance
		/// </summary>
		public static unsafe int pm_deghost(InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] prms, int nbImages, int w, int h, int method, int shrinkRange, int maxPyramidLevels, int thresholdTexture, int thresholdFill2, int thresholdContact, int thresholdOverlap, long pyramidLength, int fillBackground, float offThreshold, float[] exposureTimes, PBuffer images, int[] indexFixedExpo, PBuffer ghostMask, float[] normalizedExposures, PBuffer result)
		{
			float[] lut = PowerLut(8, ResponseGamma);
			int count = nbImages - 1;
			long n = (long)w * h, step = n * 3;
			byte* src = Ptr(images), merged = src + count * step, mask = Ptr(ghostMask), dst = Ptr(result);
			// the merge's scale: the median ratio of its luminance to reference 0's (linear / time) where that is well exposed
			List<float> ratios = new List<float>();
			for (long k = 0; k < n; k += 1 + n / 4096)
			{
				float y = PixelLuma(src, k * 3, 3, 8, lut), r, g, b;
				FromRgbe(merged + 4 * k, out r, out g, out b);
				if (y > 0.05f && y < 0.8f)
					ratios.Add(Luminance(r, g, b) * exposureTimes[0] / y);
			}
			ratios.Sort();
			float scale = ratios.Count > 0 ? ratios[ratios.Count / 2] : 1;
			for (long k = 0; k < n; k++)
			{
				int j = 0;
				while (j < count && (mask[(j * n >> 3) + (k >> 3)] & (0x80 >> (int)(k & 7))) == 0)
					j++;
				if (j < count)
				{
					byte* p = src + j * step + k * 3;
					float t = exposureTimes[j] / scale;
					ToRgbe(lut[p[0]] / t, lut[p[1]] / t, lut[p[2]] / t, dst + 4 * k);
				}
				else
					*(uint*)(dst + 4 * k) = *(uint*)(merged + 4 * k);
				if (k % w == 0 && Cancel(callback, (float)k / n))
					return Failed;
			}
			RgbeStats(dst, n, normalizedExposures, false);
			return 0;
		}

		/// <summary>
		/// Marks (one bit a pixel, first pixel in the high bit) the pixels whose images disagree on the scene
		/// luminance (linear / deltaT; a clipped sample only bounds it) by more than 2^tolerance;
		/// tolerance = threshold when > 0, else 1 EV at strength prms[0] = 0 (normal), 0.5 EV at 1 (high)
		/// </summary>
		public static unsafe int pm_ghost_detect(float[] prms, int nbImages, int w, int h, int spp, int bps, int method, float threshold, float[] deltaT, PBuffer images, PBuffer ghostMask)
		{
			float[] lut = PowerLut(bps, ResponseGamma);
			long n = (long)w * h, size = n * spp * (bps >> 3);
			float tolerance = (float)Math.Pow(2, threshold > 0 ? threshold : 1 / (1 + prms[0]));
			byte* src = Ptr(images), mask = Ptr(ghostMask);
			for (long k = 0; k < n; k++)
			{
				float low = 0, high = float.MaxValue;
				for (int i = 0; i < nbImages; i++)
				{
					float y = PixelLuma(src + i * size, k * spp, spp, bps, lut);
					low = Math.Max(low, (y > 0.8f ? 0.8f : y < 0.002f ? 0 : y) / deltaT[i]);
					high = Math.Min(high, (y < 0.002f ? 0.002f : y > 0.8f ? float.MaxValue : y) / deltaT[i]);
				}
				int bit = 0x80 >> (int)(k & 7);
				mask[k >> 3] = (byte)(low > high * tolerance ? mask[k >> 3] | bit : mask[k >> 3] & ~bit);
			}
			return 0;
		}

		/// <summary>
		/// Per pixel and channel, the hat-weighted average of the linearised samples / deltaT, relative to the middle
		/// exposure time (all clipped: the shortest exposure); RGBE at resultOffset, normalizedExposures = minimum,
		/// maximum, average luminance
		/// </summary>
		public static unsafe int pm_hdr_merge(ProgressCallback callback, int curveType, int nbImages, int w, int h, int spp, int bps, int weightType, float[] optimCurve, float weightSpread, float[] deltaT, PBuffer images, float[] normalizedExposures, PBuffer result, long resultOffset)
		{
			float[] lut = PowerLut(bps, ResponseGamma), hat = new float[lut.Length], c = new float[3];
			float[][] value = new float[nbImages][];
			long n = (long)w * h, size = n * spp * (bps >> 3);
			int shortest = 0;
			for (int v = 0; v < hat.Length; v++)
				hat[v] = 1 - Math.Abs(2f * v / (hat.Length - 1) - 1);
			float[] sorted = (float[])deltaT.Clone();
			Array.Sort(sorted, 0, nbImages);
			float middle = sorted[nbImages / 2];
			for (int i = 0; i < nbImages; i++)
			{
				value[i] = Array.ConvertAll(lut, v => v * middle / deltaT[i]);
				if (deltaT[i] < deltaT[shortest])
					shortest = i;
			}
			byte* src = Ptr(images), dst = Ptr(result, resultOffset);
			for (long k = 0; k < n; k++)
			{
				for (int ch = 0; ch < 3; ch++)
				{
					long s = k * spp + (spp < 3 ? 0 : ch);
					float sw = 0, sv = 0;
					for (int i = 0; i < nbImages; i++)
					{
						int v = RawSample(src + i * size, s, bps);
						sw += hat[v];
						sv += hat[v] * value[i][v];
					}
					c[ch] = sw > 0 ? sv / sw : value[shortest][RawSample(src + shortest * size, s, bps)];
				}
				ToRgbe(c[0], c[1], c[2], dst + 4 * k);
				if (k % w == 0 && Cancel(callback, (float)k / n))
					return Failed;
			}
			RgbeStats(dst, n, normalizedExposures, false);
			return 0;
		}

		/// <summary>
		/// Pixels of the image and of its halved pyramid levels
		/// </summary>
		public static long pyram_len(int w, int h)
		{
			long length = (long)w * h;
			int passes = (int)(Math.Log(Math.Min(w, h)) / Math.Log(2)) - 1;
			for (int p = 0; p < passes; p++)
			{
				w = (w >> 1) + (w & 1);
				h = (h >> 1) + (h & 1);
				length += (long)w * h;
			}
			return length;
		}

		/// <summary>
		/// Translation alignment within shiftMaxX / shiftMaxY pixels (no rotation, no perspective): see tr_align
		/// </summary>
		public static int rt_align(int nbProc, int shiftMaxX, int shiftMaxY, int perspectiveCorrection, int nbImages, int w, int h, int spp, int bps, int[] shifts, PBuffer images, ProgressCallback callback)
		{
			return AlignTranslation(nbImages, w, h, spp, bps, shiftMaxX, shiftMaxY, shifts, images, callback);
		}

		/// <summary>
		/// Shifts every image in place (edges repeated) onto the middle one by the integer translation, within
		/// maxShift x the image size, that minimises the mean absolute difference of their median-scaled luma,
		/// coarse to fine; shifts = the largest x and y shifts made (the border to crop)
		/// </summary>
		public static int tr_align(float maxShift, int nbImages, int w, int h, int spp, int bps, int[] shifts, PBuffer images, ProgressCallback callback)
		{
			return AlignTranslation(nbImages, w, h, spp, bps, (int)(maxShift * w), (int)(maxShift * h), shifts, images, callback);
		}

		/// <summary>
		/// Translation alignment of the images on the middle one, as tr_align describes
		/// </summary>
		private static unsafe int AlignTranslation(int nbImages, int w, int h, int spp, int bps, int maxX, int maxY, int[] shifts, PBuffer images, ProgressCallback callback)
		{
			maxX = Math.Max(0, Math.Min(maxX, w / 2));
			maxY = Math.Max(0, Math.Min(maxY, h / 2));
			long size = (long)w * h * spp * (bps >> 3);
			int levels = 0, middle = nbImages / 2, mx = 0, my = 0;
			while ((Math.Max(maxX, maxY) >> levels) > 4 && (Math.Min(w, h) >> (levels + 1)) >= 16)
				levels++;
			byte[][] a = LumaPyramid(Ptr(images, middle * size), w, h, spp, bps, levels);
			for (int i = 0; i < nbImages; i++)
			{
				if (i == middle)
					continue;
				byte[][] b = LumaPyramid(Ptr(images, i * size), w, h, spp, bps, levels);
				int dx = 0, dy = 0;
				for (int l = levels; l >= 0; l--)
				{
					int lx = (maxX + (1 << l) - 1) >> l, ly = (maxY + (1 << l) - 1) >> l, r = l == levels ? Math.Max(lx, ly) : 1;
					int cx = Math.Max(-lx, Math.Min(lx, dx)), cy = Math.Max(-ly, Math.Min(ly, dy));
					double best = MeanAbsDiff(a[l], b[l], w >> l, h >> l, dx = cx, dy = cy);
					for (int y = Math.Max(-ly, cy - r); y <= Math.Min(ly, cy + r); y++)
						for (int x = Math.Max(-lx, cx - r); x <= Math.Min(lx, cx + r); x++)
						{
							double d = MeanAbsDiff(a[l], b[l], w >> l, h >> l, x, y);
							if (d < best)
							{
								best = d;
								dx = x;
								dy = y;
							}
						}
					if (l > 0)
					{
						dx *= 2;
						dy *= 2;
					}
				}
				ShiftImage(Ptr(images, i * size), w, h, spp * (bps >> 3), dx, dy);
				mx = Math.Max(mx, Math.Abs(dx));
				my = Math.Max(my, Math.Abs(dy));
				if (Cancel(callback, (i + 1f) / nbImages))
					return Failed;
			}
			shifts[0] = mx;
			shifts[1] = my;
			return 0;
		}

		/// <summary>
		/// Mean absolute difference between a(x, y) and b(x + dx, y + dy) over their overlap
		/// </summary>
		private static double MeanAbsDiff(byte[] a, byte[] b, int w, int h, int dx, int dy)
		{
			int x0 = Math.Max(0, -dx), x1 = Math.Min(w, w - dx), y0 = Math.Max(0, -dy), y1 = Math.Min(h, h - dy);
			long sum = 0;
			for (int y = y0; y < y1; y++)
				for (int ia = y * w, ib = (y + dy) * w + dx, x = x0; x < x1; x++)
					sum += Math.Abs(a[ia + x] - b[ib + x]);
			return (double)sum / Math.Max(1L, (long)(x1 - x0) * (y1 - y0));
		}

		/// <summary>
		/// Luma of an image scaled so that its median is 128 (gamma-encoded exposures differ by a factor),
		/// 3 x 3 box-smoothed against compression noise, and its 2 x 2 box-averaged levels
		/// </summary>
		private static unsafe byte[][] LumaPyramid(byte* p, int w, int h, int spp, int bps, int levels)
		{
			int[] hist = new int[256];
			byte[] luma = LumaBytes(p, w, h, (long)w * spp, spp, bps, hist);
			int median = 0;
			for (long sum = hist[0]; sum < luma.LongLength / 2; sum += hist[++median])
			{
			}
			float scale = 128f / Math.Max(1, median);
			byte[] l0 = new byte[luma.LongLength];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					int sum = 0, n = 0;
					for (int yy = Math.Max(0, y - 1); yy <= Math.Min(h - 1, y + 1); yy++)
						for (int xx = Math.Max(0, x - 1); xx <= Math.Min(w - 1, x + 1); xx++, n++)
							sum += luma[(long)yy * w + xx];
					l0[(long)y * w + x] = (byte)Math.Min(255f, sum * scale / n);
				}
			byte[][] pyramid = new byte[levels + 1][];
			pyramid[0] = l0;
			for (int l = 1; l <= levels; l++)
			{
				int pw = w >> (l - 1), lw = w >> l, lh = h >> l;
				byte[] s = pyramid[l - 1], d = pyramid[l] = new byte[lw * lh];
				for (int y = 0; y < lh; y++)
					for (int x = 0, i = 2 * y * pw; x < lw; x++, i += 2)
						d[y * lw + x] = (byte)((s[i] + s[i + 1] + s[i + pw] + s[i + pw + 1] + 2) >> 2);
			}
			return pyramid;
		}

		/// <summary>
		/// Moves an unpadded image in place so that pixel (x, y) takes pixel (x + dx, y + dy), edges repeated
		/// </summary>
		private static unsafe void ShiftImage(byte* p, int w, int h, int pixelBytes, int dx, int dy)
		{
			if (dx == 0 && dy == 0)
				return;
			long row = (long)w * pixelBytes;
			byte[] line = new byte[row];
			fixed (byte* t = line)
				for (int k = 0; k < h; k++)
				{
					int y = dy >= 0 ? k : h - 1 - k;
					Buffer.MemoryCopy(p + Math.Max(0, Math.Min(h - 1, y + dy)) * row, t, row, row);
					byte* d = p + y * row;
					for (int x = 0; x < w; x++)
						Buffer.MemoryCopy(t + Math.Max(0, Math.Min(w - 1, x + dx)) * pixelBytes, d + x * pixelBytes, pixelBytes, pixelBytes);
				}
		}

		/// <summary>
		/// Copies h rows of w pixels, converting bits and samples per pixel (missing colour samples repeat grey,
		/// a missing alpha is opaque); rows of the same format go through CopyRows; in place shrinking is safe
		/// </summary>
		private static unsafe void ConvertRows(byte* src, long srcRow, int bps, int spp, byte* dst, long dstRow, int bpsOut, int sppOut, int w, int h)
		{
			if (bps == bpsOut && spp == sppOut)
			{
				CopyRows(src, srcRow, dst, dstRow, (long)w * spp * (bps >> 3), h);
				return;
			}
			for (int y = 0; y < h; y++)
			{
				byte* s = src + y * srcRow, d = dst + y * dstRow;
				for (long x = 0; x < w; x++)
					for (int c = 0; c < sppOut; c++)
						SetSample(d, x * sppOut + c, bpsOut, c < spp ? GetSample(s, x * spp + c, bps) : spp < 3 ? GetSample(s, x * spp, bps) : 1);
			}
		}

		/// <summary>
		/// Luma (0..255) of every pixel of an image of rows of rowSamples samples, counted into hist
		/// </summary>
		private static unsafe byte[] LumaBytes(byte* p, int w, int h, long rowSamples, int spp, int bps, int[] hist)
		{
			float[] lut = PowerLut(bps, 1);
			byte[] luma = new byte[(long)w * h];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					hist[luma[(long)y * w + x] = (byte)(PixelLuma(p, y * rowSamples + x * spp, spp, bps, lut) * 255 + 0.5f)]++;
			return luma;
		}

		/// <summary>
		/// (v / max) ^ gamma for the 1 &lt;&lt; bps sample values v
		/// </summary>
		private static float[] PowerLut(int bps, double gamma)
		{
			float[] lut = new float[1 << bps];
			for (int v = 0; v < lut.Length; v++)
				lut[v] = (float)Math.Pow((double)v / (lut.Length - 1), gamma);
			return lut;
		}

		/// <summary>
		/// Sample i of an 8 or 16 bit buffer as stored
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static unsafe int RawSample(byte* p, long i, int bps)
		{
			return bps == 16 ? ((ushort*)p)[i] : p[i];
		}

		/// <summary>
		/// Luminance of the pixel whose first sample is i, through lut (grey when spp &lt; 3)
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static unsafe float PixelLuma(byte* p, long i, int spp, int bps, float[] lut)
		{
			return spp < 3 ? lut[RawSample(p, i, bps)] : Luminance(lut[RawSample(p, i, bps)], lut[RawSample(p, i + 1, bps)], lut[RawSample(p, i + 2, bps)]);
		}

		/// <summary>
		/// dims = minimum (positive), maximum and average (log-average when logAverage) luminance of n RGBE pixels
		/// </summary>
		private static unsafe void RgbeStats(byte* p, long n, float[] dims, bool logAverage)
		{
			float low = float.MaxValue, high = 0;
			double sum = 0;
			for (long k = 0; k < n; k++)
			{
				float r, g, b;
				FromRgbe(p + 4 * k, out r, out g, out b);
				float y = Luminance(r, g, b);
				if (y > 0)
					low = Math.Min(low, y);
				high = Math.Max(high, y);
				sum += logAverage ? Math.Log(y + 1e-9) : y;
			}
			dims[0] = low == float.MaxValue ? 0 : low;
			dims[1] = high;
			dims[2] = (float)(logAverage ? Math.Exp(sum / n) : sum / n);
		}

		/// <summary>
		/// Reports progress; true when the caller asks to stop
		/// </summary>
		private static bool Cancel(ProgressCallback callback, float amount)
		{
			int cancel = 0;
			if (callback != null)
				callback(amount, ref cancel);
			return cancel != 0;
		}
	}
}
