using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class ProcessorsTests
	{

		/// <summary>
		/// The bitmap saved as a BMP in a new folder, opened as a photo with its buffer
		/// </summary>
		private static PhotoImage Open(Bitmap bitmap, out string file)
		{
			// The photo is loaded with LoadBuffer(), which gives the padded layout.
			bitmap.Save(file = Path.Combine(TestImages.NewFolder(), "in.bmp"), ImageFormat.Bmp);
			PhotoImage photo = new PhotoImage(file, false);
			photo.LoadBuffer();
			return photo;
		}

		private static Bitmap Draw(int w, int h, Action<Graphics> draw)
		{
			Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format24bppRgb);
			using (Graphics g = Graphics.FromImage(bitmap))
				draw(g);
			return bitmap;
		}

		/// <summary>
		/// A red disc of a quarter of the ball's radius in a blue ball filling the square: rows of the centre column that are red,
		/// its 2 asin(1/4) = 29 degrees of latitude: 128 x 29/90 latitude-longitude, x tan(29)/2.75 cylindric, x tan(14.5) stereographic
		/// </summary>
		[Theory]
		[InlineData("latlong", 41)]
		[InlineData("cylindric", 26)]
		[InlineData("stereographic", 33)]
		public void UnwrapGivesATwiceAsWidePanoramaLookingAtTheBallCentre(string method, int redRows)
		{
			Open(Draw(128, 128, g => { g.FillEllipse(Brushes.Blue, 0, 0, 128, 128); g.FillEllipse(Brushes.Red, 48, 48, 32, 32); }), out string ball);
			string output = Path.Combine(Path.GetDirectoryName(ball), "pano.bmp");

			Assert.Equal(0, Program.Main(new[] { "unwrap", method, ball, output }));

			Bitmap pano = new Bitmap(output);
			Assert.Equal(new Size(256, 128), pano.Size);
			// Column 128 is the middle of the 256-wide panorama, looking at the ball centre. The
			// red rows there must centre on row 63.5 ± 1.
			int[] red = Enumerable.Range(0, 128).Where(y => pano.GetPixel(128, y).R > 128).ToArray();
			Assert.InRange(red.Length, redRows - 2, redRows + 2);
			Assert.InRange(red.Average(), 62.5, 64.5);
		}

		[Fact]
		public void ExposuresAreFourImagesAStopApart()
		{
			string folder = TestImages.NewFolder(), prefix = Path.Combine(folder, "e");
			// The three 40-wide patches are 40, 80 and 160, read at their centres 20, 60 and 100.
			// No EXIF is written.
			string jpeg = TestImages.WriteJpeg(Path.Combine(folder, "in.jpg"), TestImages.Patches(120, 40, 40, 80, 160), null);

			Assert.Equal(0, Program.Main(new[] { "exposures", jpeg, prefix }));

			int[][] levels = Enumerable.Range(1, 4).Select(i =>
			{
				PhotoImage exposure = new PhotoImage(prefix + "_" + i + ".tif", false);
				exposure.LoadBuffer();
				Assert.Equal(new Size(120, 40), exposure.Size);
				Bitmap bitmap = exposure.GetAsBitmap();
				return new[] { 20, 60, 100 }.Select(x => (int)bitmap.GetPixel(x, 20).G).ToArray();
			}).ToArray();
			for (int k = 0; k < 3; k++)
				for (int p = 0; p < 3; p++)
				{
					Assert.True(levels[k + 1][p] > levels[k][p] + 10, "exposure " + (k + 2) + " not brighter");
					if (p < 2)
						Assert.InRange(levels[k + 1][p] - levels[k][p + 1], -3, 3);
				}
		}

		/// <summary>
		/// Patches of the hues at the middles of the eight colour ranges of PostProcessSettings: each turns to the grey of its luminance
		/// </summary>
		[Fact]
		public void EveryColourSaturationAtMinus100GivesGrey()
		{
			int[] colours = { 0xFF0015, 0xFF5500, 0xFFD500, 0x15FF00, 0x00FFD5, 0x0080FF, 0xAA00FF, 0xFF0080 };
			PostProcessor processor = new PostProcessor();
			processor.InputPhotos = new[] { Open(Draw(160, 20, g =>
			{
				for (int i = 0; i < 8; i++)
					g.FillRectangle(new SolidBrush(Color.FromArgb(255, Color.FromArgb(colours[i]))), i * 20, 0, 20, 20);
			}), out _) };
			processor.CurrentSettings.SetDefault();
			processor.CurrentSettings.Red = processor.CurrentSettings.Orange = processor.CurrentSettings.Yellow = processor.CurrentSettings.Green
				= processor.CurrentSettings.Aqua = processor.CurrentSettings.Blue = processor.CurrentSettings.Purple = processor.CurrentSettings.Magenta = -100;

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(processor));

			Bitmap output = processor.OutputPhoto.GetAsBitmap();
			for (int i = 0; i < 8; i++)
			{
				Color c = output.GetPixel(i * 20 + 10, 10), o = Color.FromArgb(colours[i]);
				Assert.True(Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) <= 4, "patch " + i + " is " + c);
				// Green must be within 4 of the Rec. 709 luminance. For example, R 0, G 128, B 255
				// gives 0.7152 × 128 + 0.0722 × 255 ≈ 110.
				Assert.InRange(c.G, 0.2126 * o.R + 0.7152 * o.G + 0.0722 * o.B - 4, 0.2126 * o.R + 0.7152 * o.G + 0.0722 * o.B + 4);
			}
		}

		/// <summary>
		/// A photo the post-processor loads itself: 7 pixels a row, not a multiple of 4 bytes
		/// </summary>
		[Fact]
		public void RedSaturationAtMinus100GreysARedPhotoThePostProcessorLoads()
		{
			// 7 pixels × 3 = 21 bytes a row, padded to 24 when loaded padded. Here the processor
			// loads the photo itself.
			Open(Draw(7, 5, g => g.Clear(Color.FromArgb(255, 0, 21))), out string file);
			PostProcessor processor = new PostProcessor { InputPhotos = new[] { new PhotoImage(file, false) } };
			processor.CurrentSettings.SetDefault();
			processor.CurrentSettings.Red = -100;

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(processor));

			Color c = processor.OutputPhoto.GetAsBitmap().GetPixel(3, 2);
			Assert.True(Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B)) <= 4, c.ToString());
		}

		[Fact]
		public void SetDefaultResetsEveryAdjustment()
		{
			PostProcessSettings settings = new PostProcessSettings { Darks = 30, Shadows = -20, Red = 50 };

			settings.SetDefault();

			Assert.Equal(new[] { 0, 0, 0 }, new[] { settings.Darks, settings.Shadows, settings.Red });
		}

		[Theory]
		[InlineData("Bogus=1")]
		[InlineData("Red=much")]
		public void AdjustRefusesABadSettingAndWritesNothing(string assignment)
		{
			Open(TestImages.Patches(40, 20, 100), out string file);
			string output = Path.Combine(Path.GetDirectoryName(file), "out.bmp");

			// The exit code is 1 for an unknown key or a non-numeric value, and no output file is
			// written.
			Assert.Equal(1, Program.Main(new[] { "adjust", file, output, assignment }));
			Assert.False(File.Exists(output));
		}

		/// <summary>
		/// A black vertical line through the centre of a white image, rotated 3 degrees
		/// </summary>
		[Fact]
		public void RotationCropsToTheLargestInnerImageOfTheSameAspect()
		{
			PostProcessor processor = new PostProcessor();
			// The 2-pixel line covers x 119 and 120, centred on 120 of 240.
			processor.InputPhotos = new[] { Open(Draw(240, 160, g => { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 119, 0, 2, 160); }), out _) };
			processor.CurrentSettings.SetDefault();
			processor.CurrentSettings.Rotation = 3;

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(processor));

			PhotoImage photo = processor.OutputPhoto;
			// 3° gives sin 0.0523 and cos 0.9986, so scale ≈ 160 / 172.3 ≈ 0.928, about 223 x 149.
			double a = 3 * Math.PI / 180, scale = 160 / (240 * Math.Sin(a) + 160 * Math.Cos(a));
			Assert.InRange(photo.Width, 240 * scale - 1.5, 240 * scale + 1.5);
			Assert.InRange(photo.Height, 160 * scale - 1.5, 160 * scale + 1.5);
			Bitmap output = photo.GetAsBitmap();
			// The darkness-weighted mean x of a row is where the line crosses it.
			Func<int, double> line = y => Enumerable.Range(0, output.Width).Select(x => 255 - output.GetPixel(x, y).G).Select((d, x) => (double)d * x).Sum()
				/ Enumerable.Range(0, output.Width).Sum(x => 255 - output.GetPixel(x, y).G);
			Assert.InRange(line(output.Height / 2), output.Width / 2 - 1.5, output.Width / 2 + 1.5);
			// The line must drift by tan 3° ≈ 0.052 a row, with the top lying further right.
			Assert.InRange((line(0) - line(output.Height - 1)) / (output.Height - 1), Math.Tan(a) - 0.005, Math.Tan(a) + 0.005);
		}

		/// <summary>
		/// A white square whose red plane is a pixel larger on each side, grey noise in its middle
		/// </summary>
		[Fact]
		public void ReducerSmoothsNoiseAndBringsTheRedEdgeToTheGreenOne()
		{
			// The fixed seed keeps the noise, and so the ratios, the same on every run.
			Random random = new Random(8);
			Bitmap bitmap = Draw(301, 301, g =>
			{
				g.Clear(Color.FromArgb(40, 40, 40));
				g.FillRectangle(new SolidBrush(Color.FromArgb(200, 40, 40)), 9, 9, 283, 283);
				// The red plane is 283 wide from 9 and the white 281 from 10, which leaves a
				// one-pixel red ring around the white square.
				g.FillRectangle(new SolidBrush(Color.FromArgb(200, 200, 200)), 10, 10, 281, 281);
			});
			// Noise from 110 to 190 fills x and y 115 to 184.
			for (int y = 115; y < 185; y++)
				for (int x = 115; x < 185; x++)
				{
					int v = random.Next(110, 191);
					bitmap.SetPixel(x, y, Color.FromArgb(v, v, v));
				}
			PhotoReducer reducer = new PhotoReducer { InputPhotos = new[] { Open(bitmap, out _) } };

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(reducer));

			Bitmap output = reducer.OutputPhoto.GetAsBitmap();
			Assert.InRange(Variance(output) / Variance(bitmap), 0.2, 0.5);
			// The input's red excess is the ring alone: (283² − 281²) × 160 = 1128 × 160 =
			// 180,480. Grey pixels add nothing because their R equals G.
			Assert.InRange(RedExcess(output) / RedExcess(bitmap), -0.1, 0.7);
		}

		/// <summary>
		/// A photo the reducer loads itself comes in batch: rows of 7 pixels unpadded, RGB
		/// </summary>
		[Fact]
		public void ReducerKeepsThePlainColourOfAPhotoItLoadsInBatch()
		{
			// Batch rows of 7 pixels are 21 bytes, RGB, and every pixel must come back exactly.
			Open(Draw(7, 5, g => g.Clear(Color.FromArgb(200, 100, 10))), out string file);
			PhotoReducer reducer = new PhotoReducer { InputPhotos = new[] { new PhotoImage(file, false) } };

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(reducer));

			Bitmap output = reducer.OutputPhoto.GetAsBitmap();
			for (int y = 0; y < 5; y++)
				for (int x = 0; x < 7; x++)
					Assert.Equal(Color.FromArgb(200, 100, 10), output.GetPixel(x, y));
		}

		/// <summary>
		/// Variance of the green plane in the middle of the noisy patch
		/// </summary>
		private static double Variance(Bitmap bitmap)
		{
			// The 50 x 50 block from 125 sits 10 pixels inside the noise patch, away from its
			// edges.
			double[] g = (from y in Enumerable.Range(125, 50) from x in Enumerable.Range(125, 50) select (double)bitmap.GetPixel(x, y).G).ToArray();
			double mean = g.Average();
			return g.Select(v => (v - mean) * (v - mean)).Average();
		}

		/// <summary>
		/// Sum of red less green over the image: the red fringe's area times its contrast
		/// </summary>
		private static double RedExcess(Bitmap bitmap)
		{
			return (from y in Enumerable.Range(0, 301) from x in Enumerable.Range(0, 301) let c = bitmap.GetPixel(x, y) select (double)c.R - c.G).Sum();
		}
	}
}
