// Stand-in for the native engine (PMLib): Processors group of InteropPM.
using System;
using Quarevel.Misc.QuarevelCallbacks;

namespace Quarevel.Misc
{
	public static partial class InteropPM
	{
		public static int ca_correct(int w, int h, int bytesPerRow, int bps, PBuffer work, PBuffer image, int debugMode, PBuffer destination)
		{
			throw new NotImplementedException("ca_correct: issue 8, the other processors");
		}

		public static int createFakeExposures(int nbThreads, int w, int h, int spp, int flag, int rowStride, int bpsIn, int bpsOut, float blackPointPct, float whitePointPct, float gamma, float saturationPct, PBuffer source, PBuffer destination, ProgressCallback callback)
		{
			throw new NotImplementedException("createFakeExposures: issue 8, the other processors");
		}

		public static int Denoise1(int type, int w, int h, int rowStride, int spp, int bps, PBuffer image, PBuffer destination)
		{
			throw new NotImplementedException("Denoise1: issue 8, the other processors");
		}

		public static int get_hsl(int nbThreads, int w, int h, int spp, int flag, int rowStride, int bps, PBuffer source, PBuffer hslMap)
		{
			throw new NotImplementedException("get_hsl: issue 8, the other processors");
		}

		public static int post_adj(int nbThreads, int w, int h, int spp, int flag, int rowStride, int bps, ushort[] lut16, float[] saturationAdjustments, float[] sharpenParams, PBuffer hslMap, PBuffer image)
		{
			throw new NotImplementedException("post_adj: issue 8, the other processors");
		}

		public static int remap_hdr(int interpolation, int w, int h, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("remap_hdr: issue 8, the other processors");
		}

		public static int remap_ldr(int interpolation, int bps, int w, int h, int rowStrideIn, int rowStrideOut, int spp, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("remap_ldr: issue 8, the other processors");
		}

		public static int RemoveWatermark(int w, int h, int rowStride, int spp, int bps, string datFileName, PBuffer image)
		{
			throw new NotImplementedException("RemoveWatermark: issue 8, the other processors");
		}

		public static int straightenImage(int nbThreads, float verticalPerspective, float horizontalPerspective, float rotation, int w, int h, int rowStride, int spp, int bps, int[] cropSize, PBuffer source, PBuffer destination)
		{
			throw new NotImplementedException("straightenImage: issue 8, the other processors");
		}
	}
}
