using AldeFen;
using Microsoft.Win32;
using Quarevel.Misc;
using Xunit;

namespace AldeFen.Tests
{
	public class RegistrationControllerTests
	{
		[Theory]
		[InlineData(null, "ABCD-EFGH-JKLM-NPQR")]
		[InlineData("user@example.org", "ABCD-EFGH-JKLM-NPQR")]
		[InlineData(null, "ABCD-EFGH-JKLM-NPQR-STUV")]
		[InlineData("user@example.org", "abcdefghjklmnpqrstuv")]
		public void MadeUpKeysAreRefused(string userId, string key)
		{
			Assert.Equal(RegistrationController.ELicenseType.Unknown, RegistrationController.GetQuarevelProLicenseType(userId, key));
			Assert.False(RegistrationController.IsQuarevelEssentialsLicense(key));
		}

		[Fact]
		public void KeyFromThePreferencesIsRefusedAndTheWatermarkStays()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryAccess.PreferencesKey))
			{
				key.SetValue("RegistrationKey", "ABCD-EFGH-JKLM-NPQR-STUV");
				key.SetValue("RegistrationUserID", "user@example.org");
				try
				{
					Assert.Equal("ABCD-EFGH-JKLM-NPQR-STUV", RegistryAccess.RegistrationKey);
					Assert.False(RegistrationController.HasValidLicensePMP);
					Assert.False(RegistrationController.CanRemoveWatermarks);
					Assert.True(RegistrationController.UnregisteredVersion());
					Assert.True(RegistrationController.UnregisteredVersion(EProductType.Plugin));
				}
				finally
				{
					key.DeleteValue("RegistrationKey");
					key.DeleteValue("RegistrationUserID");
				}
			}
		}
	}
}
