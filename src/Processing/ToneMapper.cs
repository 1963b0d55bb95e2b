/*
 * Produces a tone-mapped output photo from an input photo by running one of four native routines,
 * picked by the Method setting, over a flat float parameter array. ProcessPhoto is the entry
 * point. It resets the buffer offsets, builds the parameters from the main settings plus one block
 * per selective adjustment, and for a brush stroke narrows the work to a band of rows. It then
 * dispatches on Method, optionally blends in source images, downsamples previews, and wraps the
 * result in a new PhotoImage. Between calls the class keeps a cached mapped image
 * (CoreRenderedMap), the last luminance statistics (oldLumParam) and a static dynamic range.
 * CheckIfAlreadyMapped decides whether these can be reused, so it must run before a method touches
 * the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Quarevel.Misc;
using Quarevel.Utils;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
    /* The ToneMapper class is in charge of accessing the tone mapping
     * parameters and call the tone mapping methods implemented by
     * the native library.
     * 
     * In concrete, it contains the following specific elements :
     * - various methods used to call the tone mapping methods and their
     *   associated parameters.
     */
    public class ToneMapper : PhotoProcessor
    {
        #region Private Fields For Simple TM
        /// <summary>
        /// Seven luminance statistics used by ToneCompressor. TM2init fills them, or they are
        /// copied from oldLumParam when the previous statistics can be reused.
        /// </summary>
        private float[] lumParam;
        private float exponentDef;
        /* image dimensions */
        private long[] dimensions;
        /// <summary>
        /// Reallocated on every run: ToneCompressor makes 257 entries and sets the first to 1,
        /// while DetailsEnhancer makes 65535 entries. Exposed through Histogram and dropped in
        /// Dispose.
        /// </summary>
        private int[] histo;	/* histogram to be drawn */

        bool firstTime = true;
        /// <summary>
        /// Owned by this object: assigning a new buffer disposes the previous one, and Dispose
        /// releases whatever is left.
        /// </summary>
        PBuffer basePreviewInputBuffer;
        int basePreviewWidth;
        int basePreviewHeight;
        #endregion

        #region Private Fields For Details Enhancer
        /// <summary>
        /// DetailsEnhancer reads it from entry 6 of the luminance statistics after each native
        /// call, and writes it back into that slot before the next call.
        /// </summary>
        private float percentileWhitePoint;
        /// <summary>
        /// Luminance statistics from the last run that was not a loupe render. They are reused when
        /// parameters are unchanged, so the statistics pass can be skipped.
        /// </summary>
        private float[] oldLumParam;
        /// <summary>
        /// Becomes true after any successful DetailsEnhancer run; until then PercentileWhitePoint
        /// triggers a full enhancer pass to compute the value.
        /// </summary>
        private bool percentileWhitePointCalculated = false;
        #endregion

        #region Private Fiels for Working with Repeated Values
        /// <summary>
        /// Set by the caller to say the parameters match the previous run. It is one of the
        /// conditions CheckIfAlreadyMapped needs before the cached mapped image is reused.
        /// </summary>
        bool hasSameParams = false;
        /// <summary>
        /// Set by CheckIfAlreadyMapped on each call. ToneCompressor reads it without calling that
        /// method, so there it holds the value left by the previous run.
        /// </summary>
        bool isAlreadyMapped = false;
        /// <summary>
        /// A value of 0 means no downsampled preview. A non-zero width also rescales brush-stroke
        /// coordinates in ProcessPhoto.
        /// </summary>
        private int _downsampleWidth = 0;
        private int _downsampleHeight = 0;
        /// <summary>
        /// Number of rows actually processed. ProcessPhoto sets it to the full height h, then
        /// shrinks it to the stroke band when a brush stroke is being drawn.
        /// </summary>
        private int hRendered = 0;
        /// <summary>
        /// True only inside a ToneCompressor call when HasSameParams holds and earlier statistics
        /// exist. TM2init is then skipped and oldLumParam is copied instead.
        /// </summary>
        private bool hasSourceHdrStats=false;
        private bool processBGR = true;
        /// <summary>
        /// Input depth used by pm_blend on final renders; previews always blend at 8 bits.
        /// </summary>
        private int bpsSourcePhotos = 0;
        private PBuffer blendingSourceImages = null;
        /// <summary>
        /// Previous rendered preview. Brush-stroke runs copy it into the new output so rows outside
        /// the band keep their earlier pixels.
        /// </summary>
        private PBuffer renderedPreviewImage;
        #endregion


        #region Contrast Optimizer
        /// <summary>
        /// Static, so the value is shared by every ToneMapper instance. ContrastOptimizer writes
        /// entry 18 back here after each native call and feeds it in again on final renders and
        /// cache hits.
        /// </summary>
        static float contrastOptimizerDynamicRange;
        #endregion

        #region Selective Adjustment
        /// <summary>
        /// Selective-adjustment mask passed to every native routine. Brush-stroke runs index into
        /// it at localMapOffset.
        /// </summary>
        PBuffer localAdjustmentMap = null;
        /// <summary>
        /// One settings object per selection; GetTmParams appends one parameter block for each.
        /// </summary>
        List<SharedProcessingSettings> selectionParametersList = null;
        bool hasSelectiveAdjustment = false;

        #endregion

        #region Tonemapper Timing Variables
        // Tonemapper timing test
        private DateTime startTime;	// Start time
        private TimeSpan elapsedTMS;        // Time to do the full tonemapping
        #endregion


        #region Throttling Variables
        private TimeSpan elapsedTM1; // Time to do threaded Details Enhancer
        private TimeSpan elapsedTM2; // Time to do threaded Contrast Optimizer
        private TimeSpan elapsedTM3; // Time to do threaded Tone Balancer

        /// <summary>
        /// In the code shown it only changes the label written in the timing trace messages.
        /// </summary>
        bool threadOptimize = false;
        /// <summary>
        /// Set by CheckIfAlreadyMapped for uncached HDRDetails previews. DetailsEnhancer then
        /// passes 2 in entry 19 and copies the freshly mapped image back out for caching.
        /// </summary>
        private bool NeedsEnhancerMappedImage = false;
        /// <summary>
        /// Six names, replaced on every GetOptimParams call. The entries are filled only when the
        /// scratch disk is used, and ProcessPhoto deletes those files after dispatching.
        /// </summary>
        String[] tempFileNames;

        /// <summary>
        /// The four offsets locate the first row of a brush-stroke band inside the mask, work,
        /// source and result buffers. ProcessPhoto resets them to 0 on every run.
        /// </summary>
        private int localMapOffset = 0;
        private int workBufferOffset = 0;
        private int sourceBufferOffset = 0;
        private int resultBufferOffset = 0;

        #region Public Properties for Throttling
        public TimeSpan ElapsedTMS
        {
            get { return elapsedTMS; }
        }
        public TimeSpan ElapsedTM1
        {
            get { return elapsedTM1; }
        }
        public TimeSpan ElapsedTM2
        {
            get { return elapsedTM2; }
        }
        public TimeSpan ElapsedTM3
        {
            get { return elapsedTM3; }
        }
        /// <summary>
        /// Only read when formatting trace output in the methods shown.
        /// </summary>
        public bool ThreadOptimize
        {
            get { return threadOptimize; }
            set { threadOptimize = value; }
        }
        #endregion

        /// <summary>
        /// Combined with a matching cache length, this lets a method skip recomputing the mapped
        /// image and only re-adjust it. ToneBalancer previews also need it before entering normal
        /// mode.
        /// </summary>
        public bool HasSameParams
        {
            get { return hasSameParams; }
            set { hasSameParams = value; }
        }

        /// <summary>
        /// Private on purpose: only CheckIfAlreadyMapped should change it, because several buffer
        /// copies depend on it matching the cache.
        /// </summary>
        bool IsAlreadyMapped
        {
            get { return isAlreadyMapped; }
            set { isAlreadyMapped = value; }
        }

        public int DownsampleWidth
        {
            get { return _downsampleWidth; }
            set { _downsampleWidth = value; }
        }

        public int DownsampleHeight
        {
            get { return _downsampleHeight; }
            set { _downsampleHeight = value; }
        }

        /// <summary>
        /// Null until the first tone-mapping call and again after Dispose. Its length depends on
        /// which method filled it last.
        /// </summary>
        public int[] Histogram
        {
            get { return histo; }
        }


        #region Blending Methods
        /// <summary>
        /// returns true if more than 1 source photo needs to be tonemapped for a generic method
        /// </summary>
        public bool NeedsBlending
        {
            // Rebuilds the whole parameter array on every read. Entry 51 of the main block is
            // checked first. Each selection block is then checked at offset (r + 1) * 60 + 51, so
            // with two selections the entries checked are 111 and 171. The first positive entry
            // found makes the result true.
            get
            {
                float[] tmParams = GetTmParams();
                bool needsBlending = (tmParams[51] > 0);

                if (!needsBlending && SelectionParametersList != null)
                {
                    for (int r = 0; r < SelectionParametersList.Count; r++)
                    {
                        if (tmParams[(r + 1) * 60 + 51] > 0) 
                        { 
                            needsBlending = true; 
                            break; 
                        }
                    }
                }

                return needsBlending;
            }
        }

        /// <summary>
        /// Bps of source photos (should be 16 for denoised, otherwise call
        /// to ProcessTonemapping... method will set default).
        /// </summary>
        public int BpsSourcePhotos
        {
            get { return bpsSourcePhotos; }
            set { bpsSourcePhotos = value; }
        }

        /// <summary>
        /// Bit Buffer containing source images to be blended
        /// </summary>
        public PBuffer BlendingSourceImages
        {
            get { return blendingSourceImages; }
            set { blendingSourceImages = value; }
        }
        #endregion

        /// <summary>
        /// Process BGR if PS 
        /// RGB if MAC
        /// </summary>
        public override bool ProcessBGR2RGB
        {
            // Copied into isBGR for all four routines. pm_blend instead sets isBGR from the number
            // of exposures.
            get { return processBGR; }
            set { processBGR = value; }
        }
        #endregion



        /// <summary>
        /// Any buffer assigned here is disposed when the next one is assigned or when this object
        /// is disposed, so callers must not dispose it themselves.
        /// </summary>
        public PBuffer BasePreviewInputBuffer
        {
            get { return basePreviewInputBuffer; }
            set 
            {
                if (basePreviewInputBuffer != null) { basePreviewInputBuffer.Dispose(); }
                basePreviewInputBuffer = value; 
            }
        }
        public int BasePreviewWidth
        {
            get { return basePreviewWidth; }
            set { basePreviewWidth = value; }
        }
        public int BasePreviewHeight
        {
            get { return basePreviewHeight; }
            set { basePreviewHeight = value; }
        }

        #region Simple TM
        /// <summary>
        /// Stored in the settings as an int under the key "Method", so changing it changes which
        /// routine ProcessPhoto dispatches to.
        /// </summary>
        public EToneMappingMethod Method
        {
            get { return (EToneMappingMethod)GetPropertyInt("Method"); }
            set { this["Method"] = (int)value; }
        }
        #endregion

        #region Details Enhancer
        /// <summary>
        /// The first read runs a complete DetailsEnhancer pass on the current parameters and frees
        /// its output just to obtain the white point. That pass also updates the cache, the
        /// statistics and the histogram.
        /// </summary>
        public float PercentileWhitePoint
        {
            get
            {
                if (!percentileWhitePointCalculated)
                    MemoryManager.FreeMem(DetailsEnhancer(GetTmParams()));
                return percentileWhitePoint;
            }
        }
        #endregion

        #region Common Helper Functions
        protected string ToneMappingMessage
        {
            // Status text for the progress meter, formatted with the localized name of the current
            // method.
            get { return String.Format(LocalText.TextToneMappingProcessingStatus, LocalText.GetMethodName(Method)); }
        }

        private Quarevel.Misc.EHdrDocumentType DocumentType
        {
            get { return InputPhoto.DocumentType; }
        }

        /// <summary>
        /// Assumes settings always holds a ToneMappingSettings, which the base constructor
        /// guarantees by creating one.
        /// </summary>
        public ToneMappingSettings CurrentSettings
        {
            get { return (ToneMappingSettings)settings; }
        }

        public override string MethodName
        {
            get
            {
                return LocalText.GetMethodName(Method);
            }
        }

        protected override string DefaultFileSuffix
        {
            get
            {
                return "_tonemapped";
            }
        }
        #endregion

        #region Construction and Destruction
        /// <summary>
        /// Every other constructor chains here, so each instance starts with fresh
        /// ToneMappingSettings tagged with the document type and with the cache flags cleared.
        /// </summary>
        public ToneMapper(EHdrDocumentType docType)
        {
            IsAlreadyMapped = false;
            Name = "ToneMapper";

            threadOptimize = false;
            settings = new ToneMappingSettings();
            ((ToneMappingSettings)settings).DocumentType = docType;
        }

        public ToneMapper()
            :this(EHdrDocumentType.TypeHDR)
        {
        }

        /// <summary>
        /// Turns off batch loading, image loading and alignment, so the caller must supply the
        /// input photo directly.
        /// </summary>
        public ToneMapper(EToneMappingMethod method, EHdrDocumentType docType)
            :this(docType)
        {
            Method = method;
            loadAsBatch = false;
            doLoadImages = false;
            AlignImages = false;

        }

        public ToneMapper(EToneMappingMethod method)
            :this(method, EHdrDocumentType.TypeHDR)
        {
        }

        #endregion
        public PBuffer RenderedPreviewImage 
        {
            get { return renderedPreviewImage; }
            set { renderedPreviewImage = value; }
        }


        #region General Helper Functions
        /// <summary>
        /// Builds the native threading and disk options. With a scratch disk one thread is used;
        /// otherwise the requested count is capped at the machine's count, so asking for 16 threads
        /// on an 8-core machine gives 8. methodType is 0 for previews and 1 for final renders.
        /// tempFileNames is always a new six-entry array, but only scratch-disk runs fill it and
        /// register the names as temporary files.
        /// </summary>
        private InteropPMStructs.optim_param_struct GetOptimParams()
        {
            InteropPMStructs.optim_param_struct optimParams = new InteropPMStructs.optim_param_struct();

            optimParams.nbProc = UseScratchDisk ? 1 : NumberOfProcessorsToUse;
            if (optimParams.nbProc > RegistryAccess.NumberOfProcessors)
                optimParams.nbProc = RegistryAccess.NumberOfProcessors;
            optimParams.readFromDisk = UseScratchDisk ? 1 : 0;
            optimParams.methodType = IsPreview ? 0 : 1;
            optimParams.sourceFile = UseScratchDisk ? InputPhoto.FileName : null;
            tempFileNames = new String[6];
            if (UseScratchDisk)
            {
                for (int n = 0; n < tempFileNames.Length; n++)
                {
                    tempFileNames[n] = RegistryAccess.GetTemporaryFileName();
                }
                RegistryAccess.AddTemporaryFiles(tempFileNames);
            }
            optimParams.tempFile0 = tempFileNames[0];
            optimParams.tempFile1 = tempFileNames[1];
            optimParams.tempFile2 = tempFileNames[2];
            optimParams.tempFile3 = tempFileNames[3];
            optimParams.tempFile4 = tempFileNames[4];
            optimParams.tempFile5 = tempFileNames[5];
            return optimParams;
        }

        /// <summary>
        /// Gets correct tonemapping params (blended or regular)
        /// </summary>
        /// <returns>params</returns>
        private float[] GetTmParams()
        {
            List<float> tmParams = new List<float>();
            tmParams.AddRange(GetParams());

            if (HasSelectiveAdjustment)
            {
                foreach (SharedProcessingSettings selectionSettings in SelectionParametersList)
                {
                    ToneMappingSettings localSettings = new ToneMappingSettings(CurrentSettings.Method);
                    localSettings.ApplySettings(selectionSettings);
                    if (localSettings.BlendOpacity != 0) localSettings.GlobalSaturation = CurrentSettings.GlobalSaturation;
                    tmParams.AddRange(localSettings.GetParams());
                }
            }
            
            float[] blendingCorrectParam = tmParams.ToArray();
            if (HasSelectiveAdjustment) blendingCorrectParam[55] = SelectionParametersList.Count;
            return blendingCorrectParam;
        }

        public PBuffer LocalAdjustmentMap
        {
            get { return localAdjustmentMap; }
            set { localAdjustmentMap = value; }
        }

        public List<SharedProcessingSettings> SelectionParametersList
        {
            get { return selectionParametersList; }
            set { selectionParametersList = value; }
        }

        public bool HasSelectiveAdjustment
        {
            get { return hasSelectiveAdjustment; }
            set { hasSelectiveAdjustment = value; }
        }

        #endregion

        #region Tone Mapping Methods
        
        #region Contrast Optimizer
        /// <summary>
        /// The cached-map size is the pyramid length times 4. CheckIfAlreadyMapped runs before the
        /// scratch map is allocated, and on a cache hit the cached pyramid is copied into that map
        /// before the native call. The source height is hRendered, so brush strokes only work on
        /// their band.
        /// </summary>
        public PBuffer ContrastOptimizer(float[] tmParams)
        {
            /* initialize status of progress dialogs */
            numSteps = 100;
            ProgressMeter.SetProgress(ToneMappingMessage, 1, numSteps);

            tmParams[19] = 0;
            long lenCoreRenderedMap = InteropWrapper.GetPyramLen2(w, h) * 4L;
           
            CheckIfAlreadyMapped(lenCoreRenderedMap);

            PBuffer outputImage = null;            
            PBuffer mappedImg = null;
            try
            {
                mappedImg = MemoryManager.AllocMem(InteropWrapper.GetPyramLen2(w, h) * 4L);     
                if (isAlreadyMapped)
                {
                    MemoryManager.CopyPBuffer(CoreRenderedMap, 0, mappedImg, 0, lenCoreRenderedMap);
                }
                InteropPMStructs.dim_param_struct dimParams;
                dimParams.bpsIn = bpsIn;
                dimParams.bpsOut = bpsOut;
                dimParams.hImage = hRendered;
                dimParams.wImage = w;
                dimParams.isBGR = ProcessBGR2RGB ? 1 : 0;
                dimParams.rowIn = stride;
                dimParams.rowOut = stride;
                dimParams.spp = spp;
                dimParams.colorPlanes = 0;
                dimParams.pluginPS = 0;
                InteropPMStructs.optim_param_struct optimParams = GetOptimParams();

                Int32 ret = 0;
                // Give maximum memory that would be needed : including real 32 bit source images
                bool needsRGBE16 = true;
                long RGBEExtraTempLen = 0;

                //We have to calculate the upperbound for how much memory the server is going to need

                if (IsPreview)
                {
                    // A preview output is w * h * 4 bytes. A final output is the larger of stride
                    // * h * bytes-per-sample and w * h * 4, plus any extra temporary space that
                    // mem4contrast_optimizer reports. For example, with w 100, h 50, stride 300
                    // and 16-bit output, 30000 beats 20000.
                    outputImage = MemoryManager.AllocOptimal((long)(w * h * 4), false);
                } else {
                    if (needsRGBE16)
                    {
                        long outputLen = (long)stride * (long)h * (bpsOut / 8);
                        if (outputLen < (long)w * (long)h * 4) outputLen = (long)w * (long)h * 4;

                        IntPtr[] extraTempLen = new IntPtr[1];
                        ret = InteropPM.mem4contrast_optimizer(NumberOfProcessorsToUse, dimParams, extraTempLen);
                        if (ret > 0) RGBEExtraTempLen = (long)extraTempLen[0];

                        outputImage = MemoryManager.AllocOptimal(outputLen + RGBEExtraTempLen, false);
                    }
                    else
                    {
                        long outputLen = (long)stride * (long)h * (bpsOut / 8);
                        if (outputLen < (long)w * (long)h * 4) outputLen = (long)w * (long)h * 4;

                        outputImage = MemoryManager.AllocOptimal(outputLen, false);
                    }
                }

                QuarevelCallbacks.ProgressCallback progCB = null;
                // Brush-stroke redraws pass no progress callback, so the meter is not driven
                // during interactive strokes.
                if (!IsBrushStrokeDrawing) progCB = new QuarevelCallbacks.ProgressCallback(HandleCallBack);

                // Final renders and cache hits reuse the dynamic range from the last call. An
                // uncached preview keeps the value from the settings and lets the native call
                // compute a new one.
                if (!IsPreview || IsAlreadyMapped)
                    tmParams[18] = contrastOptimizerDynamicRange;

                // In a 32 bit address space, check that the largest free block can hold what is needed
                if (MemoryUtils.ProcessHas32BitAddressSpace)
                {
                    long neededMem = InteropPM.pyram_len2(dimParams.wImage, dimParams.hImage) * 2L * 8L;
                    neededMem += outputImage.Length;
                    if (mappedImg != null) neededMem += mappedImg.Length;
                    long largestFreeBlock = ProcessingServerHandler.Instance.GetLargestFreeVirtualBlock();
                    if (largestFreeBlock * 0.95f < neededMem) tmParams[10] = -1f;
                }

                // Seeds the output with the previous preview so rows outside the stroke band are
                // not left blank.
                if (IsBrushStrokeDrawing)
                    MemoryManager.CopyPBuffer(RenderedPreviewImage, 0, outputImage, 0, (long)(stride * h));

                ret = InteropPM.pm_tm_optimizer(
                        dimParams, //IN
                        optimParams, //IN
                        progCB, //IN
                        tmParams, //IN
                        localAdjustmentMap, localMapOffset, // mapped LocalAdjustment
                        IsAlreadyMapped ? 1 : 0,
                        mappedImg, workBufferOffset, // If we already have a mapped image we need to get it's address
                        InputPhoto.ImageBuffer, sourceBufferOffset, // Original image starting address (Already calculated)
                        RGBEExtraTempLen, outputImage, resultBufferOffset
                    );

                //We will use these calculated DynamicRange for future previews
                contrastOptimizerDynamicRange = tmParams[18];

                // The out-of-memory return code becomes OutOfMemoryException; any other negative
                // code becomes a generic exception carrying the code.
                if (ret < 0)
                {
                    if (ret == (int)ReturnCode.OUTOFMEMORY)
                        throw new OutOfMemoryException();
                    else
                        throw new Exception(string.Format("Error in Details Enhancer: {0}", ret));
                }

                // Update cache with last rendered mapped image
                if (!IsAlreadyMapped && lenCoreRenderedMap > 0)
                {
                    if (CoreRenderedMap == null || CoreRenderedMap.Length != lenCoreRenderedMap)
                        CoreRenderedMap = MemoryManager.AllocMem(lenCoreRenderedMap);
                    MemoryManager.CopyPBuffer(mappedImg, 0, CoreRenderedMap, 0, lenCoreRenderedMap);
                }
            }
            catch (Exception)
            {
                // The output is disposed only on failure; on success ownership passes to the
                // caller.
                if (outputImage != null) outputImage.Dispose();
                throw;
            }
            finally
            {
                if (mappedImg != null) mappedImg.Dispose();
            }
            return outputImage; 
        }
        #endregion

        #region Tone Balancer
        /// <summary>
        /// The cached map here is stride * h bytes, over the full height h rather than hRendered.
        /// Because this size differs from the other methods' map sizes, a cache left by another
        /// method fails the length check in CheckIfAlreadyMapped.
        /// </summary>
        public PBuffer ToneBalancer(float[] tmParams)
        {
            long lenCoreRenderedMap = (long)stride * (long)h;

            /* initialize status of progress dialogs */
            numSteps = 100;
            ProgressMeter.SetProgress(ToneMappingMessage, 1, numSteps);
            CheckIfAlreadyMapped(lenCoreRenderedMap);

            PBuffer outputImage = null;
            try
            {
                InteropPMStructs.dim_param_struct dimParams;
                dimParams.bpsIn = bpsIn;
                dimParams.bpsOut = bpsOut;
                dimParams.hImage = h;
                dimParams.wImage = w;
                dimParams.isBGR = ProcessBGR2RGB ? 1 : 0;
                dimParams.rowIn = stride;
                dimParams.rowOut = stride;
                dimParams.spp = spp;
                dimParams.colorPlanes = 0;
                dimParams.pluginPS = 0;


                InteropPMStructs.optim_param_struct optimParams = GetOptimParams();

                // methodType 1 needs entry 18 to be positive and above entry 17. For example, 0.2
                // and 0.8 give 1 on a final render. A preview also needs HasSameParams, so an
                // uncached preview with those values still gets 0.
                if (isPreview)
                    optimParams.methodType =
                        (HasSameParams && tmParams[18] > 0 && tmParams[18] > tmParams[17]) ? 1 : 0; // 0 : HDR Preview,  1 : Normal
                else
                    optimParams.methodType =
                        (tmParams[18] > 0 && tmParams[18] > tmParams[17]) ? 1 : 0; // 0 : HDR Preview,  1 : Normal

                Int32 ret = 0;

                outputImage = MemoryManager.AllocOptimal((long)stride * (long)h * (bpsOut / 8), false);

                // Previews pass 1 when reusing the cached map and 2 otherwise; final renders pass
                // 0.
                if (IsPreview)
                    tmParams[19] = IsAlreadyMapped ? 1 : 2;
                else
                    tmParams[19] = 0;

                // On a cache hit only the cached map is adjusted and no source image is passed.
                if (IsAlreadyMapped)
                    ret = InteropPM.pm_tm_balancer(
                            dimParams, //IN
                            optimParams, //IN
                            0,
                            tmParams, //IN
                            localAdjustmentMap, // mapped LocalAdjustment
                            CoreRenderedMap, // Mapped image
                            null, // Original Image not needed, we're just adjusting saturation and white balance for an already existing mapped image
                            outputImage
                        );
                else
                {
                    // Reuses the cache buffer when its size already matches; otherwise a new
                    // buffer is allocated and becomes the cache after the call.
                    PBuffer mappedImg = CoreRenderedMap;
                    if (CoreRenderedMap == null || CoreRenderedMap.Length != lenCoreRenderedMap)
                        mappedImg = MemoryManager.AllocOptimal(lenCoreRenderedMap, false);
                    ret = InteropPM.pm_tm_balancer(
                            dimParams,
                            optimParams,
                            0,
                            tmParams,
                            localAdjustmentMap,
                            mappedImg,
                            InputPhoto.ImageBuffer,
                            outputImage
                        );
                    CoreRenderedMap = mappedImg;
                }
                if (ret < 0)
                    throw new Quarevel.Misc.Exceptions.ProcessException(ret);
            }
            catch (Exception)
            {
                if (outputImage != null) outputImage.Dispose();
                throw;
            }
            finally
            { ; }
            return outputImage;
  
        }
        #endregion

        #region Tone Compressor
        /// <summary>
        /// ProcessPhoto stores entries 17 and 18 as the scaling floor and ceiling after this method
        /// returns, when parameters changed.
        /// </summary>
        public PBuffer ToneCompressor(float[] tmParams)
        {
            // Reuses earlier statistics only when the caller marked the parameters unchanged and a
            // previous run left some.
            if (HasSameParams && oldLumParam != null)
                hasSourceHdrStats = true;


            /* initialize status of progress dialogs */
            numSteps = 2;
            ProgressMeter.SetProgress(ToneMappingMessage, 1, numSteps);

            /* tone map structure */
            lumParam = new float[7];


            // Keep old lumParam around
            if (oldLumParam == null)
                oldLumParam = new float[7];
            float[] lastLumParam = oldLumParam;

            // Reset on each call; the native side fills it during the run.
            histo = new int[257];
            histo[0] = 1;	/* turn on histogram timing */


            // Output size in bytes for the full height, even when only a band is processed. For
            // example, stride 300, h 50 and 8-bit output give 15000.
            long lenOutputBitmapBits = (long)stride * (long)h * (bpsOut / 8);


            PBuffer outputBitmapBits = MemoryManager.AllocOptimal(lenOutputBitmapBits, false);

            //overlay - need to copy already tonemapped bitmap
            if (IsBrushStrokeDrawing)
                MemoryManager.CopyPBuffer(RenderedPreviewImage, 0, outputBitmapBits, 0, lenOutputBitmapBits);

            try
            {
                int j;

                //preview using same params
                if (hasSourceHdrStats)
                {
                    for (j = 0; j < 7; j++)
                        lumParam[j] = lastLumParam[j];
                }


                //get tonemapping params
                EHdrDocumentType type = DocumentType;



                // This method does not call CheckIfAlreadyMapped, so entry 19 reflects the flag as
                // the previous call left it.
                tmParams[19] = 0;
                if (IsAlreadyMapped) tmParams[19] = 1;
                float[] expLut = new float[256];

                InteropPMStructs.dim_param_struct dimParams;
                dimParams.bpsIn = bpsIn;
                dimParams.bpsOut = bpsOut;
                dimParams.hImage = hRendered;
                dimParams.wImage = w;
                dimParams.isBGR = ProcessBGR2RGB ? 1 : 0;
                dimParams.rowIn = stride;
                dimParams.rowOut = stride;
                dimParams.spp = spp;
                dimParams.colorPlanes=0;
                dimParams.pluginPS = 0;

                InteropPMStructs.optim_param_struct optimParams = GetOptimParams();

                // Fills the 256-entry exponential table passed to both TM2init and ToneMapSimple.
                InteropWrapper.GetExpLut(expLut);

                /* Translate From HDR_XML File to RGBE Bytestream if needed */
                PBuffer rgbe16 = null;
                try
                {
                    // HDR documents need only a 1-byte placeholder. Other types get 4 bytes per
                    // pixel for the processed rows, so w 10 and hRendered 5 give 200 bytes.
                    long rgbe16Len = 1;
                    if (type != EHdrDocumentType.TypeHDR) rgbe16Len = (long)w * (long)hRendered * 4;

                    rgbe16 = MemoryManager.AllocOptimal(rgbe16Len, false);

                    // If > 32 bpp then it is HDR and it needs to be translated to RGBE
                    if (type != EHdrDocumentType.TypeHDR)
                    {
                        if (rgbe16 != null)
                        {
                            float[] camCurve = InteropWrapper.GetCamCurve(false, DocumentType);
                            // Converts only the band starting at sourceBufferOffset into RGBE,
                            // using the camera curve for this document type.
                            int ret = InteropPM.convert_to_rgbe(bpsIn, w, hRendered, spp, dimParams.rowIn, 1, camCurve, InputPhoto.ImageBuffer, sourceBufferOffset, rgbe16);
                            
                            if (ret < 0)
                                throw new Quarevel.Misc.Exceptions.QuarevelException("convert_to_rgbe failed: {0}", ret);
                        }
                        // The converted buffer starts at the band's first row, so the source
                        // offset must be 0 from here on.
                        sourceBufferOffset = 0;
                    }

                    PBuffer toneMapSource = (type == EHdrDocumentType.TypeHDR)?InputPhoto.ImageBuffer:rgbe16;
                    // The statistics pass runs only when no reusable statistics were copied in
                    // above.
                    if (!hasSourceHdrStats)
                        InteropPM.TM2init(w, hRendered, expLut, toneMapSource, lumParam);


                    startTime = System.DateTime.Now;

                    // Tonemap
                    int stat = InteropPM.ToneMapSimple(dimParams,
                        tmParams, 
                        localAdjustmentMap, localMapOffset, 
                        lumParam,
                        expLut, 
                        optimParams, 
                        toneMapSource, sourceBufferOffset, outputBitmapBits, resultBufferOffset);
                    if (stat < 0)
                        throw new Quarevel.Misc.Exceptions.ProcessException(stat);
    
                    elapsedTMS = System.DateTime.Now - startTime;
                    MiscUtils.TraceMsg("**Elapsed for tm_simple({1}) call: {0}", ElapsedTMS.TotalMilliseconds, threadOptimize ? "Optimized" : "Normal");
                    // Fresh statistics are kept for later runs, except on loupe renders. The array
                    // is shared by reference, but the next call allocates a new lumParam.
                    if (!hasSourceHdrStats)
                    {
                        if (isLoupe)
                        {}
                        else
                        {
                            oldLumParam = lumParam;
                        }
                    }
               }
                finally
                {
                    // The RGBE buffer is temporary and is released whether or not the native call
                    // failed.
                    if (rgbe16 != null) rgbe16.Dispose();
                }

                if (!ImagingOperationCancelled)
                    ProgressMeter.SetProgress(ToneMappingMessage, 1, numSteps);
                // Only written here and never read in the code shown.
                firstTime = false;
                return outputBitmapBits;
            }
            catch(Exception)
            {
                // rgbe16 is already disposed by the inner finally, so only the output needs
                // releasing here.
                outputBitmapBits.Dispose();
                throw;
            }
        }
        #endregion
        #endregion

        #region Details Enhancer
        /// <summary>
        /// The source size is w * h * 4 for 32-bit input and stride * h * bytes-per-sample
        /// otherwise; for example, w 100, h 50, stride 300 and 16 bits give 30000. The cached map
        /// is always w * h * 4.
        /// </summary>
        public PBuffer DetailsEnhancer(float[] tmParams)
        {
            /* initialize status of progress dialogs */
            numSteps = 100;
            ProgressMeter.SetProgress(ToneMappingMessage, 0, numSteps);

            int type = (int)DocumentType;

            /* allocate stuff needed for enhancer */
            long lenSourceImage = ((bpsIn == 32) ? (long)w * (long)h * 4 : (long)stride * (long)h * (bpsIn / 8));
            long lenCoreRenderedMap = (long)w * (long)h * 4;


            /* Redo order of steps */
            CheckIfAlreadyMapped(lenCoreRenderedMap);

            // A mapped rerun copies the previous preview only when entry 56 lies strictly between
            // 0 and w-1, or entry 57 lies strictly between 0 and w. ProcessPhoto writes these
            // column bounds for brush strokes; with w 1000, a left bound of 200 qualifies.
            bool needsRenderedPreviewCopy = IsAlreadyMapped &&
                ((tmParams[56] > 0 && tmParams[56] < w - 1) || (tmParams[57] > 0 && tmParams[57] < w));


            // 2 asks the native call to produce the mapped image for caching, 1 means it is
            // supplied, and 0 means neither.
            tmParams[19] = 0;
            if (NeedsEnhancerMappedImage) tmParams[19] = 2;
            else if (IsAlreadyMapped) tmParams[19] = 1;

            

            /* get tonemapping params */
            tmParams[15] = CurrentSettings.IsPano360 ? 1f : 0.0f;

            // Starts as zeros unless the cached map is reused, in which case the previous
            // statistics are copied in.
            float[] fastLumParam = new float[7];

            // Keep old lumParam around

            if (oldLumParam == null)
                oldLumParam = new float[7];
            float[] lastLumParam = oldLumParam;

            /* setup the histogram info */
            histo = new int[65535];

            try {
                float[] camCurve = InteropWrapper.GetCamCurve(false, DocumentType);
                float[] expLut = AldeFen.Utils.PreCalculated.Instance.GetExpLut();

                // Puts the current white point into the saved statistics, so a cached run starts
                // from the latest value.
                lastLumParam[6] = percentileWhitePoint;

                int j;
                if (IsAlreadyMapped)
                {
                    for (j = 0; j < 7; j++)
                        fastLumParam[j] = lastLumParam[j];
                }


                int stat;

                MiscUtils.TraceMemory("TM0");



                InteropPMStructs.dim_param_struct dimParams;
                dimParams.wImage = w;
                dimParams.hImage = hRendered;
                dimParams.spp = spp;
                dimParams.rowIn = stride;
                dimParams.rowOut = stride;
                dimParams.colorPlanes=0;
                dimParams.pluginPS = 0;
                dimParams.bpsIn = bpsIn;
                dimParams.bpsOut = bpsOut;
                dimParams.isBGR = ProcessBGR2RGB ? 1 : 0;

                InteropPMStructs.optim_param_struct optimParams = GetOptimParams();
                startTime = System.DateTime.Now;

                IntPtr[] outputLen = new IntPtr[1];
                IntPtr[] workingBufferPointers = new IntPtr[3];
                // The native side reports the output length and working-buffer offsets; entry 0 is
                // the byte offset inside the output where the mapped image lives.
                stat = InteropPM.mem4enhancer(type, dimParams, tmParams, workingBufferPointers, outputLen);
                long outLen = (long)outputLen[0];

                PBuffer outputBitmapBits = MemoryManager.AllocOptimal(outLen, false);
                PBuffer inputBitmapBits;
                // Calculate workingBufferLen
                // => We need BW and Color
                long workingBufferLen = (type > 0)?w * h * spp * (bpsIn / 8):w * h * 4;

                // The restoration size is the largest of w * h * 6, the working size and the map
                // size. For example, w 100, h 50, spp 3 and 16 bits give 30000, and the allocation
                // below is twice that, 60000.
                long restorationBufferLen = (long)w * h * 3 / 2 * 4;
                if (restorationBufferLen < workingBufferLen) restorationBufferLen = workingBufferLen;
                if (type > 0) if (restorationBufferLen < w * h * spp * (bpsIn / 8)) restorationBufferLen = w * h * spp * (bpsIn / 8);
                if (restorationBufferLen < lenCoreRenderedMap) restorationBufferLen = lenCoreRenderedMap;


                // 2* it should be enough area for any RAM requeriment
                inputBitmapBits = MemoryManager.AllocMem(restorationBufferLen * 2);

                if (IsAlreadyMapped)
                {
                    MemoryManager.CopyPBuffer(CoreRenderedMap, 0, inputBitmapBits, 0, lenCoreRenderedMap);
                }

                // Copy the part already tonemapped in the working buffer
                // NOTE: This call must be always after the preceeding statement as in both situations we might be assigning
                // the same block of memory (CoreRenderedMap + restorationBufferLen)
                if (IsAlreadyMapped)
                {
                    // Places the cached band at the output's working region, where the native call
                    // expects the mapped image.
                    MemoryManager.CopyPBuffer(inputBitmapBits, workBufferOffset, outputBitmapBits, (long)workingBufferPointers[0], (long)w * (long)hRendered * 4);
                }
                // Loupe Full Render with mask, we don't want to reprocess what has already been processed
                if (needsRenderedPreviewCopy)
                    MemoryManager.CopyPBuffer(RenderedPreviewImage, resultBufferOffset, outputBitmapBits, 0, (long)(stride * hRendered));

                // Unless document has 32 bpp (i.e. is HDR)
                MemoryManager.CopyPBuffer(InputPhoto.ImageBuffer, 0, inputBitmapBits, 0, lenSourceImage);
                try
                {
                    QuarevelCallbacks.ProgressCallback progCB = null;
                    // Brush-stroke redraws pass no progress callback.
                    if (!IsBrushStrokeDrawing) progCB = new QuarevelCallbacks.ProgressCallback(HandleCallBack);

                    stat = InteropPM.pm_tm_enhancer(type, dimParams, optimParams, tmParams,
                                localAdjustmentMap, localMapOffset,
                                fastLumParam, expLut, camCurve,
                                progCB, inputBitmapBits, sourceBufferOffset,
                                outputBitmapBits, 0);
                    elapsedTM1 = System.DateTime.Now - startTime;

                    MiscUtils.TraceMsg("**Elapsed for tm1({1}) call: {0}", ElapsedTM1.TotalMilliseconds, threadOptimize ? "Optimized" : "Normal");

                    MiscUtils.TraceMsg("Retcode for Details Enhancer is: {0}", stat);

                    if (stat < 0)
                    {
                        if (stat == (int)ReturnCode.OUTOFMEMORY)
                            throw new OutOfMemoryException();
                        else
                            throw new Exception(String.Format("Error in Details Enhancer: {0}", stat));
                    }

                    // Moves the freshly mapped image from the output's working region to the start
                    // of the input buffer, so the cache update below can copy it from there.
                    if (NeedsEnhancerMappedImage)
                    {
                        MemoryManager.CopyPBuffer(outputBitmapBits, (long)workingBufferPointers[0], inputBitmapBits, 0, lenCoreRenderedMap);
                    }

                    // Update cache with last rendered mapped image
                    if (!IsAlreadyMapped && lenCoreRenderedMap > 0)
                    {
                        if (CoreRenderedMap == null || CoreRenderedMap.Length != lenCoreRenderedMap)
                            CoreRenderedMap = MemoryManager.AllocMem(lenCoreRenderedMap);
                        MemoryManager.CopyPBuffer(inputBitmapBits, 0, CoreRenderedMap, 0, lenCoreRenderedMap);
                    }

                    // The input buffer is no longer needed once the cache holds its own copy.
                    inputBitmapBits.Dispose();

                    // ONLY if not loupe, tonemapped values are saved 
                    if (isLoupe)
                    {

                    }
                    else
                    {
                        oldLumParam = fastLumParam;
                    }
                    

                    // Entry 6 of the statistics is the white point that PercentileWhitePoint
                    // returns.
                    percentileWhitePoint = fastLumParam[6];
                    percentileWhitePointCalculated = true;

                    // Writes the band into the previous preview at the result offset and returns a
                    // new reference to that preview, so the caller gets the full image with only
                    // the band refreshed.
                    if (IsBrushStrokeDrawing)
                    {
                        // The final result is copied to renderedpeviewimage a second time
                        PBuffer renderedMapClipped = RenderedPreviewImage;
                        MemoryManager.CopyPBuffer(outputBitmapBits, 0, renderedMapClipped, resultBufferOffset, (long)(w* hRendered * spp));
                        outputBitmapBits.Dispose();
                        outputBitmapBits = renderedMapClipped.GetNewRef();
                    }

                    return outputBitmapBits;
                 }
                catch(Exception)
                {
                    outputBitmapBits.Dispose();
                    inputBitmapBits.Dispose();
                    throw;
                }

            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region Common Methods
        /// <summary>
        /// A cache hit needs HasSameParams, an existing cache, a positive requested length and an
        /// exact length match. For example, a 2,000,000-byte request against a cache of another
        /// size is recomputed. NeedsEnhancerMappedImage is set only on an uncached HDRDetails
        /// preview.
        /// </summary>
        void CheckIfAlreadyMapped(long lenCoreRenderedMap)
        {
            bool alreadyMapped = false;
            bool newNeedsMapped = false;

            if (HasSameParams && CoreRenderedMap != null && lenCoreRenderedMap > 0)
            {
                if (CoreRenderedMap.Length == lenCoreRenderedMap)
                    alreadyMapped = true;
            }

            if (!alreadyMapped && Method == EToneMappingMethod.HDRDetails && IsPreview)
                newNeedsMapped = true;

            NeedsEnhancerMappedImage = newNeedsMapped;
            IsAlreadyMapped = alreadyMapped;
        }
        #endregion


        protected override void ProcessPhoto()
        {
            // Every run starts with the full height and zero offsets, so a previous brush stroke
            // does not leak into this run.
            hRendered = h;
            localMapOffset = 0;
            workBufferOffset = 0;
            sourceBufferOffset = 0;
            resultBufferOffset = 0;
            hasSourceHdrStats = false;

            float[] tmParams = GetTmParams();

            // Limits the work to the stroke's bounding rows, with coordinates rescaled from a
            // downsampled preview when needed. For example, w 2000 with DownsampleWidth 500 gives
            // scale 4, so X 10 becomes 40.
            if (IsBrushStrokeDrawing)
            {

                int xLeft = BrushStrokeRectCoords.X;
                int xRight = BrushStrokeRectCoords.X + BrushStrokeRectCoords.Width;
                int yTop = BrushStrokeRectCoords.Y;
                int yBottom = BrushStrokeRectCoords.Y + BrushStrokeRectCoords.Height;

                // We may be using the downsampled preview for a DZI image, in that case we need to adjust coordinates
                if (DownsampleWidth > 0 && DownsampleWidth != w)
                {
                    // Update params to reflect downsampled settings
                    float scale = (float)w / (float)DownsampleWidth;
                    xLeft = (int)(xLeft*scale);
                    xRight = (int)(xRight*scale);
                    yTop = (int)(yTop * scale);
                    yBottom = (int)(yBottom * scale);

                }

                
                // Clamps the rectangle to the image: right and bottom to w-1 and h-1, left and top
                // to 0.
                int x0 = (xLeft > 0)?xLeft:0;
                int y0 = (yTop > 0)?yTop:0;
                int x1 = (xRight < w - 1)?xRight:w - 1;
                int y1 = (yBottom < h - 1)?yBottom:h - 1;

                // Band height including both ends, so rows 100 to 199 give 100 rows.
                hRendered = y1-y0+1;
                // We need both offsets in pixels NOT upscale it to match 64bits
                localMapOffset = y0 * w * 2;
                // The work buffer uses 4 per pixel for HDRDetails and ContrastOptimizer and spp
                // for the other methods.
                workBufferOffset = y0 *w * (((Method == EToneMappingMethod.HDRDetails || Method == EToneMappingMethod.ContrastOptimizer))?4:spp);
                // HDR sources are addressed at 4 bytes per pixel; others use the padded row stride
                // times bytes per sample.
                if (DocumentType == EHdrDocumentType.TypeHDR)
                    sourceBufferOffset = y0 * w * 4;
                else
                    sourceBufferOffset = y0 * QuarevelLib.CalcRowStride(w, spp) * (bpsIn>>3);

                // Entries 56 and 57 carry the clamped column bounds. DetailsEnhancer reads them to
                // decide whether to copy the previous preview.
                tmParams[56] = x0;
                tmParams[57] = x1;
                resultBufferOffset = y0 * QuarevelLib.CalcRowStride(w, spp);
                
                
            }

            PBuffer workingOutputBitmapBuffer = null; 
            try 
            {
                // Only in the case that we do some actual work here
                // Tone mapping is a 2 step process (tonemappers + blending algorithms,
                // we need to split these tasks in order to support intermediate images
                if (!needsBlendingOnly) // There has been change in processing params, but no new blended image needs to be calculated, image returned by blending is the one we need
                {

                    // Previews render at 8 bits and final renders at 16.
                    bpsOut = 8;
                    if (!isPreview)
                    {
                        bpsOut = 16;
                    }

                    MiscUtils.TraceMsg(
                        "*****About to tone map using tonemapper named {0} for method {1}. InputFile={2}, size={3}x{4}, bpsIn={5}, bpsOut={6}, IsPreview={7}",
                        Name, MethodName, InputPhoto.FileName, w, h, bpsIn, bpsOut, isPreview);

                    switch (Method)
                    {
                        case EToneMappingMethod.Exponential:
                            workingOutputBitmapBuffer = ToneCompressor(tmParams);
                            break;
                        case EToneMappingMethod.HDRDetails:
                            workingOutputBitmapBuffer = DetailsEnhancer(tmParams);
                            break;
                        case EToneMappingMethod.ContrastOptimizer:
                            workingOutputBitmapBuffer = ContrastOptimizer(tmParams);
                            break;
                        case EToneMappingMethod.ToneBalancer:
                            workingOutputBitmapBuffer = ToneBalancer(tmParams);
                            // After a new balancing pass, entries 17 and 18 are saved into the
                            // settings.
                            if (!HasSameParams)
                            {
                                CurrentSettings.ScalingFloor = tmParams[17];
                                CurrentSettings.ScalingCeil = tmParams[18];
                            }

                            break;
                    }

                     // Deletes the scratch files named by the last GetOptimParams call.
                     if (UseScratchDisk) FileUtils.CleanTempFiles(tempFileNames);

                
                    // Keep a copy for future use with this photo
                     if (!IsLoupe && IsPreview)
                         SavedProcessedBuffer = PBuffer.GetNewRef(workingOutputBitmapBuffer);
                }

                // Take local copies to modify in case we have scaling associated to Zoom In/ZoomOut
                int outputWidth = w;
                int outputHeight = h;

                // Blending images comes after selective adjustments and Slice Modifications
                if (NeedsBlending && BlendingSourceImages != null)
                {
                    // Local Adjust + Slice Modification is not been consider for the weighing of source images, maybe we should consider this, but it does not seem
                    // that it'll produce proper results
                    int nProcBSI = UseScratchDisk ? 1 : NumberOfProcessorsToUse;
                    if (nProcBSI > RegistryAccess.NumberOfProcessors)
                        nProcBSI = RegistryAccess.NumberOfProcessors;

                    // Previews blend at 8 bits in and out. Final renders read BpsSourcePhotos,
                    // except that a single exposure takes its depth from the document type: HDR
                    // and MERGE16 give 8, PFM16 gives 16, and any other type keeps
                    // BpsSourcePhotos.
                    int blendBpsIn = 8;
                    int bpsDestPhotos = bpsOut;
                    int srcStride = outputWidth * spp;
                    if (RelativeEV.Length == 1 && BpsSourcePhotos != 32 &&
                        Method == EToneMappingMethod.ContrastOptimizer)
                        srcStride = QuarevelLib.CalcRowStride(outputWidth, spp);

                    if (!IsPreview)
                    {
                        blendBpsIn = BpsSourcePhotos;
                        srcStride = outputWidth*spp;
                        if (RelativeEV.Length == 1)
                        {
                            srcStride = QuarevelLib.CalcRowStride(outputWidth, spp);
                            if (DocumentType == EHdrDocumentType.TypeHDR)
                            {
                                blendBpsIn = 8;
                            }
                            else if (DocumentType == EHdrDocumentType.TypePFM16)
                                blendBpsIn = 16;
                            else if (DocumentType == EHdrDocumentType.TypeMERGE16)
                                blendBpsIn = 8;
                        }
                    }
                    else
                    {
                        blendBpsIn = 8;
                        bpsDestPhotos = 8;
                    }

                    // Remould a bit this code to allow for several blending levels
                    if (IsPreview)
                    {
                        // Need to copy workingOutputBitmapBuffer bitmap since it will be needed later 
                        // for brush strokes recalc
                        

                        if (needsBlendingOnly)
                            workingOutputBitmapBuffer = MemoryManager.ClonePBuffer(savedBuffer);
                        else
                        {
                            PBuffer previousWorkingOutputBitmapBuffer = workingOutputBitmapBuffer;
                            workingOutputBitmapBuffer = MemoryManager.ClonePBuffer(workingOutputBitmapBuffer);
                            previousWorkingOutputBitmapBuffer.Dispose();
                        }
                    }


                    InteropPMStructs.dim_param_struct dimParams;
                    dimParams.wImage = outputWidth;
                    dimParams.hImage = outputHeight;
                    dimParams.spp = spp;
                    dimParams.bpsIn = blendBpsIn;
                    dimParams.bpsOut = bpsDestPhotos;
                    dimParams.rowIn = srcStride;
                    dimParams.rowOut = QuarevelLib.CalcRowStride(outputWidth, spp);
                    dimParams.colorPlanes = 0;
                    dimParams.pluginPS = 0;
                    // isBGR is set from the exposure count here, not from ProcessBGR2RGB.
                    dimParams.isBGR = (RelativeEV.Length > 1) ? 1 : 0;
                    int retVal = InteropPM.pm_blend(nProcBSI, dimParams,
                                     RelativeEV.Length, tmParams, RelativeEV, localAdjustmentMap, BlendingSourceImages, 
                                     workingOutputBitmapBuffer);
                    if (retVal < 0)
                        throw new Quarevel.Misc.Exceptions.ProcessException(retVal);
                }

                // We can end up here from a call to output as well, in that case we'll just copy the current image from the
                // 'inmemory' saved bitmap
                if (!NeedsBlending && needsBlendingOnly)
                {
                    workingOutputBitmapBuffer = savedBuffer.GetNewRef();
                }

                // In preview mode we may still need a downsized image
                if (IsPreview && DownsampleWidth > 0 && DownsampleHeight > 0
                    && DownsampleWidth != outputWidth && DownsampleHeight != outputHeight)
                {
                    if (workingOutputBitmapBuffer != null)
                    {
                        int retVal;
                        // Clone our local copy
                        int dstStride = QuarevelLib.CalcRowStride(DownsampleWidth, spp);
                        PBuffer downsampledBuffer = MemoryManager.AllocOptimal((long)(dstStride * DownsampleHeight), false);

                        retVal = InteropPM.pm_downsample(
                            w, h, stride, DownsampleWidth, DownsampleHeight, dstStride, spp, bpsOut,
                                workingOutputBitmapBuffer, 0, downsampledBuffer, 0);

                        workingOutputBitmapBuffer.Dispose();
                        workingOutputBitmapBuffer = downsampledBuffer;
                    }
                    // The output size takes the target size even if there was no buffer to
                    // downsample.
                    outputWidth = DownsampleWidth;
                    outputHeight = DownsampleHeight;
                }


                // workingOutputBitmapBuffer will be NULL whenever we are requesting a slice modification (Not Needed)
                // and only there's no other modification.
                // 
                if (workingOutputBitmapBuffer != null)
                {
                    // Copies the input's metadata onto the output. The stored settings come from
                    // the main block only, not from the selection blocks.
                    workingOutputBitmapBuffer = CapOutputBufferSize(workingOutputBitmapBuffer);
                    PhotoImage outputPhoto = new PhotoImage(outputWidth, outputHeight, spp, bpsOut);
                    outputPhoto.FileName = fileName;
                    if (RegistryAccess.PhotoNamingSuffixType == EDefaultNameSuffixType.THDNameSuffixType)
                        outputPhoto.FileName = FileUtils.AddSuffixToImage(fileName, FileSuffix);
                    outputPhoto.ProfileLen = profileLen;
                    outputPhoto.XmpData = xmpDataBuffer;
                    outputPhoto.LensInfo = lensInfo;
                    outputPhoto.IptcLen = iptcLen;
                    outputPhoto.KeywordAdded = 0;
                    outputPhoto.DPI = dpi;
                    outputPhoto.Orientation = orientation;
                    outputPhoto.IccProfile = profileBuffer;
                    outputPhoto.IptcBuffer = iptcBuffer;
                    outputPhoto.ExifBuffer = exifBuffer;
                    outputPhoto.GpsBuffer = gpsBuffer;
                    outputPhoto.ToneMappingSettings = CurrentSettings.GetParams();
                    // The output photo holds its own reference, so the finally below can release
                    // the local one.
                    outputPhoto.ImageBuffer = PBuffer.GetNewRef(workingOutputBitmapBuffer);
                    outputPhoto.CreatedFromPSPlugin = CalledFromPSPlugin;
                    OutputPhoto = outputPhoto;
                }
            }
            finally
            {
                if (workingOutputBitmapBuffer != null) workingOutputBitmapBuffer.Dispose();
            }
        }


        /// <param name="xmpFileName"></param>
        public void LoadXmpParams(string xmpFileName)
        {
            //Get params from the XMP File
            CurrentSettings.LoadXmpParams(xmpFileName);
        }

        /// <summary>
        /// Boxes each int into an object array, the form XmpSettings.SetParams takes.
        /// </summary>
        private void SetParams(int[] tmParams)
        {
            object[] _tmParams = new object[tmParams.Length];
            Array.Copy(tmParams, _tmParams, tmParams.Length);
            ((XmpSettings)CurrentSettings).SetParams(_tmParams);
        }

        private float[] GetParams()
        {
          return CurrentSettings.GetParams();
        }


        protected override void PostProcess()
        {
            base.PostProcess();

            // OutputPhoto.Qwertyuiop is called only when ApplyWatermark is set, after the base
            // post-processing.
            if (ApplyWatermark) OutputPhoto.Qwertyuiop();

        }

        /// <summary>
        /// Releases the cached map, the base preview buffer and the histogram before the base class
        /// cleans up.
        /// </summary>
        public override void Dispose()
        {
            if (CoreRenderedMap != null)
            {
                coreRenderedMap.Dispose();
                coreRenderedMap = null;
            }

            if (basePreviewInputBuffer != null) basePreviewInputBuffer.Dispose();


            histo = null;

            base.Dispose();
        }
    }
}
