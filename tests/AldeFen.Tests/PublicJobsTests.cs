/*
 * Drives the HDR and settings jobs as a caller would: merging JPEG exposures with and without
 * ghost detection, white balance per exposure, the undo list of tone-mapping settings, and packing
 * EXIF into a binary TIFF block. Exposures writes a set of JPEGs with their own shutter speeds and
 * timestamps, Fill paints flat grey areas in them, and Green reads mean radiances back out of the
 * merged RGBE buffer. The deghosting test compares the ratio of an object to its background in two
 * merges of the same input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.IO;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class PublicJobsTests
	{
		private static readonly DateTime Taken = new DateTime(2026, 6, 1, 10, 0, 0);

		/// <summary>
		/// Linear radiances of the static stripes (32 px each, no two alike) and of the moving object
		/// </summary>
		private static readonly double[] Stripes = { 0.04, 0.08, 0.05, 0.1 };
		/// <summary>
		/// Radiance of the moving object, well above every stripe's, so in any stripe it shows as a
		/// bright patch.
		/// </summary>
		private const double Thing = 0.35;

		[Fact]
		public void DeghostingKeepsTheMovingObjectOfTheMiddleExposureOnly()
		{
			// exposure i (1/200, 1/100, 1/50 s) shows the object in stripe i; the middle one is the reference
			Func<PhotoImage[]> photos = () => Exposures(TestImages.NewFolder(), new[] { 200, 100, 50 }, (g, i) =>
			{
				// Each stripe is 32 pixels wide over the full height of 96; TestImages.Level is
				// given both the radiance and the index of the exposure.
				for (int k = 0; k < 4; k++)
					Fill(g, TestImages.Level(Stripes[k], i), k * 32, 0, 32, 96);
				Fill(g, TestImages.Level(Thing, i), i * 32 + 8, 36, 16, 24);
			});
			HdrGenerator plain = new HdrGenerator { InputPhotos = photos() };
			HdrGenerator deghosted = new HdrGenerator { InputPhotos = photos(), GhostingType = EGhostingType.DETECTION };
			Assert.Equal(EProcessDoneState.Done, TestImages.Run(plain));
			Assert.Equal(EProcessDoneState.Done, TestImages.Run(deghosted));

			// object (y 44-52) against the same stripe's background (y 8-16)
			Func<HdrGenerator, int, double> ratio = (p, k) => Green(p.OutputPhoto, k * 32 + 12, 44) / Green(p.OutputPhoto, k * 32 + 12, 8);
			// In the deghosted merge the object keeps its own radiance against stripe 1, 0.35 /
			// 0.08 ≈ 4.4, within 15%; the plain merge weakens it below 0.7 of that.
			Assert.InRange(ratio(deghosted, 1), 0.85 * Thing / Stripes[1], 1.15 * Thing / Stripes[1]);
			Assert.True(ratio(plain, 1) < 0.7 * ratio(deghosted, 1));
			foreach (int ghost in new[] { 0, 2 })
			{
				// Stripes 0 and 2 hold the object only in the other exposures: after deghosting
				// they must look like plain background (ratio 0.9–1.1), while the plain merge must
				// show a ghost above 1.5.
				Assert.InRange(ratio(deghosted, ghost), 0.9, 1.1);
				Assert.True(ratio(plain, ghost) > 1.5, "plain merge shows no ghost in stripe " + ghost);
			}
			// the deghosted photos are fused next, as they are
			Assert.Equal(EProcessDoneState.Done, TestImages.Run(new Blender(EBlendingType.NaturalBlending) { InputPhotos = deghosted.InputPhotos }));
		}

		[Fact]
		public void WhiteBalancesFollowThePhotosExposures()
		{
			HdrGenerator processor = new HdrGenerator { InputPhotos = Exposures(TestImages.NewFolder(), new[] { 50, 200, 100 }, (g, i) => Fill(g, 90, 0, 0, 128, 96)) };

			WhiteBalanceInfos infos = new WhiteBalanceInfos(processor);

			// Against the middle exposure of 1/100 s, photo 0 at 1/50 s is twice as long (+1 EV)
			// and photo 1 at 1/200 s half as long (−1 EV).
			WhiteBalanceInfoPerPhoto over = infos.GetWhiteBalanceForPhoto(0), under = infos.GetWhiteBalanceForPhoto(1), normal = infos.GetWhiteBalanceForPhoto(2);
			Assert.Null(infos.GetWhiteBalanceForPhoto(3));
			Assert.Equal(new[] { "+1 EV", "-1 EV", "0 EV" }, new[] { over, under, normal }.Select(p => p.ToString()));
			Assert.Equal(new[] { EEXposureSide.PositiveSide, EEXposureSide.NegativeSide, EEXposureSide.Zero }, new[] { over.ExposureSide, under.ExposureSide, normal.ExposureSide });

			infos.ApplyWhiteBalance(EWhiteBalance.Temperature, 4200, true, false, false);
			infos.ApplyWhiteBalance(EWhiteBalance.Tungsten, 0, false, false, true);
			// The first call set only the negative side and the second only the positive side, so
			// column 2 holds 4200 for under, 3200 (tungsten) for over and stays empty for normal.
			Assert.Equal(new object[] { 4200, "", 3200 }, new[] { under, normal, over }.Select(p => p.GetAsDataRow()[2]));
			// the indexer goes by increasing exposure
			Assert.Equal(new[] { under, normal, over }, new[] { infos[0], infos[1], infos[2] });
		}

		[Fact]
		public void SettingsListUndoesRedoesAndReportsChanges()
		{
			ToneMappingSettings first = new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer), saved = (ToneMappingSettings)first.GetCopy();
			first.SetDefault();
			saved.SetDefault();
			saved.Strength = 83;
			string file = Path.Combine(TestImages.NewFolder(), "preset.xmp");
			saved.SaveXmpParams(file);
			XmpSettingsList list = new XmpSettingsList(first);
			List<bool> events = new List<bool>();
			list.SettingsChanged += manual => events.Add(manual);

			ToneMappingSettings loaded = Assert.IsType<ToneMappingSettings>(list.LoadSettings(file));
			Assert.Equal(saved, list.CurrentSetting);
			// Counting the first setting and the loaded one, the list holds two after this.
			Assert.Equal(0, list.Add(loaded.GetCopy()));  // same as the current one: not kept
			Assert.Equal(2, list.Count);
			loaded.GlobalSaturation = 30;  // a change of the current setting is reported as manual
			Assert.Equal(new[] { false, true }, events);

			Assert.Same(first, list.Undo());
			Assert.Same(loaded, list.Redo());
			Assert.Same(first, list.Undo());
			Assert.True(list.CanRedo);
			list.Add(first);  // the echo of the undone setting is absorbed
			ToneMappingSettings other = (ToneMappingSettings)first.GetCopy();
			other.Strength = 10;
			list.Add(other);  // a new setting drops the redo history
			Assert.Equal(new object[] { first, other }, list.ToArray());
			Assert.False(list.CanRedo);
			// The five calls since the second event added three more events, none of them manual.
			Assert.Equal(new[] { false, true, false, false, false }, events);
		}

		[Fact]
		public void BinaryMetadataIsATiffBlockWithTheExposure()
		{
			int[] gps = new int[24];
			int[] lat = { 48, 1, 51, 1, 30, 1 };
			lat.CopyTo(gps, 0);
			// The same degree, minute and second rationals are copied to indices 0 and 6, with 'N'
			// and 'E' at 14 and 15.
			lat.CopyTo(gps, 6);
			gps[14] = 'N';
			gps[15] = 'E';

			byte[] block = QuarevelLib.GetBinaryMetadata(TestImages.Exif(1, 125, Taken), gps, 6);

			Assert.Equal("II*\0", System.Text.Encoding.ASCII.GetString(block, 0, 4));
			List<MetadataExtractor.Directory> dirs = new ExifReader().Extract(new ByteArrayReader(block)).ToList();
			Assert.Equal(6, dirs.OfType<ExifIfd0Directory>().Single().GetInt32(ExifDirectoryBase.TagOrientation));
			ExifSubIfdDirectory sub = dirs.OfType<ExifSubIfdDirectory>().Single();
			Assert.Equal(new Rational(1, 125), sub.GetRational(ExifDirectoryBase.TagExposureTime));
			Assert.Equal(100, sub.GetInt32(ExifDirectoryBase.TagIsoEquivalent));
			// 48 + 51 / 60 + 30 / 3600 = 48.8583, so the latitude reads 48.858 to three places.
			Assert.Equal(48.858, dirs.OfType<GpsDirectory>().Single().GetGeoLocation().Latitude, 3);
		}

		/// <summary>
		/// JPEG exposures of 1/denominator s, 128 x 96, drawn by draw(graphics, index)
		/// </summary>
		private static PhotoImage[] Exposures(string folder, int[] denominators, Action<Graphics, int> draw)
		{
			return denominators.Select((d, i) =>
			{
				using (Bitmap bitmap = new Bitmap(128, 96))
				{
					using (Graphics g = Graphics.FromImage(bitmap))
						draw(g, i);
					// Each exposure is 1/d s and is stamped one second after the one before it.
					return new PhotoImage(TestImages.WriteJpeg(Path.Combine(folder, "e" + i + ".jpg"), bitmap, TestImages.Exif(1, d, Taken.AddSeconds(i))), false);
				}
			}).ToArray();
		}

		private static void Fill(Graphics g, int level, int x, int y, int w, int h)
		{
			using (Brush brush = new SolidBrush(Color.FromArgb(level, level, level)))
				g.FillRectangle(brush, x, y, w, h);
		}

		/// <summary>
		/// Mean green radiance of the 8 x 8 block at x, y of an RGBE image
		/// </summary>
		private static double Green(PhotoImage hdr, int x0, int y0)
		{
			double sum = 0;
			for (int y = y0; y < y0 + 8; y++)
				for (int x = x0; x < x0 + 8; x++)
				{
					// Each pixel takes 4 bytes with the green mantissa at +1 and the exponent at
					// +3; (m + 0.5) · 2^(e − 136) is (m + 0.5) / 256 · 2^(e − 128), and exponent 0
					// counts as black.
					int o = (y * hdr.Width + x) * 4, e = Marshal.ReadByte(hdr.ImageBuffer.Address, o + 3);
					sum += e == 0 ? 0 : (Marshal.ReadByte(hdr.ImageBuffer.Address, o + 1) + 0.5) * Math.Pow(2, e - 136);
				}
			return sum / 64;
		}
	}
}
