using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Quarevel.Utils;

namespace AldeFen
{
	/// <summary>
	/// A photo: its file, its information and metadata, and its image buffer
	/// </summary>
	public class PhotoImage : IDisposable
	{
		#region Fields

		/// <summary>
		/// Image formats by file extension
		/// </summary>
		private static readonly Dictionary<string, EImageFormatType> formats = new Dictionary<string, EImageFormatType>
		{
			{ ".jpg", EImageFormatType.JPEG }, { ".jpeg", EImageFormatType.JPEG }, { ".tif", EImageFormatType.TIFF }, { ".tiff", EImageFormatType.TIFF },
			{ ".bmp", EImageFormatType.cBMP }, { ".hdr", EImageFormatType.HDR }, { ".dng", EImageFormatType.Raw }, { ".psd", EImageFormatType.PSD },
			{ ".exr", EImageFormatType.cEXR }
		};

		/// <summary>
		/// The percentiles of PixelIntensityAtPerc; BracketedPhotosAnalyzer reads 25, 5, 50 and 95 at indices 1 to 4
		/// </summary>
		private static readonly float[] percentiles = { 1, 25, 5, 50, 95, 10, 75, 90, 99, 100 };

		private PBuffer imageBuffer;

		/// <summary>
		/// The buffer holds RGB rows unpadded (batch) rather than BGR rows padded to RowStride
		/// </summary>
		private bool batch;

		/// <summary>
		/// Histogram of the log luminance of an HDR image (SetHdrHistogram)
		/// </summary>
		private int[] hdrHistogram;

		#endregion

		#region Constructors

		/// <summary>
		/// A photo of a file: its format from its extension and content, its information and metadata, no buffer yet
		/// </summary>
		/// <param name="fileName">Image file</param>
		/// <param name="flag">Always false at the callers; not used</param>
		public PhotoImage(string fileName, bool flag)
		{
			// Kept as given: FilePath, ShortFileName and every load read this path.
			FileName = fileName;
			ImageFormat = GetFormat(fileName);
			Info = QuarevelLib.GetImageFileInfo(fileName, ImageFormat);
			Width = Info.Width;
			Height = Info.Height;
			SamplesPerPixel = Info.SamplesPerPixel;
			BitsPerSample = Info.BitsPerSample;
			DPI = Info.XResolution;
			ExifBuffer = Info.ExifBuffer;
			GpsBuffer = Info.GpsBuffer;
			Flip = Info.Flip;
			Orientation = Info.Orientation;
			IccProfile = Info.IccProfile;
			ProfileLen = Info.IccProfileLength;
			IptcBuffer = Info.IptcBuffer;
			IptcLen = Info.IptcLen;
			LensInfo = Info.ExifInfo.LensInfo;
			if (Info.ExifInfo.EmbeddedXmpLength > 0)
			{
				// XmpLen is set here too, so XmpData and XmpLen always agree for a photo read from
				// a file.
				XmpData = new byte[XmpLen = Info.ExifInfo.EmbeddedXmpLength];
				using (FileStream file = File.OpenRead(fileName))
				{
					file.Seek(Info.ExifInfo.EmbeddedXmpOffset, SeekOrigin.Begin);
					file.Read(XmpData, 0, XmpLen);
				}
				// A negative code from the XMP reader becomes 0, so ProcessingMethod is never
				// negative.
				ProcessingMethod = Math.Max(0, InteropPM.GetSettingsFromXmp(-1, XmpLen, XmpData, null, null));
			}
		}

		/// <summary>
		/// A new image of the given size, no buffer yet
		/// </summary>
		/// <param name="type">LDR or HDR image; the bits per sample tell which</param>
		public PhotoImage(int width, int height, int spp, int bps, EImageFormatType format, EPhotoImageType type)
		{
			Width = width;
			Height = height;
			SamplesPerPixel = spp;
			BitsPerSample = bps;
			ImageFormat = format;
		}

		/// <summary>
		/// A new image of the given size, no buffer yet
		/// </summary>
		public PhotoImage(int width, int height, int spp, int bps)
			: this(width, height, spp, bps, EImageFormatType.Unknown, EPhotoImageType.LddrP)
		{
		}

