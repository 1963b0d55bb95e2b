using System;
using System.Collections.Generic;
using System.Linq;
using Quarevel.Misc;
using AldeFen.Processing.Settings;
using Quarevel.Utils;

namespace AldeFen.Processing
{
	/// <summary>
	/// Blends a set of bracketed photos using the selected blending method
	/// </summary>
	public class Blender : PhotoProcessor
	{	
		#region properties
		/// <summary>
		/// Holds the value exposed by ProcessBGR2RGB. The blend calls receive it as 1 or 0.
		/// </summary>
		private bool processBGR = true;

		/// <summary>
		/// Images pixel order is BGR rather than RGB for all operations processed by this PhotoProcessor
		/// </summary>
		public override bool ProcessBGR2RGB
		{
			get { return this.processBGR; }
			set { this.processBGR = value; }
		}

		/// <summary>
		/// Blending type
		/// </summary>
		public EBlendingType BlendingType { get { return (EBlendingType)GetPropertyInt("BlendingType"); } set { this["BlendingType"] = (int)value; } }
		/// <summary>
		/// Updated settings of current processing
		/// </summary>
		public BlendingSettings CurrentSettings { get { return (BlendingSettings)this.settings; } }
		/// <summary>
		/// Whether therer are adjustments to make on the resulting blended image
		/// </summary>
		public bool NeedsBlending 
		{
			get 
			{
				float[] arrParams = GetBlendingParams();
				// A positive value at slot 51 of the global parameter block turns blending on by
				// itself, and the selection blocks are then not checked.
				bool ret = arrParams[51] > 0;

				if (!ret && this.SelectionParametersList != null)
				{	// check selective adjustment settings
					for (int i = 0; i < this.SelectionParametersList.Count; i++)
					{
						// Each selection block is read at a 60-float stride after the global
						// block, so GetParams is taken to return 60 floats per set. For example,
						// the second selection's flag is read at 2*60+51 = 171.
						if (arrParams[(i+1) * 60 + 51] > 0)
						{
							ret = true;
							break;
						}
					}
				}
					
				return ret;
			}
		}

		/// <summary>
		/// Number of rows handed to the native blend calls. ProcessPhoto resets it to h and narrows
		/// it to the brush-stroke rectangle height when strokes are drawn.
		/// </summary>
		private int hRendered = 0;
		/// <summary>
		/// if same parameters as previous, we can restore intermediate result
		/// </summary>
		public bool HasSameParams {get;set;}

		/// <summary>
		/// set to TRUE if map is already corrected
		/// </summary>
		private bool isAlreadyMapped;
		private bool IsAlreadyMapped
		{
			get { return isAlreadyMapped; }
			set { isAlreadyMapped = value; }
		}

		/// <summary>
		/// Gets the buffer of the local adjustment map of the photo
		/// </summary>
		public PBuffer LocalAdjustmentMap {get;set;}

		/// <summary>
		/// local parameters set coresponding to selection areas which have parameters different from the global ones
		/// </summary>
		public List<SharedProcessingSettings> SelectionParametersList { get; set; }

		/// <summary>
		/// Whether there are selection areas with different parameters
		/// </summary>
		public bool HasSelectiveAdjustment { get; set; }

		/// <summary>
		/// This is used for Intensive Brush Stroke drawing functionality
		/// When brush strokes are applied, the whole preview image to be modified by the processing is initially rendered, 
		/// and then the only the area within the bounding box of the brush stroke (BrushStrokeRectCoords) needs to be processed.
		/// </summary>
		public PBuffer RenderedPreviewImage {get;set;}

		/// <summary>
		/// Give the HDR image the same level of noise as the source RAWs
		/// </summary>
		public override ENoiseReductionType ReduceNoise
		{
			// Only kCanon is stored, as true. Setting any other type turns reduction off, so it
			// reads back as kNone.
			get { return reduceNoise ? ENoiseReductionType.kCanon : ENoiseReductionType.kNone; }
			set { reduceNoise = value == ENoiseReductionType.kCanon; }
		}
		private bool reduceNoise = false;

