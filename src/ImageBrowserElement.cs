/*
 * Holds one source PhotoImage and the thumbnails derived from it: a small calculation image, plus
 * a display thumbnail with its Bitmap. LoadThumbnail builds both in one pass. 32-bit sources go
 * through preview extraction and a gamma step, while other sources go through an embedded or
 * full-size image. It then disposes and replaces the previous thumbnails and raises
 * ThumbnailWasLoaded. LoadThumbnailAsync runs the same work on a thread-pool thread, so event
 * handlers may run off the UI thread.
 */
using System;
using Quarevel.Misc;
using System.Drawing;
using System.Windows.Forms;

namespace AldeFen
{
    /// <summary>
    /// The main object that contains source image and thumbnails to perform
    /// blending operations, etc.
    /// </summary>
    public class ImageBrowserElement
    {
        private PhotoImage srcImage;
        //holds thumbnail at resolution suitable for display such as tone mapping
        private PhotoImage dispThumb;
        //holds thumbnail at resolution suitable for calculation such as image alignment,
        //this thumbnail is only created on demand
        private PhotoImage calcThumb;
        private PhotoImage previewImage;
        private Bitmap dispThumbImage = null;
        /// <summary>
        /// Requested display size; the constructor scales it to the source's proportions, and
        /// LoadThumbnail refits it if it rotates the image.
        /// </summary>
        private Size thumbSize;
        private bool thumbLoaded;

        public bool ThumbnailLoaded { get { return thumbLoaded; } }
        public event EventHandler ThumbnailWasLoaded;
        void FireThumbnailLoaded() 
        {
            // Passes null as event arguments; handlers run on whichever thread called
            // LoadThumbnail.
            if (ThumbnailWasLoaded != null)
                ThumbnailWasLoaded(this, null);
        }
        public Size ThumbnailSize { get { return thumbSize; } set { thumbSize = value; } }

        public Bitmap ThumbnailBitmap { get { return dispThumbImage; } }
        public PhotoImage InputImage { get { return srcImage; } }
        public PhotoImage PreviewImage { get { return previewImage; } set { previewImage = value; } }
        public PhotoImage CalculationImage { get { return calcThumb; } }
        public PhotoImage DisplayThumbnail { get { return dispThumb; } }
        private readonly Size thumbCalcSize = new Size(160, 120); //thumnail size for calculation