		/// <summary>
		/// A copy of the photo's file, information and metadata, without its buffer
		/// </summary>
		public PhotoImage(PhotoImage source)
			: this(source.Width, source.Height, source.SamplesPerPixel, source.BitsPerSample, source.ImageFormat, EPhotoImageType.LddrP)
		{
			// Arrays and Info are shared by reference, not copied; the copy starts with no buffer
			// and its batch flag false.
			FileName = source.FileName;
			Info = source.Info;
			DPI = source.DPI;
			ExifBuffer = source.ExifBuffer;
			GpsBuffer = source.GpsBuffer;
			Flip = source.Flip;
			Orientation = source.Orientation;
			IccProfile = source.IccProfile;
			ProfileLen = source.ProfileLen;
			IptcBuffer = source.IptcBuffer;
			IptcLen = source.IptcLen;
			LensInfo = source.LensInfo;
			XmpData = source.XmpData;
			XmpLen = source.XmpLen;
			ProcessingMethod = source.ProcessingMethod;
		}

		/// <summary>
		/// The file's format: from its content when it starts like a known format, else from its extension
		/// </summary>
		private static EImageFormatType GetFormat(string fileName)
		{
			EImageFormatType format;
			// An unknown extension leaves format at the enum's default value; it is only the
			// fallback when the content matches no signature.
			formats.TryGetValue(Path.GetExtension(fileName).ToLowerInvariant(), out format);
			byte[] head = new byte[4];
			// A missing or short file leaves zeros in head, so no signature matches and the
			// extension decides.
			if (File.Exists(fileName))
				using (FileStream file = File.OpenRead(fileName))
					file.Read(head, 0, head.Length);
			// One char per byte, so the comparisons below test the bytes exactly.
			string magic = new string(Array.ConvertAll(head, b => (char)b));
			if (magic.StartsWith("\xFF\xD8"))
				return EImageFormatType.JPEG;
			// A DNG starts like a TIFF, so the .dng extension keeps it Raw; any other extension
			// makes it TIFF.
			if (magic == "II*\0" || magic == "MM\0*")
				return format == EImageFormatType.Raw ? format : EImageFormatType.TIFF;
			if (magic.StartsWith("BM"))
				return EImageFormatType.cBMP;
			if (magic.StartsWith("#?"))
				return EImageFormatType.HDR;
			if (magic == "8BPS")
				return EImageFormatType.PSD;
			return magic == "v/1\x01" ? EImageFormatType.cEXR : format;
		}

		#endregion

		#region Properties

		public int BitsPerSample { get; set; }

		/// <summary>
		/// Bytes of one sample (4 for an RGBE pixel)
		/// </summary>
		public int BytesPerPixel
		{
			// 8 bits give 1 byte, 16 bits 2, and 32 bits 4: the whole RGBE pixel.
			get { return BitsPerSample / 8; }
		}

		public int ColorTemperature { get; set; }

		public bool CreatedFromPSPlugin { get; set; }

		/// <summary>
		/// RGBE (HDR) for 32 bits, else a 16/8-bit LDR document
		/// </summary>
		public EHdrDocumentType DocumentType
		{
			get { return BitsPerSample == 32 ? EHdrDocumentType.TypeHDR : EHdrDocumentType.TypeMERGE16; }
		}

		public int DPI { get; set; }

		public int[] ExifBuffer { get; set; }

		public string FileName { get; set; }

