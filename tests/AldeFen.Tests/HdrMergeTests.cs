/*
 * Merges three JPEG exposures a stop apart with HdrGenerator and checks the result. Patch ratios
 * must follow the scene's doubling radiances, the RGBE file must read back at the same size, and
 * the relative EVs must come out near -1, 0 and 1. Further tests check that a deleted input, ghost
 * removal with no marked areas, and a stop request end without an output photo. The last test
 * checks that ImageLoader with alignOnExit brings a shifted exposure back onto the middle one,
 * measured by the centroid of bright pixels.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AldeFen;
using AldeFen.Processing;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class HdrMergeTests
	{
		/// <summary>
		/// W / 4 gives each of the four scene patches 32 columns.
		/// </summary>
		private const int W = 128, H = 96;

		/// <summary>
		/// Linear radiances of the scene's patches, each twice the one before
		/// </summary>
		private static readonly double[] Scene = { 0.05, 0.1, 0.2, 0.4 };

		private static readonly DateTime Taken = new DateTime(2026, 6, 1, 10, 0, 0);

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void MergedHdrFollowsTheSceneAndItsFileReadsBack(bool withExif)
		{
			string folder = TestImages.NewFolder();
			// Each exposure draws the four patches at the levels TestImages.Level gives for the
			// radiance and the exposure index.
			HdrGenerator merger = new HdrGenerator { InputPhotos = Exposures(folder, withExif, i => TestImages.Patches(W, H, Scene.Select(r => TestImages.Level(r, i)).ToArray())) };

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(merger));

			PhotoImage hdr = merger.OutputPhoto;
			string file = Path.Combine(folder, "merged.hdr");
			Assert.True(InteropWrapper.WriteRgbe(file, hdr.Width, hdr.Height, hdr.ExifBuffer, null, null, hdr.ImageBuffer) >= 0);
			PhotoImage back = new PhotoImage(file, false);
			Assert.Equal(new Size(W, H), new Size(back.Width, back.Height));
			using (PBuffer pixels = InteropWrapper.GetHdrImage(file, W, H))
				for (int k = 1; k < Scene.Length; k++)
					Assert.InRange(Patch(pixels, k) / Patch(pixels, k - 1), 1.8, 2.2);
			float[] ev = merger.RelativeEV;
			for (int i = 0; i < 3; i++)
				Assert.InRange(ev[i], i - 1.2f, i - 0.8f);
		}

		[Fact]
		public void MissingInputMakesTheMergeFail()
		{
			string folder = TestImages.NewFolder();
			HdrGenerator merger = new HdrGenerator { InputPhotos = Exposures(folder, true, i => TestImages.Patches(W, H, 60 << i)) };
			// The file is deleted after the PhotoImage is built, so the failure comes during the
			// merge.
			File.Delete(merger.InputPhotos[1].FileName);

			Assert.Equal(EProcessDoneState.Failed, TestImages.Run(merger));
			Assert.IsType<FileNotFoundException>(merger.Error);
			Assert.Null(merger.OutputPhoto);
		}

		[Fact]
		public void GhostRemovalWithNoMarkedAreasMakesTheMergeFail()
		{
			string folder = TestImages.NewFolder();
			HdrGenerator merger = new HdrGenerator { InputPhotos = Exposures(folder, true, i => TestImages.Patches(W, H, 60 << i)), GhostingType = EGhostingType.REMOVAL };

			Assert.Equal(EProcessDoneState.Failed, TestImages.Run(merger));
			Assert.NotNull(merger.Error);
			Assert.Null(merger.OutputPhoto);
		}

		[Fact]
		public void StopProcessingWhileMergingReportsCancelled()
		{
			string folder = TestImages.NewFolder();
			HdrGenerator merger = new HdrGenerator { InputPhotos = Exposures(folder, true, i => TestImages.Patches(W, H, Scene.Select(r => TestImages.Level(r, i)).ToArray())) };
			// The first progress report asks for a stop, so the merge must end Cancelled with no
			// output.
			merger.ProgressMeter.ProgressChanged += delegate { merger.StopProcessing(); };

			Assert.Equal(EProcessDoneState.Cancelled, TestImages.Run(merger));
			Assert.Null(merger.OutputPhoto);
		}

		[Fact]
		public void ImageLoaderAlignsAShiftedExposure()
		{
			string folder = TestImages.NewFolder();
			ImageLoader loader = new ImageLoader { alignOnExit = true };
			// Only the first exposure is moved, by 4 px right and 3 px down. Its ground and
			// squares are 30 and 60, doubling for each later exposure.
			loader.InputPhotos = Exposures(folder, true, i => Squares(i == 0 ? 4 : 0, i == 0 ? 3 : 0, 30 << i, 60 << i));
			PointF before = Centroid(loader.InputPhotos[0], 0), middle = Centroid(loader.InputPhotos[1], 1);
			// Checked on the files before the run, to show that the shift is really there.
			Assert.InRange(before.X - middle.X, 3.5, 4.5);

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(loader));

			for (int i = 0; i < 3; i++)
			{
				PointF c = Centroid(loader.InputPhotos[i], i);
				Assert.InRange(c.X - middle.X, -0.5, 0.5);
				Assert.InRange(c.Y - middle.Y, -0.5, 0.5);
			}
		}

		/// <summary>
		/// Three JPEG exposures a stop apart (1/200, 1/100, 1/50 s in their EXIF when withExif) of the drawn scenes
		/// </summary>
		private static PhotoImage[] Exposures(string folder, bool withExif, Func<int, Bitmap> draw)
		{
			return Enumerable.Range(0, 3).Select(i => new PhotoImage(TestImages.WriteJpeg(Path.Combine(folder, "e" + i + ".jpg"), draw(i),
				withExif ? TestImages.Exif(1, 200 >> i, Taken.AddSeconds(i)) : null), false)).ToArray();
		}

		/// <summary>
		/// Two bright squares on a dark ground, moved by dx, dy
		/// </summary>
		private static Bitmap Squares(int dx, int dy, int ground, int square)
		{
			Bitmap bitmap = TestImages.Patches(W, H, ground);
			using (Graphics g = Graphics.FromImage(bitmap))
			using (Brush brush = new SolidBrush(Color.FromArgb(square, square, square)))
			{
				// The squares stay inside the 128 x 96 frame even with the 4, 3 shift.
				g.FillRectangle(brush, 30 + dx, 20 + dy, 24, 30);
				g.FillRectangle(brush, 74 + dx, 56 + dy, 16, 12);
			}
			return bitmap;
		}

		/// <summary>
		/// Sum of the green radiance of an 8 x 8 block in the middle of patch k of an RGBE image
		/// </summary>
		private static double Patch(PBuffer rgbe, int k)
		{
			double sum = 0;
			int patch = W / Scene.Length;
			// The block is centred on x = 32k + 16, y = 48. For k = 1 it covers columns 44 to 51
			// and rows 44 to 51.
			for (int y = H / 2 - 4; y < H / 2 + 4; y++)
				for (int x = patch * k + patch / 2 - 4; x < patch * k + patch / 2 + 4; x++)
				{
					// The RGBE buffer is read as 4 bytes per pixel with no row padding.
					int o = (y * W + x) * 4;
					int g = Marshal.ReadByte(rgbe.Address, o + 1), e = Marshal.ReadByte(rgbe.Address, o + 3);
					// Exponent 0 means black; otherwise the decoding is (g + 0.5) * 2^(e - 136),
					// the same as FromRgbe.
					sum += e == 0 ? 0 : (g + 0.5) * Math.Pow(2, e - 136);
				}
			return sum;
		}

		/// <summary>
		/// Centroid of the pixels brighter than the mean of image index of the loaded images buffer (the photo's file when not loaded)
		/// </summary>
		private static PointF Centroid(PhotoImage photo, int index)
		{
			byte[] luma = new byte[W * H];
			// Before loading, the green channel is read from the file. After loading, image index
			// is read from the shared buffer, where the images lie one after another as packed
			// 3-byte RGB with no padding.
			if (photo.GlobalImageBuffer == null)
				using (Bitmap bitmap = new Bitmap(photo.FileName))
					for (int k = 0; k < luma.Length; k++)
						luma[k] = bitmap.GetPixel(k % W, k / W).G;
			else
				for (int k = 0; k < luma.Length; k++)
					luma[k] = Marshal.ReadByte(photo.GlobalImageBuffer.Address, (index * luma.Length + k) * 3 + 1);
			// Pixels above the mean green are taken as the squares, whose average position is the
			// centroid.
			double mean = luma.Average(v => (double)v), sx = 0, sy = 0, n = 0;
			for (int k = 0; k < luma.Length; k++)
				if (luma[k] > mean)
				{
					sx += k % W;
					sy += k / W;
					n++;
				}
			return new PointF((float)(sx / n), (float)(sy / n));
		}
	}
}
