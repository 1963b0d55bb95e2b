using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quarevel.Misc;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
	/// <summary>
	/// Base of every processor: loads the input photos, runs ProcessPhoto on a worker thread and reports the end
	/// </summary>
	public abstract class PhotoProcessor : IProcess, IDisposable
	{
		#region Fields

		protected int w;
		protected int h;
		protected int spp;
		protected int bpsIn;
		protected int bpsOut;
		protected int stride;
		protected long size;
		protected int progress;
		protected int numSteps;
		protected int dpi;
		protected int orientation;
		protected int profileLen;
		protected int iptcLen;
		protected float rawColorScalingNoHL;
		protected float previewToSourceRatio = 1f;
		protected bool bytesUnAligned;
		protected bool doLoadImages = true;
		protected bool isIntegre = true;
		protected bool isLoupe;
		protected bool isPreview;
		protected bool loadAsBatch = true;
		protected bool loadThreaded;
		protected bool needsBlendingOnly;
		protected bool useGlobalBuffer;
		protected string fileName;
		protected int[] exifBuffer;
		protected int[] gpsBuffer;
		protected int[] indexFixedExpo;
		protected int[] photoAssignedGhostedRects;
		protected byte[] iptcBuffer;
		protected byte[] lensInfo;
		protected byte[] profileBuffer;
		protected byte[] xmpDataBuffer;
		protected byte[][] coordGhostedRects;
		protected ImageInfo rawInfo;
		protected PBuffer imagesBuffer;
		protected PBuffer lowResImagesBuffer;
		protected PBuffer ghostMask;
		protected PBuffer coreRenderedMap;
		protected PBuffer savedBuffer;
		protected Size lowResSize;
		protected XmpSettings settings;

		/// <summary>
		/// Largest alignment shift, as a proportion of the image size, when the settings give none
		/// </summary>
		private const float DefaultAlignmentMaxShift = 0.05f;

		/// <summary>
		/// Temporary file holding a copy of the images buffer (WriteBigBufferToDisk)
		/// </summary>
		private string bigBufferFile;

		#endregion

		#region Overridable members

		/// <summary>
		/// Makes sure that the files of the photos to load are there
		/// </summary>
		public virtual void CheckIntegrity()
		{
			// Only checked when photos are loaded. A photo with its own buffer is exempt unless
			// the global buffer makes it load again.
			PhotoImage missing = doLoadImages && LoadImagesRequired ? InputPhotos.FirstOrDefault(p => (useGlobalBuffer || !p.HasBuffer) && !File.Exists(p.FileName)) : null;
			isIntegre = missing == null;
			if (!isIntegre)
				throw new FileNotFoundException("Unable to find file to process (" + missing.FileName + ")", missing.FileName);
		}

		protected virtual string DefaultFileSuffix
		{
			get { return string.Empty; }
		}

		/// <summary>
		/// Frees the buffers of the processor and its temporary file
		/// </summary>
		public virtual void Dispose()
		{
			DisposeImagesBuffer(false);
			MemoryManager.FreeMem(lowResImagesBuffer);
			MemoryManager.FreeMem(ghostMask);
			MemoryManager.FreeMem(savedBuffer);
			// Reset so that a second Dispose has nothing left to free.
			lowResImagesBuffer = ghostMask = savedBuffer = null;
		}

		public virtual bool Downsize16To8 { get; set; }

		protected virtual void InitProcess()
		{
		}

		/// <summary>
		/// Loads the image buffer of one input photo (into its place of the images buffer when it has one)
		/// </summary>
		protected virtual void LoadImageBuffer(int imageIndex)
		{
			InputPhotos[imageIndex].LoadBuffer(loadAsBatch);
		}

		/// <summary>
		/// Loads the input photos into the images buffer: into their places when useGlobalBuffer, else each into
		/// its own buffer (unless it has one) then copied into its place, rows unpadded
		/// </summary>
		/// <param name="keepIndividualBuffers">Whether the photos keep their own buffers</param>
		/// <returns>The number of photos loaded</returns>
		protected virtual int LoadImages(bool keepIndividualBuffers)
		{
			if (imagesBuffer == null)
				imagesBuffer = MemoryManager.AllocMem(NbImages * size);
			ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = loadThreaded ? NumberOfProcessorsToUse : 1 };
			Parallel.For(0, NbImages, options, i =>
			{
				PhotoImage photo = InputPhotos[i];
				if (useGlobalBuffer)
				{
					// Set before loading, so LoadBuffer copies the photo into slot i.
					photo.GlobalIndex = i;
					photo.GlobalImageBuffer = imagesBuffer;
				}
				if (useGlobalBuffer || !photo.HasBuffer)
					LoadImageBuffer(i);
				if (!useGlobalBuffer)
					InteropWrapper.LoadImagesBuffer(i, photo.Width, photo.Height, (int)(photo.ImageBuffer.Length / photo.Height / (photo.BitsPerSample >> 3)),
						photo.SamplesPerPixel, photo.BitsPerSample, photo.ImageBuffer, imagesBuffer);
				else		// once more: the buffer of a converted raw or of an unflipped photo is not in its place yet
					InteropWrapper.LoadImagesBufferFlat(i, size, photo.ImageBuffer, imagesBuffer);
				if (!keepIndividualBuffers)
					photo.RemoveBuffer();
			});
			return NbImages;
		}

		public virtual string MethodName
		{
			get { return Name; }
		}

		public virtual int NoiseReductionStrength { get; set; }

		protected virtual int NumSteps
		{
			get { return 0; }
		}

		public virtual PhotoImage[] OutputPhotos { get; set; }

		protected virtual void PostProcess()
		{
		}

		/// <summary>
		/// Takes the metadata of the output from the first input photo, if any, and the output's name
		/// </summary>
		protected virtual void PreLoading()
		{
			PhotoImage photo = InputPhoto;
			if (photo == null)
				return;
			exifBuffer = photo.ExifBuffer;
			gpsBuffer = photo.GpsBuffer;
			iptcBuffer = photo.IptcBuffer;
			iptcLen = photo.IptcLen;
			xmpDataBuffer = photo.XmpData;
			profileBuffer = photo.IccProfile;
			profileLen = photo.ProfileLen;
			lensInfo = photo.LensInfo;
			dpi = photo.DPI;
			orientation = photo.Orientation;
			PhotoImage raw = InputPhotos.FirstOrDefault(p => p.IsRaw);
			HasRaws = raw != null;
			rawInfo = HasRaws ? raw.Info : null;
			GetSetOutputFileName();
		}

		public virtual bool ProcessBGR2RGB { get; set; }

		protected abstract void ProcessPhoto();

		public virtual bool ReduceChromaticAberrations { get; set; }

		public virtual ENoiseReductionType ReduceNoise { get; set; }

		#endregion

		#region Properties

		public bool AlignImages { get; set; }

		public bool AlignmentCrop { get; set; }

		public bool ApplyWatermark
		{
			get { return RegistrationController.UnregisteredVersion(); }
		}

		public Rectangle BrushStrokeRectCoords { get; set; }

		public bool CalledFromPSPlugin { get; set; }

		public bool Cancelled { get; private set; }

		public PBuffer CoreRenderedMap
		{
			get { return coreRenderedMap; }
			set { coreRenderedMap = value; }
		}

		public bool DisposeBufferOnDisk { get; set; }

		public bool DisposeInput { get; set; }

		public bool DisposeOutput { get; set; }

		protected string FileSuffix
		{
			get { return DefaultFileSuffix; }
		}

		public bool FlipRawsOnLoad { get; set; }

		public PBuffer GhostMask
		{
			get { return ghostMask; }
			set { ghostMask = value; }
		}

		public bool HasRaws { get; private set; }

		public bool ImagingOperationCancelled
		{
			get { return Cancelled; }
		}

		public int[] IndexFixedExpo
		{
			get { return indexFixedExpo; }
		}

		public PhotoImage InputPhoto
		{
			get { return InputPhotos != null && InputPhotos.Length > 0 ? InputPhotos[0] : null; }
		}

		public PhotoImage[] InputPhotos { get; set; }

		public bool IsBrushStrokeDrawing { get; set; }

		public bool IsLoupe
		{
			get { return isLoupe; }
		}

		public bool IsPreview
		{
			get { return isPreview; }
		}

		public bool LoadImagesRequired { get; set; } = true;

		public bool LoadThreaded
		{
			get { return loadThreaded; }
			set { loadThreaded = value; }
		}

		public string Name { get; set; }

		public int NbImages
		{
			get { return InputPhotos == null ? 0 : InputPhotos.Length; }
		}

		public int NumberOfProcessorsToUse
		{
			get { return Math.Min(RegistryAccess.NumberOfProcessorsToUse, RegistryAccess.NumberOfProcessors); }
		}

		public EColorProfile OutputColorSpace { get; set; }

		public PhotoImage OutputPhoto { get; set; }

		public ProgressNotifier ProgressMeter { get; set; } = new ProgressNotifier();

		/// <summary>
		/// The EV of each input photo relative to the middle exposure
		/// </summary>
		public float[] RelativeEV
		{
			get
			{
				float[] delta = GetDelta();
				int[] order = new int[delta.Length];
				// order lists the indices of delta from smallest to largest.
				InteropPM.fClassementCroissant(delta.Length, delta, order);
				// The middle is the median exposure, the upper one of the two middles when the
				// count is even.
				float middle = delta[order[delta.Length / 2]];
				// For 1/100, 1/25 and 1/6 s: -2, 0 and about 2.06 EV.
				return delta.Select(d => (float)Math.Log(d / middle, 2)).ToArray();
			}
		}

		public PBuffer SavedProcessedBuffer
		{
			set { savedBuffer = value; }
		}

		public bool UseGlobalBuffer
		{
			set { useGlobalBuffer = value; }
		}

		public bool UseScratchDisk { get; set; }

		public WhiteBalanceInfos WhiteBalancesToUse { get; set; }

		/// <summary>
		/// The exception that made the processing fail, for the caller of StartProcess
		/// </summary>
		public Exception Error { get; private set; }

		/// <summary>
		/// The temporary file holding the images buffer after WriteBigBufferToDisk, for the caller to read back
		/// </summary>
		public string BigBufferFileName
		{
			get { return bigBufferFile; }
		}

		/// <summary>
		/// A value of the processor's settings
		/// </summary>
		public object this[string key]
		{
			get { return settings[key]; }
			set { settings[key] = value; }
		}

		#endregion

		#region Methods

		/// <summary>
		/// Runs the processing on a worker thread and calls back with Done, Cancelled or Failed (see Error)
		/// </summary>
		public void StartProcess(ProcessingDoneHandler callBack)
		{
			Cancelled = false;
			Error = null;
			// A background thread does not keep the process alive; callBack runs on that thread.
			new Thread(() => callBack(this, Run())) { IsBackground = true }.Start();
		}

		/// <summary>
		/// The processing pipeline: integrity, preloading, loading and alignment of the photos, processing
		/// </summary>
		private EProcessDoneState Run()
		{
			try
			{
				CheckIntegrity();
				InitProcess();
				PreLoading();
				if (InputPhoto != null)
				{
					// Taken before loading so size is set for LoadImages.
					SetImageProperties();
					if (doLoadImages && LoadImagesRequired && !Cancelled)
					{
						// With the global buffer the photos drop their own buffers.
						LoadImages(!useGlobalBuffer);
						// Taken again so w, h, spp and bpsIn match the photos as loaded.
						SetImageProperties();
						if (AlignImages && !Cancelled)
							SetImagesAlignment();
					}
				}
				// Cancellation is only seen between stages and in HandleCallBack.
				if (!Cancelled)
					ProcessPhoto();
				if (!Cancelled)
					PostProcess();
				return Cancelled ? EProcessDoneState.Cancelled : EProcessDoneState.Done;
			}
			catch (Exception e)
			{
				// Parallel.For wraps failures; only the first inner exception is kept.
				Error = e is AggregateException ? e.InnerException : e;
				MiscUtils.TraceMsg("({0}) Processing failed: {1}", Name, Error);
				return EProcessDoneState.Failed;
			}
		}

		/// <summary>
		/// Starts the processing and waits for its end; raises its failure, or OperationCanceledException when it was stopped
		/// </summary>
		public void Execute()
		{
			EProcessDoneState result = EProcessDoneState.Failed;
			using (ManualResetEvent done = new ManualResetEvent(false))
			{
				StartProcess(delegate(IProcess process, EProcessDoneState state)
				{
					// Written on the worker thread; the event makes it visible after WaitOne.
					result = state;
					done.Set();
				});
				done.WaitOne();
			}
			if (result == EProcessDoneState.Failed)
				throw Error;
			if (result == EProcessDoneState.Cancelled)
				throw new OperationCanceledException(Name + " was cancelled");
		}

		public void StopProcessing()
		{
			Cancelled = true;
		}

		public int GetPropertyInt(string key)
		{
			return settings.GetPropertyInt(key);
		}

		public float GetPropertyFloat(string key)
		{
			return settings.GetPropertyFloat(key);
		}

		/// <summary>
		/// The exposure time of each input photo from its EXIF; when some are missing and the images are
		/// loaded, relative exposures guessed from the images' medians
		/// </summary>
		public float[] GetDelta()
		{
			// A missing exposure counts as 1 for now; it is replaced only when GuessEV runs.
			float[] delta = InputPhotos.Select(p => HasExposure(p) ? (float)new ExifInfo(p.ExifBuffer).Exposure : 1f).ToArray();
			if (ExifMissing() != EExposureInfo.ALL_AVAIL && imagesBuffer != null)
				InteropWrapper.GuessEV(false, NbImages, 0f, InteropWrapper.GetImageMedian(NbImages, w, h, w * spp, spp, bpsIn, imagesBuffer), delta);
			return delta;
		}

		/// <summary>
		/// Whether the input photos' EXIF give their exposure times: all, none or some
		/// </summary>
		protected EExposureInfo ExifMissing()
		{
			int count = InputPhotos.Count(HasExposure);
			// With no photos count is 0 and equals NbImages, so ALL_AVAIL wins.
			return count == NbImages ? EExposureInfo.ALL_AVAIL : count == 0 ? EExposureInfo.NONE_AVAIL : EExposureInfo.SOME_AVAIL;
		}

		private static bool HasExposure(PhotoImage photo)
		{
			// Both of the first two entries must be positive.
			return photo.ExifBuffer != null && photo.ExifBuffer[0] > 0 && photo.ExifBuffer[1] > 0;
		}

		protected PBuffer CapOutputBufferSize(PBuffer buffer)
		{
			return buffer;
		}

		/// <summary>
		/// Frees the images buffer
		/// </summary>
		/// <param name="keepDiskCopy">Whether its copy on disk (WriteBigBufferToDisk) is kept</param>
		protected void DisposeImagesBuffer(bool keepDiskCopy)
		{
			// the photos loaded into it no longer copy themselves there
			foreach (PhotoImage photo in (InputPhotos ?? new PhotoImage[0]).Where(p => p.GlobalImageBuffer == imagesBuffer))
				photo.GlobalImageBuffer = null;
			MemoryManager.FreeMem(imagesBuffer);
			imagesBuffer = null;
			// Kept, the file and its name stay for BigBufferFileName.
			if (!keepDiskCopy && bigBufferFile != null)
			{
				FileUtils.DeleteFile(bigBufferFile);
				bigBufferFile = null;
			}
		}

		/// <summary>
		/// A downsampled copy of the images buffer, its images (rows of any stride) one after the other at the given size, rows unpadded
		/// </summary>
		/// <param name="shareable">Whether the buffer is shareable</param>
		protected PBuffer GetPreviewBigBuffer(Size size, bool shareable)
		{
			int bytes = bpsIn >> 3;
			// inSize follows the buffer as it is, padded or cropped; its stride is inSize / h /
			// bytes samples.
			long inSize = imagesBuffer.Length / NbImages, outSize = (long)size.Width * size.Height * spp * bytes;
			PBuffer preview = MemoryManager.AllocMem(NbImages * outSize, shareable);
			for (int i = 0; i < NbImages; i++)
				InteropPM.pm_downsample(w, h, (int)(inSize / h / bytes), size.Width, size.Height, size.Width * spp, spp, bpsIn, imagesBuffer, i * inSize, preview, i * outSize);
			return preview;
		}

		/// <summary>
		/// Sets and returns the name of the output: the first input photo's name without its extension
		/// </summary>
		protected string GetSetOutputFileName()
		{
			// Needs an input photo; PreLoading calls this only when there is one.
			fileName = Path.GetFileNameWithoutExtension(InputPhoto.FileName);
			return fileName;
		}

		/// <summary>
		/// Progress of the engine; asks it to stop when the processing is cancelled
		/// </summary>
		protected void HandleCallBack(float amount, ref int cancel)
		{
			// amount runs 0 to 1: 0.375 becomes 37 of 100.
			ProgressMeter.SetProgress((int)(amount * 100), 100);
			if (Cancelled)
				cancel = 1;
		}

		/// <summary>
		/// Takes the dimensions of the images from the first input photo
		/// </summary>
		protected void SetImageProperties()
		{
			w = InputPhoto.Width;
			h = InputPhoto.Height;
			spp = InputPhoto.SamplesPerPixel;
			bpsIn = InputPhoto.BitsPerSample;
			stride = QuarevelLib.CalcRowStride(w, spp);
			// one image of the images buffer: rows unpadded, unless the photos load into it as displayed
			size = QuarevelLib.GetImageBufferSize(loadAsBatch || !useGlobalBuffer, w, h, spp, bpsIn >> 3);
			if (InputPhoto.IsRaw)
				rawColorScalingNoHL = InputPhoto.Info.RawColorScalingNoHL;
		}

		/// <summary>
		/// Aligns the images of the images buffer on the middle one (translation or rotation, as the settings
		/// say), then crops their borders into a new images buffer when AlignmentCrop
		/// </summary>
		protected void SetImagesAlignment()
		{
			// For example 0.05 of a 6000-pixel width allows 300 pixels of shift.
			float maxShift = settings.AlignmentMaxShiftProportion > 0 ? settings.AlignmentMaxShiftProportion : DefaultAlignmentMaxShift;
			int noCrop = AlignmentCrop ? 0 : 1;
			int[] shifts = settings.AlignmentType == EAlignmentType.Rotation
				? InteropWrapper.AlignImagesRotation(NumberOfProcessorsToUse, noCrop, (int)(maxShift * w), (int)(maxShift * h), false, NbImages, w, h, spp, bpsIn, imagesBuffer, HandleCallBack)
				: InteropWrapper.AlignImagesTranslation(maxShift, noCrop, NbImages, w, h, spp, bpsIn, imagesBuffer, HandleCallBack);
			if (shifts == null || !AlignmentCrop)
				return;
			// The shift is cut from both sides: w 6000 with shifts[0] 12 gives 5976.
			int cropW = w - 2 * shifts[0], cropH = h - 2 * shifts[1];
			PBuffer cropped = MemoryManager.AllocMem(NbImages * (long)cropW * cropH * spp * (bpsIn >> 3));
			for (int i = 0; i < NbImages; i++)
				InteropWrapper.CropAndMoveImage(cropW, cropH, w, h, shifts[1] * w + shifts[0], i, bpsIn, bpsIn, spp, spp, imagesBuffer, cropped);
			// Photos are moved to the new buffer before the old one is freed.
			foreach (PhotoImage photo in InputPhotos.Where(p => p.GlobalImageBuffer == imagesBuffer))
				photo.GlobalImageBuffer = cropped;
			imagesBuffer.Dispose();
			imagesBuffer = cropped;
			w = cropW;
			h = cropH;
			stride = QuarevelLib.CalcRowStride(w, spp);
			// The cropped images are unpadded, so size comes from the new buffer.
			size = cropped.Length / NbImages;
		}

		/// <summary>
		/// Writes the images buffer to a temporary file, deleted by DisposeImagesBuffer(false) or at the end
		/// </summary>
		protected void WriteBigBufferToDisk()
		{
			bigBufferFile = InteropWrapper.WriteTemporaryBytes(imagesBuffer, imagesBuffer.Length);
			// Registered so it is removed at the end even when kept here.
			RegistryAccess.AddTemporaryFiles(new string[] { bigBufferFile });
		}

		#endregion
	}
}
