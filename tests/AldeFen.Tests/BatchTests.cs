/*
 * Runs the batch paths end to end (the large-file tone mapper, the Converter and the command-line
 * Program.Main) and checks that they agree, byte for byte or by bits per sample. Each test builds
 * its inputs in a new folder through TestImages. It then runs the process through TestImages.Run
 * or StartBatchProcess and checks the returned state, the reported progress and the files written.
 * The failure cases check that a missing input and an unwritable output end in Failed with the
 * expected error.
 */
using System;
using System.Drawing;
using System.IO;
using AldeFen;
using AldeFen.Processing;
using AldeFen.Processing.Batch;
using Quarevel.Misc;
using Quarevel.Misc.Exceptions;
using Xunit;

namespace AldeFen.Tests
{
	public class BatchTests
	{
		[Theory]
		[InlineData(EToneMappingMethod.DetailsEnhancer, ".tif", EImageFormatType.TIFF)]
		[InlineData(EToneMappingMethod.ToneCompressor, ".jpg", EImageFormatType.JPEG)]
		[InlineData(EToneMappingMethod.ContrastOptimizer, ".tif", EImageFormatType.TIFF)]
		public void LargeFileGivesTheToneMappersPicture(EToneMappingMethod method, string extension, EImageFormatType format)
		{
			// The reference is made by the tonemap verb from the saved preset, so the
			// byte-for-byte check below holds only if the mapper and the verb apply the same
			// settings.
			string folder = TestImages.NewFolder(), hdr = TestImages.HdrScene(folder, 120, 123, 126, 130), preset = Path.Combine(folder, "p.xmp");
			string output = Path.Combine(folder, "large" + extension), reference = Path.Combine(folder, "tonemap" + extension);
			LargeFileToneMapper mapper = new LargeFileToneMapper(method, hdr, output, format);
			mapper.CurrentSettings.SetDefault();
			// Moving Strength off its default makes the comparison fail unless the verb really
			// reads the preset file.
			mapper.CurrentSettings.Strength += 20;
			mapper.CurrentSettings.SaveXmpParams(preset);
			string last = null;
			// Only the latest report is kept, as "value/total", so the final "1/1" shows that
			// progress ended at its total.
			mapper.ProgressMeter.ProgressChanged += (text, value, total) => last = value + "/" + total;

			Assert.Equal(EProcessDoneState.Done, TestImages.Run(mapper));
			// Verb maps the method to its command-line name, and an exit code of 0 means the verb
			// succeeded.
			Assert.Equal(0, Program.Main(new[] { "tonemap", Verb(method), hdr, reference, preset }));

			Assert.Equal(File.ReadAllBytes(reference), File.ReadAllBytes(output));
			Assert.Equal("1/1", last);
		}

		[Fact]
		public void ConverterWritesIntoOutputPathWithDefaultsAndReportsEachPhoto()
		{
			string folder = TestImages.NewFolder();
			Converter converter = new Converter { InputImages = new[] { TestImages.HdrScene(folder, 120, 123, 126, 130) }, OutputPath = folder, OutputImageFormat = EImageFormatType.JPEG, ToneCompress = true };
			string messages = "";
			int done = 0;
			converter.BatchProgressing += (message, type) => messages += message;
			// Value and total are packed as value * 10 + total, so 11 reads as 1 of 1 (this holds
			// while both stay below 10).
			converter.BatchProgressedLocally += (value, total) => done = value * 10 + total;

			converter.StartBatchProcess();

			Assert.Contains("scene.hdr", messages);
			Assert.Equal(11, done);
			// The compressor verb is given no preset, so the equal bytes below show that the
			// converter used default settings and named its output after the input with the JPEG
			// extension.
			Assert.Equal(0, Program.Main(new[] { "tonemap", "compressor", Path.Combine(folder, "scene.hdr"), Path.Combine(folder, "ref.jpg") }));
			Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "ref.jpg")), File.ReadAllBytes(Path.Combine(folder, "scene.jpg")));
		}

		[Fact]
		public void ConverterKeepsAnHdrTiffInItsOutputPath()
		{
			// The HDR scene is saved as a TIFF in the same folder the converter writes to, so the
			// result must go to scene_tonemapped.tif while the 32-bit input stays as it is.
			string folder = TestImages.NewFolder(), tiff = Path.Combine(folder, "scene.tif");
			PhotoImage hdr = new PhotoImage(TestImages.HdrScene(folder, 120, 125, 130), false);
			hdr.LoadBuffer();
			// Save reports success with a non-negative return code.
			Assert.True(hdr.Save(tiff, EImageFormatType.TIFF, 0, null) >= 0);
			Converter converter = new Converter { InputImages = new[] { tiff }, OutputPath = folder, OutputImageFormat = EImageFormatType.TIFF, ToneCompress = true };

			converter.StartBatchProcess();

			Assert.Equal(32, new PhotoImage(tiff, false).BitsPerSample);
			Assert.Equal(16, new PhotoImage(Path.Combine(folder, "scene_tonemapped.tif"), false).BitsPerSample);
		}

		[Fact]
		public void MissingFileFailsInCheckIntegrityAndTheBatchVerbSaysSo()
		{
			string folder = TestImages.NewFolder(), missing = Path.Combine(folder, "missing.hdr");
			LargeFileToneMapper mapper = new LargeFileToneMapper(EToneMappingMethod.DetailsEnhancer, missing, Path.Combine(folder, "out.jpg"), EImageFormatType.JPEG);

			Assert.Equal(EProcessDoneState.Failed, TestImages.Run(mapper));
			// The message carries the missing path in parentheses, and the batch verb must print
			// the same text to standard error.
			Assert.Equal("Unable to find file to process (" + missing + ")", mapper.Error.Message);

			// Standard error is swapped for a StringWriter to capture the verb's message, and the
			// finally block restores it even when the assertion fails.
			TextWriter error = Console.Error;
			StringWriter captured = new StringWriter();
			Console.SetError(captured);
			try
			{
				Assert.Equal(1, Program.Main(new[] { "batch", "details", missing, Path.Combine(folder, "out.jpg") }));
			}
			finally
			{
				Console.SetError(error);
			}
			Assert.Contains(mapper.Error.Message, captured.ToString());
		}

		[Fact]
		public void UnwritableOutputRaisesTheWritersError()
		{
			string folder = TestImages.NewFolder();
			// The folder "no" is never created, so the writer cannot open its output.
			LargeFileToneMapper mapper = new LargeFileToneMapper(EToneMappingMethod.ContrastOptimizer, TestImages.HdrScene(folder, 120, 123, 126, 130), Path.Combine(folder, "no", "out.tif"), EImageFormatType.TIFF);

			Assert.Equal(EProcessDoneState.Failed, TestImages.Run(mapper));
			Assert.IsType<ProcessException>(mapper.Error);
		}

		/// <summary>
		/// Any method other than DetailsEnhancer and ToneCompressor maps to "contrast".
		/// </summary>
		private static string Verb(EToneMappingMethod method)
		{
			return method == EToneMappingMethod.DetailsEnhancer ? "details" : method == EToneMappingMethod.ToneCompressor ? "compressor" : "contrast";
		}
	}
}
