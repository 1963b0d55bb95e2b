using System;
using System.IO;
using AldeFen.Processing.Settings;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Xunit;

namespace AldeFen.Tests
{
	public class ToneMappingSettingsTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "ToneMappingSettingsTests-" + Guid.NewGuid().ToString("N"));

		public ToneMappingSettingsTests()
		{
			Directory.CreateDirectory(folder);
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		private string Save(XmpSettings settings, string name)
		{
			string file = Path.Combine(folder, name + ".xmp");
			settings.SaveXmpParams(file);
			return file;
		}

		private static ToneMappingSettings Changed(EToneMappingMethod method)
		{
			ToneMappingSettings settings = new ToneMappingSettings(method);
			settings.Strength = 83;
			settings.Contrast = 3;
			settings.WhiteClip = 0.5f;
			settings.Smoothing = 7;
			settings.Gamma = 1.4f;
			settings.GlobalBrightness = 2;
			settings.GlobalSaturation = 27;
			settings.GlobalTemperature = -4;
			settings.IsPano360 = true;
			settings.SetGivenColorSaturation(ESettingsColorNames.Orange, 15);
			return settings;
		}

		private static BlendingSettings ChangedAdjust()
		{
			BlendingSettings settings = new BlendingSettings(EBlendingType.Adjust);
			settings.AdjustAccentuation = 7;
			settings.AdjustShadows = -3;
			settings.AdjustSharpness = 4;
			settings.AdjustMidtone = 2;
			settings.AdjustIs360 = true;
			return settings;
		}

		[Theory]
		[InlineData(EToneMappingMethod.DetailsEnhancer)] // saturation at index 2, brightness placed by SharedProcessingSettings
		[InlineData(EToneMappingMethod.ToneCompressor)] // saturation at index 13, brightness placed by ToneMappingSettings
		public void SavedPresetLoadsBackWithTheSameParameters(EToneMappingMethod method)
		{
			ToneMappingSettings saved = Changed(method);
			ToneMappingSettings loaded = new ToneMappingSettings(method);
			Assert.NotEqual(saved, loaded);

			loaded.LoadXmpParams(Save(saved, method.ToString()));

			Assert.Equal(saved.GetParams(), loaded.GetParams());
			Assert.Equal(83, loaded.Strength);
			Assert.Equal(2, loaded.GlobalBrightness);
			Assert.Equal(27, loaded.GlobalSaturation);
			Assert.Equal(15, loaded.GetGivenColorSaturation(ESettingsColorNames.Orange));
			Assert.True(loaded.IsPano360);
			Assert.Equal(saved, loaded);
			Assert.True(loaded.CompareSettings(saved));
		}

		[Fact]
		public void PresetOfAnotherMethodIsRefused()
		{
			string file = Save(Changed(EToneMappingMethod.DetailsEnhancer), "details");
			ToneMappingSettings compressor = new ToneMappingSettings(EToneMappingMethod.ToneCompressor);

			// read from the file, then from the cache once a Details Enhancer has loaded it
			Assert.Throws<XmpSettingsException>(() => compressor.LoadXmpParams(file));
			new ToneMappingSettings(EToneMappingMethod.DetailsEnhancer).LoadXmpParams(file);
			Assert.Throws<XmpSettingsException>(() => compressor.LoadXmpParams(file));
		}

		[Fact]
		public void SettingsForASavedPresetAreOfItsKindAndMethod()
		{
			ToneMappingSettings toneMapping = Changed(EToneMappingMethod.ContrastOptimizer);
			BlendingSettings fusion = ChangedAdjust();

			XmpSettings toneMappingLoaded = XmpSettings.GetSettingsForFile(Save(toneMapping, "contrast"));
			XmpSettings fusionLoaded = XmpSettings.GetSettingsForFile(Save(fusion, "adjust"));

			Assert.Equal(EToneMappingMethod.ContrastOptimizer, Assert.IsType<ToneMappingSettings>(toneMappingLoaded).Method);
			Assert.Equal(toneMapping.GetParams(), toneMappingLoaded.GetParams());
			Assert.Equal(EBlendingType.Adjust, Assert.IsType<BlendingSettings>(fusionLoaded).BlendingType);
			Assert.Equal(fusion.GetParams(), fusionLoaded.GetParams());
		}

		[Fact]
		public void SavedAdjustPresetKeepsItsValues()
		{
			BlendingSettings saved = ChangedAdjust();

			BlendingSettings loaded = new BlendingSettings(EBlendingType.Adjust, Save(saved, "adjust"));

			Assert.Equal(saved.GetParams(), loaded.GetParams());
			Assert.Equal(7, loaded.AdjustAccentuation);
			Assert.Equal(2, loaded.AdjustMidtone);
			Assert.True(loaded.AdjustIs360);

			// saved again over the same file, loaded again
			loaded.AdjustAccentuation = 9;
			Save(loaded, "adjust");
			Assert.Equal(9, new BlendingSettings(EBlendingType.Adjust, Path.Combine(folder, "adjust.xmp")).AdjustAccentuation);
		}
	}
}
