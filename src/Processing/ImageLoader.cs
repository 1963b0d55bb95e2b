/*
 * Loads a pixel buffer for each input photo that has none yet, reporting progress as it goes, then
 * can load the images or align them at the end. With the global buffer on, one block is allocated
 * on first need and handed to every loaded photo along with its index. Photos loaded as
 * orientation 5 or 6 are rotated and their size swapped. The output is the input array itself, so
 * callers see the same photo objects filled in place.
 */
using AldeFen;
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Quarevel.Utils;
using System.Drawing;

namespace AldeFen.Processing
{
	public class ImageLoader : PhotoProcessor
	{
        
        // Variables
        public bool alignOnExit;
        public bool loadImagesOnExit;
        public bool isThumbnail;

        private string progressText = "Sample text";

        public string ProgressText
        {
            get
            {
                return progressText;
            }
            set
            {
                progressText = value;
            }
        }

        public ImageLoader()
        {
            Name = "ImageLoader";
            // By default every photo shares one global buffer and is loaded singly, not as a batch
            // and not threaded.
            this.settings = new LoadingSettings();

            this.AlignImages = false;
            this.LoadImagesRequired = false;

            this.loadAsBatch = false;
            this.useGlobalBuffer = true;
            this.loadThreaded = false;
        }

        /// <summary>
        /// ProcessPhoto loads each photo through this override, passing the batch flag on to the
        /// photo.
        /// </summary>
        protected override void LoadImageBuffer(int imageIndex)
        {
            InputPhotos[imageIndex].LoadBuffer(loadAsBatch);
        }

        protected override void ProcessPhoto()
        {
            MiscUtils.TraceMemory("Image Loader starting load of " + InputPhotos.Length + " images");

            for (int i = 0; i < InputPhotos.Length; ++i)
            {
                PhotoImage photo = InputPhotos[i];

                // Progress is set before the skip checks, so skipped photos still move the meter.
                ProgressMeter.SetProgress(progressText, i, InputPhotos.Length);
                if (!photo.HasBuffer)
                {
                    PhotoImage thumbnail;

                    // In thumbnail mode a photo is skipped if its thumbnail already has a buffer,
                    // or if it is raw.
                    if (isThumbnail)
                    {
                        thumbnail = photo.GetThumbnailImage();
                        if (thumbnail != null && thumbnail.HasBuffer)
                            continue;
                        if (photo.IsRaw)
                            continue;
                    }

                    if (useGlobalBuffer)
                    {
                        photo.GlobalIndex = i;
                        // The block is allocated once, sized by NbImages times the buffer size of
                        // the first photo loaded here.
                        if (imagesBuffer == null)
                        {
                            imagesBuffer = MemoryManager.AllocMem(NbImages * photo.GetImageBufferSize(loadAsBatch));
                        }

                        photo.GlobalIndex = i;
                        photo.GlobalImageBuffer = imagesBuffer;
                    }

                    // The format is saved and restored so the photo keeps its earlier format
                    // whatever loading leaves.
                    EImageFormatType oldImageFormat = photo.ImageFormat;
                    LoadImageBuffer(i);
                    MiscUtils.TraceMemory("Image Loader Loaded image #" + i);
                    photo.ImageFormat = oldImageFormat;
                    // Flip 5 rotates by 270 and flip 6 by 90, and the size swaps, e.g. 4000x3000
                    // becomes 3000x4000.
                    if ((photo.Flip == 5 || photo.Flip == 6) && !photo.IsRaw)
                    {
                        photo.ImageBuffer = InteropWrapper.GetRotatedLdr(photo, photo.Flip == 5 ? 270 : 90);
                        photo.Size = new Size(photo.Height, photo.Width);
                    }
                }
            }

            // Images are loaded on exit only when the global buffer is off.
            if (!useGlobalBuffer && loadImagesOnExit)
                LoadImages(false);

            MiscUtils.TraceMemory("Image Loader Loaded big image buffer image (" + ((imagesBuffer != null) ? imagesBuffer.FullLength.ToString() : "n/a") + ")");
            
            if (alignOnExit)
                SetImagesAlignment();

            MiscUtils.TraceMemory("Images Loader finished aligning images");

        }

        private void LoadingProgressed(string text, int progress, int total)
        {
        }

        /// <summary>
        /// The setter writes through the base property, while the getter always returns
        /// InputPhotos.
        /// </summary>
        public override PhotoImage[] OutputPhotos
        {
            get
            {
                return InputPhotos;
            }

            set
            {
                base.OutputPhotos = value;
            }
        }

	}
}