		/// <summary>
		/// reduce chromatic aberrations to make it zero at the edges of the image for both red and blue
		/// </summary>
		public override bool ReduceChromaticAberrations
		{
			get { return reduceCA; }
			set { reduceCA = value; }
		}
		private bool reduceCA = false;


		/// <summary>
		/// Whether to use scratch disk if availabe. If true and use scrath disk, the output is 16bits per channel.
		/// </summary>
		public bool UseScratchDisk
		{
			get { return useScratchDisk; }
			set { useScratchDisk = value; }
		}
		
		private bool useScratchDisk = false;
		private int localMapOffset = 0;	// offset in Bytes of the currently processed region in the Local Adjustment Map
		private int workBufferOffset = 0;	// offset in Bytes of the currently processed region in the work buffer
		private int sourceBufferOffset = 0;	// offset in Bytes of the currently processed region in the buffer of the source images
		private int resultBufferOffset = 0; // offset in Bytes of the currently processed region in the output

		/// <summary>
		/// Method Name
		/// </summary>
		public override string MethodName { get { return LocalText.GetMethodName(this.BlendingType); } }

		/// <summary>
		/// Default Suffix
		/// </summary>
		protected override string DefaultFileSuffix { get { return "_fused"; } }

		private bool hasSourceHdrStats = false;
		/// <summary>
		/// Whether 16-bit images are downsized to 8 bits, only when blending more than three images
		/// </summary>
		public override bool Downsize16To8
		{
			// Downsizing also needs more than three images. With three or fewer, 16-bit sources
			// keep 16 bits even when the base allows downsizing.
			get { return base.Downsize16To8 && this.NbImages > 3; }
		}

		#endregion

		#region constructor
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="blendingType"></param>
		public Blender(EBlendingType blendingType) 
		{
			Name = "Blender";
			this.settings = new BlendingSettings(blendingType);
			loadAsBatch = false;
		}

		/// <summary>
		/// Constructor with blending type from Registry
		/// </summary>
		public Blender() : this(RegistryAccess.BlendingType)
		{
		}
		#endregion

		#region Properties from TwoImagesDifferenceBlender
		/// <summary>
		/// the actual dynamic range of the HDR image, used for HSAdjust
		/// </summary>
		public long DynamicRange {get;set;}

		/// <summary>
		/// Check if core rendered map can be reused (identical parameters)
		/// </summary>
		/// <param name="lenCoreRenderedMap"></param>
		private void CheckIfAlreadyMapped(long lenCoreRenderedMap)
		{	
			bool isMapp = false;
				
			// The cached map is reused only when parameters are unchanged, a map exists and its
			// length matches. A length of 0 (blending types without a local map) never reuses it.
			if (HasSameParams && CoreRenderedMap != null && lenCoreRenderedMap >0)
			{
				if (CoreRenderedMap.Length == lenCoreRenderedMap)
					isMapp = true;
			}

			IsAlreadyMapped = isMapp;
		}

		#endregion

