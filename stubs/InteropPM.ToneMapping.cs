// Stand-in for the native engine (PMLib): ToneMapping group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int CamCurve(int isLinear, int length, float[] curve)
		{
			throw new NotImplementedException("CamCurve: issue 5, tone mapping");
		}

		public static int convert_to_rgbe(int bps, int w, int h, int spp, int rowIn, int flag, float[] camCurve, PBuffer source, long sourceOffset, PBuffer destination)
		{
			throw new NotImplementedException("convert_to_rgbe: issue 5, tone mapping");
		}

		public static int exp_lut(float[] lut, int exponent)
		{
			throw new NotImplementedException("exp_lut: issue 5, tone mapping");
		}

		public static int mem4contrast_optimizer(int nbProc, InteropPMStructs.dim_param_struct dimParams, IntPtr[] extraTempLength)
		{
			throw new NotImplementedException("mem4contrast_optimizer: issue 5, tone mapping");
		}

		public static int mem4enhancer(int type, InteropPMStructs.dim_param_struct dimParams, float[] tmParams, IntPtr[] workingBufferPointers, IntPtr[] outputLength)
		{
			throw new NotImplementedException("mem4enhancer: issue 5, tone mapping");
		}

		public static int pm_blend(int nbThreads, InteropPMStructs.dim_param_struct dimParams, int nbEV, float[] prms, float[] relativeEV, PBuffer localAdjustmentMap, PBuffer sourceImages, PBuffer image)
		{
			throw new NotImplementedException("pm_blend: issue 5, tone mapping");
		}

		public static int pm_tm_balancer(InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, int flag, float[] tmParams, PBuffer localAdjustmentMap, PBuffer mappedImage, PBuffer source, PBuffer result)
		{
			throw new NotImplementedException("pm_tm_balancer: issue 5, tone mapping");
		}

		public static int pm_tm_enhancer(int type, InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, float[] lumParams, float[] expLut, float[] camCurve, ProgressCallback callback, PBuffer source, long sourceOffset, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("pm_tm_enhancer: issue 5, tone mapping");
		}

		public static int pm_tm_optimizer(InteropPMStructs.dim_param_struct dimParams, InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, int isAlreadyMapped, PBuffer mappedImage, long mappedOffset, PBuffer source, long sourceOffset, long extraTempLength, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("pm_tm_optimizer: issue 5, tone mapping");
		}

		public static long pyram_len2(int w, int h)
		{
			throw new NotImplementedException("pyram_len2: issue 5, tone mapping");
		}

		public static int TM2init(int w, int h, float[] expLut, PBuffer source, float[] lumParams)
		{
			throw new NotImplementedException("TM2init: issue 5, tone mapping");
		}

		public static int ToneMapSimple(InteropPMStructs.dim_param_struct dimParams, float[] tmParams, PBuffer localAdjustmentMap, long localMapOffset, float[] lumParams, float[] expLut, InteropPMStructs.optim_param_struct optimParams, PBuffer source, long sourceOffset, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("ToneMapSimple: issue 5, tone mapping");
		}
	}
}
