/*
 * Merges a set of bracketed photos, held together in one shared images buffer, into a single
 * 32-bit HDR PhotoImage. Loading converts raws with the chosen color temperature and undoes flips
 * 5 and 6. Pre-loading attaches the output color space profile when raws are present. ProcessPhoto
 * reads the exposure deltas, may guess them from image medians, and allocates the 32-bit output
 * buffer b32. It then either merges straight into b32 or, when ghosting is requested, builds a
 * ghost mask, merges into a scratch buffer and runs the native deghost step. The result gets
 * optional CA and noise reduction and the inputs' metadata before it is stored as OutputPhoto.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Quarevel;
using Quarevel.Misc;
using Quarevel.Utils;
using Quarevel.Misc.Exceptions;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
    /// <summary>
    /// Works on the PhotoProcessor's shared state: imagesBuffer holds all NbImages inputs of w x h
    /// pixels, spp samples per pixel and bpsIn bits per sample, and deltaT holds one exposure value
    /// per image.
    /// </summary>
    public class HdrGenerator : PhotoProcessor
    {
        private bool noToneCurve = false;
        /// <summary>
        /// Exposure values, one per input image, filled by GetDelta in SetDelta and again before
        /// blending, and overwritten by GuessEV when exposures are guessed.
        /// </summary>
        private float[] deltaT;
        private float[] curve;

        /// <summary>
        /// True for every ghosting type except NO, so both detection and manual removal take the
        /// deghosting branch of ProcessPhoto.
        /// </summary>
        public bool DoUnghost
        {
            get { return (this.GhostingType != EGhostingType.NO); }
        }

        /// <summary>
        /// When set, ProcessPhoto's deghosting branch does a pulse-and-wait handshake on
        /// monitorSync before it starts, so another thread can run in between.
        /// </summary>
        public bool doSynchronize = false;
        private bool guessMultiEV = false;

        /// <summary>
        /// Only consulted when ExifMissing reports that no exposure information is available; the
        /// deltas are then estimated from each image's median.
        /// </summary>
        public bool GuessMultipleEV
        {
            get { return guessMultiEV; }
            set { guessMultiEV = value; }
        }

        private byte[] masque;
        private byte[] Masque 
        { 
            get 
            { 
                if(masque == null) 
                { 
                    masque = new byte[8]; 
                    masque[7] = 1; 
                    masque[6] = 2; 
                    masque[5] = 4; 
                    masque[4] = 8; 
                    masque[3] = 16; 
                    masque[2] = 32; 
                    masque[1] = 64; 
                    masque[0] = 128; 
                } 
 
                return masque; 
            } 
        }

        /// <summary>
        /// True as soon as any input photo has 16 bits per sample. It is false when InputPhotos is
        /// null or empty.
        /// </summary>
        public bool Is16Bits
        {
            get
            {
                bool is16 = false;
                if (this.InputPhotos != null && this.InputPhotos.Length > 0)
                {
                    foreach (PhotoImage image in this.InputPhotos)
                    {
                        if (image.BitsPerSample == 16) is16 = true;
                    }
                }
                return is16;
            }
        }

        /// <summary>
        /// Null when the settings object is not an HdrSettings, which the noise and CA overrides
        /// below check for.
        /// </summary>
        public HdrSettings CurrentSettings
        {
            get { return this.settings as HdrSettings; }
        }

        public bool UsedToneCurve
        {
            get { return !noToneCurve; }
        }

        /// <summary>
        /// CurveType and CurveTypeInt read and write the same "CurveType" property entry, so
        /// setting either changes both.
        /// </summary>
        public ECurveType CurveType
        {
            get { return (ECurveType)this.GetPropertyInt("CurveType"); }
            set { this["CurveType"] = (int)value; }
        }

        public int CurveTypeInt
        {
            get { return this.GetPropertyInt("CurveType"); }
            set { this["CurveType"] = value; }
        }


        public EGhostingType GhostingType
        {
            get { return (EGhostingType)this.GetPropertyInt("Ghosting"); }
            set { this["Ghosting"] = (int)value; }
        }

        public float GhostingStrength
        {
            get { return this.GetPropertyFloat("GhostingStrength"); }
            set { this["GhostingStrength"] = value; }
        }

        /// <summary>
        /// A negative value, as set in the constructor, makes ghost detection pick the
        /// median-exposure photo as the fixed base instead.
        /// </summary>
        public int GhostingBasePhotoIndex
        {
            get { return this.GetPropertyInt("GhostingBasePhotoIndex"); }
            set { this["GhostingBasePhotoIndex"] = value; }
        }

        public int ColorTemperature
        {
            get { return this.GetPropertyInt("ColorTemperature"); }
            set { this["ColorTemperature"] = value; }
        }

        /// <summary>
        /// Read from HdrSettings when present, otherwise from the base class. Without HdrSettings a
        /// set is ignored.
        /// </summary>
        public override ENoiseReductionType ReduceNoise
        {
            get { return (this.CurrentSettings != null) ? this.CurrentSettings.ReduceNoise : base.ReduceNoise; }
            set { if (this.CurrentSettings != null) this.CurrentSettings.ReduceNoise = value; }
        }

        public override int NoiseReductionStrength
        {
            get { return (this.CurrentSettings != null) ? this.CurrentSettings.NoiseReductionStrength : base.NoiseReductionStrength; }
            set { if (this.CurrentSettings != null) this.CurrentSettings.NoiseReductionStrength = value; }
        }

        public override bool ReduceChromaticAberrations
        {
            get { return (this.CurrentSettings != null) ? this.CurrentSettings.ReduceChromaticAberrations : base.ReduceChromaticAberrations; }
            set { if (this.CurrentSettings != null) this.CurrentSettings.ReduceChromaticAberrations = value; }
        }

        /// <summary>
        /// Public lock object for the doSynchronize handshake in ProcessPhoto; the other party must
        /// pulse it for that Wait to return.
        /// </summary>
        public object monitorSync = new object();

        /// <summary>
        /// Defaults: no fixed ghosting base photo (-1), images aligned, no response curve, one
        /// global buffer for all inputs and threaded loading.
        /// </summary>
        public HdrGenerator() : base()
        {
            this.Name = "HdrGenerator";
            this.settings = new HdrSettings();
            this.GhostingBasePhotoIndex = -1;
            this.AlignImages = true;
            this.CurveType = ECurveType.NONE;
            this.useGlobalBuffer = true;
            this.LoadThreaded = true;
        }


        #region Methods

        private void SetDelta()
        {
            deltaT = GetDelta();
        }

        private void SetCurve()
        {
            curve = new float[1 << bpsIn];
            if (CurveType == ECurveType.CONST_FIELD)
            {
                int minLum = InteropWrapper.CalculateCurve(NbImages, w, h, bpsIn, spp, deltaT, imagesBuffer, curve);
                if (minLum == 0)
                {
                    noToneCurve = true;
                    minLum = 2200;
                }

                curve[0] = minLum / 1000f;
            }
            else if (CurveType == ECurveType.NONE)
            {
                if (profileLen > 0 && profileBuffer != null)
                {
                    float[] gamma = new float[1];
                    int ret = InteropWrapper.TrcFromProfile(profileBuffer, profileLen, gamma);
                    if (ret > 0)
                    {
                        if ((gamma[0] > 0.99) && (gamma[0] < 2.90))
                        {
                            curve[0] = gamma[0];
                            this.CurveTypeInt = (int)ECurveType.CONST_FIELD;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads one input into its buffer. Raws are converted here with the processor's output
        /// color space and color temperature. Other formats go through the base loader.
        /// </summary>
        protected override void LoadImageBuffer(int imageIndex)
        {
            PhotoImage image = InputPhotos[imageIndex];

            if (image.IsRaw)
            {
                // Entries 6 to 8 of the raw's info buffer are zeroed before conversion.
                image.Info.InfoBuffer[6] = image.Info.InfoBuffer[7] = image.Info.InfoBuffer[8] = 0;
                image.OutputColorSpace = this.OutputColorSpace;

                // Without per-photo white balances every raw gets the single ColorTemperature
                // property; otherwise each photo index gets its own temperature.
                if (WhiteBalancesToUse == null)
                    image.ColorTemperature = ColorTemperature;
                else
                {
                    image.ColorTemperature = WhiteBalancesToUse.GetWhiteBalanceForPhoto(imageIndex).WhiteBalance.Temperature;
                }

                image.ImageBuffer = image.GetRawBuffer(this.loadAsBatch);

                // Flip codes 5 and 6 are undone at load time: 5 is rotated by 270 degrees and 6 by
                // 90.
                if (image.Flip == 5 || image.Flip == 6) image.UnFlip(image.Flip == 5 ? 270 : 90);

                this.bytesUnAligned = false;
            }
            else
            {
                base.LoadImageBuffer(imageIndex);			// Non raw buffer allocated in memory, not shared
                // Among non-raw inputs only JPEGs are unflipped here.
                if (image.ImageFormat == EImageFormatType.JPEG && (image.Flip == 5 || image.Flip == 6)) image.UnFlip(image.Flip == 5 ? 270 : 90);
            }
        }

        protected override void PreLoading()
        {
            base.PreLoading();

            // Runs after the base pre-loading so the profile is known before the images are
            // processed.
            SetProfile();
        }

        /// <summary>
        /// With at least one raw input, the profile for OutputColorSpace replaces profileBuffer and
        /// profileLen. A null or empty profile leaves the previous values.
        /// </summary>
        private void SetProfile()
        {
            if (this.HasRaws)					// At least one raw with no profile
            {
                byte[] b = QuarevelLib.GetColorProfileBuffer(this.OutputColorSpace);
                if (b != null && b.Length > 0)
                {
                    this.profileBuffer = b;
                    this.profileLen = b.Length;
                }
            }
        }


        protected override void InitProcess()
        {
            base.InitProcess();

        }

        /// <summary>
        /// Each optional stage adds 100 progress steps only when it will run, so NumSteps stays in
        /// line with what ProcessPhoto reports.
        /// </summary>
        protected int ReduceCASteps
        {
            get { return (this.CurrentSettings.ReduceChromaticAberrations) ? 100 : 0; }
        }

        protected int GenerateHDRSteps
        {
            get { return 100; }
        }

        protected int DenoiseMergedImageSteps
        {
            get { return (this.ReduceNoise == ENoiseReductionType.ENLIGHTIZER) ? 100 : 0; }
        }

        protected override int NumSteps
        {
            get { return base.NumSteps + ReduceCASteps + GenerateHDRSteps + DenoiseMergedImageSteps; }
        }

        /// <summary>
        /// Only acts when DisposeBufferOnDisk is set. It writes the full images buffer to disk and
        /// builds a low-resolution preview buffer. Pass null while the result is still being built;
        /// pass the finished result to also free the images buffer.
        /// </summary>
        private void RemoveImagesBuffer(PBuffer resImage)
        {
            if (this.DisposeBufferOnDisk)
            {
                // Size captured before the buffer is written out, so it can be compared with the
                // result's size afterwards.
                long origImagesSz = imagesBuffer.FullLength;

                WriteBigBufferToDisk();

                // Preview width is capped at 3000 with the aspect ratio kept: 6000x4000 gives
                // 3000x2000, while 2400x1600 stays as is.
                if (3000 >= w) lowResSize = new System.Drawing.Size(w, h);
                else lowResSize = new System.Drawing.Size(3000, (int)((float)3000 * h / w));
                lowResImagesBuffer = this.GetPreviewBigBuffer(lowResSize, false);

                if(resImage != null)	// final result image currently created, so dispose images buffer now
				{
					this.DisposeImagesBuffer(true);

                    // The result is reallocated only when the freed input buffer was larger than
                    // it.
                    if (origImagesSz > resImage.FullLength)
                    {
                        resImage.Reallocate ();
                    }
                    lowResImagesBuffer.Reallocate();
                }
			}
        }

        /// <summary>
        /// Runs after all inputs are in imagesBuffer. Any exception except out-of-memory is logged
        /// and swallowed when the run was cancelled. b32 is disposed on every exit.
        /// </summary>
        protected override void ProcessPhoto()
        {
            progress = base.NumSteps;

            SetDelta();
            MiscUtils.TraceMsg("({0}) Setting delta", this.Name);

            MiscUtils.TraceMsg("({0}) Setting curve", this.Name);

            float[] normalizedExpos = new float[3];

            progress = 0;
            ProgressMeter.SetProgress(LocalText.TextTxtCombiHdr, progress, this.NumSteps);

            // Parameter block shared with the native ghost detection and deghost calls; slot 0
            // carries the ghosting strength only during detection.
            float[] pmPrms = new float[60];
            pmPrms[2] = 0;

            bool continueToDeghost = true;

            // Exposures are guessed only when the user asked and no photo carries exposure data.
            // GuessEV then rewrites deltaT from the per-image medians.
            EExposureInfo availEVsInfo = this.ExifMissing();

            // Guess multiple exposures if wanted and none are available
            int errCode = 0;
            if (this.GuessMultipleEV && availEVsInfo == EExposureInfo.NONE_AVAIL)
            {
                int[] medians = new int[this.NbImages];

                errCode = InteropPM.ImageMedian(
                    NbImages,
                    w,
                    h,
                    w * spp,
                    spp,
                    bpsIn,
                    this.imagesBuffer,
                    medians);

                errCode = InteropPM.GuessEV(
                    0,
                    NbImages,
                    0.0f,
                    medians,
                    deltaT);
            }

            this.GhostMask = null;
            int[] indices = new int[NbImages];

            // Size of a Gaussian-style pyramid: the full image plus each halved level, rounding
            // odd sizes up. For 4000x3000 the smaller side 3000 gives log2 of about 11.55, so 11,
            // minus one is 10 passes: 2000x1500, 1000x750, 500x375, 250x188 and so on down to 4x3.
            long lenPyram = (long)w * (long)h;
            float minSide = h;
            if (h > w) minSide = w;
            float log2MinSide = (float)(System.Math.Log(minSide) / System.Math.Log(2.0));


            int nbPass = (int)log2MinSide;
            nbPass--;
            int levelW = w;
            int levelH = h;

            for (int p = 0; p < nbPass; p++)
            {
                levelW = (levelW >> 1) + (levelW % 2);
                levelH = (levelH >> 1) + (levelH % 2);
                lenPyram += (long)levelW * (long)levelH;
            }

            // Four bytes per pixel for the 32-bit result. A deghosting preview needs room for a
            // full pyramid of spp samples instead, since pm_deghost writes into b32 then.
            long len32 = (long)this.w * (long)this.h * 4;

            if (this.DoUnghost && this.IsPreview)
            {
                len32 = InteropWrapper.GetPyramLen(this.w, this.h) * this.spp * 4;
            }

            PBuffer b32 = null;		// Output buffer of the 32 bit image; in preview with deghosting it also receives the deghosting output

            // The configured CPU count is clamped to the processors actually present.
            int nbCPU = RegistryAccess.NumberOfProcessorsToUse;
            if (nbCPU > RegistryAccess.NumberOfProcessors) nbCPU = RegistryAccess.NumberOfProcessors;
            try
            {
                try
                {
                    // Forcing allocation up front makes an out-of-memory fail here, where the
                    // message can be enriched with hints.
                    b32 = MemoryManager.AllocMem(len32, false);
                    b32.ForceAllocation();
                }
                catch (OutOfMemoryException e)
                {
                    string msg = LocalText.TextMsgOutOfMemory;
                    // Extra hints are appended for more than three photos, for 16-bit PSD or TIFF
                    // input, or for raw input, then the original exception is wrapped.
                    if (this.NbImages > 3)				// Beyond recommanded photos number for 32 bit windows
                    {
                        msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemoryTooManyPhotos, this.NbImages);
                    }

                    if (this.InputPhoto.BitsPerSample == 16 && (this.InputPhoto.ImageFormat == EImageFormatType.PSD || this.InputPhoto.ImageFormat == EImageFormatType.TIFF))
                        msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemory16bitDepth, (this.InputPhoto.ImageFormat == EImageFormatType.PSD) ? "PSD" : "TIFF");
                    else if (this.InputPhoto.ImageFormat == EImageFormatType.RAW) msg += "\n\n" + LocalText.TextMsgOutOfMemoryRawPhotos;

                    throw new OutOfMemoryException(msg, e);
                }

                if (this.DoUnghost /* deghosting or deblurring */)
                {
                    MiscUtils.TraceMsg("Ghosting of type {0} has been requested", this.GhostingType);

                    int cntExpo = 0;	// for ghosting
                    int i = 0, j = 0;
                    // Holds the photo indices whose pixels are kept fixed during deghosting; -1
                    // marks an unused slot, and cntExpo counts the used ones.
                    this.indexFixedExpo = new int[NbImages];
                    for (int k1 = 0; k1 < NbImages; k1++) indexFixedExpo[k1] = -1;

                    int photoIndex = 0;

                    long ipos = 0;
                    // Number of samples in one input image: size divided by the bytes per sample,
                    // for example size itself at 8 bits and half of it at 16 bits.
                    long tmpStep = size / (bpsIn >> 3);

                    // Pulses any thread waiting on monitorSync, then blocks until that thread
                    // pulses back, which lets another thread run at this point.
                    if (this.doSynchronize)
                    {
                        MiscUtils.TraceMsg("HdrGenerator: About to enter monitor");
                        System.Threading.Monitor.Enter(monitorSync);
                        MiscUtils.TraceMsg("HdrGenerator: About to pulse monitor");
                        System.Threading.Monitor.Pulse(monitorSync);
                        MiscUtils.TraceMsg("HdrGenerator: About to wait on monitor");
                        System.Threading.Monitor.Wait(monitorSync);
                        System.Threading.Monitor.Exit(monitorSync);
                        MiscUtils.TraceMsg("HdrGenerator: Finished waiting on monitor");
                    }

                    // A cancel seen here disposes the processor and returns before any output
                    // photo is set.
                    if (this.Cancelled)
                    {
                        this.Dispose();
                        return;
                    }

                    if (this.GhostingType == EGhostingType.DETECTION)
                    {
                        ProgressMeter.SetProgress(LocalText.TextHdrProcessingDetectGhosts, progress, this.NumSteps);

                        try
                        {
                            // One bit per pixel, rounded up to whole bytes: 4000x3000 is
                            // 12,000,000 pixels, or 1,500,000 bytes.
                            this.GhostMask = MemoryManager.AllocMem((long)Math.Ceiling((double)((long)w * (long)h) / 8), false);
                            GhostMask.ForceAllocation();
                            pmPrms[0] = GhostingStrength;

                            errCode = InteropPM.pm_ghost_detect(pmPrms, NbImages, w, h, spp, bpsIn, 0, -1.0f, deltaT
                                , imagesBuffer, ghostMask);
                        }
                        catch (OutOfMemoryException e)
                        {
                            throw new OutOfMemoryException(LocalText.TextMsgOutOfMemoryDeghosting, e);
                        }

                        pmPrms[0] = 0.0f;	// Set back to default 
                        // Detection always uses exactly one fixed exposure.
                        cntExpo = 1;
                        if (this.GhostingBasePhotoIndex >= 0)
                        {
                            this.indexFixedExpo[0] = this.GhostingBasePhotoIndex;
                        }
                        else
                        { // if no fixed exposure, find median exposure
                            // The copy is sorted so deltaT keeps its order. The entry at NbImages
                            // / 2 of indices is taken as the median, for example position 2 of 5.
                            float[] tmpDelta = new float[deltaT.Length];
                            for (i = 0; i < deltaT.Length; i++) tmpDelta[i] = deltaT[i];
                            InteropPM.fClassementCroissant(NbImages, tmpDelta, indices);
                            indexFixedExpo[0] = indices[NbImages / 2];
                        }

                        ProgressMeter.SetProgress(LocalText.TextTxtCombiHdr, progress, this.NumSteps);
                    }
                    else if (this.GhostingType == EGhostingType.REMOVAL)
                    {
                        MiscUtils.TraceMsg("HdrGenerator: Starting manual deghosting");

                        // Each rectangle mask must be paired with the photo it belongs to.
                        if (this.coordGhostedRects.Length != this.photoAssignedGhostedRects.Length) throw new QuarevelException("Ghosting coordinates and images arrays length does not match");

                        // Collects the distinct photo indices in order of first appearance:
                        // assignments 2, 0, 2 give indexFixedExpo 2, 0 and cntExpo 2. Unused slots
                        // hold -1, so scanning all NbImages entries cannot match them.
                        for (i = 0; i < this.coordGhostedRects.Length; i++)
                        {
                            photoIndex = this.photoAssignedGhostedRects[i];

                            if (cntExpo == 0)
                            {
                                indexFixedExpo[0] = photoIndex;
                                cntExpo++;
                            }
                            else
                            {
                                for (j = 0; j < NbImages; j++)
                                {
                                    if (photoIndex == indexFixedExpo[j])
                                    {
                                        break;
                                    }
                                }

                                if (j == NbImages)
                                {
                                    indexFixedExpo[cntExpo] = photoIndex;
                                    cntExpo++;
                                }
                            }
                        }

                        // One bit-per-pixel mask per distinct photo, cleared so the rectangles can
                        // be ORed in.
                        long ghostMaskLen = ((long)(Math.Ceiling((double)((long)w * (long)h) / 8))) * cntExpo;
                        this.GhostMask = (ghostMaskLen > 0) ? MemoryManager.AllocMem(ghostMaskLen, false) : null;
                        if (this.GhostMask != null) GhostMask.Clear();

                        long ipos1, ipos0;
                        // Each rectangle mask is ORed into the mask of its photo. Slot j starts at
                        // bit j*w*h, hence byte offset j*w*h/8, and w*h/8 bytes are merged.
                        for(i = 0; i < this.coordGhostedRects.Length; i++)
                        {
                            byte[] r = this.coordGhostedRects[i];
                            photoIndex = this.photoAssignedGhostedRects[i];
                            for (j = 0; j < cntExpo; j++)
                            {
                                if (photoIndex == indexFixedExpo[j])
                                {
                                    break;
                                }
                            }
                            ipos0 = 0;
                            ipos1 = ((long)j * (long)w * (long)h);

                            MiscUtils.TraceMsg("About to fill curMask #{0}({1}) of length {2} and size: {3}x{4}", i, j, r.Length, w, h);
                            InteropPM.mergeBlocksWithOr(h * w >> 3, r, ipos0, ghostMask, ipos1 >> 3);
                        }
                    }
                    else
                    {
                        continueToDeghost = false;
                    }

                    if (continueToDeghost)
                    {
                        MiscUtils.TraceMsg("Blending an HDR image...");

                        this.deltaT = GetDelta();

                        PBuffer porig;
                        // Scratch layout: the cntExpo fixed exposures one after another, each
                        // tmpStep bytes as 8-bit copies, followed by the merged image written by
                        // pm_hdr_merge at offset cntExpo * tmpStep, with w*h*4 bytes for it.
                        porig = MemoryManager.AllocMem(((long)cntExpo * tmpStep * (long)(bpsIn >> 3))
                            + (long)w * (long)h * 4);

                        using (porig)
                        {
                            try
                            {
                                porig.ForceAllocation();
                            }
                            catch (OutOfMemoryException e)
                            {
                                throw new OutOfMemoryException(LocalText.TextMsgOutOfMemoryDeghosting, e);
                            }

                            float[] optim_curve = new float[1 << bpsIn];

                            MiscUtils.TraceMsg(
                                "About to call pm_hdr_merge for blending: k={0}, w={1}, h={2}, spp={3}, bps={4}",
                                NbImages,
                                w,
                                h,
                                spp,
                                bpsIn);

                            errCode = InteropPM.pm_hdr_merge(
                                new QuarevelCallbacks.ProgressCallback(this.HandleCallBack),
                                0,					//EResponseCurveType.LINEAR
                                NbImages,		// Number of images to fuse
                                w,
                                h,
                                spp,
                                bpsIn,
                                0,					//weight_type,
                                optim_curve,
                                -1.0f,				// Weight_spread
                                deltaT,
                                imagesBuffer,
                                normalizedExpos,
                                porig,
                                cntExpo * tmpStep);
                            MiscUtils.TraceMsg("pm_hdr_merge returned: {0}", errCode);
                            // A negative return from the native merge is an error and stops
                            // processing.
                            if (errCode < 0) throw new QuarevelException(string.Format("Error while merging to HDR: {0}", errCode));

                            optim_curve = null;
                            GC.Collect();

                            float[] tmpDelta = new float[deltaT.Length];
                            for (i = 0; i < deltaT.Length; i++) tmpDelta[i] = deltaT[i];
                            InteropPM.fClassementCroissant(NbImages, tmpDelta, indices);

                            float[] tmpTimes = new float[this.NbImages];
                            ipos = 0;
                            // Copies each fixed exposure into the front of porig as 8-bit data:
                            // 8-bit input is copied as is, and 16-bit input is read at twice the
                            // offset and converted. Other depths copy nothing but still advance
                            // ipos.
                            for (int k1 = 0; k1 < cntExpo; k1++)
                            {

                                switch (bpsIn)
                                {
                                    case 8:
                                        InteropPM.CopyMem(
                                            this.imagesBuffer, indexFixedExpo[k1] * tmpStep, tmpStep,
                                            porig, ipos);
                                        break;
                                    case 16:
                                        {
                                            long srcOffset16 = (long)this.indexFixedExpo[k1] * tmpStep * (long)2;
                                            int srcRowBytes = this.w * this.spp * 2;
                                            InteropPM.from16to8copy(this.w, this.h, this.spp, srcRowBytes, this.imagesBuffer
                                                , srcOffset16, porig, ipos);
                                            break;
                                        }
                                    default:
                                        break;
                                }

                                ipos += tmpStep;
                                // tmpTimes takes, for each fixed photo, the entry of the sorted
                                // delta copy at that photo's index.
                                tmpTimes[k1] = tmpDelta[indexFixedExpo[k1]];

                                MiscUtils.TraceMsg(
                                    "{3}x{4} cntExpo: {5}    nbImages: {6}    spp: {7}    bpsIn: {8} indexFixedExpo: {0}     exposureTimes:  {1:F2}     normalized:  {2:F2}",
                                    indexFixedExpo[k1],
                                    tmpDelta[indexFixedExpo[k1]],
                                    tmpTimes[k1],
                                    w,
                                    h,
                                    cntExpo,
                                    NbImages,
                                    spp,
                                    bpsIn);
                            }

                            if (this.InputPhoto.IsRaw)		// Still raw because HL Enhanced because blocked
                            {
                                long rawBufferSize = this.size;
                                // Starts at NbImages / 2, or 1 when that is 0: with 3 images the
                                // positions 1 and 2 of the sort order are enhanced, each at an
                                // offset of size bytes per image.
                                int firstBrightIndex = (this.NbImages / 2 > 0) ? this.NbImages / 2 : 1;
                                for (int u = firstBrightIndex; u < NbImages; u++)		// Raw images are located in first position
                                    errCode = InteropWrapper.EnhanceRawConvertedImage(
                                        nbCPU,
                                        this.w,
                                        this.h,
                                        this.w * this.spp,
                                        this.bpsIn,
                                        this.rawColorScalingNoHL,
                                        (u == 0) ? 1.4f : 2.0f,
                                        this.imagesBuffer,
                                        rawBufferSize * indices[u]);
                            }

                            // Passing null writes the inputs to disk and builds the preview, but
                            // keeps imagesBuffer, which pm_deghost still uses.
                            this.RemoveImagesBuffer(null);

                            MiscUtils.TraceMsg(
                                "About to call pm_deghost: cntExpo={0}(+1) w={1}, h={2}, lenPyram={3}\nindexFixedExpo={4}\nnormExpos={5}\nmmm={6}",
                                cntExpo,
                                w,
                                h,
                                lenPyram,
                                MiscUtils.DumpArray(indexFixedExpo),
                                MiscUtils.DumpArray(tmpTimes),
                                MiscUtils.DumpArray(normalizedExpos));

                            InteropPMStructs.optim_param_struct optimParams = new InteropPMStructs.optim_param_struct();
                            optimParams.nbProc = nbCPU;
                            optimParams.readFromDisk = 0;
                            optimParams.methodType = 0;
                            optimParams.sourceFile = null;
                            optimParams.tempFile0 = null;
                            optimParams.tempFile1 = null;
                            optimParams.tempFile2 = null;
                            optimParams.tempFile3 = null;
                            optimParams.tempFile4 = null;
                            optimParams.tempFile5 = null;
                            // cntExpo + 1 images go in: the fixed exposures plus the merged image
                            // in porig. A preview writes into b32; a full run writes into
                            // imagesBuffer and copies len32 bytes to b32 afterwards.
                            errCode = InteropPM.pm_deghost(
                                optimParams,
                                new QuarevelCallbacks.ProgressCallback(this.HandleCallBack),
                                pmPrms,
                                cntExpo + 1,		// Number of images to Quarevel deghost
                                w,
                                h,
                                0,					//method
                                0,					//shrink_range
                                3,					//MAX_CNT_PYRA_LEVEL
                                0x20,				//THRESHOLD_TEXTURE
                                0x20,				//THRESHOLD_FILL2
                                0x10,				//THRESHOLD_CONTACT
                                0x20,				//THRESHOLD_OVERLAP
                                lenPyram,		//len32
                                0,					//fillBackground
                                0.0f,				//offThreshold
                                tmpTimes,
                                porig,
                                indexFixedExpo,
                                ghostMask,
                                normalizedExpos,
                                this.IsPreview ? b32 : imagesBuffer);

                            if (!this.IsPreview)
                            {
                                InteropPM.CopyMem(this.imagesBuffer, 0, len32, b32, 0);

                                this.DisposeImagesBuffer(true);
                            }
                            MiscUtils.TraceMsg("pm_deghost returned: {0}", errCode);

                            // The native out-of-memory code maps to its own exception; any other
                            // negative code becomes a ProcessException.
                            if (errCode == (int)ReturnCode.OUTOFMEMORY)
                                throw new OutOfMemoryHdrGenerationDeghost();
                            if (errCode < 0)
                                throw new ProcessException(errCode);
                        }

                        // Only done on 32-bit platforms.
                        if (!RegistryAccess.IsPlatform64Bits)
                        {
                            b32.Reallocate();
                            if (this.lowResImagesBuffer != null) lowResImagesBuffer.Reallocate();
                        }
                    }

                    MiscUtils.TraceMsg("Finished deghosting part 1");

                }


                // Without deghosting the inputs are merged straight into b32 from offset 0.
                if (!this.DoUnghost /* not deghosting */)
                {
                    MiscUtils.TraceMsg("({0}) About to merge to HDR", this.Name);

                    float[] optim_curve = new float[1 << bpsIn];
                    try
                    {
                        errCode = InteropPM.pm_hdr_merge(
                            new QuarevelCallbacks.ProgressCallback(this.HandleCallBack),
                            0,					//EResponseCurveType.LINEAR 
                            NbImages,		//num_channels,
                            w,
                            h,
                            spp,
                            bpsIn,
                            0,					//weight_type,
                            optim_curve,
                            -1.0f,				//weight_spread,
                            deltaT,
                            imagesBuffer,
                            normalizedExpos,
                            b32,
                            0);
                    }
                    catch (OutOfMemoryException e)
                    {
                        string msg = LocalText.TextMsgOutOfMemory;
                        if (this.NbImages > 3)
                        {
                            msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemoryTooManyPhotos, this.NbImages);
                        }

                        if (this.InputPhoto.BitsPerSample == 16 && (this.InputPhoto.ImageFormat == EImageFormatType.PSD || this.InputPhoto.ImageFormat == EImageFormatType.TIFF))
                            msg += "\n\n" + string.Format(LocalText.TextMsgOutOfMemory16bitDepth, (this.InputPhoto.ImageFormat == EImageFormatType.PSD) ? "PSD" : "TIFF");
                        else if (this.InputPhoto.ImageFormat == EImageFormatType.RAW) msg += "\n\n" + LocalText.TextMsgOutOfMemoryRawPhotos;

                        throw new OutOfMemoryException(msg, e);
                    }

                    // Marks the merge stage as complete on the progress meter.
                    ProgressMeter.SetProgress(1, 1);

                    optim_curve = null;
                    GC.Collect();

                    if (errCode < 0) throw new QuarevelException(string.Format("Error while merging to HDR: {0}", errCode));

                    if (this.InputPhoto.IsRaw)		// Still raw because HL Enhanced because blocked
                    {
                        long rawBufferSize = this.size;
                        float[] tmpDelta = new float[deltaT.Length];
                        for(int k1 = 0; k1 < deltaT.Length; k1++) tmpDelta[k1] = deltaT[k1];
                        InteropPM.fClassementCroissant(NbImages, tmpDelta, indices);

                        int firstBrightIndex = (this.NbImages / 2 > 0) ? this.NbImages / 2 : 1;
                        for (int u = firstBrightIndex; u < NbImages; u++)		// Raw images are located in first position
                            errCode = InteropWrapper.EnhanceRawConvertedImage(
                                nbCPU,
                                this.w,
                                this.h,
                                this.w * this.spp,
                                this.bpsIn,
                                this.rawColorScalingNoHL,
                                (u == 0) ? 1.4f : 2.0f,
                                this.imagesBuffer,
                                rawBufferSize * indices[u]);
                    }

                    // Passing b32 also frees the input buffer once the result exists.
                    this.RemoveImagesBuffer(b32);
                }

                MiscUtils.TraceMsg("({0}) Creating results HDR image", this.Name);

                // Three samples of 32 bits per pixel. The buffer is a new reference to b32, since
                // b32 itself is disposed in the finally block below.
                PhotoImage image = new PhotoImage(w, h, 3, 32, EImageFormatType.HDR, EPhotoImageType.HDR_IMAGE);
                image.PixelDimensions = normalizedExpos;
                image.ImageBuffer = PBuffer.GetNewRef(b32);

                // When raws were not flipped on load, flips 5 and 6 are applied to the merged
                // result here and width and height swap.
                if (!this.FlipRawsOnLoad)
                {
                    if (this.InputPhoto.IsRaw && (this.InputPhoto.Flip == 5 || this.InputPhoto.Flip == 6))
                    {
                        image.ImageBuffer = InteropWrapper.GetRotatedHdr(image, this.InputPhoto.Flip == 5 ? 270 : 90);
                        image.Size = new System.Drawing.Size(image.Height, image.Width);
                    }
                }

                // Each post step resets progress to 0 and reports against its own step count, not
                // NumSteps.
                if (this.ReduceChromaticAberrations)
                {
                    MiscUtils.TraceMsg("({0}) Removing CA", this.Name);

                    this.progress = 0;
                    ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, this.progress, ReduceCASteps);

                    image.ReduceCA(32);

                    this.progress += ReduceCASteps;
                    ProgressMeter.SetProgress(LocalText.TextTxtReduceCA, this.progress, ReduceCASteps);
                }

                if (this.ReduceNoise == ENoiseReductionType.ENLIGHTIZER)
                {
                    MiscUtils.TraceMsg("({0}) Reducing noise", this.Name);

                    this.progress = 0;
                    ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, this.progress, DenoiseMergedImageSteps);

                    // The strength comes from the combination settings stored for "GenerateHDR",
                    // not from NoiseReductionStrength.
                    image.ReduceNoise1(RegistryAccess.CombinationSettings.GetNoiseReductionStrength("GenerateHDR"));

                    this.progress += DenoiseMergedImageSteps;
                    ProgressMeter.SetProgress(LocalText.TextTxtReduceNoise, this.progress, DenoiseMergedImageSteps);
                }

                MiscUtils.TraceMsg("({0}) Finalizing HDR image", this.Name);

                // pm_hdr_merge and pm_deghost fill normalizedExpos as minimum, maximum and average
                // pixel value.
                image.PixelMin = normalizedExpos[0];
                image.PixelMax = normalizedExpos[1];
                image.PixelAverage = normalizedExpos[2];
                image.SetHdrPixelDimensions();
                image.SetHdrHistogram();

                image.BitsPerSample = 32;
                image.DPI = this.dpi;
                image.Orientation = this.orientation;
                // Metadata and color profile of the inputs are carried over to the result.
                image.ExifBuffer = this.exifBuffer;
                image.GpsBuffer = this.gpsBuffer;
                image.IccProfile = this.profileBuffer;
                image.ProfileLen = this.profileLen;
                image.IptcBuffer = this.iptcBuffer;
                image.XmpData = this.xmpDataBuffer;
                image.LensInfo = this.lensInfo;
                image.IptcLen = this.iptcLen;
                image.KeywordAdded = 0;

                string outputFile = GetSetOutputFileName();
                // Without an output name the result keeps its default file name.
                if (outputFile != null) image.FileName = image.FilePath + outputFile;
                MiscUtils.TraceMsg("({0}) Photo '{1}' created", this.Name, image.FileName);

                this.OutputPhoto = image;

                MiscUtils.TraceMsg("({0}) Done processing photo", this.Name);
            }
            catch (OutOfMemoryException outOfMemEx)
            {
                MiscUtils.TraceMsg("({0}) Out of memory processing photo", this.Name);

                throw outOfMemEx;
            }
            catch (Exception ex)
            {
                MiscUtils.TraceMsg("({0}) Exception processing photo: {1}", this.Name, ex);
                // A cancel turns any error except out-of-memory into a quiet return with no output
                // photo.
                if (!this.Cancelled)
                    throw;
            }
            finally
            {
                if (b32 != null) b32.Dispose();
            }
        }
		
		

        #endregion Methods


    }
}
