using System;
using System.Drawing;
using Quarevel.Misc;

namespace AldeFen
{
	/// <summary>
	/// A photo: its file, its information and metadata, and its image buffer
	/// </summary>
	public class PhotoImage : IDisposable
	{
		public int BitsPerSample { get; set; }

		public int BytesPerPixel { get; set; }

		public void CalculateHistogramPercentile()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public int ColorTemperature { get; set; }

		public bool CreatedFromPSPlugin { get; set; }

		public void Dispose()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public EHdrDocumentType DocumentType { get; set; }

		public int DPI { get; set; }

		public int[] ExifBuffer { get; set; }

		public string FileName { get; set; }

		public string FilePath { get; set; }

		public int Flip { get; set; }

		public Bitmap GetAsBitmap()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PBuffer GetImageBufferCopy()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public long GetImageBufferSize(bool isBatch)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public Bitmap GetPreview(int width, int height)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PBuffer GetRawBuffer(bool isBatch, int conversionType, int outputColorSpace, int whiteBalance)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PBuffer GetRawBuffer(bool isBatch)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PhotoImage GetThumbnailImage()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PBuffer GlobalImageBuffer { get; set; }

		public int GlobalIndex { get; set; }

		public int[] GpsBuffer { get; set; }

		public bool HasBuffer { get; set; }

		public int Height { get; set; }

		public byte[] IccProfile { get; set; }

		public PBuffer ImageBuffer { get; set; }

		public EImageFormatType ImageFormat { get; set; }

		public ImageInfo Info { get; set; }

		public byte[] IptcBuffer { get; set; }

		public int IptcLen { get; set; }

		public bool IsRaw { get; set; }

		public int KeywordAdded { get; set; }

		public byte[] LensInfo { get; set; }

		public void LoadBuffer()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void LoadBuffer(bool isBatch)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public int Orientation { get; set; }

		public EColorProfile OutputColorSpace { get; set; }

		public PhotoImage(PhotoImage source)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PhotoImage(int width, int height, int spp, int bps, EImageFormatType format, EPhotoImageType type)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PhotoImage(int width, int height, int spp, int bps)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public PhotoImage(string fileName, bool flag)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public float PixelAverage { get; set; }

		public float[] PixelDimensions { get; set; }

		public int[] PixelIntensityAtPerc { get; set; }

		public float PixelMax { get; set; }

		public float PixelMin { get; set; }

		public int ProcessingMethod { get; set; }

		public int ProfileLen { get; set; }

		public void Qwertyuiop()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ReduceBitDepth()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ReduceCA()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ReduceCA(int bps)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ReduceNoise1(int strength)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ReduceNoise2(int strength)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void RemoveBuffer()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void Resize(Size newSize)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void ResizeQuickly(Size newSize)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public int RowStride { get; set; }

		public int SamplesPerPixel { get; set; }

		public void SetHdrHistogram()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public void SetHdrPixelDimensions()
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public string ShortFileName { get; set; }

		public Size Size { get; set; }

		public float[] ToneMappingSettings { get; set; }

		public void UnFlip(int angle)
		{
			throw new NotImplementedException("PhotoImage: issue 3, image files");
		}

		public int Width { get; set; }

		public byte[] XmpData { get; set; }

		public int XmpLen { get; set; }
	}
}
