/*
 * Turns one raw photo into four generated exposures that share one big buffer, and builds a
 * downscaled preview from them. The constructor keeps the raw source as the only output photo. It
 * prepares four input PhotoImages that copy its metadata and point into the shared global buffer
 * by index. Loading is skipped. ProcessPhoto allocates that buffer and fills it through
 * InteropPM.createFakeExposures with fixed enhancement settings. It then builds the preview, calls
 * WriteBigBufferToDisk and frees the full buffer.
 */
using System;
using System.Drawing;

using Quarevel.Misc;
using Quarevel.Misc.Exceptions;

namespace AldeFen.Processing
{
  public class RawExposureGenerator : PhotoProcessor
  {
    /// <summary>
    /// Number of exposures produced; it sizes both InputPhotos and the shared buffer.
    /// </summary>
    const int NumExposures = 4;
    const float EnhanceBlackPointPct = 20.0f;
    const float EnhanceWhitePointPct = 100.0f;
    const float EnhanceGamma = 1.7f;
    const float EnhanceSaturationPct = 130.0f; 
    /// <summary>
    /// Return code of createFakeExposures that is turned into OutOfMemoryException; other negative
    /// codes become ProcessException.
    /// </summary>
    const int MemoryError = -4;
    /// <summary>
    /// Previews wider than this are scaled down to this width.
    /// </summary>
    const int PreviewWidth = 3000;
    
    public RawExposureGenerator(PhotoImage rawSource)
    {
      this.OutputPhotos = new PhotoImage[]{ rawSource };
      
      useGlobalBuffer = true;
      DisposeInput = false;
      DisposeOutput = false;
      LoadImagesRequired = false;
      bpsOut = rawSource.BitsPerSample;
      bpsIn = 8;
     
      InputPhotos = new PhotoImage[NumExposures];
      for (int i = 0; i < InputPhotos.Length; ++i)
      {
        // Each exposure is declared 8-bit and reuses the raw photo's metadata buffers. GlobalIndex
        // i selects its slice of the shared buffer.
        InputPhotos[i] = new PhotoImage(rawSource);
        InputPhotos[i].BitsPerSample = 8;
        InputPhotos[i].Info = rawSource.Info;
        InputPhotos[i].LensInfo = rawSource.LensInfo;
        InputPhotos[i].Flip = rawSource.Flip;
        InputPhotos[i].ExifBuffer = rawSource.ExifBuffer;
        InputPhotos[i].IptcBuffer = rawSource.IptcBuffer;
        InputPhotos[i].IptcLen = rawSource.IptcLen;
        InputPhotos[i].GpsBuffer = rawSource.GpsBuffer;
        InputPhotos[i].GlobalImageBuffer = imagesBuffer;
        InputPhotos[i].GlobalIndex = i;
        InputPhotos[i].FileName = rawSource.FileName;
      }
      
      UseGlobalBuffer = true;			
      SetImageProperties();			
    }

    protected override int LoadImages(bool keepIndividualBuffers)
    {
      // There is nothing to load, because the exposures are computed in ProcessPhoto, so success
      // is returned at once.
      return 1;
    }

    protected override void ProcessPhoto()
    {
      ProgressMeter.SetProgress(LocalText.TextTxtGenerateExposures, 0, 100);
      PhotoImage rawPhoto = OutputPhotos[0];
      // The buffer is four times the raw buffer, halved for 16-bit input since the exposures are
      // then 8-bit. For example, a 60 MB 16-bit raw gives 60 x 4 / 2 = 120 MB.
      long imagesBufferLen = rawPhoto.ImageBuffer.Length * (long)NumExposures;
      int inBps = rawPhoto.BitsPerSample;
      int enhBps = inBps;
      if (rawPhoto.BitsPerSample == 16)
      {
        enhBps = 8;
        imagesBufferLen /= 2;
      }
      imagesBuffer = MemoryManager.AllocMem(imagesBufferLen, false);
      int numThreads = RegistryAccess.NumberOfProcessorsToUse;
      // The configured thread count is capped at the processor count.
      if (numThreads > RegistryAccess.NumberOfProcessors)
        numThreads = RegistryAccess.NumberOfProcessors;
      int res = InteropPM.createFakeExposures(numThreads,
        rawPhoto.Width,
        rawPhoto.Height,
        rawPhoto.SamplesPerPixel,
        1,
        rawPhoto.RowStride,
        inBps,
        enhBps,
        EnhanceBlackPointPct,
        EnhanceWhitePointPct,
        EnhanceGamma,
        EnhanceSaturationPct,
        rawPhoto.ImageBuffer,
        imagesBuffer,
        new QuarevelCallbacks.ProgressCallback(this.OnProgress)
        ); 
      if(res == MemoryError)
        throw new OutOfMemoryException();
      else if(res < 0)
        throw new ProcessException(res);

      // create a copy for the low-res version and write it
      if (w <= PreviewWidth)
        lowResSize = new Size(w, h);
      else
        lowResSize = new Size(PreviewWidth, (int)(PreviewWidth * (float)h / w));

      // The preview is taken from the full buffer before that buffer is written and disposed. With
      // the size chosen above, 6000 x 4000 maps to 3000 x 2000, while 2400 x 1600 stays as it is.
      lowResImagesBuffer = GetPreviewBigBuffer(lowResSize, false);
      WriteBigBufferToDisk();
      DisposeImagesBuffer(true);
      lowResImagesBuffer.Reallocate();
    }

    private void OnProgress(System.Single amount, ref System.Int32 cancel)
    {
      // amount is a fraction: 0.456 becomes 45, and anything above 1 is capped at 100.
      ProgressMeter.SetProgress(LocalText.TextTxtGenerateExposures, amount*100.0 > 100 ? 100 : (int)(amount*100.0), 100);
    }
  }
}