		/// <summary>
		/// Process the source photo
		/// </summary>
		protected override void ProcessPhoto()
		{
			// Resets per-run state so that offsets and row counts left by an earlier brush-stroke
			// run do not leak into a full render.
			this.hRendered = this.h;
			this.localMapOffset = 0;
			this.workBufferOffset = 0;
			this.sourceBufferOffset = 0;
			this.resultBufferOffset = 0;
			this.hasSourceHdrStats = false;

			// bits per pixel in the outuput
			bpsOut = 8;
			// Preview output is 8 bits per sample and final output 16. pbOut sizes and CopyPBuffer
			// lengths below use bpsOut >> 3 bytes per sample.
			if (!this.isPreview)
				bpsOut = 16;
			
			PBuffer pbOut = null;
			PhotoImage photo = null;

			int radius = CurrentSettings.IntensiveRadius;
			int spotSize = 5;

			// Scales the source-size radius and spot size to the preview, rounding up only above
			// .5. For example, radius 30 at ratio 0.25 gives 7.5, which stays 7; spot 5 gives
			// 1.25, then 1, plus one gives 2. The radius is at least 1 and the spot at least 2.
			// The loupe keeps source sizes.
			if (IsPreview && !isLoupe)
			{
				// radius
				float diffr = radius * previewToSourceRatio;
				radius = (int)diffr;
				if (diffr - radius > 0.5) radius++;
				// spotSize
				diffr = spotSize * previewToSourceRatio;
				spotSize = (int)diffr;
				if (diffr - spotSize > 0.5) spotSize++;
				spotSize++;

				if (spotSize < 2)
					spotSize = 2;

				if (radius <= 0) radius = 1;
			}

			if (BlendingType == EBlendingType.kHS_ENHANCEDETAILS)
				ProgressMeter.SetProgress(string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(BlendingType)), 0, 100);
			else
				ProgressMeter.SetProgress(string.Format(LocalText.TextBlendingProcessingStatus, LocalText.GetMethodName(BlendingType)), 1, 2 + (reduceNoise ? 1 : 0) + (reduceCA ? 1 : 0));
			
			float[] arrParams = GetBlendingParams();
			MiscUtils.TraceMemory("bbmem");	// to check the available memory in the log file