		/// <summary>
		/// The folder of the file, with its separator ("" when none)
		/// </summary>
		public string FilePath
		{
			// With no separator, LastIndexOfAny gives -1, so the result is "". "C:\a\b.jpg" gives
			// "C:\a\".
			get { return FileName == null ? string.Empty : FileName.Substring(0, FileName.LastIndexOfAny(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + 1); }
		}

		public int Flip { get; set; }

		/// <summary>
		/// The buffer of a processor holding all its images, one after the other; LoadBuffer copies the image into slot GlobalIndex
		/// </summary>
		public PBuffer GlobalImageBuffer { get; set; }

		public int GlobalIndex { get; set; }

		public int[] GpsBuffer { get; set; }

		public bool HasBuffer
		{
			get { return imageBuffer != null; }
		}

		public int Height { get; set; }

		public byte[] IccProfile { get; set; }

		/// <summary>
		/// The image; the handle it replaces is released
		/// </summary>
		public PBuffer ImageBuffer
		{
			get { return imageBuffer; }
			set
			{
				// The old buffer is freed unless the same one is set again. Setting null frees it,
				// and an assigned buffer then belongs to this photo.
				if (imageBuffer != null && imageBuffer != value)
					imageBuffer.Dispose();
				imageBuffer = value;
			}
		}

		public EImageFormatType ImageFormat { get; set; }

		public ImageInfo Info { get; set; }

		public byte[] IptcBuffer { get; set; }

		public int IptcLen { get; set; }

		public bool IsRaw
		{
			get { return ImageFormat == EImageFormatType.Raw; }
		}

		public int KeywordAdded { get; set; }

		public byte[] LensInfo { get; set; }

		public int Orientation { get; set; }

		public EColorProfile OutputColorSpace { get; set; }

		public float PixelAverage { get; set; }

		public float[] PixelDimensions { get; set; }

		/// <summary>
		/// Luminance levels (0-255) at the 10 percentiles (CalculateHistogramPercentile)
		/// </summary>
		public int[] PixelIntensityAtPerc { get; private set; }

		public float PixelMax { get; set; }

		public float PixelMin { get; set; }

		public int ProcessingMethod { get; set; }

		public int ProfileLen { get; set; }

		/// <summary>
		/// Samples of a padded (display) row
		/// </summary>
		public int RowStride
		{
			get { return QuarevelLib.CalcRowStride(Width, SamplesPerPixel); }
		}

		public int SamplesPerPixel { get; set; }

		public string ShortFileName
		{
			get { return Path.GetFileName(FileName); }
		}

		public Size Size
		{
			get { return new Size(Width, Height); }
			set
			{
				Width = value.Width;
				Height = value.Height;
			}
		}

		public float[] ToneMappingSettings { get; set; }

		public int Width { get; set; }

		public byte[] XmpData { get; set; }

		public int XmpLen { get; set; }

		/// <summary>
		/// Samples of a row of the buffer as it is loaded
		/// </summary>
		private int BufferStride
		{
			// For example Width 1001 and 3 samples give 3003 in batch; otherwise the padded
			// RowStride.
			get { return batch ? Width * SamplesPerPixel : RowStride; }
		}

		#endregion

		#region Buffer

		/// <summary>
		/// Writes the image with its metadata to a Radiance, TIFF, JPEG or BMP file; the settings of the method go into
		/// JPEG and TIFF files
		/// </summary>
		/// <returns>the writer's code, negative when it failed</returns>
		public int Save(string fileName, EImageFormatType format, int method, float[] parameters)
		{
			int[] dims = new int[] { Width, Height, SamplesPerPixel, BitsPerSample };
			// Radiance holds HDR images only, JPEG and BMP LDR ones
			if ((format == EImageFormatType.HDR) != (BitsPerSample == 32) && format != EImageFormatType.TIFF)
				return InteropPM.Failed;
			switch (format)
			{
				case EImageFormatType.HDR:
					return InteropWrapper.WriteRgbe(fileName, Width, Height, ExifBuffer, null, null, ImageBuffer);
				case EImageFormatType.TIFF:
					if (BitsPerSample == 32)
						return InteropWrapper.WriteFloatingPointTiff(fileName, Width, Height, 0, ImageBuffer);
					// The swap works on a clone, so the photo's own buffer stays BGR for display.
					using (PBuffer rgb = MemoryManager.ClonePBuffer(ImageBuffer))
					{
						if (!batch)
							InteropWrapper.BgrToRgb(Width, Height, BufferStride, SamplesPerPixel, BitsPerSample, rgb);
						return InteropWrapper.Buf2Tif(rgb, dims, BufferStride, IccProfile, ExifBuffer, GpsBuffer, IptcLen, IptcBuffer,
							method, parameters, XmpData == null ? 0 : XmpData.Length, XmpData, fileName);
					}
				case EImageFormatType.JPEG:
					return InteropWrapper.WriteJpeg(fileName, 95, dims, BufferStride, IccProfile, ExifBuffer, GpsBuffer, IptcLen, IptcBuffer,
						method, parameters, ImageBuffer);
				case EImageFormatType.cBMP:
					return InteropWrapper.WriteBmp(fileName, Width, Height, BufferStride, SamplesPerPixel, BitsPerSample, ImageBuffer);
				default:
					return InteropPM.Failed;
			}
		}

		/// <summary>
		/// Loads the image for display: BGR rows padded to RowStride (RGBE for HDR)
		/// </summary>
		public void LoadBuffer()
		{
			LoadBuffer(false);
		}

		/// <summary>
		/// Loads the image through the readers: batch RGB rows unpadded, otherwise BGR rows padded to RowStride (RGBE for HDR);
		/// copies it into the global images buffer when there is one
		/// </summary>
		public void LoadBuffer(bool isBatch)
		{
			switch (ImageFormat)
			{
				case EImageFormatType.JPEG:
				case EImageFormatType.cBMP:
					ImageBuffer = InteropWrapper.ReadJpegFile(isBatch, FileName, Width, Height, RowStride, SamplesPerPixel);
					break;
				case EImageFormatType.TIFF:
					ImageBuffer = InteropWrapper.ReadTiffFile(isBatch, FileName, Width, Height, RowStride, SamplesPerPixel, BytesPerPixel);
					break;
				case EImageFormatType.HDR:
					ImageBuffer = InteropWrapper.GetHdrImage(FileName, Width, Height);
					break;
				case EImageFormatType.Raw:
					ImageBuffer = GetRawBuffer(isBatch);
					break;
				default:
					throw new CantOpenImageException(CantOpenImageException.ELoadingImageError.undefined, FileName);
			}
			// Set only after the reader returns, so a failed read leaves both the old buffer and
			// its layout flag.
			batch = isBatch;
			if (GlobalImageBuffer != null)
				InteropWrapper.LoadImagesBufferFlat(GlobalIndex, GetImageBufferSize(isBatch), ImageBuffer, GlobalImageBuffer);
		}

		/// <summary>
		/// A DNG converted (sRGB encoded) into a new buffer: batch RGB rows unpadded, otherwise BGR rows padded to RowStride
		/// </summary>
		public PBuffer GetRawBuffer(bool isBatch, int conversionType, int outputColorSpace, int whiteBalance)
		{
			PBuffer buffer = InteropWrapper.AllocateImageBuffer(isBatch, Width, Height, RowStride, SamplesPerPixel, BytesPerPixel);
			try
			{
				InteropWrapper.RawConvert(FileName, conversionType, false, outputColorSpace, whiteBalance, Info.InfoBuffer,
					isBatch ? Width * SamplesPerPixel : RowStride, !isBatch, true, buffer, 0);
			}
			catch (Exception)
			{
				// The buffer is freed before the rethrow, so a failed conversion leaks nothing.
				buffer.Dispose();
				throw;
			}
			// This sets the photo's layout flag even when the caller only takes the returned
			// buffer.
			batch = isBatch;
			return buffer;
		}

		/// <summary>
		/// A DNG converted with the output colour space and colour temperature set on the photo
		/// </summary>
		public PBuffer GetRawBuffer(bool isBatch)
		{
			return GetRawBuffer(isBatch, 0, (int)OutputColorSpace, ColorTemperature);
		}

		/// <summary>
		/// Bytes of the image's buffer as LoadBuffer(isBatch) loads it
		/// </summary>
		public long GetImageBufferSize(bool isBatch)
		{
			if (BitsPerSample == 32)
				return (long)Width * Height * 4;
			return QuarevelLib.GetImageBufferSize(isBatch, Width, Height, RowStride, SamplesPerPixel, BytesPerPixel);
		}

		public PBuffer GetImageBufferCopy()
		{
			return MemoryManager.ClonePBuffer(ImageBuffer);
		}

		public void RemoveBuffer()
		{
			ImageBuffer = null;
		}

		public void Dispose()
		{
			RemoveBuffer();
		}

		/// <summary>
		/// A new 8-bit buffer of the 16-bit image, rows as they are
		/// </summary>
		private PBuffer Get8BitBuffer()
		{
			// One byte per sample; a source row is twice as long in bytes, e.g. 3003 samples read
			// from 6006 bytes. Needs a 16-bit buffer.
			PBuffer buffer = MemoryManager.AllocMem((long)BufferStride * Height);
			InteropPM.from16to8copy(BufferStride, Height, 1, BufferStride * 2, ImageBuffer, 0, buffer, 0);
			return buffer;
		}

		#endregion

		#region Images of the photo

		/// <summary>
		/// The thumbnail embedded in the JPEG's EXIF, loaded, or null when there is none
		/// </summary>
		public PhotoImage GetThumbnailImage()
		{
			int offset, length;
			// Only JPEGs are searched; any other format has no thumbnail here.
			ExifThumbnailDirectory exif = ImageFormat != EImageFormatType.JPEG ? null
				: ImageMetadataReader.ReadMetadata(FileName).OfType<ExifThumbnailDirectory>().FirstOrDefault();
			if (exif == null || !exif.TryGetInt32(ExifThumbnailDirectory.TagThumbnailOffset, out offset)
				|| !exif.TryGetInt32(ExifThumbnailDirectory.TagThumbnailLength, out length))
				return null;
			// the offset counts from the TIFF header, after the segment's "Exif\0\0"
			byte[] segment = JpegSegmentReader.ReadSegments(FileName, new[] { JpegSegmentType.App1 })
				.First(s => s.Bytes.Length > 6 && s.Bytes[0] == 'E' && s.Bytes[1] == 'x').Bytes;
			string fileName = RegistryAccess.GetTemporaryFileName();
			try
			{
				// For example offset 8 and length 5000 copy segment bytes 14 to 5013; Take stops
				// early on a shorter segment.
				File.WriteAllBytes(fileName, segment.Skip(6 + offset).Take(length).ToArray());
				PhotoImage thumbnail = new PhotoImage(fileName, false);
				// Loaded before the finally deletes the temporary file; the thumbnail keeps that
				// deleted name, so it cannot be loaded again.
				thumbnail.LoadBuffer();
				return thumbnail;
			}
			finally
			{
				FileUtils.DeleteFile(fileName);
			}
		}

		/// <summary>
		/// A bitmap of the photo fitting in width x height: from the EXIF thumbnail or the file
		/// </summary>
		public Bitmap GetPreview(int width, int height)
		{
			// The copy has no buffer, so it loads from the file, and disposing it leaves this
			// photo's buffer alone.
			PhotoImage preview = GetThumbnailImage() ?? new PhotoImage(this);
			try
			{
				if (!preview.HasBuffer)
					preview.LoadBuffer();
				if (preview.BitsPerSample == 32)
				{
					PhotoImage ldr = ImageBrowserElement.ApplyGammaToHdr(preview);
					// The HDR image is freed once the gamma result replaces it; the finally frees
					// whichever image is current.
					preview.Dispose();
					preview = ldr;
				}
				preview.Resize(QuarevelLib.GetProportionalSize(preview.Size, new Size(width, height)));
				return preview.GetAsBitmap();
			}
			finally
			{
				preview.Dispose();
			}
		}

		/// <summary>
		/// A bitmap of the image: 16 bits reduced to 8, HDR through the display gamma
		/// </summary>
		public unsafe Bitmap GetAsBitmap()
		{
			if (BitsPerSample != 8)
				using (PhotoImage ldr = BitsPerSample == 32 ? ImageBrowserElement.ApplyGammaToHdr(this) : new PhotoImage(this) { ImageBuffer = Get8BitBuffer(), BitsPerSample = 8, batch = batch })
					return ldr.GetAsBitmap();
			// Four samples keep four bytes a pixel with the fourth ignored; anything fewer maps to
			// 24 bits.
			PixelFormat format = SamplesPerPixel == 4 ? PixelFormat.Format32bppRgb : PixelFormat.Format24bppRgb;
			Bitmap bitmap = new Bitmap(Width, Height, format);
			BitmapData data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, format);
			for (int y = 0; y < Height; y++)
			{
				// Long offsets, since y x stride can pass int range on large images.
				byte* source = (byte*)ImageBuffer.Address + (long)y * BufferStride, row = (byte*)data.Scan0 + (long)y * data.Stride;
				// grey: its sample into the three of the bitmap
				if (SamplesPerPixel < 3)
				{
					for (int x = 0; x < Width; x++)
						row[3 * x] = row[3 * x + 1] = row[3 * x + 2] = source[x * SamplesPerPixel];
					continue;
				}
				// Copies Width x SamplesPerPixel bytes; the stride bounds the destination.
				Buffer.MemoryCopy(source, row, data.Stride, Width * SamplesPerPixel);
				// batch rows are RGB, the bitmap's BGR
				if (batch)
					for (int x = 0; x < Width * SamplesPerPixel; x += SamplesPerPixel)
					{
						// Both sides of the swap read from source, so writing row in place loses
						// nothing.
						row[x] = source[x + 2];
						row[x + 2] = source[x];
					}
			}
			bitmap.UnlockBits(data);
			return bitmap;
		}

