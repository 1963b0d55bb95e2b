// Stand-in for the native engine (PMLib): Fusion group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int Average(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer images, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("Average: issue 6, exposure fusion");
		}

		public static int copyAndConvertImageRows(int w, int h, int rowIn, int rowOut, int spp, int bpsOut, int flags, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("copyAndConvertImageRows: issue 6, exposure fusion");
		}

		public static int HS2images(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer images, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("HS2images: issue 6, exposure fusion");
		}

		public static int HSAuto(int nbImages, int w, int h, int rowOut, int rgb2bgr, int bpsIn, int bpsOut, int spp, PBuffer work, long workOffset, PBuffer images, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("HSAuto: issue 6, exposure fusion");
		}

		public static int HSIntensive(int nbProc, float[] fusionParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, PBuffer work, long workOffset, PBuffer images, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("HSIntensive: issue 6, exposure fusion");
		}

		public static int mem4fusion(int mode, int nbImages, InteropPMStructs.dim_param_struct dimParams, int p1, int p2, IntPtr[] pyramidLength)
		{
			throw new NotImplementedException("mem4fusion: issue 6, exposure fusion");
		}

		public static int pm_fusion5(InteropPMStructs.optim_param_struct optimParams, ProgressCallback callback, float[] adjustParams, PBuffer localAdjustmentMap, long localMapOffset, int nbImages, InteropPMStructs.dim_param_struct dimParams, int p1, int p2, int localMapType, float value, float[] unknownNullArgument, PBuffer work, long workOffset, PBuffer images, int[] indexFixedExpo, PBuffer ghostMask, long pyramidLength, PBuffer result, long resultOffset)
		{
			throw new NotImplementedException("pm_fusion5: issue 6, exposure fusion");
		}
	}
}
