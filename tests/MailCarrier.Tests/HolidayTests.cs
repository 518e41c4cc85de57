/*
 * Seeds holidays for one domain and checks lookups by date. Yearly entries repeat every year,
 * lunar entries are converted to their solar day each year, and one-year entries match only their
 * year. Entries are kept apart by culture and by domain.
 */
using System;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Calendar;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class HolidayTests
	{
		[Fact]
		public void SolarLunarAndOneYearHolidaysOfTheDomainAndCulture()
		{
			Guid domainId = TestData.CreateDomain();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Arguments after the domain, as the asserts bear out: kind (1 yearly, 2 one year
				// only), year, month, day, name, lunar flag, day-off flag and culture.
				Mcsp.McHolidayInsert(conn, domainId, 1, 0, 3, 1, "Independence Movement Day", 0, 1, "ko");
				Mcsp.McHolidayInsert(conn, domainId, 1, 0, 8, 15, "Chuseok", 1, 1, "ko");
				Mcsp.McHolidayInsert(conn, domainId, 1, 0, 4, 8, "Buddha's Birthday", 1, 1, "ko");
				Mcsp.McHolidayInsert(conn, domainId, 2, 2030, 6, 3, "Local elections", 0, 0, "ko");
				Mcsp.McHolidayInsert(conn, domainId, 1, 0, 1, 1, "Ganjitsu", 0, 1, "ja");
			}

			Holiday korea = new Holiday(domainId, "");	// "" is Korean
			string name;
			bool dayoff;
			// The afternoon time still matches, so only the date part is compared.
			Assert.True(korea.IsHoliday(new DateTime(2030, 3, 1, 15, 0, 0), out name, out dayoff));
			Assert.Equal("Independence Movement Day", name);
			Assert.True(dayoff);
			Assert.Equal("Chuseok", korea.GetHolidayName(new DateTime(2030, 9, 12)));		// lunar 8/15
			Assert.Equal("Buddha's Birthday", korea.GetHolidayName(new DateTime(2023, 5, 27)));	// lunar 4/8 after the leap 2nd month
			Assert.True(korea.IsHoliday(new DateTime(2030, 6, 3), out name, out dayoff));
			Assert.Equal("Local elections", name);
			Assert.False(dayoff);
			// The one-year entry does not recur the next year, and a miss sets name to the empty
			// string.
			Assert.False(korea.IsHoliday(new DateTime(2031, 6, 3), out name, out dayoff));
			Assert.Equal("", name);
			// The Japanese entry is not seen by the Korean lookup.
			Assert.Equal("", korea.GetHolidayName(new DateTime(2030, 1, 1)));
			Assert.Equal("Ganjitsu", new Holiday(domainId, "ja").GetHolidayName(new DateTime(2030, 1, 1)));
			// Holidays are per domain: a fresh domain has none, even for the same culture.
			Assert.Equal("", new Holiday(TestData.CreateDomain(), "ko").GetHolidayName(new DateTime(2030, 3, 1)));
		}
	}
}
