/*
 * Runs each Blender fusion type on small synthetic JPEG brackets of grey patches and checks where
 * the fused levels fall. Fuse starts the blender and waits up to two minutes on a
 * ManualResetEventSlim set by its completion callback. Samples and Patch read the output buffer
 * directly. Other tests cover picking images for TwoImages, blend correction, the refusal of a
 * Radiance output, built-in presets matching the defaults, and the watermark on an unregistered
 * copy.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class FusionTests
	{
		/// <summary>
		/// W is a multiple of 4, so each of the four patches is 24 columns wide, and Patch depends
		/// on that.
		/// </summary>
		private const int W = 96, H = 64;

		[Theory]
		[InlineData(EBlendingType.NaturalBlending)]
		[InlineData(EBlendingType.Adjust)]
		[InlineData(EBlendingType.Intensive)]
		[InlineData(EBlendingType.TwoImages)]
		[InlineData(EBlendingType.Realistic)]
		[InlineData(EBlendingType.kHS_AUTOGHOSTING)]
		public void FusionLiftsTheShadowsAndLowersTheHighlights(EBlendingType type)
		{
			// a dark and a bright patch between a black and a white one (auto stretches the levels between them)
			PhotoImage[] set = Photos(TestImages.NewFolder(), new[] { 0, 25, 130, 255 }, new[] { 0, 130, 250, 255 });

			PhotoImage fused = Fuse(type, set);

			Assert.Equal(new[] { W, H }, new[] { fused.Width, fused.Height });
			// each patch between its levels in the two exposures, well clear of the badly exposed one
			Assert.InRange(Patch(fused, 1), 2 * 25 / 255.0, 130 / 255.0);
			// Worked bounds: the bright patch must land between about 0.510 and 0.882, keeping it
			// below 90% of its bright level of 250.
			Assert.InRange(Patch(fused, 2), 130 / 255.0, 0.9 * 250 / 255);
		}

		[Fact]
		public void TwoImagesFusesOnlyTheTwoImagesItsSettingsName()
		{
			PhotoImage[] set = Photos(TestImages.NewFolder(), new[] { 30, 40 }, new[] { 110, 120 }, new[] { 230, 240 });

			// The pairs 0 and 1 and 1 and 2 are chosen by index from the same three-photo set.
			PhotoImage first = Fuse(EBlendingType.TwoImages, set, 0, 1), last = Fuse(EBlendingType.TwoImages, set, 1, 2);

			// Choosing the pair by index must give exactly what fusing only those two photos
			// gives.
			Assert.Equal(Samples(Fuse(EBlendingType.TwoImages, new[] { set[0], set[1] })), Samples(first));
			Assert.Equal(Samples(Fuse(EBlendingType.TwoImages, new[] { set[1], set[2] })), Samples(last));
			Assert.NotEqual(Samples(first), Samples(last));
		}

		/// <summary>
		/// Blending the fusion with the photo of relative EV 0 at full opacity gives that photo, in its colours
		/// </summary>
		[Fact]
		public void BlendingCorrectionTakesTheChosenPhotoInItsColours()
		{
			string folder = TestImages.NewFolder();
			// Two flat colours, the second brighter and shot at 1/50 s against 1/100 s for the
			// first.
			PhotoImage[] set = new[] { Color.FromArgb(200, 60, 20), Color.FromArgb(230, 120, 60) }.Select((colour, i) =>
			{
				Bitmap bitmap = new Bitmap(W, H);
				using (Graphics g = Graphics.FromImage(bitmap))
					g.Clear(colour);
				return new PhotoImage(TestImages.WriteJpeg(Path.Combine(folder, i + ".jpg"), bitmap, TestImages.Exif(1, 100 >> i, DateTime.Now)), false);
			}).ToArray();
			Blender blender = new Blender(EBlendingType.NaturalBlending) { InputPhotos = set };
			blender.CurrentSettings.BlendOpacity = 100;
			blender.CurrentSettings.BlendRelativeEV = 0;

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(blender));

			Color blended = blender.OutputPhoto.GetAsBitmap().GetPixel(W / 2, H / 2);
			Assert.InRange(blended.R, 227, 233);
			Assert.InRange(blended.G, 117, 123);
			// Each channel of the centre pixel must be within 3 of the second photo's colour, 230,
			// 120, 60.
			Assert.InRange(blended.B, 57, 63);
		}

		[Fact]
		public void FusedImageIsNotWrittenAsRadiance()
		{
			string folder = TestImages.NewFolder();
			PhotoImage[] set = Photos(folder, new[] { 30 }, new[] { 120 });

			// An .hdr output path makes the fuse verb exit with 1.
			Assert.Equal(1, Program.Main(new[] { "fuse", "natural", Path.Combine(folder, "f.hdr"), set[0].FileName, set[1].FileName }));
		}

		[Fact]
		public void BuiltinPresetsLoadTheDefaultParameters()
		{
			// Every built-in preset of both enums is checked, not only the first.
			foreach (BlendingSettings.EFusionAdjustBuiltinPreset p in Enum.GetValues(typeof(BlendingSettings.EFusionAdjustBuiltinPreset)))
				AssertDefault(new BlendingSettings(EBlendingType.Adjust, p));
			foreach (BlendingSettings.EFusionRealisticBuiltinPreset p in Enum.GetValues(typeof(BlendingSettings.EFusionRealisticBuiltinPreset)))
				AssertDefault(new BlendingSettings(EBlendingType.Realistic, p));
		}

		[Fact]
		public void AdjustedFusionCarriesTheWatermarkWhileUnregistered()
		{
			// The watermark check holds only while the copy is unregistered.
			Assert.True(RegistrationController.UnregisteredVersion());
			PhotoImage[] set = Photos(TestImages.NewFolder(), new[] { 100 }, new[] { 100 });

			// Both exposures are the same flat grey of 100, so the fusion alone would be flat and
			// any spread comes from the watermark.
			double[] fused = Samples(Fuse(EBlendingType.Adjust, set));

			double median = fused.OrderBy(v => v).ElementAt(fused.Length / 2);
			// 100/255 is about 0.39, so the median stays near the grey.
			Assert.InRange(median, 0.35, 0.43);
			// Between 2% and half of the samples must lie more than 0.1 from the median.
			Assert.InRange(fused.Count(v => Math.Abs(v - median) > 0.1), fused.Length / 50, fused.Length / 2);
		}

		private static void AssertDefault(BlendingSettings preset)
		{
			BlendingSettings defaults = new BlendingSettings(preset.BlendingType);
			Assert.Equal(defaults.GetParams(), preset.GetParams());
			Assert.True(defaults.Equals(preset));
		}

		/// <summary>
		/// The set as the fuse verb runs it, with the two images chosen when given
		/// </summary>
		private static PhotoImage Fuse(EBlendingType type, PhotoImage[] set, params int[] chosen)
		{
			Blender blender = new Blender(type) { InputPhotos = set };
			if (chosen.Length > 0)
			{
				// Set only when indexes are given, and then both of the first two are read.
				blender.CurrentSettings.TwoImagesIndexImage1 = chosen[0];
				blender.CurrentSettings.TwoImagesIndexImage2 = chosen[1];
			}
			// Starts as Failed, so a run whose callback never arrives cannot pass as Done.
			EProcessDoneState result = EProcessDoneState.Failed;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				blender.StartProcess((process, state) => { result = state; done.Set(); });
				Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "no callback");
			}
			Assert.Equal(EProcessDoneState.Done, result);
			return blender.OutputPhoto;
		}

		/// <summary>
		/// JPEG photos of the grey patches of each exposure's levels
		/// </summary>
		private static PhotoImage[] Photos(string folder, params int[][] exposures)
		{
			// No EXIF is written, so the photos carry no exposure times.
			return exposures.Select((levels, i) => new PhotoImage(TestImages.WriteJpeg(Path.Combine(folder, i + ".jpg"),
				TestImages.Patches(W, H, levels), null), false)).ToArray();
		}

		/// <summary>
		/// Samples of the photo in [0, 1], row padding left out
		/// </summary>
		private static double[] Samples(PhotoImage photo)
		{
			IntPtr a = photo.ImageBuffer.Address;
			int bytes = photo.BitsPerSample / 8, row = W * 3;
			return Enumerable.Range(0, row * H).Select(i =>
			{
				// RowStride is counted in samples, since the offset is multiplied by the bytes per
				// sample afterwards. For a 16-bit row, i = row + 5 reads at byte (RowStride + 5) *
				// 2.
				int o = (i / row * photo.RowStride + i % row) * bytes;
				return bytes == 2 ? (ushort)Marshal.ReadInt16(a, o) / 65535.0 : Marshal.ReadByte(a, o) / 255.0;
			}).ToArray();
		}

		/// <summary>
		/// Median green sample of patch k of four (the watermark leaves it)
		/// </summary>
		private static double Patch(PhotoImage photo, int k)
		{
			double[] s = Samples(photo);
			// p % W / 24 == k picks columns 24k to 24k + 23. A patch has W * H / 4 = 1536 pixels,
			// so element W * H / 8 = 768 is its median.
			return Enumerable.Range(0, W * H).Where(p => p % W / (W / 4) == k).Select(p => s[p * 3 + 1]).OrderBy(v => v).ElementAt(W * H / 8);
		}
	}
}