		#endregion

		#region Processing

		public void Resize(Size newSize)
		{
			// Resized while Width and Height still give the old size; Size changes only after.
			ImageBuffer = InteropWrapper.GetResizedImage(this, newSize.Width, newSize.Height);
			Size = newSize;
		}

		public void ResizeQuickly(Size newSize)
		{
			Resize(newSize);
		}

		/// <summary>
		/// Reduces a 16-bit image to 8 bits
		/// </summary>
		public void ReduceBitDepth()
		{
			// Get8BitBuffer reads the 16-bit buffer before the setter frees it; BufferStride does
			// not depend on the bit depth.
			ImageBuffer = Get8BitBuffer();
			BitsPerSample = 8;
		}

		/// <summary>
		/// Rotates the image clockwise by 90, 180 or 270 degrees
		/// </summary>
		public void UnFlip(int angle)
		{
			PBuffer rotated;
			if (BitsPerSample == 32)
				rotated = InteropWrapper.GetRotatedHdr(this, angle);
			else if (!batch)
				rotated = InteropWrapper.GetRotatedLdr(this, angle);
			else
			{
				rotated = MemoryManager.AllocMem(ImageBuffer.Length);
				// A batch row after rotation holds the new width: at 90 or 270, 6000 x 4000 with 3
				// samples gives rows of 4000 x 3 = 12000.
				InteropPM.RotateLdr(angle, BitsPerSample, Width, Height, BufferStride, SamplesPerPixel, (angle == 180 ? Width : Height) * SamplesPerPixel, ImageBuffer, rotated);
			}
			ImageBuffer = rotated;
			// The dimensions swap only after the rotation has read the old ones.
			if (angle != 180)
				Size = new Size(Height, Width);
		}

