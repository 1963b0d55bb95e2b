using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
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
			string folder = TestImages.NewFolder(), hdr = Hdr(folder), preset = Path.Combine(folder, "p.xmp");
			string output = Path.Combine(folder, "large" + extension), reference = Path.Combine(folder, "tonemap" + extension);
			LargeFileToneMapper mapper = new LargeFileToneMapper(method, hdr, output, format);
			mapper.CurrentSettings.SetDefault();
			mapper.CurrentSettings.Strength += 20;
			mapper.CurrentSettings.SaveXmpParams(preset);
			string last = null;
			mapper.ProgressMeter.ProgressChanged += (text, value, total) => last = value + "/" + total;

			Assert.Equal(EProcessDoneState.Done, Run(mapper));
			Assert.Equal(0, Program.Main(new[] { "tonemap", Verb(method), hdr, reference, preset }));

			Assert.Equal(File.ReadAllBytes(reference), File.ReadAllBytes(output));
			Assert.Equal("1/1", last);
		}

		[Fact]
		public void ConverterWritesIntoOutputPathWithDefaultsAndReportsEachPhoto()
		{
			string folder = TestImages.NewFolder();
			Converter converter = new Converter { InputImages = new[] { Hdr(folder) }, OutputPath = folder, OutputImageFormat = EImageFormatType.JPEG, ToneCompress = true };
			string messages = "";
			int done = 0;
			converter.BatchProgressing += (message, type) => messages += message;
			converter.BatchProgressedLocally += (value, total) => done = value * 10 + total;

			converter.StartBatchProcess();

			Assert.Contains("scene.hdr", messages);
			Assert.Equal(11, done);
			Assert.Equal(0, Program.Main(new[] { "tonemap", "compressor", Path.Combine(folder, "scene.hdr"), Path.Combine(folder, "ref.jpg") }));
			Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "ref.jpg")), File.ReadAllBytes(Path.Combine(folder, "scene.jpg")));
		}

		[Fact]
		public void MissingFileFailsInCheckIntegrityAndTheBatchVerbSaysSo()
		{
			string folder = TestImages.NewFolder(), missing = Path.Combine(folder, "missing.hdr");
			LargeFileToneMapper mapper = new LargeFileToneMapper(EToneMappingMethod.DetailsEnhancer, missing, Path.Combine(folder, "out.jpg"), EImageFormatType.JPEG);

			Assert.Equal(EProcessDoneState.Failed, Run(mapper));
			Assert.Equal("Unable to find file to process (" + missing + ")", mapper.Error.Message);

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
			LargeFileToneMapper mapper = new LargeFileToneMapper(EToneMappingMethod.ContrastOptimizer, Hdr(folder), Path.Combine(folder, "no", "out.tif"), EImageFormatType.TIFF);

			Assert.Equal(EProcessDoneState.Failed, Run(mapper));
			Assert.IsType<ProcessException>(mapper.Error);
		}

		private static string Verb(EToneMappingMethod method)
		{
			return method == EToneMappingMethod.DetailsEnhancer ? "details" : method == EToneMappingMethod.ToneCompressor ? "compressor" : "contrast";
		}

		/// <summary>
		/// An HDR scene of grey patches whose radiances span 1000:1, drawn as their RGBE exponents
		/// </summary>
		private static string Hdr(string folder)
		{
			string file = Path.Combine(folder, "scene.hdr");
			using (Bitmap exponents = TestImages.Patches(60, 40, 120, 123, 126, 130))
			using (PBuffer rgbe = MemoryManager.AllocMem(60 * 40 * 4))
			{
				for (int k = 0; k < 60 * 40; k++)
					Marshal.Copy(new byte[] { 128, 128, 128, exponents.GetPixel(k % 60, k / 60).G }, 0, rgbe.Address + k * 4, 4);
				InteropWrapper.WriteRgbe(file, 60, 40, null, null, null, rgbe);
			}
			return file;
		}

		private static EProcessDoneState Run(PhotoProcessor processor)
		{
			EProcessDoneState result = EProcessDoneState.Failed;
			using (ManualResetEventSlim done = new ManualResetEventSlim())
			{
				processor.StartProcess((process, state) => { result = state; done.Set(); });
				Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "no callback");
			}
			return result;
		}
	}
}
