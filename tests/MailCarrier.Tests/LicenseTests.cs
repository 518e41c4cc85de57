using TORVINIA.MailCarrier.AuxLib;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class LicenseTests
	{
		[Theory]
		[InlineData("")]
		[InlineData("ABCDE-FGHIJ-KLMNO-PQRST-U")]
		public void GetLicenseInfoRefusesAKeyThatDoesNotDecode(string key)
		{
			License license = new License(null);
			Assert.False(license.GetLicenseInfo(key).Valid);
			Assert.False(license.GetMaintenanceLicenseInfo(key).Valid);
		}
	}
}