		public void ReduceCA()
		{
			ReduceCA(BitsPerSample);
		}

		/// <summary>
		/// Reduces the chromatic aberrations of the image of bps bits (32: RGBE)
		/// </summary>
		public void ReduceCA(int bps)
		{
			// Row length in bytes: RGBE is Width x 4; 16 bits with a 3003-sample stride give 6006.
			InteropWrapper.CorrectCA(Width, Height, bps == 32 ? Width * 4 : BufferStride * bps / 8, bps, ImageBuffer);
		}

		/// <summary>
		/// Reduces the noise of an HDR image
		/// </summary>
		public void ReduceNoise1(int strength)
		{
			InteropWrapper.Denoise1(strength, Width, Height, Width * 4, SamplesPerPixel, 32, ImageBuffer);
		}

		/// <summary>
		/// Reduces the noise of an 8 or 16-bit image
		/// </summary>
		public void ReduceNoise2(int strength)
		{
			// Same length as the source, so both share the current row layout.
			PBuffer denoised = MemoryManager.AllocMem(ImageBuffer.Length);
			int ret = InteropPM.Denoise1(strength, Width, Height, BufferStride, SamplesPerPixel, BitsPerSample, ImageBuffer, denoised);
			if (ret < 0)
			{
				// On failure the result is freed and the image keeps its buffer.
				denoised.Dispose();
				throw ret == InteropPM.OutOfMemory ? new OutOfMemoryHdrGenerationReduceNoise() : new ProcessException(ret);
			}
			ImageBuffer = denoised;
		}

