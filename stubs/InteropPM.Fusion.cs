// Stand-in for the native engine (PMLib): Fusion group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		/// <summary>
		/// Exposure fusion: per pixel, the images averaged with their well-exposedness weights
		/// </summary>
		public static unsafe int Average(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer images, PBuffer result, long resultOffset)
		{
			FusionInput s = new FusionInput(nbImages, dimParams, images, localMapOffset);
			return FusionOut(FuseImages(s, s.All, null, 0.5f), dimParams, result, resultOffset);
		}

		/// <summary>
		/// Converts rows of 16-bit samples (rowIn samples a row) into rows of rowOut samples at bpsOut
		/// </summary>
		public static unsafe int copyAndConvertImageRows(int w, int h, int rowIn, int rowOut, int spp, int bpsOut, int flags, PBuffer source, PBuffer destination)
		{
			StoreFloats(LoadFloats(Ptr(source), w, h, rowIn * 2L, spp, 16), Ptr(destination), w, h, RowBytes(rowOut, w, bpsOut), spp, bpsOut);
			return 0;
		}

		/// <summary>
		/// Fusion of the two images fusionParams[0] and [1] choose (the darkest and brightest when they do not differ)
		/// </summary>
		public static unsafe int HS2images(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer images, PBuffer result, long resultOffset)
		{
			int i1 = (int)fusionParams[0], i2 = (int)fusionParams[1];
			if (i1 == i2 || Math.Min(i1, i2) < 0 || Math.Max(i1, i2) >= nbImages)
			{
				i1 = 0;
				i2 = nbImages - 1;
			}
			FusionInput s = new FusionInput(nbImages, dimParams, images, localMapOffset);
			return FusionOut(FuseImages(s, new[] { i1, i2 }, null, 0.5f), dimParams, result, resultOffset);
		}

		/// <summary>
		/// Automatic fusion: the weighted fusion with its levels stretched between the 0.1% darkest and brightest pixels
		/// </summary>
		public static unsafe int HSAuto(int nbImages, int w, int h, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer work, long workOffset, PBuffer images, PBuffer result, long resultOffset)
		{
			InteropPMStructs.dim_param_struct d = new InteropPMStructs.dim_param_struct { bpsIn = bpsIn, bpsOut = bpsOut, hImage = h, wImage = w, isBGR = rgb2bgr, rowIn = w * spp, rowOut = rowOut, spp = spp };
			FusionInput s = new FusionInput(nbImages, d, images, 0);
			float[] a = FuseImages(s, s.All, null, 0.5f);
			Stretch(a, spp, 0.1f, 0.1f);
			return FusionOut(a, d, result, resultOffset);
		}

		/// <summary>
		/// Intensive fusion: the weight maps, sharpened by the strength (fusionParams[0]), box filtered over the radius
		/// (fusionParams[2]), then the midtone and saturation of the settings
		/// </summary>
		public static unsafe int HSIntensive(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer work, long workOffset, PBuffer images, PBuffer result, long resultOffset)
		{
			FusionInput s = new FusionInput(nbImages, dimParams, images, localMapOffset);
			float[][] maps = new float[nbImages][];
			float power = 1 + Math.Max(0, fusionParams[0]) / 10;
			for (int k = 0; k < nbImages; k++)
			{
				maps[k] = new float[s.W * s.H];
				for (int p = 0; p < maps[k].Length; p++)
					maps[k][p] = (float)Math.Pow(FusionWeight(s.Lum(k, p), 0.5f), power);
				maps[k] = BoxFilter(maps[k], s.W, s.H, 1, Math.Max(1, (int)fusionParams[2]));
			}
			float[] a = FuseImages(s, s.All, maps, 0.5f);
			FusionTone(a, s.Spp, fusionParams);
			return FusionOut(a, dimParams, result, resultOffset);
		}

		/// <summary>
		/// Working memory the fusion needs after its output pyramid: none, pm_fusion5 keeps its maps itself
		/// </summary>
		public static int mem4fusion(int mode, int nbImages, InteropPMStructs.dim_param_struct dimParams, int p1, int p2, IntPtr[] pyramidLength)
		{
			pyramidLength[0] = IntPtr.Zero;
			return 0;
		}

		/// <summary>
		/// Adjusted fusion (HSAdjust), written as unpadded 16-bit rows in the images' sample order: the weighted fusion about the blending point ([1]),
		/// then accentuation of local contrast ([0]), shadows ([2]), midtone ([6]) and saturation ([13]), black and white
		/// clip in percent ([5], [4]) and sharpness ([8]); 0 is neutral for each. Returns 0: the caller converts the rows
		/// </summary>
		public static unsafe int pm_fusion5(InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] adjustParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, int p1, int p2, int localMapType, float value, float[] unknownNullArgument, PBuffer work, long workOffset, PBuffer images, int[] indexFixedExpo, PBuffer ghostMask, long pyramidLength, PBuffer result, long resultOffset)
		{
			float[] q = adjustParams;
			FusionInput s = new FusionInput(nbImages, dimParams, images, localMapOffset);
			float[] a = FuseImages(s, s.All, null, 0.5f + Math.Min(10, Math.Max(-10, q[1])) * 0.02f);
			if (Cancel(callback, 0.5f))
				return Failed;
			int n = s.W * s.H, spp = s.Spp;
			float[] lum = new float[n];
			for (int p = 0; p < n; p++)
				lum[p] = PixelLum(a, p * spp, spp);
			float[] blur = BoxFilter(lum, s.W, s.H, 1, Math.Max(2, Math.Max(s.W, s.H) / 32));
			float accent = Math.Min(10, Math.Max(0, q[0])) / 10, shadows = Math.Min(10, Math.Max(-10, q[2])) / 5;
			for (int i = 0; i < a.Length; i++)
			{
				float v = a[i] + accent * (lum[i / spp] - blur[i / spp]);
				v = Math.Max(0, v);
				a[i] = v + shadows * v * (1 - v) * (1 - v);
			}
			FusionTone(a, spp, q);
			Stretch(a, spp, q[5], q[4]);
			if (q[8] > 0)
				UnsharpMask(a, s.W, s.H, spp, Math.Min(10, q[8]) / 10, 1, 0);
			StoreFloats(a, Ptr(result, resultOffset), s.W, s.H, 2L * s.W * spp, spp, 16);
			Cancel(callback, 1);
			return 0;
		}

		/// <summary>
		/// Images of a fusion call: NbImages images of equal size one after the other, rowIn samples a row, BGR when isBGR
		/// </summary>
		private sealed unsafe class FusionInput
		{
			public readonly byte* Data;
			public readonly long Step, Y0;
			public readonly int W, H, Spp, Bps, Row, Red;
			public readonly int[] All;

			public FusionInput(int nbImages, InteropPMStructs.dim_param_struct d, PBuffer images, long localMapOffset)
			{
				Data = Ptr(images);
				W = d.wImage;
				H = d.hImage;
				Spp = d.spp;
				Bps = d.bpsIn;
				Row = d.rowIn;
				Red = d.isBGR != 0 ? 2 : 0;
				long rowBytes = (long)Row * (Bps >> 3);
				Step = images.Length / nbImages / rowBytes * rowBytes;
				Y0 = localMapOffset / (2L * W);
				All = new int[nbImages];
				for (int k = 0; k < nbImages; k++)
					All[k] = k;
			}

			/// <summary>
			/// Sample c of pixel p (of the rows processed) of image k, in [0, 1]
			/// </summary>
			public float At(int k, int p, int c)
			{
				return GetSample(Data + k * Step, (Y0 + p / W) * Row + (p % W) * Spp + c, Bps);
			}

			/// <summary>
			/// Luminance of pixel p of image k
			/// </summary>
			public float Lum(int k, int p)
			{
				return Spp >= 3 ? Luminance(At(k, p, Red), At(k, p, 1), At(k, p, 2 - Red)) : At(k, p, 0);
			}
		}

		/// <summary>
		/// Well-exposedness weight of a luminance: exp(-(v - mid)^2 / 0.08)
		/// </summary>
		private static float FusionWeight(float v, float mid)
		{
			return (float)Math.Exp(-(v - mid) * (v - mid) / 0.08) + 1e-6f;
		}

		/// <summary>
		/// Per pixel weighted average of the chosen images: weights from maps (one per image) or from the pixel's well-exposedness
		/// </summary>
		private static float[] FuseImages(FusionInput s, int[] chosen, float[][] maps, float mid)
		{
			float[] o = new float[(long)s.W * s.H * s.Spp];
			for (int p = 0; p < s.W * s.H; p++)
			{
				float sum = 0;
				foreach (int k in chosen)
				{
					float wt = maps != null ? maps[k][p] : FusionWeight(s.Lum(k, p), mid);
					sum += wt;
					for (int c = 0; c < s.Spp; c++)
						o[p * s.Spp + c] += wt * s.At(k, p, c);
				}
				for (int c = 0; c < s.Spp; c++)
					o[p * s.Spp + c] /= sum;
			}
			return o;
		}

		/// <summary>
		/// Midtone (params[6], a gamma of 2^(-v/10)) and colour saturation (params[13], percent added) of a fusion
		/// </summary>
		private static void FusionTone(float[] a, int spp, float[] prms)
		{
			float g = (float)Math.Pow(2, -prms[6] / 10);
			for (int i = 0; i < a.Length; i += spp)
			{
				for (int c = 0; c < spp; c++)
					a[i + c] = (float)Math.Pow(Math.Max(0, a[i + c]), g);
				if (spp >= 3)
					Saturate(a, i, 1 + prms[13] / 100);
			}
		}

		/// <summary>
		/// Levels: stretches the samples so that blackPct percent of the pixels' luminances fall to 0 and whitePct percent to 1
		/// </summary>
		private static void Stretch(float[] a, int spp, float blackPct, float whitePct)
		{
			int[] hist = new int[1024];
			int n = a.Length / spp;
			for (int i = 0; i < a.Length; i += spp)
				hist[Math.Max(0, Math.Min(1023, (int)(1023 * PixelLum(a, i, spp))))]++;
			int lo = 0, hi = 1023;
			for (long sum = hist[0]; blackPct > 0 && sum < n * blackPct / 100 && lo < 1022; sum += hist[++lo]) { }
			for (long sum = hist[1023]; whitePct > 0 && sum < n * whitePct / 100 && hi > lo + 1; sum += hist[--hi]) { }
			for (int i = 0; i < a.Length; i++)
				a[i] = (a[i] * 1023 - lo) / (hi - lo);
		}

		/// <summary>
		/// Writes a fused image to the result at bpsOut, rowOut samples a row, in the images' sample order
		/// </summary>
		private static unsafe int FusionOut(float[] a, InteropPMStructs.dim_param_struct d, PBuffer result, long resultOffset)
		{
			StoreFloats(a, Ptr(result, resultOffset), d.wImage, d.hImage, RowBytes(d.rowOut, d.wImage, d.bpsOut), d.spp, d.bpsOut);
			return 0;
		}
	}
}
