// Stand-in for the native engine (PMLib): Processors group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Chromatic aberration: the red and blue planes rescaled about the centre to best meet green
		/// </summary>
		public static unsafe int ca_correct(int w, int h, int bytesPerRow, int bps, PBuffer work, PBuffer image, int debugMode, PBuffer destination)
		{
			try
			{
				int spp = bps == 32 ? 3 : bytesPerRow / (w * (bps >> 3));
				float[] a = LoadFloats(Ptr(image), w, h, bytesPerRow, spp, bps);
				int ch = a.Length / w / h;
				float cx = (w - 1) / 2f, cy = (h - 1) / 2f;
				float[] src = (float[])a.Clone();
				for (int c = 0; c < 3 && ch >= 3; c += 2)
				{
					float best = 1;
					double bestErr = double.MaxValue;
					for (int k = -8; k <= 8; k++)
					{
						float s = 1 + k * 0.0005f;
						double err = 0;
						for (int y = 0; y < h; y += 3)
							for (int x = 0; x < w; x += 3)
								err += Math.Abs(Bilinear(src, w, h, ch, c, cx + (x - cx) * s, cy + (y - cy) * s) - src[(y * w + x) * ch + 1]);
						if (err < bestErr)
						{
							bestErr = err;
							best = s;
						}
					}
					for (int y = 0; y < h; y++)
						for (int x = 0; x < w; x++)
							a[(y * w + x) * ch + c] = Bilinear(src, w, h, ch, c, cx + (x - cx) * best, cy + (y - cy) * best);
				}
				StoreFloats(a, Ptr(destination), w, h, bytesPerRow, spp, bps);
				return 0;
			}
			catch (OutOfMemoryException)
			{
				return OutOfMemory;
			}
		}

		/// <summary>
		/// Four exposures (-2, -1, 0, +1 EV) of a linear image, one after the other in destination with the source's row stride:
		/// levels from the black point (blackPointPct tenths of a percent of full scale) to the white point (percent), 1 / gamma,
		/// saturation in percent
		/// </summary>
		public static unsafe int createFakeExposures(int nbThreads, int w, int h, int spp, int isBgr, int rowStride, int bpsIn, int bpsOut, float blackPointPct, float whitePointPct, float gamma, float saturationPct, PBuffer source, PBuffer destination, ProgressCallback callback)
		{
			float[] a = LoadFloats(Ptr(source), w, h, RowBytes(rowStride, w, bpsIn), spp, bpsIn);
			float[] o = new float[a.Length];
			float black = blackPointPct / 1000f, white = whitePointPct / 100f, g = 1 / gamma;
			for (int e = 0; e < 4; e++)
			{
				float gain = (float)Math.Pow(2, e - 2);
				for (int i = 0; i < a.Length; i += spp)
				{
					for (int c = 0; c < spp; c++)
						o[i + c] = (float)Math.Pow(Math.Min(1, Math.Max(0, (a[i + c] * gain - black) / (white - black))), g);
					if (spp >= 3)
						Saturate(o, i, saturationPct / 100f, isBgr != 0);
				}
				StoreFloats(o, Ptr(destination, destination.Length / 4 * e), w, h, RowBytes(rowStride, w, bpsOut), spp, bpsOut);
				if (Cancel(callback, (e + 1) / 4f))
					return Failed;
			}
			return 0;
		}

		/// <summary>
		/// Noise reduction: the image moved towards its 3 x 3 box average by strength percent
		/// </summary>
		public static unsafe int Denoise1(int strength, int w, int h, int rowStride, int spp, int bps, PBuffer image, PBuffer destination)
		{
			try
			{
				long row = RowBytes(rowStride, w, bps);
				float[] a = LoadFloats(Ptr(image), w, h, row, spp, bps);
				UnsharpMask(a, w, h, a.Length / w / h, -Math.Min(100, Math.Max(0, strength)) / 100f, 1, -1);
				StoreFloats(a, Ptr(destination), w, h, row, spp, bps);
				return 1;
			}
			catch (OutOfMemoryException)
			{
				return OutOfMemory;
			}
		}

		/// <summary>
		/// Hue, saturation and lightness of each pixel, one byte each (hue 0-255 for 0-360 degrees); isBgr 1: pixels are BGR
		/// </summary>
		public static unsafe int get_hsl(int nbThreads, int w, int h, int spp, int isBgr, int rowStride, int bps, PBuffer source, PBuffer hslMap)
		{
			float[] a = LoadFloats(Ptr(source), w, h, RowBytes(rowStride, w, bps), spp, bps);
			byte* m = Ptr(hslMap);
			for (int p = 0; p < w * h; p++)
			{
				m[p * 3] = (byte)(Hsl(a, p * spp, spp, isBgr != 0, out float s, out float l) * 256 / 360);
				m[p * 3 + 1] = (byte)(255 * s + 0.5f);
				m[p * 3 + 2] = (byte)(255 * l + 0.5f);
			}
			return 1;
		}

		/// <summary>
		/// Post-processing in place: the 16-bit curve, saturation per hue (read from the HSL map) and unsharp mask
		/// </summary>
		public static unsafe int post_adj(int nbThreads, int w, int h, int spp, int isBgr, int rowStride, int bps, ushort[] lut16, float[] saturationAdjustments, float[] sharpenParams, PBuffer hslMap, PBuffer image)
		{
			long row = RowBytes(rowStride, w, bps);
			float[] a = LoadFloats(Ptr(image), w, h, row, spp, bps);
			for (int p = 0; p < w * h; p++)
			{
				int i = p * spp;
				for (int c = 0; c < spp && lut16 != null; c++)
					a[i + c] = lut16[(int)(a[i + c] * (lut16.Length - 1) + 0.5f)] / 65535f;
				if (spp >= 3 && saturationAdjustments != null)
				{
					float hue = hslMap != null ? Ptr(hslMap)[p * 3] * 360f / 256 : Hsl(a, i, spp, isBgr != 0, out _, out _);
					Saturate(a, i, Math.Max(0, 1 + saturationAdjustments[(int)hue % saturationAdjustments.Length]), isBgr != 0);
				}
			}
			if (sharpenParams != null && sharpenParams[0] > 0)
				UnsharpMask(a, w, h, spp, sharpenParams[0] - 1, sharpenParams[1], sharpenParams[2] / 255);
			StoreFloats(a, Ptr(image), w, h, row, spp, bps);
			return 0;
		}

		/// <summary>
		/// Mirror ball (RGBE) to a 2w x h panorama
		/// </summary>
		public static unsafe int remap_hdr(int interpolation, int w, int h, PBuffer source, PBuffer destination)
		{
			float[] o = Unwrap(interpolation, LoadFloats(Ptr(source), w, h, 4L * w, 3, 32), w, h, 3);
			StoreFloats(o, Ptr(destination), 2 * w, h, 8L * w, 3, 32);
			return 0;
		}

		/// <summary>
		/// Mirror ball (8 or 16 bits) to a 2w x h panorama
		/// </summary>
		public static unsafe int remap_ldr(int interpolation, int bps, int w, int h, int rowStrideIn, int rowStrideOut, int spp, PBuffer source, PBuffer destination)
		{
			float[] o = Unwrap(interpolation, LoadFloats(Ptr(source), w, h, RowBytes(rowStrideIn, w, bps), spp, bps), w, h, spp);
			StoreFloats(o, Ptr(destination), 2 * w, h, RowBytes(rowStrideOut, w, bps), spp, bps);
			return 0;
		}

		/// <summary>
		/// The trial watermark stays: nothing is removed
		/// </summary>
		public static int RemoveWatermark(int w, int h, int rowStride, int spp, int bps, string datFileName, PBuffer image)
		{
			return 0;
		}

		/// <summary>
		/// Rotation (degrees) and vertical/horizontal perspective about the centre, bilinear; writes the largest inner crop
		/// of the image's aspect, rows unpadded, and its size into cropSize
		/// </summary>
		public static unsafe int straightenImage(int nbThreads, float verticalPerspective, float horizontalPerspective, float rotation, int w, int h, int rowStride, int spp, int bps, int[] cropSize, PBuffer source, PBuffer destination)
		{
			float[] a = LoadFloats(Ptr(source), w, h, RowBytes(rowStride, w, bps), spp, bps);
			float cs = (float)Math.Cos(rotation * Math.PI / 180), sn = (float)Math.Sin(rotation * Math.PI / 180), hw = w / 2f, hh = h / 2f;
			void Map(float u, float v, out float xs, out float ys)
			{
				float ru = cs * u - sn * v, rv = sn * u + cs * v;
				xs = ru * (1 + verticalPerspective * rv / hh);
				ys = rv * (1 + horizontalPerspective * ru / hw);
			}
			bool Inside(float s)
			{
				for (int i = 0; i <= 32; i++)
					for (int e = 0; e < 4; e++)
					{
						float t = (i / 16f - 1) * s, u = e < 2 ? t * hw : (e == 2 ? s : -s) * hw, v = e < 2 ? (e == 0 ? s : -s) * hh : t * hh;
						Map(u, v, out float xs, out float ys);
						if (Math.Abs(xs) > hw + 1e-3f || Math.Abs(ys) > hh + 1e-3f)
							return false;
					}
				return true;
			}
			float lo = 0, hi = 1;
			for (int k = 0; k < 24; k++)
			{
				if (Inside((lo + hi) / 2))
					lo = (lo + hi) / 2;
				else
					hi = (lo + hi) / 2;
			}
			int cw = Math.Max(1, (int)(lo * w + 0.5f)), ch = Math.Max(1, (int)(lo * h + 0.5f));
			float[] o = new float[(long)cw * ch * spp];
			for (int y = 0; y < ch; y++)
				for (int x = 0; x < cw; x++)
				{
					Map(x + 0.5f - cw / 2f, y + 0.5f - ch / 2f, out float xs, out float ys);
					for (int c = 0; c < spp; c++)
						o[(y * cw + x) * spp + c] = Bilinear(a, w, h, spp, c, xs + hw - 0.5f, ys + hh - 0.5f);
				}
			StoreFloats(o, Ptr(destination), cw, ch, RowBytes(cw * spp, cw, bps), spp, bps);
			cropSize[0] = cw;
			cropSize[1] = ch;
			return 0;
		}

		/// <summary>
		/// Mirror ball (the ball filling the image) to a 2w x h panorama whose centre column looks at the ball's centre;
		/// rows: 0 latitude-longitude, 1 cylindrical (tangent, to 70 degrees), 2 stereographic (Gall)
		/// </summary>
		private static float[] Unwrap(int type, float[] a, int w, int h, int ch)
		{
			float[] o = new float[2L * w * h * ch];
			float r = Math.Min(w, h) / 2f;
			for (int y = 0; y < h; y++)
			{
				double yn = 1 - 2 * (y + 0.5) / h;
				double lat = type == 1 ? Math.Atan(2.75 * yn) : (type == 2 ? 2 * Math.Atan(yn) : yn * Math.PI / 2);
				for (int x = 0; x < 2 * w; x++)
				{
					double lon = ((x + 0.5) / w - 1) * Math.PI;
					double dx = Math.Cos(lat) * Math.Sin(lon), dy = Math.Sin(lat), dz = Math.Cos(lat) * Math.Cos(lon) + 1;
					double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
					for (int c = 0; c < ch; c++)
						o[((long)y * 2 * w + x) * ch + c] = Bilinear(a, w, h, ch, c, (float)(w / 2f + r * dx / len - 0.5), (float)(h / 2f - r * dy / len - 0.5));
				}
			}
			return o;
		}

		/// <summary>
		/// Bytes of a row: RGBE rows are unpadded, 8/16-bit rows hold rowStride samples
		/// </summary>
		private static long RowBytes(int rowStride, int w, int bps)
		{
			return bps == 32 ? 4L * w : (long)rowStride * (bps >> 3);
		}

		/// <summary>
		/// Reads an 8/16-bit image (spp samples a pixel) or an RGBE image (bps 32, three floats a pixel) into floats
		/// </summary>
		private static unsafe float[] LoadFloats(byte* p, int w, int h, long rowBytes, int spp, int bps)
		{
			int ch = bps == 32 ? 3 : spp;
			float[] a = new float[(long)w * h * ch], v = new float[8];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Load(p + y * rowBytes, x, spp, bps, v);
					Array.Copy(v, 0, a, (y * w + x) * ch, ch);
				}
			return a;
		}

		/// <summary>
		/// Writes floats as an 8/16-bit or RGBE image (the layouts of LoadFloats)
		/// </summary>
		private static unsafe void StoreFloats(float[] a, byte* p, int w, int h, long rowBytes, int spp, int bps)
		{
			int ch = bps == 32 ? 3 : spp;
			float[] v = new float[8];
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Array.Copy(a, (y * w + x) * ch, v, 0, ch);
					Store(p + y * rowBytes, x, spp, bps, v);
				}
		}

		/// <summary>
		/// Box filter of radius r over an interleaved image of ch channels, plane by plane
		/// </summary>
		private static float[] BoxFilter(float[] a, int w, int h, int ch, int r)
		{
			float[] o = new float[a.Length], t = new float[w * h];
			for (int c = 0; c < ch; c++)
			{
				for (int i = 0; i < t.Length; i++)
					t[i] = a[i * ch + c];
				Box(t, w, h, r, 1, w);
				Box(t, h, w, r, w, 1);
				for (int i = 0; i < t.Length; i++)
					o[i * ch + c] = t[i];
			}
			return o;
		}

		/// <summary>
		/// Unsharp mask in place: adds amount times the difference to a box blur where it exceeds threshold (a negative amount smooths)
		/// </summary>
		private static void UnsharpMask(float[] a, int w, int h, int ch, float amount, float radius, float threshold)
		{
			float[] b = BoxFilter(a, w, h, ch, Math.Max(1, (int)(radius + 0.5f)));
			for (int i = 0; i < a.Length; i++)
				if (Math.Abs(a[i] - b[i]) > threshold)
					a[i] += amount * (a[i] - b[i]);
		}

		/// <summary>
		/// Bilinear sample of channel c at (x, y) of an interleaved image, coordinates clamped to the image
		/// </summary>
		private static float Bilinear(float[] a, int w, int h, int ch, int c, float x, float y)
		{
			x = Math.Max(0, Math.Min(w - 1, x));
			y = Math.Max(0, Math.Min(h - 1, y));
			int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
			float fx = x - x0, fy = y - y0;
			float t = a[(y0 * w + x0) * ch + c] * (1 - fx) + a[(y0 * w + x1) * ch + c] * fx;
			float b = a[(y1 * w + x0) * ch + c] * (1 - fx) + a[(y1 * w + x1) * ch + c] * fx;
			return t + fy * (b - t);
		}

		/// <summary>
		/// Scales the colour of pixel i (three samples from index i, BGR when bgr) about its luminance by k
		/// </summary>
		private static void Saturate(float[] a, int i, float k, bool bgr = false)
		{
			float l = bgr ? Luminance(a[i + 2], a[i + 1], a[i]) : PixelLum(a, i, 3);
			for (int c = 0; c < 3; c++)
				a[i + c] = l + (a[i + c] - l) * k;
		}

		/// <summary>
		/// Hue in degrees [0, 360), saturation and lightness in [0, 1] of the pixel at index i (BGR when bgr)
		/// </summary>
		private static float Hsl(float[] a, int i, int spp, bool bgr, out float s, out float l)
		{
			float r = a[i], g = a[i], b = a[i];
			if (spp >= 3)
			{
				r = a[i + (bgr ? 2 : 0)];
				g = a[i + 1];
				b = a[i + (bgr ? 0 : 2)];
			}
			float max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
			l = max - d / 2;
			s = d <= 0 ? 0 : Math.Min(1, d / (1 - Math.Abs(2 * l - 1) + 1e-6f));
			if (d <= 0)
				return 0;
			float hue = max == r ? (g - b) / d : (max == g ? 2 + (b - r) / d : 4 + (r - g) / d);
			return (hue * 60 + 360) % 360;
		}

		/// <summary>
		/// Luminance of the pixel at index i of an interleaved image (the sample itself when grey)
		/// </summary>
		private static float PixelLum(float[] a, int i, int spp)
		{
			return spp >= 3 ? Luminance(a[i], a[i + 1], a[i + 2]) : a[i];
		}
	}
}