		/// <summary>
		/// Luminance levels at the percentiles of the image (its buffer loaded for the while when it has none)
		/// </summary>
		public unsafe void CalculateHistogramPercentile()
		{
			// A buffer loaded here is freed after, and an existing one is kept.
			bool loaded = HasBuffer;
			if (!loaded)
				LoadBuffer();
			int[] histogram = new int[256];
			// Red comes first in batch RGB rows and third in BGR ones; i + 2 - red is then blue.
			int red = batch ? 0 : 2, spp = SamplesPerPixel, bps = BitsPerSample;
			byte* p = (byte*)ImageBuffer.Address;
			for (int y = 0; y < Height; y++)
				for (long x = 0, i = (long)y * BufferStride; x < Width; x++, i += spp)
				{
					float v = spp < 3 ? InteropPM.GetSample(p, i, bps)
						: InteropPM.Luminance(InteropPM.GetSample(p, i + red, bps), InteropPM.GetSample(p, i + 1, bps), InteropPM.GetSample(p, i + 2 - red, bps));
					// Samples run 0 to 1, rounded to a bin: 0.5 goes to 128.
					histogram[(int)(v * 255 + 0.5f)]++;
				}
			if (!loaded)
				RemoveBuffer();
			int[] levels = new int[percentiles.Length];
			for (int k = 0; k < levels.Length; k++)
			{
				// Target count of pixels, e.g. 25% of 6000 x 4000 is 6,000,000. The level is the
				// lowest bin whose running total reaches it, capped at 255.
				long target = (long)Math.Ceiling(percentiles[k] / 100 * Width * Height), sum = histogram[0];
				while (levels[k] < 255 && sum < target)
					sum += histogram[++levels[k]];
			}
			PixelIntensityAtPerc = levels;
		}

