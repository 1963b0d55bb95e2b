using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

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
    /// <summary>
    /// Writes the AVI: the input photos in order, each resized to the movie size, as uncompressed 24-bit DIBs
    /// ('00db') or as JPEGs ('00dc', MJPG) when CompressStream, then their index
    /// </summary>
    protected override void ProcessPhoto()
    {
      int nbFrames = NbImages;
      int[] frameSizes = new int[nbFrames];
      int chunkId = FourCC(compress ? "00dc" : "00db");
      using (BinaryWriter writer = new BinaryWriter(File.Create(videoFilename)))
      {
        WriteHeaders(writer, 0, 0, 0, 0);
        for (int i = 0; i < nbFrames; i++)
        {
          byte[] frame = GetFrame(InputPhotos[i]);
          frameSizes[i] = frame.Length;
          writer.Write(chunkId);
          writer.Write(frame.Length);
          writer.Write(frame);
          if ((frame.Length & 1) != 0)
            writer.Write((byte)0);
          ProgressMeter.SetProgress(i + 1, nbFrames);
        }
        long moviEnd = writer.BaseStream.Position;

        // idx1: each frame a key frame (AVIIF_KEYFRAME), its offset counted from the 'movi' fourcc
        writer.Write(FourCC("idx1"));
        writer.Write(16 * nbFrames);
        int offset = 4;
        foreach (int frameSize in frameSizes)
        {
          WriteInts(writer, chunkId, 0x10, offset, frameSize);
          offset += 8 + frameSize + (frameSize & 1);
        }
        long fileEnd = writer.BaseStream.Position;
        writer.Seek(0, SeekOrigin.Begin);
        WriteHeaders(writer, nbFrames, frameSizes.Max(), moviEnd, fileEnd);
      }
    }

    /// <summary>
    /// Writes the RIFF header, hdrl (avih; strl with strh 'vids' and strf BITMAPINFOHEADER) and the start of movi
    /// </summary>
    /// <param name="maxFrameSize">Bytes of the largest frame</param>
    /// <param name="moviEnd">Position of the end of the movi list</param>
    /// <param name="fileEnd">Length of the file</param>
    void WriteHeaders(BinaryWriter writer, int nbFrames, int maxFrameSize, long moviEnd, long fileEnd)
    {
      int w = encSize.Width, h = encSize.Height;
      int compression = compress ? FourCC("MJPG") : 0;
      WriteInts(writer, FourCC("RIFF"), (int)fileEnd - 8, FourCC("AVI "), FourCC("LIST"), 192, FourCC("hdrl"),
        // avih: microseconds per frame, max bytes per second, padding, flags (AVIF_HASINDEX), frames, initial frames, streams, buffer size, size, reserved
        FourCC("avih"), 56, (int)Math.Round(1000000 / fps), (int)(maxFrameSize * fps), 0, 0x10, nbFrames, 0, 1, maxFrameSize, w, h, 0, 0, 0, 0,
        FourCC("LIST"), 116, FourCC("strl"),
        // strh: type, handler, flags, priority and language, initial frames, scale, rate (frames per 1000 s), start, length,
        // buffer size, quality, sample size, frame rectangle (4 shorts)
        FourCC("strh"), 56, FourCC("vids"), compress ? compression : FourCC("DIB "), 0, 0, 0, 1000, (int)Math.Round(fps * 1000), 0, nbFrames,
        maxFrameSize, -1, 0, 0, w | h << 16,
        // strf: BITMAPINFOHEADER, planes 1 and 24 bits per pixel as 2 shorts
        FourCC("strf"), 40, 40, w, h, 1 | 24 << 16, compression, QuarevelLib.CalcRowStride(w, 3) * h, 0, 0, 0, 0,
        // movi, its fourcc at 220: after RIFF (12 bytes), hdrl (8 + 192) and the list's header (8)
        FourCC("LIST"), (int)(moviEnd - 220), FourCC("movi"));
    }

    static void WriteInts(BinaryWriter writer, params int[] values)
    {
      foreach (int value in values)
        writer.Write(value);
    }

    static int FourCC(string code)
    {
      return BitConverter.ToInt32(Encoding.ASCII.GetBytes(code), 0);
    }

    /// <summary>
    /// The photo resized to the movie size: a JPEG when CompressStream, else a 24-bit DIB (BGR rows padded to 4 bytes, bottom row first)
    /// </summary>
    byte[] GetFrame(PhotoImage inputPhoto)
    {
      using (PhotoImage photo = new PhotoImage(inputPhoto))
      {
        photo.LoadBuffer();
        photo.Resize(encSize);
        using (Bitmap bitmap = photo.GetAsBitmap())
        {
          if (compress)
            using (MemoryStream stream = new MemoryStream())
            {
              bitmap.Save(stream, ImageFormat.Jpeg);
              return stream.ToArray();
            }
          bitmap.RotateFlip(RotateFlipType.RotateNoneFlipY);
          BitmapData data = bitmap.LockBits(new Rectangle(Point.Empty, encSize), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
          byte[] dib = new byte[data.Stride * encSize.Height];
          Marshal.Copy(data.Scan0, dib, 0, dib.Length);
          bitmap.UnlockBits(data);
          return dib;
        }
      }
    }
    #endregion
  }
}
