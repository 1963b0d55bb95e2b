using System;
using Quarevel.Misc;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing.Batch
{
	/// <summary>
	/// The batch converter: tone maps a list of photos into files
	/// </summary>
	public class Converter
	{
		public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedLocally;

		public event QuarevelEvents.BatchProgressHandler BatchProgressing;

		public string[] InputImages { get; set; }

		public string[] OutputImages { get; set; }

		public string OutputPath { get; set; }

		public EImageFormatType OutputImageFormat { get; set; }

		public EConvertType ConversionType { get; set; }

		public bool DetailsEnhance { get; set; }

		public bool ToneCompress { get; set; }

		public bool ContrastOptimize { get; set; }

		public ToneMappingSettings DetailsEnhancerSettings { get; set; }

		public ToneMappingSettings ToneCompressorSettings { get; set; }

		public ToneMappingSettings ContrastOptimizerSettings { get; set; }

		public bool GenerateHdr { get; set; }

		public bool RemoveWatermark { get; set; }

		public int ScratchDisk { get; set; }

		public bool IsLargeFileToneMapper { get; set; }

		public ProgressNotifier ProgressMeter { get; set; }

		public void StartBatchProcess()
		{
			throw new NotImplementedException("Converter: issue 7, batch");
		}
	}
}
