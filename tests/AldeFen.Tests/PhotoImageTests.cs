/*
 * Exercises PhotoImage from the file on disk through to pixels: format detection, EXIF reading,
 * thumbnails made by ImageBrowserElement, buffer loading in the normal and batch layouts, bitmaps,
 * resizing, turning, histograms and marking. Each test writes its own input into a fresh folder
 * from TestImages, either through System.Drawing, LibTiff or the native writers on InteropWrapper,
 * then reads it back through PhotoImage. The three private helpers build the inputs and copy
 * unmanaged buffers out for comparison. No test depends on another's files.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AldeFen;
using BitMiracle.LibTiff.Classic;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Xunit;

namespace AldeFen.Tests
{
	public class PhotoImageTests
	{
		/// <summary>
		/// Fixed capture time written into the EXIF of every JPEG from Jpeg and compared back
		/// unchanged when the date is read.
		/// </summary>
		private static readonly DateTime Taken = new DateTime(2026, 6, 1, 10, 0, 0);

		/// <summary>
		/// Writes a width × height patch image as p.jpg with EXIF built from 1, 250 and Taken; the
		/// tests below read it back as an exposure of 1/250 s.
		/// </summary>
		private static string Jpeg(int width, int height, params int[] levels)
		{
			return TestImages.WriteJpeg(Path.Combine(TestImages.NewFolder(), "p.jpg"), TestImages.Patches(width, height, levels), TestImages.Exif(1, 250, Taken));
		}

		private static string Bmp(Bitmap bitmap)
		{
			string file = Path.Combine(TestImages.NewFolder(), "p.bmp");
			bitmap.Save(file, ImageFormat.Bmp);
			return file;
		}

		/// <summary>
		/// Copies an unmanaged PBuffer into a managed array so that two buffers can be compared
		/// byte for byte with xUnit.
		/// </summary>
		private static byte[] Bytes(PBuffer buffer)
		{
			byte[] bytes = new byte[buffer.Length];
			Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
			return bytes;
		}

		/// <summary>
		/// A 200 × 100 photo fitted into a 160 box becomes 160 × 80, and 100 × 200 becomes 80 ×
		/// 160; the pixel check expects the first level on the left and the second on the right.
		/// </summary>
		[Theory]
		[InlineData(200, 100, 160, 80)]
		[InlineData(100, 200, 80, 160)]
		public void ThumbnailKeepsTheProportions(int width, int height, int thumbnailWidth, int thumbnailHeight)
		{
			ImageBrowserElement element = new ImageBrowserElement(new PhotoImage(Jpeg(width, height, 30, 220), false), new Size(160, 160));
			element.LoadThumbnail();

			Bitmap thumbnail = element.ThumbnailBitmap;
			Assert.Equal(new Size(thumbnailWidth, thumbnailHeight), thumbnail.Size);
			Assert.True(thumbnail.GetPixel(5, thumbnailHeight / 2).G < 60 && thumbnail.GetPixel(thumbnailWidth - 5, thumbnailHeight / 2).G > 190);
		}

		/// <summary>
		/// A DNG shot upright (orientation 6): its thumbnail is turned and keeps the proportions of the turned image
		/// </summary>
		[Fact]
		public void ThumbnailOfAnUprightDngIsUpright()
		{
			string file = Path.Combine(TestImages.NewFolder(), "upright.dng");
			using (Tiff tiff = Tiff.Open(file, "w"))
			{
				tiff.SetField(TiffTag.SUBFILETYPE, 0);
				tiff.SetField(TiffTag.IMAGEWIDTH, 300);
				tiff.SetField(TiffTag.IMAGELENGTH, 200);
				tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
				// Three samples of 16 bits make 6 bytes a pixel, which is why each row is 300 × 6
				// bytes.
				tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
				tiff.SetField(TiffTag.PHOTOMETRIC, 34892);
				tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
				tiff.SetField(TiffTag.COMPRESSION, Compression.NONE);
				tiff.SetField(TiffTag.ORIENTATION, 6);
				tiff.SetField(TiffTag.ROWSPERSTRIP, 200);
				tiff.SetField(TiffTag.DNGVERSION, 4, new byte[] { 1, 4, 0, 0 });
				byte[] row = Enumerable.Repeat((byte)128, 300 * 6).ToArray();
				for (int y = 0; y < 200; y++)
					tiff.WriteScanline(row, y);
			}

			ImageBrowserElement element = new ImageBrowserElement(new PhotoImage(file, false), new Size(160, 160));
			element.LoadThumbnail();

			// Once turned, the image is 200 wide and 300 high, so it fits the box at height 160
			// and width 160 × 200 / 300 ≈ 106.7; the check accepts 105 or 106.
			Assert.Equal(160, element.ThumbnailBitmap.Height);
			Assert.InRange(element.ThumbnailBitmap.Width, 105, 106);
		}

		[Fact]
		public void ThumbnailComesFromTheExifThumbnailWhenThereIsOne()
		{
			MemoryStream thumbnail = new MemoryStream(), photo = new MemoryStream(), exif = new MemoryStream();
			TestImages.Patches(40, 20, 250).Save(thumbnail, ImageFormat.Jpeg);
			TestImages.Patches(400, 200, 5).Save(photo, ImageFormat.Jpeg);
			// APP1 "Exif": an empty IFD0 then IFD1 giving the thumbnail's offset (44) and length
			BinaryWriter writer = new BinaryWriter(exif);
			// The segment length counts its own 2 bytes, the 6 of the identifier and 44 bytes of
			// TIFF data before the thumbnail: 8 of header, 6 of IFD0 and 30 of IFD1 (2 for the
			// count, 2 × 12 for the entries, 4 for the next offset), so it is 52 plus the
			// thumbnail's length.
			writer.Write(new byte[] { 0xFF, 0xD8, 0xFF, 0xE1, (byte)((52 + thumbnail.Length) >> 8), (byte)(52 + thumbnail.Length), 69, 120, 105, 102, 0, 0, 73, 73, 42, 0 });
			writer.Write(8);
			writer.Write((short)0);
			writer.Write(14);
			writer.Write((short)2);
			// Each entry is written with type 4 and count 1, so its value is the 4-byte integer
			// stored after them; BinaryWriter writes little-endian, which matches the header.
			foreach (int[] entry in new[] { new[] { 0x201, 44 }, new[] { 0x202, (int)thumbnail.Length } })
			{
				writer.Write((short)entry[0]);
				writer.Write((short)4);
				writer.Write(1);
				writer.Write(entry[1]);
			}
			writer.Write(0);
			writer.Write(thumbnail.ToArray());
			// The photo's first two bytes, its own start-of-image marker, are dropped so that the
			// file has only the one written at the front.
			writer.Write(photo.ToArray().Skip(2).ToArray());
			string file = Path.Combine(TestImages.NewFolder(), "t.jpg");
			File.WriteAllBytes(file, exif.ToArray());

			ImageBrowserElement element = new ImageBrowserElement(new PhotoImage(file, false), new Size(160, 160));
			element.LoadThumbnail();

			Assert.Equal(new Size(160, 80), element.ThumbnailBitmap.Size);
			// The big photo is dark (level 5) and the thumbnail bright (level 250), so a bright
			// centre shows that the thumbnail came from the EXIF block; its 40 × 20 size is scaled
			// up to 160 × 80.
			Assert.True(element.ThumbnailBitmap.GetPixel(80, 40).G > 200);
		}

		[Fact]
		public void ThumbnailOfAnHdrImageGoesThroughTheDisplayGamma()
		{
			string file = Path.Combine(TestImages.NewFolder(), "p.hdr");
			using (PBuffer rgbe = MemoryManager.AllocMem(200 * 100 * 4))
			{
				byte[] pixels = new byte[rgbe.Length];
				for (int i = 0; i < pixels.Length; i += 4)
				{
					pixels[i] = pixels[i + 1] = pixels[i + 2] = 128;
					// Pixels with x below 100 get exponent 125 and the rest 129, so the right half
					// is 2^4 = 16 times as bright as the left; a left level of 50–100 rather than
					// about 255 / 16 shows that a gamma was applied.
					pixels[i + 3] = (byte)(i / 4 % 200 < 100 ? 125 : 129);
				}
				Marshal.Copy(pixels, 0, rgbe.Address, pixels.Length);
				InteropWrapper.WriteRgbe(file, 200, 100, null, null, null, rgbe);
			}

			ImageBrowserElement element = new ImageBrowserElement(new PhotoImage(file, false), new Size(160, 160));
			element.LoadThumbnail();

			Assert.Equal(new Size(160, 80), element.ThumbnailBitmap.Size);
			Assert.InRange(element.ThumbnailBitmap.GetPixel(5, 40).G, 50, 100);
			Assert.InRange(element.ThumbnailBitmap.GetPixel(155, 40).G, 240, 255);
			// the calculation thumbnail is the HDR preview, its buffer kept
			Assert.Equal(32, element.CalculationImage.BitsPerSample);
			Assert.True(element.CalculationImage.HasBuffer);
		}

		/// <summary>
		/// The EXIF date is Gregorian whatever the calendar of the user's culture
		/// </summary>
		[Theory]
		[InlineData("en-US")]
		[InlineData("th-TH")]
		public void JpegWrittenWithExifReadsBackExposureApertureIsoAndDate(string culture)
		{
			PhotoImage photo = new PhotoImage(Jpeg(64, 48, 100), false);
			CultureInfo current = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
			// The culture is put back in finally so that the rest of the tests on this thread run
			// under the culture they started with.
			try
			{
				Assert.Equal(EImageFormatType.JPEG, photo.ImageFormat);
				Assert.Equal(1 / 250.0, photo.Info.ExifInfo.Exposure, 6);
				Assert.Equal(8.0, photo.Info.ExifInfo.Aperture, 6);
				Assert.Equal(100, photo.Info.ExifInfo.ISO);
				Assert.Equal(Taken, photo.Info.ExifInfo.Timestamp);
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = current;
			}
		}

		[Fact]
		public void SixteenBitTiffKeepsItsSamplesThroughLoadAndSave()
		{
			string folder = TestImages.NewFolder();
			int[] dims = { 7, 5, 3, 16 };
			// Sample i is i × 601 + 3, which gives distinct values up to 104 × 601 + 3 = 62507,
			// inside the 16-bit range; they are copied as short because Marshal.Copy has no ushort
			// overload, and the cast keeps the bits.
			ushort[] samples = Enumerable.Range(0, 7 * 5 * 3).Select(i => (ushort)(i * 601 + 3)).ToArray();
			PBuffer source = MemoryManager.AllocMem(samples.Length * 2);
			Marshal.Copy(samples.Select(s => (short)s).ToArray(), 0, source.Address, samples.Length);
			// The value 21 is width × channels (7 × 3), as the value passed in every other Buf2Tif
			// call here is.
			InteropWrapper.Buf2Tif(source, dims, 21, null, null, null, 0, null, 0, null, 0, null, Path.Combine(folder, "in.tif"));

			PhotoImage photo = new PhotoImage(Path.Combine(folder, "in.tif"), false);
			photo.LoadBuffer(true);
			InteropWrapper.Buf2Tif(photo.ImageBuffer, dims, 21, null, null, null, 0, null, 0, null, 0, null, Path.Combine(folder, "out.tif"));
			PhotoImage copy = new PhotoImage(Path.Combine(folder, "out.tif"), false);
			copy.LoadBuffer(true);

			Assert.Equal(16, copy.BitsPerSample);
			Assert.Equal(Bytes(source), Bytes(copy.ImageBuffer));
		}

		[Theory]
		[InlineData("bad.jpg")]
		[InlineData("bad.tif")]
		public void UnreadableFileRaisesCantOpenImage(string name)
		{
			string file = Path.Combine(TestImages.NewFolder(), name);
			File.WriteAllText(file, "not an image");

			// The same text under a JPEG name and under a TIFF name must fail already in the
			// constructor.
			Assert.Throws<CantOpenImageException>(() => new PhotoImage(file, false));
		}

		[Fact]
		public void TiffWhosePixelsCannotBeDecodedRaisesCantOpenImage()
		{
			string file = Path.Combine(TestImages.NewFolder(), "in.tif");
			using (PBuffer source = MemoryManager.AllocMem(64 * 8 * 3))
				InteropWrapper.Buf2Tif(source, new[] { 64, 8, 3, 8 }, 192, null, null, null, 0, null, 0, null, 0, null, file);
			// the header and its fields stay, the compressed strip after them is spoilt
			byte[] bytes = File.ReadAllBytes(file);
			// Bytes 8 to 39 are overwritten, so the constructor still reads the image while
			// loading the pixels fails in both the normal and the batch layout.
			for (int i = 8; i < 40; i++)
				bytes[i] = 0xFF;
			File.WriteAllBytes(file, bytes);
			PhotoImage photo = new PhotoImage(file, false);

			Assert.Throws<CantOpenImageException>(() => photo.LoadBuffer());
			Assert.Throws<CantOpenImageException>(() => photo.LoadBuffer(true));
		}

		[Fact]
		public void FormatComesFromTheContentBeforeTheExtension()
		{
			string file = Path.ChangeExtension(Jpeg(64, 48, 100), ".tif");
			// Jpeg wrote p.jpg, so the file is renamed to p.tif, which leaves JPEG content under a
			// TIFF extension.
			File.Move(Path.ChangeExtension(file, ".jpg"), file);

			Assert.Equal(EImageFormatType.JPEG, new PhotoImage(file, false).ImageFormat);
		}

		[Fact]
		public void PreviewerCallsBackWithABitmap()
		{
			string file = Jpeg(200, 100, 30, 220);
			Bitmap preview = null;
			using (ManualResetEvent done = new ManualResetEvent(false))
			using (Previewer previewer = new Previewer())
			{
				// With no size given the 200 × 100 photo comes back at 120 × 60; the second call
				// asks for 60 × 40 and gets 60 × 30, which keeps the 2 : 1 proportion.
				previewer.AddPhoto(file, bitmap => { preview = bitmap; done.Set(); });
				Assert.True(done.WaitOne(30000));
				Assert.NotNull(preview);
				Assert.Equal(new Size(120, 60), preview.Size);

				done.Reset();
				previewer.AddPhoto(file, bitmap => { preview = bitmap; done.Set(); }, 60, 40);
				Assert.True(done.WaitOne(30000));
			}

			Assert.Equal(new Size(60, 30), preview.Size);
		}

		[Fact]
		public void LoadBufferGivesBgrPaddedRowsOrRgbUnpaddedRowsInBatch()
		{
			Bitmap bitmap = new Bitmap(5, 2, PixelFormat.Format24bppRgb);
			bitmap.SetPixel(0, 0, Color.FromArgb(200, 100, 10));
			PhotoImage photo = new PhotoImage(Bmp(bitmap), false);

			photo.LoadBuffer();
			Assert.Equal(new byte[] { 10, 100, 200 }, Bytes(photo.ImageBuffer).Take(3));
			// Five pixels of 3 bytes make 15 bytes a row, padded to 16 in the normal layout (BGR)
			// and left at 15 in batch (RGB), so two rows take 32 and 30 bytes.
			Assert.Equal(16 * 2, photo.ImageBuffer.Length);
			photo.LoadBuffer(true);
			Assert.Equal(new byte[] { 200, 100, 10 }, Bytes(photo.ImageBuffer).Take(3));
			Assert.Equal(15 * 2, photo.ImageBuffer.Length);
		}

		/// <summary>
		/// Rows of 5 pixels are 15 bytes in batch, 16 padded
		/// </summary>
		[Theory]
		[InlineData(8)]
		[InlineData(16)]
		public void BitmapOfABatchBufferHasTheImagesRowsAndColours(int bps)
		{
			Bitmap bitmap = new Bitmap(5, 3, PixelFormat.Format24bppRgb);
			for (int i = 0; i < 15; i++)
				bitmap.SetPixel(i % 5, i / 5, Color.FromArgb(10 + i * 15, 100, 240 - i * 15));
			string file = Bmp(bitmap);
			if (bps == 16)
			{
				PhotoImage bmp = new PhotoImage(file, false);
				bmp.LoadBuffer(true);
				// Multiplying by 257 spreads 0–255 over the full 16-bit range (255 × 257 = 65535),
				// so the 8-bit level can be recovered exactly and the 16-bit file must give the
				// same bitmap as the BMP.
				ushort[] samples = Bytes(bmp.ImageBuffer).Select(b => (ushort)(b * 257)).ToArray();
				PBuffer source = MemoryManager.AllocMem(samples.Length * 2);
				Marshal.Copy(samples.Select(v => (short)v).ToArray(), 0, source.Address, samples.Length);
				InteropWrapper.Buf2Tif(source, new[] { 5, 3, 3, 16 }, 15, null, null, null, 0, null, 0, null, 0, null, file = Path.ChangeExtension(file, ".tif"));
			}
			PhotoImage photo = new PhotoImage(file, false);
			photo.LoadBuffer(true);

			Bitmap result = photo.GetAsBitmap();

			for (int i = 0; i < 15; i++)
				Assert.Equal(bitmap.GetPixel(i % 5, i / 5), result.GetPixel(i % 5, i / 5));
		}

		[Fact]
		public void BitmapOfAGreyImageHasItsLevelsAcrossTheWidth()
		{
			string file = Path.Combine(TestImages.NewFolder(), "grey.tif");
			using (PBuffer source = MemoryManager.AllocMem(9 * 2))
			{
				// Each row holds levels 0, 30, … 240 from left to right, so pixel x of row 1 must
				// be the grey x × 30.
				Marshal.Copy(Enumerable.Range(0, 18).Select(i => (byte)(i % 9 * 30)).ToArray(), 0, source.Address, 18);
				InteropWrapper.Buf2Tif(source, new[] { 9, 2, 1, 8 }, 9, null, null, null, 0, null, 0, null, 0, null, file);
			}
			PhotoImage photo = new PhotoImage(file, false);
			photo.LoadBuffer();

			Bitmap bitmap = photo.GetAsBitmap();

			for (int x = 0; x < 9; x++)
				Assert.Equal(Color.FromArgb(x * 30, x * 30, x * 30), bitmap.GetPixel(x, 1));
		}

		/// <summary>
		/// An HDR photo resized as the video encoder resizes its frames: RGBE rows of 4 bytes a pixel
		/// </summary>
		[Fact]
		public void ResizedHdrImageKeepsItsPatchesOnEveryRow()
		{
			PhotoImage photo = new PhotoImage(TestImages.HdrScene(TestImages.NewFolder(), 120, 125, 130), false);
			photo.LoadBuffer();

			photo.Resize(new Size(30, 20));

			Bitmap bitmap = photo.GetAsBitmap();
			int[] top = new[] { 5, 15, 25 }.Select(x => (int)bitmap.GetPixel(x, 0).G).ToArray();
			// The left-to-right rise is checked on the top row and must be repeated exactly on the
			// bottom row, 19.
			Assert.True(top[0] < top[1] && top[1] < top[2], string.Join(" ", top));
			Assert.Equal(top, new[] { 5, 15, 25 }.Select(x => (int)bitmap.GetPixel(x, 19).G));
		}

		[Fact]
		public void LoadBufferCopiesTheImageIntoItsSlotOfTheGlobalBuffer()
		{
			PhotoImage photo = new PhotoImage(Bmp(TestImages.Patches(8, 4, 50, 150)), false);
			long size = photo.GetImageBufferSize(false);
			// A buffer of two image sizes with index 1 means the loaded image must land in the
			// second half, starting at byte size.
			photo.GlobalImageBuffer = MemoryManager.AllocMem(2 * size);
			photo.GlobalIndex = 1;

			photo.LoadBuffer(false);

			Assert.Equal(Bytes(photo.ImageBuffer), Bytes(photo.GlobalImageBuffer).Skip((int)size));
		}

		[Fact]
		public void UnFlipTurnsTheImageClockwise()
		{
			Bitmap bitmap = new Bitmap(4, 2, PixelFormat.Format24bppRgb);
			bitmap.SetPixel(0, 0, Color.Red);
			PhotoImage photo = new PhotoImage(Bmp(bitmap), false);
			photo.LoadBuffer();

			photo.UnFlip(90);

			// Turning clockwise maps pixel (x, y) of a W × H image to (H − 1 − y, x), so the red
			// pixel at (0, 0) of the 4 × 2 image ends at (1, 0) of the 2 × 4 one.
			Assert.Equal(new Size(2, 4), photo.Size);
			Assert.Equal(Color.Red.ToArgb(), photo.GetAsBitmap().GetPixel(1, 0).ToArgb());
		}

		[Fact]
		public void PercentilesAreTheLuminanceLevelsOfTheImage()
		{
			PhotoImage photo = new PhotoImage(Bmp(TestImages.Patches(40, 10, 40, 200)), false);

			photo.CalculateHistogramPercentile();

			Assert.Equal(new[] { 40, 40, 40, 40, 200 }, photo.PixelIntensityAtPerc.Take(5));
			// Working out the percentiles must not leave an image buffer loaded.
			Assert.False(photo.HasBuffer);
		}

		[Fact]
		public void MeanAndMedianOfABrightTwelveMegapixelHistogram()
		{
			int[] histogram = new int[256];
			histogram[250] = 4000 * 3000;
			int mean = 0, median = 0;

			// The total 250 × 12,000,000 = 3,000,000,000 is above Int32.MaxValue (2,147,483,647);
			// only the mean is checked, and it must still be 250.
			QuarevelLib.CalcMeanAndMedian(histogram, 4000, 3000, 8, ref mean, ref median);

			Assert.Equal(250, mean);
		}

		[Theory]
		[InlineData(8)]
		[InlineData(16)]
		public void WatermarkMarksTheImageWhileUnregistered(int bps)
		{
			Assert.True(RegistrationController.UnregisteredVersion());
			PhotoImage photo = new PhotoImage(300, 200, 3, bps);
			photo.ImageBuffer = MemoryManager.AllocMem(photo.GetImageBufferSize(false));

			photo.Qwertyuiop();

			// The marked bytes of the freshly allocated 300 × 200 buffer must be more than a
			// fiftieth of it and at most half of it, for 8-bit and 16-bit samples alike.
			Assert.InRange(Bytes(photo.ImageBuffer).Count(b => b != 0), photo.ImageBuffer.Length / 50, photo.ImageBuffer.Length / 2);
		}
	}
}
