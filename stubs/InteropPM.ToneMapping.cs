// Stand-in for the native engine (PMLib): ToneMapping group of InteropPM.
// A global photographic operator on the log-luminance, with a local base (box-blurred log-luminance) for the Details Enhancer (1)
// and the Contrast Optimizer (3); the Tone Compressor (2) and the Tone Balancer (4) are global. Their 60 parameters:
// 0 strength 0..100, 1 detail contrast -10..10 (1, 3), 2 saturation -100..100 (1), 3 white clip %, 4 black clip %,
// 5 lighting smoothness 1..10 (1, 3), 6 gamma 0.5..2.5, 8 brightness -10..10 (2 EV each way), 12 temperature -100..100,
// 13 saturation -100..100 (2, 3, 4), 17/18 black/white luminance kept between calls (3: 18 only, 4), 19 map state,
// 20 + 10 * i + j: saturation (i = 0), temperature (1), brightness (2) of the colour j (1 Red .. 8 Magenta) -100..100,
// 51 blend opacity 0..100, 52 relative EV of the exposure to blend, 56/57 first/last column drawn.
// The mapped images the callers cache hold the local base as floats (1, 3) or the 8-bit image before colour (4).
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Hues in degrees of the colours of the colour adjustments, Red to Magenta
		/// </summary>
		private static readonly float[] HueCentres = { 0, 30, 60, 120, 180, 240, 270, 300 };

		/// <summary>
		/// Curve that leaves display samples as they are
		/// </summary>
		private static readonly float[] Identity = { 0, 1 };

		/// <summary>
		/// Camera response preview: the linear value of each of length codes, gamma 2.2 unless isLinear
		/// </summary>
		public static int CamCurve(int isLinear, int length, float[] curve)
		{
			for (int i = 0; i < length; i++)
				curve[i] = isLinear != 0 ? i / (length - 1f) : Lin(null, i / (length - 1f));
			return 0;
		}

		/// <summary>
		/// Converts an 8 or 16-bit image (BGR when isBgr is set) through the camera curve into unpadded RGBE
		/// </summary>
		public static unsafe int convert_to_rgbe(int bps, int w, int h, int spp, int rowIn, int isBgr, float[] camCurve, PBuffer source, long sourceOffset, PBuffer destination)
		{
			float[] v = Load(source, sourceOffset, w, h, bps, spp, rowIn, camCurve, isBgr != 0);
			byte* d = Ptr(destination);
			for (long i = 0; i < v.Length; i += 3)
				ToRgbe(v[i], v[i + 1], v[i + 2], d + i / 3 * 4);
			return 0;
		}

		/// <summary>
		/// RGBE exponent table: lut[e] = 2^(e - 128 + exponent)
		/// </summary>
		public static int exp_lut(float[] lut, int exponent)
		{
			for (int e = 0; e < lut.Length; e++)
				lut[e] = (float)Math.Pow(2, e - 128 + exponent);
			return 0;
		}

		/// <summary>
		/// Scratch memory the Contrast Optimizer needs after its output: none
		/// </summary>
		public static int mem4contrast_optimizer(int nbProc, InteropPMStructs.dim_param_struct dimParams, IntPtr[] extraTempLength)
		{
			// the optimizer needs no scratch memory after the output image
			extraTempLength[0] = IntPtr.Zero;
			return 0;
		}

		/// <summary>
		/// Output length of the Details Enhancer: the image, then its local base as floats (at workingBufferPointers[0])
		/// </summary>
		public static int mem4enhancer(int type, InteropPMStructs.dim_param_struct dimParams, float[] tmParams, IntPtr[] workingBufferPointers, IntPtr[] outputLength)
		{
			long image = ImageLength(dimParams);
			workingBufferPointers[0] = (IntPtr)image;
			outputLength[0] = (IntPtr)(image + (long)dimParams.wImage * dimParams.hImage * 4);
			return 0;
		}

		/// <summary>
		/// Mixes the image with the source exposure nearest the relative EV prms[52], by the opacity prms[51] %; both are in the
		/// pixel order isBGR gives
		/// </summary>
		public static unsafe int pm_blend(int nbThreads, InteropPMStructs.dim_param_struct dimParams, int nbEV, float[] prms, float[] relativeEV, PBuffer localAdjustmentMap, PBuffer sourceImages, PBuffer image)
		{
			float a = prms[51] / 100;
			if (a <= 0 || nbEV < 1 || sourceImages == null)
				return 0;
			int k = 0, spp = dimParams.spp;
			for (int i = 1; i < nbEV; i++)
				if (Math.Abs(relativeEV[i] - prms[52]) < Math.Abs(relativeEV[k] - prms[52]))
					k = i;
			byte* s = Ptr(sourceImages, k * (long)dimParams.rowIn * dimParams.hImage * (dimParams.bpsIn / 8)), d = Ptr(image);
			for (long y = 0; y < dimParams.hImage; y++)
				for (int x = 0; x < dimParams.wImage * spp; x++)
				{
					long o = y * dimParams.rowOut + x;
					float v = GetSample(s, y * dimParams.rowIn + x, dimParams.bpsIn);
					SetSample(d, o, dimParams.bpsOut, GetSample(d, o, dimParams.bpsOut) * (1 - a) + v * a);
				}
			return 0;
		}

		/// <summary>
		/// Tone Balancer: the global operator from source into mappedImage (8 bits, before colour), or mappedImage as it is when
		/// source is null; then the colour adjustments into result
		/// </summary>
		public static int pm_tm_balancer(InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, int flag, float[] tmParams, PBuffer localAdjustmentMap, PBuffer mappedImage, PBuffer source, PBuffer result)
		{
			InteropPMStructs.dim_param_struct mapped = dimParams;
			mapped.bpsOut = 8;
			mapped.isBGR = 0;
			float[] v;
			if (source != null)
			{
				v = Load(source, 0, dimParams.wImage, dimParams.hImage, dimParams.bpsIn, dimParams.spp, dimParams.rowIn, null, dimParams.isBGR != 0);
				if (optimParams.methodType != 1)
					tmParams[17] = tmParams[18] = 0;
				Render(v, null, tmParams, 4, double.NaN, ref tmParams[17], ref tmParams[18]);
				if (mappedImage != null)
					Store(v, mapped, mappedImage, 0, null, 4);
			}
			else
				v = Load(mappedImage, 0, dimParams.wImage, dimParams.hImage, 8, dimParams.spp, dimParams.rowOut, Identity, false);
			Store(v, dimParams, result, 0, tmParams, 4);
			return 0;
		}

		/// <summary>
		/// Details Enhancer: the operator with local contrast on the base kept after the output; lumParams filled
		/// </summary>
		public static unsafe int pm_tm_enhancer(int type, InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, float[] lumParams, float[] expLut, float[] camCurve, ProgressCallback callback, PBuffer source, long sourceOffset, PBuffer result, long resultOffset)
		{
			int w = dimParams.wImage, h = dimParams.hImage;
			float[] v = Load(source, sourceOffset, w, h, type == 0 ? 32 : dimParams.bpsIn, dimParams.spp, dimParams.rowIn, camCurve, dimParams.isBGR != 0);
			bool mapped = tmParams[19] == 1;
			if (!mapped || lumParams[0] <= 0)
				Stats(v, lumParams);
			float[] bas = Base(v, w, h, Radius(w, h, tmParams[5]), Ptr(result, resultOffset + ImageLength(dimParams)), mapped);
			float lo = 0, hi = 0;
			Render(v, bas, tmParams, 1, Math.Log(lumParams[0]), ref lo, ref hi);
			Store(v, dimParams, result, resultOffset, tmParams, 1);
			return Done(callback);
		}

		/// <summary>
		/// Contrast Optimizer: the operator with local contrast on a wider base kept in mappedImage; tmParams[18] kept
		/// </summary>
		public static unsafe int pm_tm_optimizer(InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, int isAlreadyMapped, PBuffer mappedImage, long mappedOffset, PBuffer source, long sourceOffset, long extraTempLength, PBuffer result, long resultOffset)
		{
			int w = dimParams.wImage, h = dimParams.hImage;
			float[] v = Load(source, sourceOffset, w, h, dimParams.bpsIn, dimParams.spp, dimParams.rowIn, null, dimParams.isBGR != 0);
			float[] bas = Base(v, w, h, Radius(w, h, 2 * tmParams[5]), Ptr(mappedImage, mappedOffset), isAlreadyMapped != 0);
			float lo = 0;
			Render(v, bas, tmParams, 3, double.NaN, ref lo, ref tmParams[18]);
			Store(v, dimParams, result, resultOffset, tmParams, 3);
			return Done(callback);
		}

		/// <summary>
		/// Pixels of a halving pyramid, rows rounded up to 16
		/// </summary>
		public static long pyram_len2(int w, int h)
		{
			// the pixels of the halved levels, rows rounded up to 16
			for (long n = 0; ; w = (w + 1) / 2, h = (h + 1) / 2)
			{
				n += (long)((w + 15) & ~15) * h;
				if (w <= 1 && h <= 1)
					return n;
			}
		}

		/// <summary>
		/// Luminance statistics of an RGBE image into lumParams
		/// </summary>
		public static int TM2init(int w, int h, float[] expLut, PBuffer source, float[] lumParams)
		{
			Stats(Load(source, 0, w, h, 32, 4, 0, null, false), lumParams);
			return 0;
		}

		/// <summary>
		/// Tone Compressor: the global operator on an RGBE image, anchored on lumParams[0]
		/// </summary>
		public static int ToneMapSimple(InteropPMStructs.dim_param_struct dimParams, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, float[] lumParams, float[] expLut, InteropPMStructs.optim_param_struct optimParams, PBuffer source, long sourceOffset, PBuffer result, long resultOffset)
		{
			float[] v = Load(source, sourceOffset, dimParams.wImage, dimParams.hImage, 32, 4, 0, null, false);
			float lo = 0, hi = 0;
			Render(v, null, tmParams, 2, lumParams != null && lumParams[0] > 0 ? Math.Log(lumParams[0]) : double.NaN, ref lo, ref hi);
			Store(v, dimParams, result, resultOffset, tmParams, 2);
			return 0;
		}

		/// <summary>
		/// Bytes of the output image of dim
		/// </summary>
		private static long ImageLength(InteropPMStructs.dim_param_struct dim)
		{
			return (long)dim.rowOut * dim.hImage * (dim.bpsOut / 8);
		}

		/// <summary>
		/// Reports the call done to the progress callback
		/// </summary>
		private static int Done(ProgressCallback callback)
		{
			int cancel = 0;
			if (callback != null)
				callback(1, ref cancel);
			return 0;
		}

		/// <summary>
		/// Linear value of a sample in [0, 1] through a camera curve; gamma 2.2 without one
		/// </summary>
		private static float Lin(float[] curve, float v)
		{
			if (curve == null || curve.Length < 2)
				return (float)Math.Pow(v, 2.2);
			float f = v * (curve.Length - 1);
			int i = Math.Min((int)f, curve.Length - 2);
			return curve[i] + (curve[i + 1] - curve[i]) * (f - i);
		}

		/// <summary>
		/// Linear RGB, 3 floats a pixel, of h rows: RGBE when bps is 32, else samples in rows of row samples, through curve, BGR when swap
		/// </summary>
		private static unsafe float[] Load(PBuffer src, long off, int w, int h, int bps, int spp, int row, float[] curve, bool swap)
		{
			float[] v = new float[(long)w * h * 3];
			byte* s = Ptr(src, off);
			for (long y = 0, i = 0; y < h; y++)
				for (int x = 0; x < w; x++, i += 3)
					if (bps >= 32)
						FromRgbe(s + i / 3 * 4, out v[i], out v[i + 1], out v[i + 2]);
					else
						for (int c = 0; c < 3; c++)
							v[i + c] = Lin(curve, GetSample(s, y * row + x * spp + Math.Min(swap ? 2 - c : c, spp - 1), bps));
			return v;
		}

		/// <summary>
		/// Luminance of pixel i of linear RGB
		/// </summary>
		private static float Lum(float[] v, long i)
		{
			return Luminance(v[3 * i], v[3 * i + 1], v[3 * i + 2]) + 1e-9f;
		}

		/// <summary>
		/// Value at quantile q of up to 65536 values sampled evenly from a
		/// </summary>
		private static float Pct(float[] a, double q)
		{
			int step = Math.Max(1, a.Length / 65536);
			float[] s = new float[(a.Length + step - 1) / step];
			for (int i = 0; i < s.Length; i++)
				s[i] = a[(long)i * step];
			Array.Sort(s);
			return s[(int)Math.Max(0, Math.Min(s.Length - 1, q * (s.Length - 1)))];
		}

		/// <summary>
		/// Log-average, minimum, maximum and 99.5th percentile luminance into lum[0], [1], [2] and [6]
		/// </summary>
		private static void Stats(float[] v, float[] lum)
		{
			float[] l = new float[v.Length / 3];
			double sum = 0;
			lum[1] = float.MaxValue;
			lum[2] = 0;
			for (int i = 0; i < l.Length; i++)
			{
				l[i] = Lum(v, i);
				sum += Math.Log(l[i]);
				lum[1] = Math.Min(lum[1], l[i]);
				lum[2] = Math.Max(lum[2], l[i]);
			}
			lum[0] = (float)Math.Exp(sum / l.Length);
			lum[6] = Pct(l, 0.995);
		}

		/// <summary>
		/// Radius in pixels of the local base: smoothness percent of the smaller side
		/// </summary>
		private static int Radius(int w, int h, float smoothness)
		{
			return Math.Max(1, (int)(Math.Min(w, h) * Math.Max(1, smoothness) / 100));
		}

		/// <summary>
		/// The local base, log-luminance box-filtered twice with radius r: read from map when reuse, else computed and kept in map
		/// </summary>
		private static unsafe float[] Base(float[] v, int w, int h, int r, byte* map, bool reuse)
		{
			float[] b = new float[(long)w * h];
			float* m = (float*)map;
			for (int i = 0; i < b.Length; i++)
				b[i] = reuse ? m[i] : (float)Math.Log(Lum(v, i));
			if (reuse)
				return b;
			for (int k = 0; k < 2; k++)
			{
				Box(b, w, h, r, 1, w);
				Box(b, h, w, r, w, 1);
			}
			for (int i = 0; i < b.Length; i++)
				m[i] = b[i];
			return b;
		}

		/// <summary>
		/// Box filter of radius r along lines of len values step apart, the lines lineStep apart; edges repeated
		/// </summary>
		private static void Box(float[] a, int len, int lines, int r, int step, int lineStep)
		{
			float[] t = new float[len];
			for (long k = 0; k < lines; k++)
			{
				long o = k * lineStep;
				double s = 0;
				for (int i = -r; i <= r; i++)
					s += a[o + Math.Max(0, Math.Min(len - 1, i)) * (long)step];
				for (int i = 0; i < len; i++)
				{
					t[i] = (float)(s / (2 * r + 1));
					s += a[o + Math.Min(len - 1, i + r + 1) * (long)step] - a[o + Math.Max(0, i - r) * (long)step];
				}
				for (int i = 0; i < len; i++)
					a[o + i * (long)step] = t[i];
			}
		}

		/// <summary>
		/// Tone maps linear RGB in place to display values. The log-luminance is compressed by the strength about the log-average la
		/// (computed when NaN); a photographic curve puts the white luminance hi at 1 and the black luminance lo at 0 (relative to the
		/// log-average; found from the clip percentages when not positive); the local contrast to the base, when given, is added;
		/// then gamma, colour ratios kept
		/// </summary>
		private static void Render(float[] v, float[] bas, float[] p, int m, double la, ref float lo, ref float hi)
		{
			int n = v.Length / 3;
			float[] t = new float[n];
			double c = Math.Max(0, Math.Min(0.95, p[0] / 100 * (m == 2 ? 0.6 : 0.8))), sum = 0;
			double local = bas == null ? 0 : Math.Max(0, c + p[0] / 200 + p[1] / 10);
			for (int i = 0; i < n; i++)
				sum += t[i] = (float)Math.Log(Lum(v, i));
			if (double.IsNaN(la))
				la = sum / n;
			for (int i = 0; i < n; i++)
				t[i] = (float)(la + (t[i] - la) * (1 - c));
			if (hi <= 0)
				hi = (float)Math.Exp(Pct(t, 1 - p[3] / 100) - la);
			if (lo <= 0)
				lo = (float)Math.Exp(Pct(t, p[4] / 100) - la);
			double key = 0.18 * Math.Pow(2, p[8] / 5), white = Math.Max(1e-6, hi * key), g = 1 / (2.2 * (p[6] > 0 ? p[6] : 1));
			double black = p[4] > 0 ? Curve(lo * key, white) : 0;
			for (int i = 0; i < n; i++)
			{
				double l = Lum(v, i), e = t[i] + (bas == null ? 0 : (Math.Log(l) - bas[i]) * local);
				l = Math.Max(0, (Curve(Math.Exp(e - la) * key, white) - black) / (1 - black)) / l;
				for (int k = 3 * i; k < 3 * i + 3; k++)
					v[k] = (float)Math.Pow(v[k] * l, g);
			}
		}

		/// <summary>
		/// Photographic curve taking the scaled luminance white to 1
		/// </summary>
		private static double Curve(double l, double white)
		{
			return l * (1 + l / (white * white)) / (1 + l);
		}

		/// <summary>
		/// Saturation, temperature and brightness of a display pixel: the global ones and those of the colours near its hue
		/// </summary>
		private static void Colour(ref float r, ref float g, ref float b, float[] p, int m)
		{
			float s = p[m == 1 ? 2 : 13] / 100, t = p[12] / 100, k = 1;
			float max = Math.Max(r, Math.Max(g, b)), ch = max - Math.Min(r, Math.Min(g, b));
			if (ch > 0)
			{
				float hue = max == r ? 60 * (g - b) / ch : (max == g ? 120 + 60 * (b - r) / ch : 240 + 60 * (r - g) / ch);
				for (int j = 0; j < 8; j++)
				{
					float dh = Math.Abs(hue - HueCentres[j]), wgt = Math.Max(0, 1 - Math.Min(dh, 360 - dh) / 45) * Math.Min(1, 2 * ch);
					s += wgt * p[21 + j] / 100;
					t += wgt * p[31 + j] / 100;
					k += wgt * p[41 + j] / 200;
				}
			}
			float y = Luminance(r, g, b);
			s = Math.Max(0, 1 + s);
			r = (y + (r - y) * s) * k * (1 + 0.2f * t);
			g = (y + (g - y) * s) * k;
			b = (y + (b - y) * s) * k * (1 - 0.2f * t);
		}

		/// <summary>
		/// Writes display RGB as dim's output (bpsOut, rowOut, spp, BGR when isBGR), through Colour when p is given,
		/// columns p[56] to p[57] when p[57] is set
		/// </summary>
		private static unsafe void Store(float[] v, InteropPMStructs.dim_param_struct dim, PBuffer dst, long off, float[] p, int m)
		{
			byte* o = Ptr(dst, off);
			int x0 = 0, x1 = dim.wImage - 1, bps = dim.bpsOut, sw = dim.isBGR != 0 ? 2 : 0;
			if (p != null && p[57] > 0)
			{
				x0 = Math.Max(0, (int)p[56]);
				x1 = Math.Min(x1, (int)p[57]);
			}
			for (long y = 0; y < dim.hImage; y++)
				for (int x = x0; x <= x1; x++)
				{
					long i = (y * dim.wImage + x) * 3, q = y * dim.rowOut + x * dim.spp;
					float r = v[i], g = v[i + 1], b = v[i + 2];
					if (p != null)
						Colour(ref r, ref g, ref b, p, m);
					if (dim.spp < 3)
					{
						SetSample(o, q, bps, Luminance(r, g, b));
						continue;
					}
					SetSample(o, q + sw, bps, r);
					SetSample(o, q + 1, bps, g);
					SetSample(o, q + 2 - sw, bps, b);
					if (dim.spp > 3)
						SetSample(o, q + 3, bps, 1);
				}
		}
	}
}
