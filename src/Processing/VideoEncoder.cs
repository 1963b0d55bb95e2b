using System.Drawing;

using Quarevel.Misc;
using Quarevel.Misc.Exceptions;

namespace AldeFen.Processing
{
  public class VideoEncoder : PhotoProcessor
  {
    #region Member data

    Size encSize;
    double fps;
    string videoFilename;
    bool compress;

    #endregion
    
    #region Constructor
    public VideoEncoder()
    {
      this.isIntegre = true;
      this.doLoadImages = false;
    }

    public VideoEncoder(string[] inputFileNames, Size encSize, double fps, string videoFilename) : this()
    {
      this.videoFilename = videoFilename;
      this.fps = fps;
      this.encSize = encSize;

      SetInputImages(inputFileNames);
    }
    #endregion

    #region Accessors/modifiers

    public void SetInputImages(string[] inputFileNames)
    {
      PhotoImage[] inputPhotos = new PhotoImage[inputFileNames.Length];
      for (int i = 0; i < inputFileNames.Length; i++)
        inputPhotos[i] = new PhotoImage(inputFileNames[i], false);
      InputPhotos = inputPhotos;
    }

    public Size OutputMovieSize
    {
      get { return encSize; }
      set { encSize = value; }
    }

    public double FramesPerSecond
    {
      get { return fps; }
      set { fps = value; }
    }

    public string OutputFileName
    {
      get { return videoFilename; }
      set { videoFilename = value; }
    }

    public bool CompressStream
    {
      get { return compress; }
      set { compress = value; }
    }
    #endregion

    #region Processing functions
    protected override void ProcessPhoto()
    {
    }
    #endregion
  }
}
