/*
 * Loads the input photos' buffers using batch, threaded loading into a global buffer, and leaves
 * alignment with cropping to the base processor. It does no processing of its own. Before loading,
 * raw inputs get the bytes of the output color profile. During loading, each image is read
 * according to its format and rotated back when its flip value is 5 or 6.
 */
using System;
using Quarevel.Utils;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using AldeFen.Processing.Settings;

namespace AldeFen.Processing
{
    public class PreLoader : PhotoProcessor
    {
        #region Fields
        private string progressText = "Sample text";
        private ENoiseReductionType reductionType;
        public bool alignOnExit;
        public bool loadImagesOnExit;
        bool secPass = false;
        
        public string ProgressText {
            get { return progressText; }
            set { progressText = value; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Returns the input array, because loading fills those photos directly.
        /// </summary>
        public override PhotoImage[] OutputPhotos {
            get { return InputPhotos; }
            set { base.OutputPhotos = value; }
        }

        [Obsolete("Don't use this for preloading")]
        public override ENoiseReductionType ReduceNoise {
            get { return reductionType; }
            set { reductionType = value; }
        }

        #endregion
        
        #region Constructor

        /// <summary>
        /// The output color space comes from the registry default and is used for both the raw
        /// decode and the profile buffer.
        /// </summary>
        public PreLoader()
        {
            Name = "PreLoader";
            settings = new LoadingSettings();
            AlignmentCrop = true;
            LoadImagesRequired = true;
            loadAsBatch = true;
            useGlobalBuffer = true;
            OutputColorSpace = RegistryAccess.DefaultColorProfile;
            loadThreaded = true;
        }

        #endregion

        #region Loading

        /// <summary>
        /// Profile bytes are stored only when raws are present and the library returns a non-empty
        /// buffer. Otherwise profileBuffer and profileLen keep their earlier values.
        /// </summary>
        void SetProfile() {
            if (HasRaws) {
                byte[] profileBytes = QuarevelLib.GetColorProfileBuffer(OutputColorSpace);
                if (profileBytes != null && profileBytes.Length > 0) {
                    profileBuffer = profileBytes;
                    profileLen = profileBytes.Length;
                }
            }
        }

        protected override void PreLoading() {
            // The base preparation runs first and then the profile is set, so the profile is in
            // place before any buffer is loaded.
            base.PreLoading();
            SetProfile();
        }

        protected override void LoadImageBuffer(int imageIndex) {
            PhotoImage photo = InputPhotos[imageIndex];

            // Non-raw files are rotated back only when they are TIFF, while raw buffers are
            // rotated for flip 5 or 6 whatever the source. Flip 5 unflips by 270 and flip 6 by 90.
            if (photo.ImageFormat != EImageFormatType.Raw) {
                photo.LoadBuffer(loadAsBatch);

                // unflip buffers
                if ((photo.Flip == 5 || photo.Flip == 6) && photo.ImageFormat == EImageFormatType.Tif)
                    photo.UnFlip(photo.Flip == 5 ? 270 : 90);
            } else {
                // The raw decode uses the chosen output color space and the registry's default
                // white balance.
                photo.ImageBuffer = photo.GetRawBuffer(loadAsBatch, 11, (int)OutputColorSpace, RegistryAccess.DefaultWhiteBalance);
                if (photo.Flip == 5 || photo.Flip == 6)              
                    photo.UnFlip(photo.Flip == 5 ? 270 : 90);
            }
        }

        protected override void ProcessPhoto() {
            // for special Photo only Loads the buffers and aligns the photos
            return;
        }
        
        void LoadingProgressed(string text, int progress, int total) {
        }
        
        #endregion

    }
}