			try
			{
				QuarevelCallbacks.ProgressCallback cb = new QuarevelCallbacks.ProgressCallback(this.Progress);
				// In blend-only mode the whole render is skipped, and the correction pass below
				// starts from savedBuffer.
				if (!needsBlendingOnly)
				{
					#region Settings based on the chosen blending method, allocate buffers

					// length of the local adjustment map
					long lenCoreRenderedMap = 0;
					// Only these three types get a map length of stride*h. All others keep 0, so
					// they never reuse or store CoreRenderedMap.
					if (BlendingType == EBlendingType.kHS_CONTRAST || BlendingType == EBlendingType.kHS_SPECIALGAIN || 
						BlendingType == EBlendingType.kHS_ENHANCEDETAILS) // the first 3 are the contrast, gain and bounded detail-enhancing operations
						lenCoreRenderedMap = (long)stride * h;

					// if the the iteration was already processed, no need to do it again
					CheckIfAlreadyMapped(lenCoreRenderedMap);

					// Must be set before any blend call reads arrParams. GetBlendingParams builds
					// a new array on each call, so the value starts over every run.
					arrParams[19] = 0; // definition of the contribution coefficient of the local adjustment towards the final result
					if (IsAlreadyMapped)
						arrParams[19] = 1;
					
					PBuffer pbReWorkBuffer = null;
					switch (BlendingType)
					{
						case EBlendingType.kHS_CONTRAST: // remap contrast
							pbReWorkBuffer = MemoryManager.AllocMem(lenCoreRenderedMap);
							break;
						case EBlendingType.kHS_SPECIALGAIN: // smooth exposition gain
							// This buffer receives the cached map at offset 0 below, so it is made
							// at least as long as the map even when NbImages*w*h is smaller.
							long workBufferLen = (long)NbImages * w * h;
							if (workBufferLen < lenCoreRenderedMap)
								workBufferLen = lenCoreRenderedMap;

							pbReWorkBuffer = MemoryManager.AllocMem(workBufferLen);
							break;
						case EBlendingType.kHS_AUTOGHOSTING:
							pbReWorkBuffer = MemoryManager.AllocMem(w * h * 2);
							break;
						case EBlendingType.kHS_ENHANCEDETAILS:
							pbReWorkBuffer = MemoryManager.AllocMem(lenCoreRenderedMap * 2);
							break;
					}

					// set core rendered map in local adjust map if iteration was already processed
					if (IsAlreadyMapped)
					{
						// pbReWorkBuffer is never null here: IsAlreadyMapped needs a map length
						// above 0, and only the types that allocate a work buffer have one.
						MemoryManager.CopyPBuffer(CoreRenderedMap, 0, pbReWorkBuffer, 0, lenCoreRenderedMap);
					}

					// allocate temp image buffer only for non-transparent operations (transparent when we use localDetailReworkBuffer as output)
					if (BlendingType == EBlendingType.kHS_CONTRAST || BlendingType == EBlendingType.kHS_ENHANCEDETAILS)
					{
						// Outside preview, pbOut stays null for these two types. HSAdjust returns
						// the output buffer, which is assigned at the call below.
						if (this.IsPreview) // in preview mode input and output bitderphs should be the same
						{
							// allocate a pyramid to be used as output from the previewre
							long pyrlen = InteropWrapper.GetPyramLen2(w, h);
							pbOut = MemoryManager.AllocOptimal(pyrlen * spp * 2, false); // always 16bits for preview pyramids
						}
					}
					else
					{
						// bpsOut >> 3 converts bits to bytes per sample: 8 gives 1 and 16 gives 2.
						pbOut = InteropWrapper.AllocateImageBuffer(false, w, h, stride, spp, bpsOut >> 3); 
					}

					// These three types always render the full image, even while strokes are
					// drawn.
					if (this.IsBrushStrokeDrawing && 
						this.BlendingType != EBlendingType.kHS_AUTOGHOSTING && this.BlendingType != EBlendingType.kAVERAGE_W_WEIGHTS && this.BlendingType != EBlendingType.kHS_TWOIMAGESTRANSFER)
					{
						// when brush strokes are on, only the preview image inside the boudning rect of the brush strokes area is to proceed
						int xLeft	= this.BrushStrokeRectCoords.X;
						int xRight	= this.BrushStrokeRectCoords.X + this.BrushStrokeRectCoords.Width;
						int yTop	= this.BrushStrokeRectCoords.Y;
						int yBottom = this.BrushStrokeRectCoords.Y + this.BrushStrokeRectCoords.Height;
						
						int xLeftClip	= (xLeft	> 0 ? xLeft		: 0);
						int yTopClip	= (yTop		> 0 ? yTop		: 0);
						// The right and bottom edges are clipped to the last column and row, and
						// the height counts both ends inclusively. For example, Y=10 with
						// Height=20 processes rows 10..30, which is 21 rows.
						int xRightClip	= (xRight	< w-1 ? xRight	: w - 1);
						int yBottomClip = (yBottom	< h-1 ? yBottom	: h - 1);
						
						int hToProcess = yBottomClip - yTopClip + 1;
						this.hRendered = hToProcess;

						// The local adjustment map uses 2 bytes per pixel. For example, a top row
						// of 10 in an 800-pixel-wide image starts at byte 16000.
						this.localMapOffset = (yTopClip * w) * 2;
						this.workBufferOffset = yTopClip * QuarevelLib.CalcRowStride(w, this.spp);
						
						// use the previously rendered image as base for the preview image
						if (IsPreview)
							MemoryManager.CopyPBuffer(this.RenderedPreviewImage, 0, pbOut, 0, (long)stride * h * (bpsOut >> 3));
						
						// Horizontal stroke bounds travel through slots 56/57. They are cleared
						// before pm_blend.
						arrParams[56] = xLeftClip;
						arrParams[57] = xRightClip;

						// The output region starts at the same row stride as the work buffer.
						this.resultBufferOffset = yTopClip * QuarevelLib.CalcRowStride(w, this.spp);
					}
					#endregion


					switch (BlendingType)
					{
						case EBlendingType.kAVERAGE_W_WEIGHTS:
							InteropWrapper.Average(this.NumberOfProcessorsToUse, arrParams, this.LocalAdjustmentMap, this.localMapOffset,
								this.NbImages, this.w, this.h, this.hRendered, this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut,
								this.imagesBuffer, pbOut, this.resultBufferOffset);
							break;
						case EBlendingType.kHS_AUTOGHOSTING:
							InteropWrapper.HSAuto(this.NbImages, this.w, this.h, this.hRendered, this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, 
								this.imagesBuffer, pbReWorkBuffer, this.workBufferOffset, pbOut, this.resultBufferOffset);
							break;
						case EBlendingType.kHS_CONTRAST:
						case EBlendingType.kHS_ENHANCEDETAILS:
							// DynamicRange is a long and is stored as a float in slot 14.
							arrParams[14] = DynamicRange;
							if (this.IsPreview) // toned down in preview
								arrParams[7] = 0f;	// gray point
							pbOut = InteropWrapper.HSAdjust(this.NumberOfProcessorsToUse, cb, arrParams, this.LocalAdjustmentMap, this.localMapOffset,
								this.NbImages, this.w, this.h, this.hRendered, this.stride, this.processBGR ? 1 : 0, this.spp, this.bpsIn, this.bpsOut, this.imagesBuffer, this.IndexFixedExpo, this.ghostMask,
								this.useScratchDisk, pbReWorkBuffer, this.workBufferOffset, this.IsPreview, pbOut, this.resultBufferOffset);
							break;
						case EBlendingType.kHS_TWOIMAGESTRANSFER:	// blend two images
							InteropWrapper.HS2images(this.NumberOfProcessorsToUse, this.NbImages, arrParams, this.LocalAdjustmentMap, this.localMapOffset,
								this.w, this.h, this.hRendered, this.stride, this.processBGR ? 1 : 0, this.bpsIn, this.bpsOut, this.spp, 
                                imagesBuffer, pbOut, this.resultBufferOffset);
							break;
						case EBlendingType.kHS_SPECIALGAIN:
							// Radius and spot size are written only for this type, and only after
							// the preview scaling above.
							arrParams[2] = radius;	// IntensiveRadius
							arrParams[3] = spotSize;
							InteropWrapper.HSIntensive(this.NumberOfProcessorsToUse, arrParams, this.LocalAdjustmentMap, this.localMapOffset, 
								this.NbImages, this.w, this.h, this.hRendered, this.stride, this.processBGR ?  1 : 0, this.spp, this.bpsIn, this.bpsOut, 
								this.imagesBuffer, pbReWorkBuffer, this.workBufferOffset, pbOut, this.resultBufferOffset);
							break;
					}

					pbOut = CapOutputBufferSize(pbOut);
	
					// in loupe mode, the blended image should be saved in CoreRenderedMap which is bigger than a regular loupe, for faster processing
					// as soon as another loupe position is requested, the reference is updated
					if (!IsLoupe && IsPreview)
						SavedProcessedBuffer = PBuffer.GetNewRef(pbOut);

					// Caches the map on the first preview run so a later run with the same
					// parameters can skip recomputation. This must happen before pbReWorkBuffer is
					// disposed below.
					if (!IsAlreadyMapped && lenCoreRenderedMap > 0 && IsPreview)
					{
						CoreRenderedMap = MemoryManager.AllocMem(lenCoreRenderedMap);
						MemoryManager.CopyPBuffer(pbReWorkBuffer, 0, CoreRenderedMap, 0, lenCoreRenderedMap);
					}
					
					if (pbReWorkBuffer != null)
					{
						pbReWorkBuffer.Dispose();
					}
				}

				#region Blending Corrections
				if (NeedsBlending)
				{
					// blend corrections on current blended image
					int nthreads = this.UseScratchDisk ? 1 : NumberOfProcessorsToUse;
					if (nthreads > RegistryAccess.NumberOfProcessors)
						nthreads = RegistryAccess.NumberOfProcessors;

					int rowInRef = w * spp;
					int bpsInRef = 8;
					int bpsOutRef = this.bpsOut;
					int rowInTemp = rowInRef;
					// Final output takes its input depth from the source photo. Preview forces 8
					// bits in and out.
					if (!this.IsPreview) 
					{// input is a temporary buffer resulting from HSAdjust
						bpsInRef = this.InputPhoto.BitsPerSample;
						rowInTemp = w * spp;
					}
					else
					{	// in preview mode input and output bitderphs should be the same
						bpsInRef = 8;
						bpsOutRef = 8;
					}

					#region clone the buffer to blend in preview mode
					if (this.IsPreview) 
					{	
						// in preview mode, input is the output resulting from
						// pm_tone_map, which is in 16 bit mode even in preview mode
						if (this.needsBlendingOnly)
							pbOut = MemoryManager.ClonePBuffer(this.savedBuffer);
						else
						{
							// pm_blend writes in place, so it works on a clone. In blend-only
							// mode, cloning savedBuffer keeps it untouched for later blend-only
							// runs; otherwise the original is disposed once cloned.
							PBuffer pbuffTemp = pbOut;
							pbOut = MemoryManager.ClonePBuffer(pbOut);
							pbuffTemp.Dispose();
						}
					}
					#endregion

					// setup parameters for the blend engine
					InteropPMStructs.dim_param_struct dim;
					dim.wImage = w;
					dim.hImage = h;
					dim.spp = spp;
					dim.bpsIn = bpsInRef;
					dim.bpsOut = bpsOutRef;
					dim.rowIn = rowInTemp;	
					dim.rowOut = QuarevelLib.CalcRowStride(w, spp);
					dim.colorPlanes = 0;
					dim.pluginPS = 0;
					dim.isBGR = this.processBGR ? 1 : 0;

					// set BrushStrokes to 0, they are already set by HSAdjust
					arrParams[56] = arrParams[57] = 0;

					InteropPM.pm_blend(nthreads, dim,
						this.RelativeEV.Length, arrParams, this.RelativeEV, this.LocalAdjustmentMap, this.imagesBuffer, pbOut);
				}
				#endregion

				// NeedsBlending rebuilds the parameter array on each access. Here neither
				// rendering nor blending ran, so the saved buffer reference becomes the output.
				if (!this.NeedsBlending && this.needsBlendingOnly)
					pbOut = this.savedBuffer.GetNewRef(); // pbOut is in this case a clone of the buffer at the moment when we clicked blend

				// Finalise the processing (blended without tone mapping, or tone mapped without blending)
				if (pbOut != null)
				{
					photo = new PhotoImage(this.w, this.h, this.spp, this.bpsOut);
					photo.ImageBuffer = pbOut;
					
					// The buffer now belongs to photo. Clearing pbOut keeps the finally block from
					// disposing it.
					pbOut = null;
					
					// Only when raws were not flipped on load: Flip 5 rotates by 270 and Flip 6 by
					// 90. Width and height are then swapped to match.
					if (!this.FlipRawsOnLoad && this.rawInfo != null && ((this.rawInfo.Flip == 5) || (this.rawInfo.Flip == 6)))
					{
						//-- Rotate the image
						photo.ImageBuffer = InteropWrapper.GetRotatedLdr(photo, (this.rawInfo.Flip == 5) ? 270 : 90);  // CCW
						photo.Size = new System.Drawing.Size(photo.Height, photo.Width);
					}

					// apply CA and noise reduction
					if (reduceCA)
					{
						this.ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, 2, 3 + (reduceNoise ? 1 : 0));
						photo.ReduceCA();
					}
					if (reduceNoise)
					{
						this.ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, 4, 4);
						photo.ReduceNoise2(RegistryAccess.CombinationSettings.GetNoiseReductionStrength("GenerateHDR"));
					}