        public ImageBrowserElement(PhotoImage srcImage, Size thumbSize)
        {
            if (srcImage == null)
                throw new NullReferenceException("Cannot contruct ImageBrowserElement with null PhotoImage");
            this.srcImage = srcImage;
            this.thumbSize = GetProportionalSize(this.srcImage.Size, thumbSize);
        }
        /// <summary>
        /// Fits by width for landscape images and by height otherwise; 3000x2000 into 160x120 is
        /// fitted to width 160, while 2000x3000 is fitted to height 120.
        /// </summary>
        public static Size GetProportionalSize(Size originalSize, Size fitSize)
        {
            if (originalSize.Width > originalSize.Height)
                return QuarevelLib.GetProportionalSize( originalSize, fitSize.Width);
            return QuarevelLib.GetProportionalSize(originalSize, fitSize.Height);
        }
        public static PhotoImage ApplyGammaToHdr(PhotoImage hdrImage)
        {
            // The output buffer is sized from the input's stride and height; if a step fails it is
            // disposed before the exception propagates, and on success the returned image owns it.
            PBuffer buffer = MemoryManager.AllocOptimal(hdrImage.RowStride * hdrImage.Height, false);
            try
            {
                PhotoImage ret = new PhotoImage(hdrImage.Width, hdrImage.Height, 3, 8, EImageFormatType.JPEG, EPhotoImageType.LddrP);
                // Row padding beyond the packed samples; width 100 with 3 samples per pixel and
                // stride 304 gives 4.
                int strideDif = hdrImage.RowStride - hdrImage.Width * hdrImage.SamplesPerPixel;
                float[] lut = new float[256];
                // The exponential lookup table filled here drives the mapping from HDR values to
                // 8-bit output.
                InteropWrapper.GetExpLut(lut);
                InteropPM.applyGammaToHDR(hdrImage.Width, hdrImage.Height, lut, strideDif, hdrImage.ImageBuffer, buffer);
                ret.ImageBuffer = buffer;
                return ret;
            }
            catch (Exception)
            {
                buffer.Dispose();
                throw;
            }
        }
        public void LoadThumbnail()
        {
            PhotoImage tempImg = null;
            PhotoImage tempImg2 = null;
            PhotoImage dispImg = null;
            try
            {
                Size calcSize = GetProportionalSize(srcImage.Size, thumbCalcSize);
                // For 32-bit sources, tempImg copies the source's properties and receives a
                // preview downsampled to calcSize, and the source's full buffer is released right
                // after.
                if (srcImage.BitsPerSample == 32)
                {
                    /*** Create thumbnail from EXR ***/
                    /* Create thumbnail from EXR input and then */
                    /* create a thumbnail from this result and write to display thumbnail */
                    /* Apply gamma like wizardData.c:PM_WPPreviewToLDR32GetHDRGamma */
                    tempImg = new PhotoImage(srcImage);
                    if (!srcImage.HasBuffer)
                        srcImage.LoadBuffer();
                    PBuffer buffer = MemoryManager.AllocOptimal(calcSize.Width * calcSize.Height * 4, false);
                    try
                    {
                        InteropPM.Extract_Preview((int)srcImage.DocumentType,
                            srcImage.Width, srcImage.Height,
                            srcImage.SamplesPerPixel,
                            srcImage.RowStride,
                            QuarevelLib.CalcRowStride(calcSize.Width, srcImage.SamplesPerPixel),
                            calcSize.Width, calcSize.Height,
                            srcImage.ImageBuffer, buffer);
                        tempImg.Size = calcSize;
                        tempImg.ImageBuffer = buffer;
                    }
                    catch (Exception)
                    {
                        buffer.Dispose();
                        throw;
                    }
                    srcImage.RemoveBuffer();
                    // tempImg2 keeps the HDR calculation-size image for calcThumb, while tempImg
                    // becomes its gamma-mapped 8-bit copy used for display.
                    tempImg2 = tempImg;
                    tempImg = ApplyGammaToHdr(tempImg);
                }
                else
                {
                    // Other sources prefer an embedded thumbnail; without one, the source's buffer
                    // reference moves to the copy and is cleared from the source.
                    tempImg = srcImage.GetThumbnailImage();
                    if (tempImg == null)
                    {
                        tempImg = new PhotoImage(srcImage);
                        if (!srcImage.HasBuffer)
                            srcImage.LoadBuffer();
                        tempImg.ImageBuffer = PBuffer.GetNewRef(srcImage.ImageBuffer);
                        srcImage.ImageBuffer = null;
                        //Recent versions of Mark3 JPEGs are 16-bit, so now we need
                        //to reduce the bit depth of the thumbnail
                        if (tempImg.BitsPerSample == 16)
                            tempImg.ReduceBitDepth();
                    }
                }
                // Shrinks only when larger than thumbCalcSize in either dimension; smaller images
                // keep their size.
                if( tempImg.Size != this.thumbCalcSize && 
                    (tempImg.Width > this.thumbCalcSize.Width || tempImg.Height > this.thumbCalcSize.Height))
                {
                    tempImg.Resize(GetProportionalSize(tempImg.Size, this.thumbCalcSize));
                }
                // Raw sources with Flip 5 or 6 are rotated by 270 or 90 degrees; on success width
                // and height swap and thumbSize is refitted by its longer side, so a 200x133
                // request is refitted to 200.
                if (srcImage.IsRaw && (srcImage.Flip == 5 || srcImage.Flip == 6))
                {
                    int deg = (srcImage.Flip == 5) ? 270 : 90;
                    PBuffer rotImg = InteropWrapper.GetRotatedLdr(tempImg, deg);
                    if(rotImg != null)
                    {
                        int temp = tempImg.Width;
                        tempImg.Width = tempImg.Height;
                        tempImg.Height = temp;
                        tempImg.ImageBuffer = rotImg;
                        thumbSize = QuarevelLib.GetProportionalSize(tempImg.Size, Math.Max(thumbSize.Width, thumbSize.Height));
                    }
                }
                // Carries metadata over so both the calculation image and the display copy keep
                // the source's EXIF and ICC profile.
                tempImg.ExifBuffer = srcImage.ExifBuffer;
                tempImg.IccProfile = srcImage.IccProfile;
                tempImg.ProfileLen = srcImage.ProfileLen;
                dispImg = new PhotoImage(tempImg);
                // The display image gets its own buffer copy, so ResizeQuickly leaves the
                // calculation image's pixels untouched.
                dispImg.ImageBuffer = tempImg.GetImageBufferCopy();
                dispImg.ExifBuffer = tempImg.ExifBuffer;
                dispImg.IccProfile = tempImg.IccProfile;
                dispImg.ProfileLen = tempImg.ProfileLen;
                dispImg.ResizeQuickly(thumbSize);
                if (dispThumbImage != null)
                    dispThumbImage.Dispose();
                dispThumbImage = dispImg.GetAsBitmap();
                if (calcThumb != null)
                    calcThumb.Dispose();
                // Ownership moves into the fields here. If tempImg2 exists it becomes calcThumb,
                // and the gamma-mapped tempImg stays set so finally disposes it. Otherwise tempImg
                // itself becomes calcThumb and is nulled so finally leaves it alone.
                calcThumb = (tempImg2 != null) ? tempImg2 : tempImg;
                if (tempImg2 == null)
                    tempImg = null;
                tempImg2 = null;
                if (dispThumb != null)
                    dispThumb.Dispose();
                dispThumb = dispImg;
                // Nulling dispImg keeps the finally block from disposing the new display
                // thumbnail.
                dispImg = null;
                thumbLoaded = true;
                FireThumbnailLoaded();
            }
            finally
            {
                if(tempImg != null)
                    tempImg.Dispose();
                if (dispImg != null)
                    dispImg.Dispose();
            }
        }
        /// <summary>
        /// Starts LoadThumbnail through the delegate's BeginInvoke; completion is signalled only by
        /// ThumbnailWasLoaded.
        /// </summary>
        public void LoadThumbnailAsync()
        {
            MethodInvoker m = new MethodInvoker(LoadThumbnail);
            m.BeginInvoke(null, null);
        }
    }
}
