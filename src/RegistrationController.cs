namespace AldeFen {
	using System;
	using System.Text;
	using Microsoft.Win32;
	using Quarevel.Utils;
	using Quarevel.Misc;
	using Quarevel.Misc.Extensions;
	
	/// <summary>
	/// Every property reads the registry and reruns the interop checks on each access; nothing is
	/// cached.
	/// </summary>
	public class RegistrationController {
		private const char DashSign = '-';
		private const string PathQuarevelLightRegistration = @"SOFTWARE\RallaNo\QuarevelLight\Registration";
		private const string PathPluginRegistration = @"SOFTWARE\BravoMex\Quarevel\ToneMappingPlugin\Registration";

		public const string LastPreviousVersion = "5.1.3";
		public const string LasOlderVersion = "4.2.7";

		/// <summary>
		/// The literals passed to clef20 below equal these values (0x3C = 60 for PMPV6), but they
		/// are written out separately. Renumbering here does not change the checks. Unknown is
		/// returned for every failure.
		/// </summary>
		public enum ELicenseType {
			Unknown = 0,

			// AKA v2.0, old
			PMPV20 = 0x14,

			// AKA v2.4, new
			PMPV24 = 0x18,

			// AKA v3.2
			PMPV32 = 0x28,

			PMPV5 = 0x32,
			
			PMPV6 = 0x3C,

			// AKA v4.0
			BundleV4 = 0x8C,

			// AKA v5
			BundleV5 = 0x96,

			BundleV6 = 0xA0,

			// Quarevel Pro Linux
			LinuxPM = 0xD2,

			// Quarevel Essentials Real Estate
			PMERE = 0x136,

			// Quarevel Essentials
			PME = -10,

			// HDROut / ACDSee plugins
			TMP = -20,
		};

		/// <summary>
		/// Adds the dash if missing.
		/// </summary>
		/// <param name="key">The key with/without dashes</param>
		/// <returns>(filtered) key with dashes</returns>
		public static string AddDashIfMissing(string key) {
			// Keys under 16 characters are returned without dashes.
			if (key.Length < 16)
				return key;

			const int sectionSize = 4;
			int keyIndex = 0;
			StringBuilder newKey = new StringBuilder();
			// Groups of four are joined by dashes, and a dash already following a group is skipped
			// so it is not doubled. "ABCD1234EFGH5678" becomes "ABCD-1234-EFGH-5678". 16
			// characters give 19, and 20 give 24.
			while (keyIndex < key.Length - sectionSize + 1) {
				string shard = key.Substring(keyIndex, sectionSize);
				newKey.Append(shard);
				keyIndex += sectionSize;
				if (keyIndex < key.Length) {
					if (key[keyIndex] == DashSign)
						keyIndex++;
					newKey.Append(DashSign);
				}
			}

			return newKey.ToString();
		}

		/// <summary>
		/// Strips the non alpha numeric.
		/// </summary>
		/// <param name="s2Strip">The s2 strip.</param>
		/// <returns></returns>
		public static string StripNonAlphaNumeric(string s2Strip) {
			StringBuilder newKey = new StringBuilder();
			string toFilter = s2Strip.ToUpper();
			
			for (int i = 0; i < toFilter.Length; i++) {
				char c = toFilter[i];
				// Case is folded first, so letters survive as 'A' to 'Z'. Dashes, spaces and all
				// other characters are dropped.
				if ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')) {
					newKey.Append(c);
				}
			}

			return newKey.ToString();
		}

		/// <summary>
		/// Gets the formatted license.
		/// </summary>
		/// <param name="license2Format">The license2 format.</param>
		/// <returns></returns>
		public static string GetFormattedLicense(string license2Format) {
			// A null argument throws at Trim, so callers check for null first.
			return AddDashIfMissing(StripNonAlphaNumeric(license2Format.Trim()));
		}

		/// <summary>
		/// Determines whether [is registration suspect].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registration suspect]; otherwise, <c>false</c>.
		/// </value>
		public static bool IsRegistrationSuspect {
			get {
				// The key is normalised first, so case, spacing and dash placement in the stored
				// key do not affect the match.
				string suspectKey = GetFormattedLicense(RegistryAccess.RegistrationKey);
				return (suspectKey == "445X-6694-7R9Q-KK9C-57YG" ||
					suspectKey == "53T4-3ECW-R9A9-5L24-TT94" ||
					suspectKey == "4245-414E-579E-76G3" ||
					suspectKey == "CE70-73B0-GF46-CGGF");
			}
		}

		/// <summary>
		/// Gets the quarevel pro license type.
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="licKey">The lic key.</param>
		/// <returns></returns>
		public static ELicenseType GetQuarevelProLicenseType(string userId, string licKey) {
			int nro = 0;
			try {
				// The length check runs on the raw key. A key that shrinks after stripping is
				// caught by the 19/24 check below.
				if (licKey == null || licKey.Length < 16)
					return ELicenseType.Unknown;

				string cleanKey = GetFormattedLicense(licKey);
				// 19 is 16 characters in four dashed groups, and 24 is 20 characters in five.
				bool shortKey = cleanKey.Length == 19;
				bool longKey = cleanKey.Length == 24;

				if (!shortKey && !longKey)
					return ELicenseType.Unknown;

				// Checks run in a fixed order and the first match wins, so reordering changes the
				// result for a key that passes more than one check. The formatted key is used,
				// except in the plugin checks, which get the raw licKey.
				if (longKey) {
					nro = InteropPM.clef20(60, cleanKey);
					if (nro == 1) return ELicenseType.PMPV6;

					nro = InteropPM.clef20(160, cleanKey);
					if (nro == 1) return ELicenseType.BundleV6;

					nro = InteropPM.clef20(50, cleanKey);
					if (nro == 1) return ELicenseType.PMPV5;

					nro = InteropPM.clef20(150, cleanKey);
					if (nro == 1) return ELicenseType.BundleV5;

					nro = InteropPM.clef20(140, cleanKey);
					if (nro == 1) return ELicenseType.BundleV4;

					nro = InteropPM.clef20(210, cleanKey);
					if (nro == 1) return ELicenseType.LinuxPM;

					nro = InteropPM.clef20(310, cleanKey);
					if (nro == 1) return ELicenseType.PMERE;

					// little surprise for HDROut
					nro = InteropPM.gjcheck_psplugin(licKey, userId ?? "", userId == null ? 0 : userId.Length);
					// A null userId is passed as an empty string with length 0.
					if (nro == 1) return ELicenseType.TMP;
				}
				else if (shortKey) {
					// ser_pmp32 matches on 1, while pm_check_v4 and pm_check_old match on 3.
					nro = InteropPM.ser_pmp32(cleanKey);
					if (nro == 1) return ELicenseType.PMPV32;

					nro = InteropPM.pm_check_v4(licKey);
					if (nro == 3) return ELicenseType.PMPV24;

					// Without a userId, PMPV20 and short plugin keys are never recognised.
					if (!string.IsNullOrEmpty(userId)) {
						nro = InteropPM.pm_check_old(userId, licKey);
						if (nro == 3) return ELicenseType.PMPV20;

						// Might be a short plugin key, check for that
						nro = InteropPM.gjcheck_psplugin(licKey, userId, userId.Length);
						if (nro == 1) return ELicenseType.TMP;
					}
				}
			}
			catch (SystemException se) {
				// Interop failures deriving from SystemException end in Unknown; other exceptions
				// propagate.
				MiscUtils.TraceMsg("16.5");
				MiscUtils.TraceMsg("Recovered terug from {0}", se);
			}

			return ELicenseType.Unknown;
		}

		/// <summary>
		/// Gets the quarevel pro license type.
		/// Only use for Pro.
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns></returns>
		public static ELicenseType GetQuarevelProLicenseType(string licKey) {
			// With a null userId, short keys can never yield PMPV20 or TMP.
			return GetQuarevelProLicenseType(null, licKey);
		}

		/// <summary>
		/// Determines whether [is next version license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is next version license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelPro7License(string licKey) {
			return false;
		}

		/// <summary>
		/// Determines whether [is quarevel pro6 license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel pro6 license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelPro6License(string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(licKey);
			return licenseType == ELicenseType.BundleV6 ||
				licenseType == ELicenseType.PMPV6;
		}

		/// <summary>
		/// Determines whether [is quarevel pro5 license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel pro5 license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelPro5License(string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(licKey);
			return licenseType == ELicenseType.BundleV5 ||
				licenseType == ELicenseType.PMPV5;
		}

		/// <summary>
		/// Determines whether [is quarevel pro4 license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel pro4 license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelPro4License(string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(licKey);
			// Pro4 accepts both BundleV4 and the PMPV32 short key.
			return licenseType == ELicenseType.BundleV4 ||
				licenseType == ELicenseType.PMPV32;
		}

		/// <summary>
		/// Determines whether [is quarevel bundle6 license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel bundle6 license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelBundle6License(string licKey) {
			return GetQuarevelProLicenseType(licKey) == ELicenseType.BundleV6;
		}

		/// <summary>
		/// Determines whether [is quarevel bundle5 license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel bundle5 license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelBundle5License(string licKey) {
			return GetQuarevelProLicenseType(licKey) == ELicenseType.BundleV5;
		}

		/// <summary>
		/// Determines whether [is valid for quarevel bundle license info] [the specified user id].
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is valid for quarevel bundle license info] [the specified user id]; otherwise, <c>false</c>.
		/// </returns>
		public static bool isValidForQuarevelBundleLicenseInfo(string userId, string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(userId, licKey);
			return (licenseType == ELicenseType.BundleV6 ||
				licenseType == ELicenseType.BundleV5 ||
				licenseType == ELicenseType.BundleV4 ||
				licenseType == ELicenseType.PMPV20);
		}

		/// <summary>
		/// Determines whether [is quarevel essentials license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel essentials license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelEssentialsLicense(string licKey) {
			if (string.IsNullOrEmpty(licKey))
				return false;
			try {
				// Quarevel Essentials license = ser_pml==3
				return InteropPM.ser_pml(GetFormattedLicense(licKey)) >= 3;
			}
			catch (Exception) {
				// Any failure, including one in formatting or interop, counts as not licensed.
				return false;
			}
		}

		/// <summary>
		/// Determines whether [is quarevel essentials for real estate license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel essentials for real estate license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelEssentialsRealEstateLicense(string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(licKey);
			return (licenseType == ELicenseType.PMERE);
		}

		/// <summary>
		/// For HDROut and all other plugins
		/// or old PM Essentials
		/// Determines whether [is tone mapping plugin license] [the specified user id].
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is tone mapping plugin license] [the specified user id]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsToneMappingPluginLicense(string userId, string licKey) {
			ELicenseType licenseType = GetQuarevelProLicenseType(userId, licKey);
			return (licenseType == ELicenseType.TMP || licenseType == ELicenseType.PMPV20);
		}

		/// <summary>
		/// Determines whether [is quarevel linux license] [the specified lic key].
		/// </summary>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is quarevel linux license] [the specified lic key]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsQuarevelLinuxLicense(string licKey) {
			return GetQuarevelProLicenseType(licKey) == ELicenseType.LinuxPM;
		}

		/// <summary>
		/// Determines whether [is valid for tone mapping plugin license info] [the specified user id].
		/// </summary>
		/// <param name="userId">The user id.</param>
		/// <param name="licKey">The lic key.</param>
		/// <returns>
		/// 	<c>true</c> if [is valid for tone mapping plugin license info] [the specified user id]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsValidForToneMappingPluginLicenseInfo(string userId, string licKey) {
			if (IsToneMappingPluginLicense(userId, licKey))
				return true;

			// The key is classified a second time so that bundle types are also accepted.
			ELicenseType licenseType = GetQuarevelProLicenseType(userId, licKey);

			return (licenseType == ELicenseType.TMP || licenseType == ELicenseType.PMPV20 ||
				licenseType == ELicenseType.BundleV4 || licenseType == ELicenseType.BundleV5 ||
				licenseType == ELicenseType.BundleV6);
		}

		/// <summary>
		/// Determines whether [is registered for next version].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for next version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredQuarevelPro7 {
			get {
				return IsQuarevelPro7License(RegistryAccess.RegistrationKey);
			}
		}

		/// <summary>
		/// Determines whether [is registered for next version].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for next version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredQuarevelPro6 {
			get {
				return IsQuarevelPro6License(RegistryAccess.RegistrationKey);
			}
		}

		/// <summary>
		/// Determines whether [is registered for current version].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for current version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredQuarevelPro5 {
			get {
				return IsQuarevelPro5License(RegistryAccess.RegistrationKey);
			}
		}

		/// <summary>
		/// Determines whether [is registered current version].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered current version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredCurrentVersion {
			get {
				// Current version means a Pro5 or Pro6 key; each property reads the key again.
				return HasRegisteredQuarevelPro5 || HasRegisteredQuarevelPro6;
			}
		}

		/// <summary>
		/// Determines whether [is registered for bundle version].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for bundle version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredBundleAnyVersion {
			get {
				// Reads the PMP-specific registry values, unlike the other properties, which use
				// RegistrationKey and RegistrationUserID.
				string userId = RegistryAccess.RegistrationUserIDPMP;
				string licKey = RegistryAccess.RegistrationKeyPMP;

				ELicenseType licenseType = GetQuarevelProLicenseType(userId, licKey);
				return (licenseType == ELicenseType.PMPV20 ||
					licenseType == ELicenseType.BundleV4 ||
					licenseType == ELicenseType.BundleV5 ||
					licenseType == ELicenseType.BundleV6);
			}
		}

		/// <summary>
		/// Determines whether [is registered for tone mapping plugin].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for tone mapping plugin]; otherwise, <c>false</c>.
		/// </value>
		public static bool IsRegisteredForToneMappingPlugin {
			get {
				return HasRegisteredBundleAnyVersion || HasRegisteredToneMappingPlugin;
			}
		}

		public static bool HasRegisteredNextVersion {
			get {
				return HasRegisteredQuarevelPro7;
			}
		}

		/// <summary>
		/// Determines whether [is registered previous version] [the specified reg key].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered previous version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredQuarevelPro4 {
			get {
				return IsQuarevelPro4License(RegistryAccess.RegistrationKey);
			}
		}

		/// <summary>
		/// Determines whether  have a valid Quarevel Essentials license.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered for essentials version]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredEssentialsVersion {
			get {
				RegistryKey key = Registry.CurrentUser.OpenSubKey(PathQuarevelLightRegistration);
				if (key == null)
					return false;

				try {
					// A missing or non-string value, or any read failure, gives false.
					string lic = key.GetValue("Key") as string;
					if (!string.IsNullOrEmpty(lic)) {
						return IsQuarevelEssentialsLicense(lic);
					}
				}
				catch (Exception) {
				}
				return false;
			}
		}

		/// <summary>
		/// Determines whether  have a valid ToneMApping plugin license
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [is registered tone mapping plugin]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasRegisteredToneMappingPlugin {
			get {
				bool isLicenseValid = false;
				RegistryKey key = Registry.CurrentUser.OpenSubKey(PathPluginRegistration);
				if (key != null) {
					try {
						string lic = key.GetValue("Key") as string;
						// A missing UserID reads as an empty string.
						string userID = key.GetValue("UserID", string.Empty) as string;

						if (!string.IsNullOrEmpty(lic))
							isLicenseValid = IsToneMappingPluginLicense(userID, lic);
					}
					catch (Exception) {
					}
				}

				if (!isLicenseValid) {
					// Falls back to the main registration when the plugin key is missing or does
					// not validate.
					isLicenseValid = IsToneMappingPluginLicense(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);
				}

				return isLicenseValid;
			}
		}

		/// <summary>
		/// Gets a value indicating whether [has valid license current settings].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [has valid license current settings]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasValidLicensePMP {
			get {
				return GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey) !=
					ELicenseType.Unknown;
			}
		}

		/// <summary>
		/// Gets a value indicating whether [has to upgrade].
		/// </summary>
		/// <value><c>true</c> if [has to upgrade]; otherwise, <c>false</c>.</value>
		public static bool HasToUpgrade {
			get {
				ELicenseType t = GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);
				return (t == ELicenseType.PMPV24 ||
					t == ELicenseType.PMPV20 ||
					t == ELicenseType.PMPV32 ||
					t == ELicenseType.BundleV4);
			}
		}

		public static bool CanRemoveWatermarks {
			get {
				// Any one of the three registrations is enough.
				return (HasValidLicensePMP ||
					HasRegisteredEssentialsVersion ||
					HasRegisteredToneMappingPlugin);
			}
		}

		/// <summary>
		/// Gets a value indicating whether [has previous version license].
		/// </summary>
		/// <value>
		/// 	<c>true</c> if [has previous version license]; otherwise, <c>false</c>.
		/// </value>
		public static bool HasPreviousVersionLicense {
			get {
				ELicenseType licenseType = GetQuarevelProLicenseType(RegistryAccess.RegistrationUserID, RegistryAccess.RegistrationKey);

				return (licenseType == ELicenseType.BundleV4 ||
					licenseType == ELicenseType.PMPV32 ||
					licenseType == ELicenseType.PMPV24 ||
					licenseType == ELicenseType.PMPV20);
			}
		}

		public static bool UnregisteredVersion() {
			// Only Pro5 and Pro6 keys count. Older license types report as unregistered here.
			return ((!HasRegisteredCurrentVersion));
		}

		public static bool UnregisteredVersion(EProductType productType) {
			// Plugins accept bundle or plugin registrations instead of the Pro5/Pro6 check.
			if (productType == EProductType.Plugin)
				return !IsRegisteredForToneMappingPlugin;
			else
				return UnregisteredVersion();
		}
	}
}