		/// <summary>
		/// Minimum, maximum and log-average luminance of the HDR image
		/// </summary>
		public void SetHdrPixelDimensions()
		{
			PixelDimensions = InteropWrapper.GetHdrPixelDimensions(Width, Height, ImageBuffer);
		}

		/// <summary>
		/// Histogram of the HDR image over its pixel dimensions
		/// </summary>
		public void SetHdrHistogram()
		{
			hdrHistogram = InteropWrapper.GetHdrHistogram(Width, Height, ImageBuffer, 0, PixelDimensions);
		}

		/// <summary>
		/// Draws the trial watermark over the 8 or 16-bit image: text and a cross drawn onto a bitmap, blended into the buffer
		/// </summary>
		public unsafe void Qwertyuiop()
		{
			using (Bitmap mark = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(mark))
				using (Font font = new Font(FontFamily.GenericSansSerif, Math.Max(10, Width / 14), FontStyle.Bold, GraphicsUnit.Pixel))
				using (Pen pen = new Pen(Color.White, Math.Max(1, Width / 300)))
				{
					g.DrawLine(pen, 0, 0, Width, Height);
					g.DrawLine(pen, 0, Height, Width, 0);
					// One text line every three font heights, with every other line shifted right
					// by Width / 5.
					for (int y = 0, n = 0; y < Height; y += 3 * font.Height, n++)
						g.DrawString("AldeFen - trial version", font, Brushes.White, n % 2 * Width / 5, y);
				}
				BitmapData data = mark.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				byte* p = (byte*)ImageBuffer.Address;
				for (int y = 0; y < Height; y++)
				{
					// In 32bppArgb memory each pixel is B, G, R, A, so offset 3 and a step of 4
					// read alpha.
					byte* alpha = (byte*)data.Scan0 + (long)y * data.Stride + 3;
					for (long x = 0, i = (long)y * BufferStride; x < Width; x++, i += SamplesPerPixel)
					{
						// half way to white on dark pixels (by their middle sample), to black on light ones
						float target = InteropPM.GetSample(p, i + Math.Min(1, SamplesPerPixel - 1), BitsPerSample) > 0.5f ? 0 : 1;
						// Only the first three samples change, and fully clear pixels are skipped;
						// alpha / 510 reaches at most 0.5.
						for (int c = 0; c < Math.Min(3, SamplesPerPixel) && alpha[4 * x] > 0; c++)
						{
							float v = InteropPM.GetSample(p, i + c, BitsPerSample);
							InteropPM.SetSample(p, i + c, BitsPerSample, v + (target - v) * alpha[4 * x] / 510f);
						}
					}
				}
				mark.UnlockBits(data);
			}
		}

		#endregion
	}
}
