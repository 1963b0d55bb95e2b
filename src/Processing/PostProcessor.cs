/*
 * Applies post-processing adjustments to one photo in place through native InteropPM calls.
 * ProcessPhoto builds an HSL map from a copy of the pixels when none is cached. It then runs
 * post_adj with the tone curve, the per-hue saturation table and the sharpening values from
 * PostProcessSettings. When any perspective or rotation is set, it straightens the image into a
 * new buffer. The HSL map is kept across runs until it is replaced, cleared by the RedoWatermark
 * path in PreLoading, or disposed.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;

using Quarevel.Misc;
using AldeFen.Processing.Settings;
using Quarevel.Misc.Exceptions;

namespace AldeFen.Processing
{
  public class PostProcessor : PhotoProcessor
  {
    /// <summary>
    /// Cached HSL map of the input pixels, owned by this object; SetHslMap, PreLoading and Dispose
    /// release it.
    /// </summary>
    PBuffer hslMap;
    bool redoWatermark;
    public PostProcessSettings CurrentSettings
    {
      get { return settings as PostProcessSettings; }
      set { settings = value; }
    }
    public bool RedoWatermark { get { return redoWatermark; } set { redoWatermark = value; } }

    public PostProcessor()
    {
      settings = new PostProcessSettings();
      loadAsBatch = false;
    }

    /// <summary>
    /// Takes ownership of newMap after disposing the previous map; passing null just drops the
    /// cache.
    /// </summary>
    public void SetHslMap(PBuffer newMap)
    {
      if (hslMap != null)
        hslMap.Dispose();
      hslMap = newMap;
    }

    protected override void PreLoading()
    {
      base.PreLoading();
      if (RedoWatermark)
      {        
        // Calls RemoveWatermark on the loaded pixels with pm.dat from the application folder. The
        // cached map was built from the earlier pixels, so it is dropped here and rebuilt in
        // ProcessPhoto.
        InteropPM.RemoveWatermark(InputPhoto.Width, InputPhoto.Height, InputPhoto.RowStride,
            InputPhoto.SamplesPerPixel, InputPhoto.BitsPerSample,
            Path.Combine(RegistryAccess.MainApplicationPath, "pm.dat"),
            InputPhoto.ImageBuffer);
        if (hslMap != null)
          hslMap.Dispose();
        hslMap = null;
      }
    }

    protected override void ProcessPhoto()
    {
      int numThreads = NumberOfProcessorsToUse;
      if (hslMap == null)
      {
        // The map uses three bytes per pixel, and the long cast keeps a product such as 30000 x
        // 30000 x 3 = 2.7 billion from overflowing int.
        long hslMapLength = (long)InputPhoto.Width * InputPhoto.Height * 3;
        PBuffer map = MemoryManager.AllocMem(hslMapLength);
        // get_hsl is given a clone, so the input buffer is not handed to it.
        using (PBuffer copy = MemoryManager.ClonePBuffer(InputPhoto.ImageBuffer))
        {
          int hslResult = InteropPM.get_hsl(numThreads,
            InputPhoto.Width, 
            InputPhoto.Height, 
            InputPhoto.SamplesPerPixel, 
            1, 
            InputPhoto.RowStride,
            InputPhoto.BitsPerSample,
            copy, 
            map);
          // A non-positive result discards the map, so post_adj then receives a null hslMap.
          if (hslResult > 0)
            SetHslMap(map);
          else
            map.Dispose();
        }
      }
      PBuffer im       = InputPhoto.ImageBuffer;
      InteropPM.post_adj(
        numThreads,
        InputPhoto.Width,
        InputPhoto.Height,
        InputPhoto.SamplesPerPixel,
        1,
        InputPhoto.RowStride,
        InputPhoto.BitsPerSample,
        CurrentSettings.Lut16,
        CurrentSettings.GetSaturationAdjustments(),
        CurrentSettings.GetSharpenParams(),
        hslMap, 
        im);

      if (CurrentSettings.VerticalPerspective != 0 || CurrentSettings.HorizontalPerspective != 0 || CurrentSettings.Rotation != 0)
      {
        int[] cropSize = new int[2];
        PBuffer res = MemoryManager.AllocMem(im.Length);
        // Perspectives are stored in thousandths, so 250 becomes 0.25, and the rotation sign is
        // flipped. The result goes to a fresh buffer of the same length, and cropSize receives the
        // new width and height.
        InteropPM.straightenImage(
          numThreads,
          CurrentSettings.VerticalPerspective / 1000.0f,
          CurrentSettings.HorizontalPerspective / 1000.0f,
          -CurrentSettings.Rotation,
          InputPhoto.Width,InputPhoto.Height,InputPhoto.RowStride,
          InputPhoto.SamplesPerPixel,
          InputPhoto.BitsPerSample,
          cropSize,
          im,
          res);
        InputPhoto.ImageBuffer = res;
        // Width/Height having changed, the rowstride for QuarevelLib must also be changed
        Console.WriteLine("Image dimension {0}x{1} -> {2}x{3}", InputPhoto.Width, InputPhoto.Height, cropSize[0], cropSize[1]);
        // The log line above prints the old size, because these assignments come after it.
        InputPhoto.Width = cropSize[0];
        InputPhoto.Height = cropSize[1];
        QuarevelLib.FillRowStride(cropSize[0],cropSize[1],InputPhoto.SamplesPerPixel,InputPhoto.BitsPerSample, res);
      } 
      
      // The output is the same PhotoImage object, now holding the adjusted buffer.
      OutputPhoto = InputPhoto;
    }

    protected override void PostProcess()
    {
      base.PostProcess ();
      // This runs after the base post-processing and only on the RedoWatermark path, matching
      // PreLoading.
      if (RedoWatermark)
        InputPhoto.Qwertyuiop();
    }
    public override void Dispose()
    {
      // The base is disposed first, then the cached map is released and cleared so a second call
      // does nothing more.
      base.Dispose();
      if (hslMap != null)
      {
        hslMap.Dispose();
        hslMap = null;
      }
    }
  }
}
