/*
 * Checks the two deny-list filters against one shared list. Entries are split on semicolons, may
 * carry spaces or be empty, and are single addresses, address/mask pairs, a~b ranges or prefix
 * lengths. IpFilter2 honors every form; IpFilter skips ranges but matches IPv4-mapped IPv6 input.
 */
using TORVINIA.MailCarrier.AuxLib;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class IpFilterTests
	{
		/// <summary>
		/// The range crosses an octet boundary, from .0.250 to .1.5, so it must be compared as
		/// whole addresses, not octet by octet.
		/// </summary>
		private const string List = " 10.0.0.7;192.168.1.0/255.255.255.0 ;; 10.1.0.250~10.1.1.5; 172.16.0.0/12";

		[Theory]
		[InlineData("10.0.0.7", false)]
		[InlineData("192.168.1.0", false)]
		[InlineData("192.168.1.255", false)]
		[InlineData("10.1.0.250", false)]
		[InlineData("10.1.1.0", false)]
		[InlineData("10.1.1.5", false)]
		[InlineData("10.0.0.8", true)]
		[InlineData("192.168.2.1", true)]
		[InlineData("10.1.0.249", true)]
		[InlineData("10.1.1.6", true)]
		[InlineData("172.31.255.255", false)]
		[InlineData("172.32.0.0", true)]
		public void IpFilter2DeniesListedAddressesMasksAndRanges(string ip, bool pass)
		{
			Assert.Equal(pass, new IpFilter2(List).Pass(ip));
		}

		[Theory]
		[InlineData("10.0.0.7", false)]
		[InlineData("192.168.1.0", false)]
		[InlineData("192.168.1.255", false)]
		[InlineData("10.0.0.8", true)]
		[InlineData("192.168.2.1", true)]
		[InlineData("10.1.1.0", true)]
		[InlineData("172.31.255.255", false)]
		[InlineData("172.32.0.0", true)]
		[InlineData("::ffff:10.0.0.7", false)]
		public void IpFilterDeniesListedAddressesAndMasksAndSkipsRanges(string ip, bool pass)
		{
			Assert.Equal(pass, new IpFilter(List).Pass(ip));
		}

		[Fact]
		public void IpFilter2TakesAddedEntriesAndOverlapsAndSkipsBadOnes()
		{
			IpFilter2 filter = new IpFilter2("bad; 1.2.3.4/bad; 10.0.0.0~10.255.255.255; 10.5.0.0; 20.0.0.9~20.0.0.1");
			Assert.False(filter.Pass("10.5.0.0"));
			Assert.False(filter.Pass("10.6.0.0"));
			Assert.True(filter.Pass("20.0.0.5"));
			Assert.True(filter.Pass("1.2.3.4"));

			filter.AddIp("11.0.0.1");
			filter.AddIp("12.0.0.0", "255.255.0.0");
			filter.AddIpRange("20.0.0.1", "20.0.0.9");
			Assert.False(filter.Pass("11.0.0.1"));
			Assert.False(filter.Pass("12.0.200.3"));
			Assert.False(filter.Pass("20.0.0.5"));
			Assert.True(filter.Pass("12.1.0.0"));
			// An empty list passes everything, and a zero mask denies every address.
			Assert.True(new IpFilter2("").Pass("10.0.0.7"));
			Assert.False(new IpFilter2("0.0.0.0/0.0.0.0").Pass("255.255.255.255"));
		}
	}
}
