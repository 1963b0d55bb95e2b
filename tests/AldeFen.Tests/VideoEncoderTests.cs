using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AldeFen.Processing;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class VideoEncoderTests
	{
		/// <summary>
		/// Encodes two 60x40 BMPs of four flat colour quadrants (the second's reversed) at 30x20, 12.5 frames a second
		/// </summary>
		private static VideoEncoder Encode(bool compress, string output, out Bitmap first, out EProcessDoneState result)
		{
			string folder = TestImages.NewFolder();
			Color[] colours = { Color.FromArgb(200, 30, 60), Color.FromArgb(10, 120, 250), Color.FromArgb(90, 240, 0), Color.Khaki };
			Bitmap[] photos = new Bitmap[2];
			string[] files = new string[2];
			for (int i = 0; i < 2; i++)
			{
				photos[i] = new Bitmap(60, 40, PixelFormat.Format24bppRgb);
				using (Graphics g = Graphics.FromImage(photos[i]))
					for (int q = 0; q < 4; q++)
						g.FillRectangle(new SolidBrush(colours[i == 0 ? q : 3 - q]), q % 2 * 30, q / 2 * 20, 30, 20);
				photos[i].Save(files[i] = Path.Combine(folder, i + ".bmp"), ImageFormat.Bmp);
			}
			first = photos[0];
			VideoEncoder encoder = new VideoEncoder(files, new Size(30, 20), 12.5, output ?? Path.Combine(folder, "v.avi")) { CompressStream = compress };
			EProcessDoneState state = 0;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				encoder.StartProcess((process, s) => { state = s; done.Set(); });
				Assert.True(done.Wait(60000));
			}
			result = state;
			return encoder;
		}

		private static string Text(byte[] avi, params int[] offsets)
		{
			return string.Concat(offsets.Select(o => Encoding.ASCII.GetString(avi, o, 4)));
		}

		[Fact]
		public void VideoHoldsThePhotosAsDibFrames()
		{
			VideoEncoder encoder = Encode(false, null, out Bitmap first, out EProcessDoneState result);
			byte[] avi = File.ReadAllBytes(encoder.OutputFileName);

			Assert.Equal(EProcessDoneState.Done, result);
			Assert.Equal("RIFFAVI hdrlavihstrlstrhvidsstrfmovi00dbidx1", Text(avi, 0, 8, 20, 24, 96, 100, 108, 164, 220, 224, avi.Length - 40));
			// RIFF, movi sizes; frames, size; scale, rate; BITMAPINFOHEADER size, planes + 24 bits, no compression, image size
			Assert.Equal(new[] { avi.Length - 8, avi.Length - 260, 2, 30, 20, 1000, 12500, 30, 20, 1 | 24 << 16, 0, 92 * 20 },
				new[] { 4, 216, 48, 64, 68, 128, 132, 176, 180, 184, 188, 192 }.Select(o => BitConverter.ToInt32(avi, o)));
			// the first frame: rows of 92 bytes (BGR, padded), bottom row first
			Assert.Equal(92 * 20, BitConverter.ToInt32(avi, 228));
			for (int y = 0; y < 20; y++)
				for (int x = 0; x < 30; x++)
				{
					Color expected = first.GetPixel(2 * x, 2 * y);
					int p = 232 + (19 - y) * 92 + 3 * x;
					Assert.Equal(new[] { expected.B, expected.G, expected.R }, new[] { avi[p], avi[p + 1], avi[p + 2] });
				}
			// the index's second frame
			Assert.Equal("00db", Text(avi, 220 + BitConverter.ToInt32(avi, avi.Length - 8)));
			Assert.Equal(2, encoder.ProgressMeter.Value);
		}

		[Fact]
		public void CompressedVideoHoldsJpegFrames()
		{
			VideoEncoder encoder = Encode(true, null, out Bitmap first, out _);
			byte[] avi = File.ReadAllBytes(encoder.OutputFileName);

			Assert.Equal("MJPGMJPG00dc", Text(avi, 112, 188, 224));
			using (Bitmap frame = new Bitmap(new MemoryStream(avi, 232, BitConverter.ToInt32(avi, 228))))
			{
				Assert.Equal(new Size(30, 20), frame.Size);
				Color pixel = frame.GetPixel(22, 15), expected = first.GetPixel(44, 30);
				Assert.True(Math.Abs(pixel.R - expected.R) + Math.Abs(pixel.G - expected.G) + Math.Abs(pixel.B - expected.B) < 30);
			}
		}

		[Fact]
		public void VideoInAMissingFolderFails()
		{
			VideoEncoder encoder = Encode(false, Path.Combine(TestImages.NewFolder(), "missing", "v.avi"), out _, out EProcessDoneState result);

			Assert.Equal(EProcessDoneState.Failed, result);
			Assert.IsType<DirectoryNotFoundException>(encoder.Error);
		}
	}
}
