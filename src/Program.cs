/*
 * Runs one processing job named by the first command-line argument and reports the outcome through
 * the exit code: Main passes the arguments to Run, which dispatches on the verb to one method per
 * job. Each verb reads its arguments by position through Arg, resolves named choices from the
 * static tables with Choice, and opens its inputs with Open. It then executes a processing object
 * and, in most verbs, saves the result with Write, where the file extension selects the format. A
 * usage error is an ArgumentException, which Main answers with the message and then the usage
 * text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using AldeFen.Processing;
using AldeFen.Processing.Settings;
using Quarevel.Misc;

namespace AldeFen
{
	/// <summary>
	/// The start: runs one job of the processing layer from the command line
	/// </summary>
	public static class Program
	{
		/// <summary>
		/// Printed after every usage error and for a missing or unknown verb; the argument
		/// positions shown here are the indexes the verb methods read, so moving an argument means
		/// changing both.
		/// </summary>
		private const string Usage =
@"Usage: AldeFen.exe VERB ARGS
  merge [--deghost] OUT.hdr|OUT.tif IN1 IN2 [IN...]
  tonemap details|compressor|contrast|balancer IN.hdr OUT.jpg|OUT.tif [PRESET.xmp]
  fuse natural|adjust|intensive|twoimages|realistic|auto OUT IN1 IN2 [IN...]
  batch details|compressor|contrast IN OUT
  unwrap latlong|cylindric|stereographic IN OUT
  exposures IN OUTPREFIX
  adjust IN OUT [NAME=VALUE ...]
  reduce IN OUT
  video OUT.avi FPS WIDTH HEIGHT IN1 [IN...]
  sets FOLDER MAXSECONDS MINIMAGES MAXIMAGES [even]
  analyze IN1 [IN...]
  thumbnail IN OUT.png";

		/// <summary>
		/// Names accepted by tonemap and batch; Choice turns any other name into a usage error.
		/// </summary>
		private static readonly Dictionary<string, EToneMappingMethod> toneMappingMethods = new Dictionary<string, EToneMappingMethod>
		{
			{ "details", EToneMappingMethod.DetailsEnhancer },
			{ "compressor", EToneMappingMethod.ToneCompressor },
			{ "contrast", EToneMappingMethod.ContrastOptimizer },
			{ "balancer", EToneMappingMethod.ToneBalancer },
		};

		/// <summary>
		/// auto selects kHS_AUTOGHOSTING (22); the other names select the fusion methods 10 to 14.
		/// </summary>
		private static readonly Dictionary<string, EBlendingType> blendingTypes = new Dictionary<string, EBlendingType>
		{
			{ "natural", EBlendingType.NaturalBlending },
			{ "adjust", EBlendingType.Adjust },
			{ "intensive", EBlendingType.Intensive },
			{ "twoimages", EBlendingType.TwoImages },
			{ "realistic", EBlendingType.Realistic },
			{ "auto", EBlendingType.kHS_AUTOGHOSTING },
		};

		private static readonly Dictionary<string, EInterpolationMethod> unwrapMethods = new Dictionary<string, EInterpolationMethod>
		{
			{ "latlong", EInterpolationMethod.LatitudeLongitude },
			{ "cylindric", EInterpolationMethod.Cylindric },
			{ "stereographic", EInterpolationMethod.Stereographic },
		};

		/// <summary>
		/// Returns 0 only when a verb succeeds; every exception is caught here and yields 1.
		/// </summary>
		public static int Main(string[] args)
		{
			try
			{
				return Run(args);
			}
			catch (ArgumentException e)
			{
				// ArgumentNullException and ArgumentOutOfRangeException derive from
				// ArgumentException, so they also print the usage after the message, e.g. Missing
				// argument from Arg.
				Console.Error.WriteLine(e.Message);
				Console.Error.WriteLine(Usage);
			}
			catch (Exception e)
			{
				// File, IO, parse and engine errors print only their message; a malformed number,
				// such as a WIDTH of x, throws FormatException from int.Parse and ends here
				// without the usage.
				Console.Error.WriteLine("Error: " + e.Message);
			}
			return 1;
		}

		private static int Run(string[] args)
		{
			// With no arguments the verb is empty, matches no case and prints the usage.
			string verb = args.Length > 0 ? args[0] : string.Empty;
			switch (verb)
			{
				case "merge":
					return Merge(args);
				case "tonemap":
					return ToneMap(args);
				case "fuse":
					return Fuse(args);
				case "batch":
					return Batch(args);
				case "unwrap":
					return Unwrap(args);
				case "exposures":
					return Exposures(args);
				case "adjust":
					return Adjust(args);
				case "reduce":
					return Reduce(args);
				case "video":
					return Video(args);
				case "sets":
					return Sets(args);
				case "analyze":
					return Analyze(args);
				case "thumbnail":
					return Thumbnail(args);
				default:
					Console.Error.WriteLine(Usage);
					return 1;
			}
		}

		#region Verbs

		private static int Merge(string[] args)
		{
			// The optional flag shifts the output name and inputs by one: for merge --deghost
			// out.hdr a.jpg b.jpg, first is 2, the output is args[2] and the inputs start at index
			// 3.
			bool deghost = Arg(args, 1) == "--deghost";
			int first = deghost ? 2 : 1;
			HdrGenerator generator = new HdrGenerator();
			if (deghost)
				generator.GhostingType = EGhostingType.DETECTION;
			generator.InputPhotos = Open(args.Skip(first + 1), false);
			// Checked after opening, so merge out.hdr a.jpg fails here, while a missing input file
			// fails earlier in Open.
			if (generator.NbImages < 2)
				throw new ArgumentException("merge needs at least two photos");
			generator.Execute();
			Write(generator.OutputPhoto, Arg(args, first));
			return 0;
		}

		private static int ToneMap(string[] args)
		{
			ToneMapper mapper = new ToneMapper(Choice(toneMappingMethods, Arg(args, 1)));
			mapper.InputPhotos = new PhotoImage[] { Open(Arg(args, 2), true) };
			// Defaults are set first so that a preset in args[4] is loaded over them.
			mapper.CurrentSettings.SetDefault();
			if (args.Length > 4)
				mapper.CurrentSettings.LoadXmpParams(args[4]);
			mapper.Execute();
			PhotoImage result = mapper.OutputPhoto;
			// The same method number and params go both to the result's XMP data and to Write.
			QuarevelLib.InsertXmpData(mapper.CurrentSettings.MethodNumber, mapper.CurrentSettings.GetParams(), result);
			Write(result, Arg(args, 3), mapper.CurrentSettings.MethodNumber, mapper.CurrentSettings.GetParams());
			return 0;
		}

		private static int Fuse(string[] args)
		{
			Blender blender = new Blender(Choice(blendingTypes, Arg(args, 1)));
			blender.InputPhotos = Open(args.Skip(3), false);
			if (blender.NbImages < 2)
				throw new ArgumentException("fuse needs at least two photos");
			blender.Execute();
			Write(blender.OutputPhoto, Arg(args, 2));
			return 0;
		}

		private static int Batch(string[] args)
		{
			string output = Arg(args, 3);
			// The output's extension is checked by FormatOf before the job starts; the input and
			// output names are passed on without being opened here.
			new LargeFileToneMapper(Choice(toneMappingMethods, Arg(args, 1)), Arg(args, 2), output, FormatOf(output)).Execute();
			Console.WriteLine("Wrote {0}", output);
			return 0;
		}

		private static int Unwrap(string[] args)
		{
			MirrorBallUnwrapper unwrapper = new MirrorBallUnwrapper(Choice(unwrapMethods, Arg(args, 1)));
			unwrapper.InputPhotos = new PhotoImage[] { Open(Arg(args, 2), true) };
			unwrapper.Execute();
			Write(unwrapper.OutputPhotos[0], Arg(args, 3));
			return 0;
		}

		private static int Exposures(string[] args)
		{
			PhotoImage source = Open(Arg(args, 1), true);
			string prefix = Arg(args, 2);
			RawExposureGenerator generator = new RawExposureGenerator(source);
			generator.Execute();
			// The file named by BigBufferFileName is read whole and split into NbImages equal
			// slices, slice i written to PREFIX_(i+1).tif; e.g. 300 MB and 3 exposures give 100 MB
			// slices at offsets 0, 100 and 200 MB.
			using (PBuffer exposures = InteropWrapper.ReadTemporaryBytes(generator.BigBufferFileName))
			{
				// Integer division: bytes left over after the equal slices are not copied.
				long size = exposures.Length / generator.NbImages;
				for (int i = 0; i < generator.NbImages; i++)
				{
					// Each exposure copies the source's description, then takes the bit depth of
					// the matching generated input photo and a fresh slice-sized buffer.
					PhotoImage exposure = new PhotoImage(source);
					exposure.BitsPerSample = generator.InputPhotos[i].BitsPerSample;
					exposure.ImageBuffer = MemoryManager.AllocMem(size);
					MemoryManager.CopyPBuffer(exposures, i * size, exposure.ImageBuffer, 0, size);
					Write(exposure, string.Format("{0}_{1}.tif", prefix, i + 1));
				}
			}
			generator.Dispose();
			return 0;
		}

		private static int Adjust(string[] args)
		{
			PostProcessor processor = new PostProcessor();
			processor.InputPhotos = new PhotoImage[] { Open(Arg(args, 1), true) };
			processor.CurrentSettings.SetDefault();
			// Each argument after the output must be NAME=VALUE naming a writable public property
			// of PostProcessSettings; the name match is case-sensitive, a second = makes a usage
			// error, and VALUE converts with the invariant culture, so 0.5 reads the same on any
			// machine.
			foreach (string assignment in args.Skip(3))
			{
				string[] parts = assignment.Split('=');
				PropertyInfo property = parts.Length == 2 ? typeof(PostProcessSettings).GetProperty(parts[0]) : null;
				if (property == null || !property.CanWrite)
					throw new ArgumentException("Unknown setting: " + assignment);
				property.SetValue(processor.CurrentSettings, Convert.ChangeType(parts[1], property.PropertyType, CultureInfo.InvariantCulture), null);
			}
			processor.RedoWatermark = RegistrationController.UnregisteredVersion();
			processor.Execute();
			Write(processor.OutputPhoto, Arg(args, 2));
			return 0;
		}

		private static int Reduce(string[] args)
		{
			PhotoReducer reducer = new PhotoReducer();
			reducer.InputPhotos = new PhotoImage[] { Open(Arg(args, 1), true) };
			reducer.Execute();
			Write(reducer.OutputPhoto, Arg(args, 2));
			return 0;
		}

		private static int Video(string[] args)
		{
			// Width and height parse with the current culture, while FPS below uses the invariant
			// one.
			Size size = new Size(int.Parse(Arg(args, 3)), int.Parse(Arg(args, 4)));
			string[] inputs = args.Skip(5).ToArray();
			if (inputs.Length == 0)
				throw new ArgumentException("video needs at least one photo");
			// Every frame file is checked before the encoder is created.
			foreach (string input in inputs)
				if (!File.Exists(input))
					throw new FileNotFoundException("Cannot find the file " + input);
			new VideoEncoder(inputs, size, double.Parse(Arg(args, 2), CultureInfo.InvariantCulture), Arg(args, 1)).Execute();
			Console.WriteLine("Wrote {0} ({1} frames, {2}x{3})", args[1], inputs.Length, size.Width, size.Height);
			return 0;
		}

		private static int Sets(string[] args)
		{
			DirectoryInfo folder = new DirectoryInfo(Arg(args, 1));
			if (!folder.Exists)
				throw new DirectoryNotFoundException("Cannot find the folder " + folder.FullName);
			BracketedSetFinder finder = new BracketedSetFinder(double.Parse(Arg(args, 2), CultureInfo.InvariantCulture),
				int.Parse(Arg(args, 3)), int.Parse(Arg(args, 4)), args.Length > 5 && args[5] == "even", null);
			// Files are sorted by capture time, then by name, before the finder groups them.
			PhotoImage[][] sets = finder.GetSets(folder.GetFiles().OrderBy(TimeTaken).ThenBy(f => f.Name));
			for (int i = 0; i < sets.Length; i++)
				Console.WriteLine("Set {0}: {1}", i + 1, string.Join(" ", sets[i].Select(p => Path.GetFileName(p.FileName))));
			Console.WriteLine("{0} set(s)", sets.Length);
			return 0;
		}

		/// <summary>
		/// When the photo was taken, from its EXIF; files that are no photos go last
		/// </summary>
		private static DateTime TimeTaken(FileInfo file)
		{
			try
			{
				return new PhotoImage(file.FullName, false).Info.ExifInfo.Timestamp;
			}
			catch (Exception)
			{
				// Any failure, such as a file that is no photo, gives MaxValue, so such files sort
				// after all photos and among themselves by name.
				return DateTime.MaxValue;
			}
		}

		private static int Analyze(string[] args)
		{
			List<CheckablePhoto> photos = Open(args.Skip(1), false).Select(p => new CheckablePhoto(p, true)).ToList();
			if (photos.Count == 0)
				throw new ArgumentException("analyze needs photos");
			Console.WriteLine(BracketedPhotosAnalyzer.analyseSourcePhotos(photos, false));
			return 0;
		}

		private static int Thumbnail(string[] args)
		{
			// Opened without its buffer; the PNG is written whatever extension OUT has, since
			// FormatOf is not used here.
			ImageBrowserElement element = new ImageBrowserElement(Open(Arg(args, 1), false), new Size(160, 160));
			element.LoadThumbnail();
			element.ThumbnailBitmap.Save(Arg(args, 2), ImageFormat.Png);
			Console.WriteLine("Wrote {0} ({1}x{2})", args[2], element.ThumbnailBitmap.Width, element.ThumbnailBitmap.Height);
			return 0;
		}

		#endregion

		#region Helpers

		/// <summary>
		/// The argument at index i, or a usage error
		/// </summary>
		private static string Arg(string[] args, int i)
		{
			// Every positional read comes through here, so a short command line prints the usage
			// instead of an IndexOutOfRangeException message.
			if (i >= args.Length)
				throw new ArgumentException("Missing argument");
			return args[i];
		}

		/// <summary>
		/// The value of a name in a table of the verb's choices, or a usage error
		/// </summary>
		private static T Choice<T>(Dictionary<string, T> choices, string name)
		{
			T value;
			// The default dictionary comparer is case-sensitive, so Details is an unknown choice.
			if (!choices.TryGetValue(name, out value))
				throw new ArgumentException("Unknown choice: " + name);
			return value;
		}

		/// <summary>
		/// Opens an input photo, with its image buffer when asked
		/// </summary>
		private static PhotoImage Open(string fileName, bool loadBuffer)
		{
			if (!File.Exists(fileName))
				throw new FileNotFoundException("Cannot find the file " + fileName);
			// Only tonemap, unwrap, exposures, adjust and reduce ask for the buffer.
			PhotoImage photo = new PhotoImage(fileName, false);
			if (loadBuffer)
				photo.LoadBuffer();
			return photo;
		}

		private static PhotoImage[] Open(IEnumerable<string> fileNames, bool loadBuffer)
		{
			// ToArray opens every file now, so the first missing one throws before any processing.
			return fileNames.Select(f => Open(f, loadBuffer)).ToArray();
		}

		/// <summary>
		/// The output format of a file name's extension, or a usage error
		/// </summary>
		private static EImageFormatType FormatOf(string fileName)
		{
			// Lowercased, so OUT.JPG and out.jpg both give JPEG; .hdr gives HDR, the same value as
			// cRadiance, and any other extension is a usage error.
			switch (Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".hdr":
					return EImageFormatType.HDR;
				case ".tif":
				case ".tiff":
					return EImageFormatType.TIFF;
				case ".jpg":
				case ".jpeg":
					return EImageFormatType.JPEG;
				case ".bmp":
					return EImageFormatType.cBMP;
				default:
					throw new ArgumentException("Unknown output format: " + fileName);
			}
		}

		/// <summary>
		/// Writes a photo with the writer its extension chooses and says so
		/// </summary>
		private static void Write(PhotoImage photo, string fileName, int method = 0, float[] parameters = null)
		{
			// method and parameters keep 0 and null except in tonemap; a negative return becomes
			// an IOException.
			int ret = photo.Save(fileName, FormatOf(fileName), method, parameters);
			if (ret < 0)
				throw new IOException(string.Format("Cannot write {0} (error {1})", fileName, ret));
			Console.WriteLine("Wrote {0} ({1}x{2}, {3} bits)", fileName, photo.Width, photo.Height, photo.BitsPerSample);
		}

		#endregion
	}
}
