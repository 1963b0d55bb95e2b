/*
 * Checks how photos are grouped into bracketed sets by capture time, and what the exposure
 * analyser says about a set. Each photo is a JPEG written by TestImages with an EXIF exposure time
 * and a capture time offset from Taken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AldeFen;
using AldeFen.Processing;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class BracketedSetsTests
	{
		/// <summary>
		/// A fixed base time makes the grouping depend only on the offsets each test adds.
		/// </summary>
		private static readonly DateTime Taken = new DateTime(2026, 6, 1, 10, 0, 0);

		[Fact]
		public void PhotosTakenSecondsApartMakeOneSetAndALaterOneIsLeftOut()
		{
			string folder = TestImages.NewFolder();
			// Exposure times of 1/200, 1/50 and 1/12 s, one second apart.
			int[] denominators = { 200, 50, 12 };
			for (int i = 0; i < 3; i++)
				TestImages.WriteJpeg(Path.Combine(folder, "b" + i + ".jpg"), TestImages.Patches(64, 48, 40 * (i + 1)), TestImages.Exif(1, denominators[i], Taken.AddSeconds(i)));
			// Taken an hour after the others, so it falls outside the set.
			TestImages.WriteJpeg(Path.Combine(folder, "later.jpg"), TestImages.Patches(64, 48, 120), TestImages.Exif(1, 50, Taken.AddHours(1)));

			BracketedSetFinder finder = new BracketedSetFinder(10, 3, 9, false, null);
			// Files are sorted by name so that the set's order can be asserted as b0, b1, b2.
			PhotoImage[][] sets = finder.GetSets(new DirectoryInfo(folder).GetFiles().OrderBy(f => f.Name));

			Assert.Single(sets);
			Assert.Equal(new[] { "b0.jpg", "b1.jpg", "b2.jpg" }, sets[0].Select(p => Path.GetFileName(p.FileName)).ToArray());
		}

		[Fact]
		public void AnalyserSaysTheBrightestPhotoLeavesTheShadowsDark()
		{
			string folder = TestImages.NewFolder();
			List<CheckablePhoto> photos = new List<CheckablePhoto>();
			int[] denominators = { 800, 400, 200 };
			for (int i = 0; i < 3; i++)
			{
				// The darkest patch stays at level 2 in every exposure, while the others double
				// from photo to photo. The brightest photo (i = 2, 1/200 s) therefore has levels
				// 2, 20, 80 and 240, with shadows still near black.
				string file = TestImages.WriteJpeg(Path.Combine(folder, "d" + i + ".jpg"), TestImages.Patches(64, 48, 2, 5 << i, 20 << i, 60 << i),
					TestImages.Exif(1, denominators[i], Taken.AddSeconds(i)));
				photos.Add(new CheckablePhoto(new PhotoImage(file, false), true));
			}

			string advice = BracketedPhotosAnalyzer.analyseSourcePhotos(photos, false);

			Assert.DoesNotContain(LocalText.TextExposureReportMostOverGood, advice);
			// Either warning is accepted, as long as the report does not say the brightest photo
			// is good.
			Assert.True(advice.Contains(LocalText.TextExposureReportMostOverNotDarkEnough) || advice.Contains(LocalText.TextExposureReportMostOverMayNotCover), advice);
		}
	}
}
