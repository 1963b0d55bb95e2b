/*
 * Turns a mirror-ball photo into an unwrapped panorama in place. ProcessPhoto sends the loaded
 * buffer to a native unwrap routine, then replaces the photo's buffer and size with the result,
 * which is twice as wide.
 */
using Quarevel.Utils;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using System.Drawing;
using System.Drawing.Imaging;

namespace AldeFen.Processing
{
    public class MirrorBallUnwrapper : PhotoProcessor
    {
        private EInterpolationMethod method;

        #region Properties

        /// <summary>
        /// Returns the input array itself, because the photos are changed in place.
        /// </summary>
        public override PhotoImage[] OutputPhotos {
            get { return InputPhotos; }
            set { base.OutputPhotos = value; }
        }

        #endregion

        #region Constructors

        public MirrorBallUnwrapper(EInterpolationMethod method)
        {
            settings = new Settings.LoadingSettings();
            this.method = method;
            AlignImages = false;
            LoadImagesRequired = false;
            loadAsBatch = false;
        }

        #endregion

        #region Processing

        protected override void ProcessPhoto() {
            PhotoImage photo = InputPhoto;
            // Photos with no loaded buffer are left as they are.
            if (photo == null || ! photo.HasBuffer) return;
            
            ProgressMeter.SetProgress(string.Format("Unwrapping - {0}", photo.ShortFileName), 0, 1);

            // Cylindric maps to 1, Stereographic to 2, and any other method to 0 for the native
            // call.
            int unwrapType = 0;
            
            switch (method) {
                case EInterpolationMethod.Cylindric:
                    unwrapType = 1;
                    break;
                case EInterpolationMethod.Stereographic:
                    unwrapType = 2;
                    break;
                default:
                    unwrapType = 0;
                    break;
            }
            
            // The output row stride is computed for double the width. A 1000×500 photo gives a
            // 2000×500 buffer, and Size is updated to match before the new buffer is assigned.
            int outputRowStride = QuarevelLib.CalcRowStride(2 * photo.Width, photo.SamplesPerPixel);
            PBuffer outputBuffer = InteropWrapper.getUnwrappedImage(unwrapType, photo.BitsPerSample, photo.Width, photo.Height, photo.SamplesPerPixel, photo.RowStride, outputRowStride, photo.ImageBuffer);
            
            photo.Size = new Size(photo.Width * 2, photo.Height);
            photo.ImageBuffer = outputBuffer;
        }
        #endregion
    }
}
