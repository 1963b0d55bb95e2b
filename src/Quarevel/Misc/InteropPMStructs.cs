namespace Quarevel.Misc
{
	/// <summary>
	/// The parameter structures passed to the native engine
	/// </summary>
	public static class InteropPMStructs
	{
		/// <summary>
		/// Dimensions and sample layout of an image
		/// </summary>
		public struct dim_param_struct
		{
			public int bpsIn;
			public int bpsOut;
			public int hImage;
			public int wImage;
			public int isBGR;
			public int rowIn;
			public int rowOut;
			public int spp;
			public int colorPlanes;
			public int pluginPS;
		}

		/// <summary>
		/// Threads and scratch files of a processing call
		/// </summary>
		public struct optim_param_struct
		{
			public int nbProc;
			public int readFromDisk;
			public int methodType;
			public string sourceFile;
			public string tempFile0;
			public string tempFile1;
			public string tempFile2;
			public string tempFile3;
			public string tempFile4;
			public string tempFile5;
		}
	}
}