					photo.BitsPerSample = this.bpsOut;
					photo.DPI = this.dpi;
					photo.Orientation = this.orientation;
					photo.ExifBuffer = this.exifBuffer;
					photo.GpsBuffer = this.gpsBuffer;
					photo.IccProfile = this.profileBuffer;
					photo.ProfileLen = this.profileLen;

					// tone mapping settings to be added to the /x:ttmoXML field - will be filled in by tone mapper
					photo.ToneMappingSettings = CurrentSettings.GetParams();

					// for xmp data
					photo.XmpData = this.xmpDataBuffer;

					// for lens information
					photo.LensInfo = this.lensInfo;

					//-- For BatchMode
					photo.IptcBuffer = this.iptcBuffer;
					photo.IptcLen = this.iptcLen;
					photo.KeywordAdded	= 0;

					string fullName;
					if (RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.AddToFilename)
					{
						fullName = FileUtils.AddSuffixToImage(GetSetOutputFileName(), FileSuffix);
						if (fullName != null) photo.FileName = photo.FilePath + fullName;
					}
					else
						photo.FileName = photo.FilePath + GetSetOutputFileName();

					this.OutputPhoto = photo;
					// Ownership passes to OutputPhoto, so the finally block does not dispose it.
					photo = null;
				}
				this.OutputPhoto.CreatedFromPSPlugin = this.CalledFromPSPlugin;
			}
			finally
			{
				// Disposes only the buffers that were not handed to OutputPhoto, including when an
				// exception is thrown.
				if (pbOut != null)
					pbOut.Dispose();

				if (photo != null)
					photo.Dispose();
			}
		}

		/// <summary>
		/// Returns the global parameter block followed by one block per selection area, always as a
		/// new array. Edits made to it in ProcessPhoto therefore never persist between calls.
		/// </summary>
		private float[] GetBlendingParams()
		{
			List<float> list = new List<float>();
			list.AddRange(this.CurrentSettings.GetParams());

			if (this.HasSelectiveAdjustment)
			{
				foreach (SharedProcessingSettings selectionSettings in this.SelectionParametersList)
				{
					// Each selection starts from fresh settings of the current blending type, and
					// only its own settings are applied on top.
					BlendingSettings stg = new BlendingSettings(this.CurrentSettings.BlendingType);
					stg.ApplySettings(selectionSettings);

					// Selections with non-zero opacity take the global saturation instead of their
					// own.
					if (stg.BlendOpacity != 0)
						stg.GlobalSaturation = this.CurrentSettings.GlobalSaturation;

					list.AddRange(stg.GetParams());// add it to the full list
				}
			}

			float[] ret = list.ToArray();
			if (HasSelectiveAdjustment)
				ret[55] = this.SelectionParametersList.Count;	// number of selective adjustment parameter sets
			return ret;
		}

		protected override void PostProcess()
		{
			base.PostProcess ();

			// add watermark, with or without text, after blending with a transparent method
			if (this.ApplyWatermark && 
				(this.BlendingType == EBlendingType.kHS_AUTOGHOSTING ||
				 this.BlendingType == EBlendingType.kHS_CONTRAST || 
				 this.BlendingType == EBlendingType.kHS_SPECIALGAIN || 
				 this.BlendingType == EBlendingType.kHS_ENHANCEDETAILS)) 
			{	// watermark with blending
				this.OutputPhoto.Qwertyuiop();
			}
		}

		#region Process Image
		public override void Dispose()
		{
			// Releases the cached map before the base disposal.
			if (this.CoreRenderedMap != null)
			{
				this.coreRenderedMap.Dispose();
				this.coreRenderedMap = null;
			}

			base.Dispose ();
		}

		/// <summary>
		/// Progress of batch processing
		/// </summary>
		/// <param name="amount"></param>
		/// <param name="cancel"></param>
		private void Progress(float amount, ref int cancel)
		{
			// amount is a fraction and is shown as a percentage. For example, 0.375 shows as 37.
			this.ProgressMeter.SetProgress((int)(amount * 100), 100);
		}
		#endregion
	}
}
