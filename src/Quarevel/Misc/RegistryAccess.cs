using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace Quarevel.Misc
{
	/// <summary>
	/// The preferences, kept under one key of Registry.CurrentUser, each with a default when absent
	/// </summary>
	public static class RegistryAccess
	{
		/// <summary>
		/// The key holding the preferences
		/// </summary>
		public const string PreferencesKey = @"SOFTWARE\AldeFen\Quarevel";

		/// <summary>
		/// Filled by AddTemporaryFiles and read only when the process exits.
		/// </summary>
		private static readonly List<string> temporaryFiles = new List<string>();

		static RegistryAccess()
		{
			// At exit, files that were already deleted or never created are skipped.
			AppDomain.CurrentDomain.ProcessExit += delegate
			{
				foreach (string fileName in temporaryFiles)
					if (File.Exists(fileName))
						File.Delete(fileName);
			};
		}

		/// <summary>
		/// Reads a preference of the given section (a sub key), or the default when it is absent
		/// </summary>
		public static T GetValue<T>(string section, string name, T defaultValue)
		{
			try
			{
				// A null or empty section reads the values directly under PreferencesKey.
				string path = string.IsNullOrEmpty(section) ? PreferencesKey : PreferencesKey + @"\" + section;
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
				{
					// OpenSubKey gives null when the key is absent, which counts as a missing
					// value.
					object value = key == null ? null : key.GetValue(name);
					if (value == null)
						return defaultValue;
					// Convert.ChangeType cannot produce an enum, so the stored number goes through
					// int. For example, a stored 2 gives the member whose value is 2.
					if (typeof(T).IsEnum)
						return (T)Enum.ToObject(typeof(T), Convert.ToInt32(value));
					// Converts across types, so a value stored as the string "4" reads as 4 for an
					// int.
					return (T)Convert.ChangeType(value, typeof(T));
				}
			}
			catch (Exception)
			{
				// Any failure, whether access is refused or a value does not convert, gives the
				// default, so reading a preference never throws.
				return defaultValue;
			}
		}

		private static T GetValue<T>(string name, T defaultValue)
		{
			return GetValue(null, name, defaultValue);
		}

		#region Registration

		public static string RegistrationKey
		{
			get { return GetValue("RegistrationKey", string.Empty); }
		}

		public static string RegistrationUserID
		{
			get { return GetValue("RegistrationUserID", string.Empty); }
		}

		public static string RegistrationKeyPMP
		{
			// When the PMP value is absent, it falls back to the plain registration value, and
			// then to an empty string.
			get { return GetValue("RegistrationKeyPMP", RegistrationKey); }
		}

		public static string RegistrationUserIDPMP
		{
			get { return GetValue("RegistrationUserIDPMP", RegistrationUserID); }
		}

		#endregion

		#region Processing

		public static int NumberOfProcessors
		{
			get { return Environment.ProcessorCount; }
		}

		public static int NumberOfProcessorsToUse
		{
			// A stored 0 or negative count still gives 1.
			get { return Math.Max(1, GetValue("NumberOfProcessorsToUse", Environment.ProcessorCount)); }
		}

		public static bool IsPlatform64Bits
		{
			get { return Environment.Is64BitProcess; }
		}

		public static EBlendingType BlendingType
		{
			get { return GetValue("BlendingType", EBlendingType.NaturalBlending); }
		}

		public static EColorProfile DefaultColorProfile
		{
			get { return GetValue("DefaultColorProfile", EColorProfile.sRGB); }
		}

		public static int DefaultWhiteBalance
		{
			get { return GetValue("DefaultWhiteBalance", (int)EWhiteBalance.AsShot); }
		}

		public static bool RawCorrectCA
		{
			get { return GetValue("RawCorrectCA", true); }
		}

		public static int RawReduceNoiseStrength
		{
			get { return GetValue("RawReduceNoiseStrength", 50); }
		}

		public static CombinationSettingsDeclaration CombinationSettings
		{
			get { return CombinationSettingsDeclaration.Instance; }
		}

		public static EDefaultNameSuffixType PhotoNamingSuffixType
		{
			get { return GetValue("PhotoNamingSuffixType", EDefaultNameSuffixType.AddToFilename); }
		}

		public static bool UseLightUISkin
		{
			get { return GetValue("UseLightUISkin", false); }
		}

		#endregion

		#region Paths and files

		/// <summary>
		/// The folder of the executable
		/// </summary>
		public static string MainApplicationPath
		{
			get { return AppDomain.CurrentDomain.BaseDirectory; }
		}

		/// <summary>
		/// The folder of the presets that ship with the program
		/// </summary>
		public static string BuiltinSettingsPath
		{
			get { return Path.Combine(MainApplicationPath, "Presets"); }
		}

		/// <summary>
		/// The folder of the ICC profiles, with its trailing separator
		/// </summary>
		public static string IccProfilesPath
		{
			// The trailing separator lets callers append a file name directly.
			get { return Path.Combine(MainApplicationPath, "Profiles") + Path.DirectorySeparatorChar; }
		}

		/// <summary>
		/// The folder where the last used settings are kept
		/// </summary>
		public static string XmpSettingsStickyPath
		{
			get
			{
				string path = GetValue("XmpSettingsStickyPath",
					Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Quarevel"));
				// Created on every read, so the returned folder always exists. This does nothing
				// when the folder is already there.
				Directory.CreateDirectory(path);
				return path;
			}
		}

		public static string XmpSettingsSuffixSticky
		{
			get { return "_sticky"; }
		}

		/// <summary>
		/// A new file name in the system's temporary folder
		/// </summary>
		public static string GetTemporaryFileName()
		{
			// The "N" format gives 32 hex digits without hyphens. Only the name is made; no file
			// is created.
			return Path.Combine(Path.GetTempPath(), "pm" + Guid.NewGuid().ToString("N") + ".tmp");
		}

		/// <summary>
		/// Files to delete when the program ends
		/// </summary>
		public static void AddTemporaryFiles(string[] fileNames)
		{
			temporaryFiles.AddRange(fileNames);
		}

		#endregion
	}

	/// <summary>
	/// The noise reduction preferences of each kind of processing (a section)
	/// </summary>
	public class CombinationSettingsDeclaration
	{
		internal static readonly CombinationSettingsDeclaration Instance = new CombinationSettingsDeclaration();

		public ENoiseReductionType GetReduceNoise(string section, EImageFormatType format)
		{
			// The format's name is part of the value name, so each format keeps its own setting
			// under the section.
			return RegistryAccess.GetValue(section, "ReduceNoise" + format, ENoiseReductionType.Medium);
		}

		public int GetNoiseReductionStrength(string section)
		{
			return RegistryAccess.GetValue(section, "NoiseReductionStrength", 50);
		}
	}
}
