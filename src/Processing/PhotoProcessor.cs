using System;
using System.Collections;
using System.Drawing;
using Quarevel.Misc;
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
		protected int ipctLen;
		protected float rawColorScalingNoHL;
		protected float previewToSourceRatio = 1f;
		protected bool bytesUnAligned;
		protected bool doLoadImages = true;
		protected bool isIntegre = true;
		protected bool isLoupe;
		protected bool isPreview;
		protected bool loadAsBatch;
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

		private readonly Hashtable properties = new Hashtable();

		#endregion

		#region Overridable members

		public virtual void CheckIntegrity()
		{
		}

		protected virtual string DefaultFileSuffix
		{
			get { return string.Empty; }
		}

		public virtual void Dispose()
		{
		}

		public virtual bool Downsize16To8 { get; set; }

		protected virtual void InitProcess()
		{
		}

		protected virtual void LoadImageBuffer(int imageIndex)
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected virtual int LoadImages(bool keepIndividualBuffers)
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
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

		protected virtual void PreLoading()
		{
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

		public bool LoadImagesRequired { get; set; }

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

		public ProgressNotifier ProgressMeter { get; set; }

		public float[] RelativeEV
		{
			get { throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge"); }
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

		public object this[string key]
		{
			get { return properties[key]; }
			set { properties[key] = value; }
		}

		#endregion

		#region Methods

		public void StartProcess(ProcessingDoneHandler callBack)
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		public void StopProcessing()
		{
			Cancelled = true;
		}

		public int GetPropertyInt(string key)
		{
			return properties[key] == null ? 0 : Convert.ToInt32(properties[key]);
		}

		public float GetPropertyFloat(string key)
		{
			return properties[key] == null ? 0f : Convert.ToSingle(properties[key]);
		}

		public float[] GetDelta()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected EExposureInfo ExifMissing()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected PBuffer CapOutputBufferSize(PBuffer buffer)
		{
			return buffer;
		}

		protected void DisposeImagesBuffer(bool flag)
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected PBuffer GetPreviewBigBuffer(Size size, bool flag)
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected string GetSetOutputFileName()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected void HandleCallBack(float amount, ref int cancel)
		{
			if (Cancelled)
				cancel = 1;
		}

		protected void SetImageProperties()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected void SetImagesAlignment()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		protected void WriteBigBufferToDisk()
		{
			throw new NotImplementedException("PhotoProcessor: issue 4, HDR merge");
		}

		#endregion
	}
}
