using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class ToneMapperTests
	{
		[Theory]
		[InlineData(EToneMappingMethod.DetailsEnhancer)]
		[InlineData(EToneMappingMethod.ToneCompressor)]
		[InlineData(EToneMappingMethod.ContrastOptimizer)]
		[InlineData(EToneMappingMethod.ToneBalancer)]
		public void EachMethodKeepsThePatchOrderAndAStrongerSettingCompressesMore(EToneMappingMethod method)
		{
			string hdr = TestImages.HdrScene(TestImages.NewFolder(), 120, 125, 130);

			float[] normal = Levels(Map(method, hdr, 0)), strong = Levels(Map(method, hdr, 30));

			Assert.True(normal[0] < normal[1] && normal[1] < normal[2], string.Join(" ", normal));
			Assert.True(normal[2] - normal[0] > 0.5f, string.Join(" ", normal));
			Assert.True(strong[0] / strong[2] > 1.2f * normal[0] / normal[2], string.Join(" ", strong));
		}

		[Fact]
		public void TonemapVerbEmbedsItsSettingsInTheJpeg()
		{
			string folder = TestImages.NewFolder(), preset = Path.Combine(folder, "p.xmp"), jpg = Path.Combine(folder, "out.jpg");
			ToneMappingSettings saved = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer) { Strength = 83, Contrast = 3, Gamma = 1.4f };
			saved.SaveXmpParams(preset);

			Assert.Equal(0, Program.Main(new[] { "tonemap", "details", TestImages.HdrScene(folder, 120, 125, 130), jpg, preset }));

			PhotoImage photo = new PhotoImage(jpg, false);
			ToneMappingSettings loaded = new ToneMappingSettings { Method = (EToneMappingMethod)photo.ProcessingMethod };
			Assert.True(loaded.LoadEmbeddedSettings(photo));
			Assert.Equal(EToneMappingMethod.DetailsEnhancer, loaded.Method);
			Assert.Equal(saved.GetParams(), loaded.GetParams());
		}

		/// <summary>
		/// An HDR file whose header names its primaries: the colour profile goes into the JPEG only when there is one to give
		/// </summary>
		[Fact]
		public void TonemapVerbWritesNoBlankColourProfile()
		{
			string folder = TestImages.NewFolder(), hdr = TestImages.HdrScene(folder, 120, 125, 130), jpg = Path.Combine(folder, "out.jpg");
			byte[] file = File.ReadAllBytes(hdr);
			byte[] primaries = System.Text.Encoding.ASCII.GetBytes("PRIMARIES=0.64 0.33 0.30 0.60 0.15 0.06 0.3127 0.3290\n");
			File.WriteAllBytes(hdr, file.Take(11).Concat(primaries).Concat(file.Skip(11)).ToArray());

			Assert.Equal(0, Program.Main(new[] { "tonemap", "details", hdr, jpg }));

			byte[] output = File.ReadAllBytes(jpg);
			int icc = System.Text.Encoding.ASCII.GetString(output).IndexOf("ICC_PROFILE");
			Assert.True(icc < 0 || output.Skip(icc + 14).Take(128).Any(b => b != 0));
		}

		[Fact]
		public void FlatSceneComesOutWatermarkedWhileUnregistered()
		{
			Assert.False(RegistrationController.CanRemoveWatermarks);

			float[] g = Greens(Map(EToneMappingMethod.ToneCompressor, TestImages.HdrScene(TestImages.NewFolder(), 125), 0));

			float flat = g.GroupBy(v => v).OrderByDescending(v => v.Count()).First().Key;
			Assert.InRange(g.Count(v => v != flat), g.Length / 50, g.Length / 2);
		}

		[Theory]
		[InlineData("details", "missing.hdr", "Cannot find the file")]
		[InlineData("painterly", "scene.hdr", "Unknown choice: painterly")]
		public void TonemapVerbEndsWithCode1OnAMissingInputOrAnUnknownMethod(string method, string input, string message)
		{
			string folder = TestImages.NewFolder();
			TestImages.HdrScene(folder, 125);
			TextWriter error = Console.Error;
			StringWriter captured = new StringWriter();
			Console.SetError(captured);
			try
			{
				Assert.Equal(1, Program.Main(new[] { "tonemap", method, Path.Combine(folder, input), Path.Combine(folder, "out.jpg") }));
			}
			finally
			{
				Console.SetError(error);
			}
			Assert.Contains(message, captured.ToString());
			Assert.False(File.Exists(Path.Combine(folder, "out.jpg")));
		}

		/// <summary>
		/// Maps the HDR file as the tonemap verb does, the strength moved by delta from the default
		/// </summary>
		private static PhotoImage Map(EToneMappingMethod method, string hdr, float delta)
		{
			ToneMapper mapper = new ToneMapper(method);
			PhotoImage input = new PhotoImage(hdr, false);
			input.LoadBuffer();
			mapper.InputPhotos = new[] { input };
			mapper.CurrentSettings.SetDefault();
			mapper.CurrentSettings.Strength += delta;
			EProcessDoneState state = EProcessDoneState.Failed;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				mapper.StartProcess((process, s) => { state = s; done.Set(); });
				Assert.True(done.Wait(TimeSpan.FromMinutes(2)));
			}
			Assert.Equal(EProcessDoneState.Done, state);
			return mapper.OutputPhoto;
		}

		/// <summary>
		/// Green samples of the 16-bit output in [0, 1]
		/// </summary>
		private static float[] Greens(PhotoImage photo)
		{
			Assert.Equal(16, photo.BitsPerSample);
			short[] row = new short[photo.RowStride];
			float[] g = new float[photo.Width * photo.Height];
			for (int y = 0; y < photo.Height; y++)
			{
				Marshal.Copy(photo.ImageBuffer.Address + y * photo.RowStride * 2, row, 0, row.Length);
				for (int x = 0; x < photo.Width; x++)
					g[y * photo.Width + x] = (ushort)row[x * photo.SamplesPerPixel + 1] / 65535f;
			}
			return g;
		}

		/// <summary>
		/// Median level of each third, left to right (the median leaves out the watermark's strokes)
		/// </summary>
		private static float[] Levels(PhotoImage photo)
		{
			float[] g = Greens(photo);
			int w = photo.Width;
			return Enumerable.Range(0, 3).Select(k => g.Where((v, i) => i % w / (w / 3) == k).OrderBy(v => v).ElementAt(g.Length / 6)).ToArray();
		}
	}
}
