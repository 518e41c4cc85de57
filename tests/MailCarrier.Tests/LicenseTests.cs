/*
 * Checks License with no usable key: keys that fail to decode, a database with no stored key, and
 * activation calls whose return codes the tests pin.
 */
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class LicenseTests
	{
		/// <summary>
		/// Both an empty key and a key shaped like a real one but not decoding must be invalid for
		/// both lookups.
		/// </summary>
		[Theory]
		[InlineData("")]
		[InlineData("ABCDE-FGHIJ-KLMNO-PQRST-U")]
		public void GetLicenseInfoRefusesAKeyThatDoesNotDecode(string key)
		{
			// A null connection string is enough for these calls on a key alone.
			License license = new License(null);
			Assert.False(license.GetLicenseInfo(key).Valid);
			Assert.False(license.GetMaintenanceLicenseInfo(key).Valid);
		}

		[Fact]
		public void WithNoKeyStoredTheLicenceGrantsNothing()
		{
			// Even with a user in the database, no stored key means no licence kind, zero counts
			// and no valid user licence.
			TestData.CreateUser(TestData.CreateDomain(), "frank");
			License license = new License(GlobalConfig.ConnString);
			License.LicenseSummary summary = license.GetLicenseSummary();
			Assert.False(summary.IsTrial || summary.IsFreeKey || summary.IsPermanent || summary.IsExpress);
			Assert.Equal(0, summary[License.USER_PERMANENT]);
			Assert.Equal(0, summary[License.USER_LEASE]);
			Assert.False(license.GetMaintenanceLicenseInfo().Valid);
			Assert.False(license.IsValidUserLicense());
		}

		[Fact]
		public void ActivationWithoutALicenceServerEndsInTheCodesOwnAnswer()
		{
			License license = new License(null);
			// The expected codes differ: 2 from Activation and 1 from FreeActivation.
			Assert.Equal(2, license.Activation("ABCDEFGHIJKLMNOPQRSTU", "7.0"));
			Assert.Equal(1, license.FreeActivation("ABCDEFGHIJKLMNOPQRSTU", "7.0"));
		}
	}
}
