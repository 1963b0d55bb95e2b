using System;
using System.IO;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing.Batch
{
	/// <summary>
	/// The batch converter: tone maps a list of photos into files
	/// </summary>
	public class Converter
	{
		#region Events

		/// <summary>
		/// Raised when a photo is written: the number of photos done and of photos in all
		/// </summary>
		public event QuarevelEvents.BatchProgressNumberHandler BatchProgressedLocally;

		/// <summary>
		/// Raised when a photo is started, with what is done to it
		/// </summary>
		public event QuarevelEvents.BatchProgressHandler BatchProgressing;

		#endregion

		#region Properties

		public string[] InputImages { get; set; }

		/// <summary>
		/// The file of each input photo; when null, the photos go to OutputPath under their own names
		/// </summary>
		public string[] OutputImages { get; set; }

		public string OutputPath { get; set; }

		/// <summary>
		/// JPEG or TIFF
		/// </summary>
		public EImageFormatType OutputImageFormat { get; set; }

		/// <summary>
		/// Not used: Process, tone mapping, is the only conversion
		/// </summary>
		public EConvertType ConversionType { get; set; }

		public bool DetailsEnhance { get; set; }

		public bool ToneCompress { get; set; }

		public bool ContrastOptimize { get; set; }

		public ToneMappingSettings DetailsEnhancerSettings { get; set; }

		public ToneMappingSettings ToneCompressorSettings { get; set; }

		public ToneMappingSettings ContrastOptimizerSettings { get; set; }

		/// <summary>
		/// Not used: the input photos are HDR images already
		/// </summary>
		public bool GenerateHdr { get; set; }

		/// <summary>
		/// Not used: the tone mapper leaves the trial watermark as long as the licence check refuses
		/// </summary>
		public bool RemoveWatermark { get; set; }

		/// <summary>
		/// Above 0, the tone mapper works with the scratch disk
		/// </summary>
		public int ScratchDisk { get; set; }

		public bool IsLargeFileToneMapper { get; set; }

		/// <summary>
		/// Receives the tone mapper's progress
		/// </summary>
		public ProgressNotifier ProgressMeter { get; set; } = new ProgressNotifier();

		#endregion

		#region Methods

		/// <summary>
		/// Tone maps each input photo with the method the flags select and that method's settings (over the defaults,
		/// which stand for what they do not set), and writes it; a failure of the tone mapper is raised here
		/// </summary>
		public void StartBatchProcess()
		{
			// DetailsEnhance wins over ToneCompress; with neither set, the contrast optimizer is
			// used.
			EToneMappingMethod method = DetailsEnhance ? EToneMappingMethod.DetailsEnhancer : ToneCompress ? EToneMappingMethod.ToneCompressor : EToneMappingMethod.ContrastOptimizer;
			ToneMappingSettings settings = DetailsEnhance ? DetailsEnhancerSettings : ToneCompress ? ToneCompressorSettings : ContrastOptimizerSettings;
			for (int i = 0; i < InputImages.Length; i++)
			{
				// Photo and mapper are freed on each pass, so only one photo's buffers are held at
				// a time.
				using (PhotoImage photo = new PhotoImage(InputImages[i], false))
				using (ToneMapper mapper = new ToneMapper(method))
				{
					if (BatchProgressing != null)
						BatchProgressing(string.Format(LocalText.TextToneMappingProcessingStatus, mapper.MethodName) + " " + photo.FileName, ELoggingType.Info);
					photo.LoadBuffer();
					mapper.InputPhotos = new PhotoImage[] { photo };
					// Defaults first, so settings change only what they set; null settings leave
					// the defaults.
					mapper.CurrentSettings.SetDefault();
					if (settings != null)
						mapper.CurrentSettings.ApplySettings(settings);
					mapper.UseScratchDisk = ScratchDisk > 0;
					mapper.ProgressMeter = ProgressMeter;
					// Blocks until the mapper ends and rethrows its failure or cancellation, which
					// stops the batch; files already written stay.
					mapper.Execute();
					// OutputImages is indexed like InputImages, so it needs at least as many
					// entries.
					string output = OutputImages != null ? OutputImages[i]
						: Path.Combine(OutputPath, Path.GetFileNameWithoutExtension(InputImages[i]) + (OutputImageFormat == EImageFormatType.JPEG ? ".jpg" : ".tif"));
					// never over the photo itself: the tone mapper's suffix then
					if (Path.GetFullPath(output) == Path.GetFullPath(InputImages[i]))
						output = FileUtils.AddSuffixToImage(output, "_tonemapped");
					using (PhotoImage result = mapper.OutputPhoto)
					{
						// Done before Save so the mapper's settings go into the file.
						QuarevelLib.InsertXmpData(mapper.CurrentSettings.MethodNumber, mapper.CurrentSettings.GetParams(), result);
						int ret = result.Save(output, OutputImageFormat, mapper.CurrentSettings.MethodNumber, mapper.CurrentSettings.GetParams());
						if (ret < 0)
							throw new ProcessException(ret);
					}
				}
				if (BatchProgressedLocally != null)
					BatchProgressedLocally(i + 1, InputImages.Length);
			}
		}

		#endregion
	}
}
