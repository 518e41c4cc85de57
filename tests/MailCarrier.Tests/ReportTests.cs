/*
 * Checks the traffic report queries. Log rows are written straight into the four log tables, and
 * each report, flattened by Rows, is compared with an expected string. Every query takes a begin
 * and an end and runs on one open connection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Traffic reports (StgBase.McspReport) over log rows as the mail servers write them.</summary>
	public class ReportTests
	{
		/// <summary>The rows of the report, a row "key,key,...,count,size", days as MM-dd.</summary>
		private static string Rows(DataSet report)
		{
			// Rows are joined by spaces and columns by commas, with dates cut to month and day. A
			// daily row for the first day with count 2 and size 120 becomes "MM-dd,2,120".
			return string.Join(" ", report.Tables[0].Rows.Cast<DataRow>().Select(r =>
				string.Join(",", r.ItemArray.Select(v => v is DateTime day ? day.ToString("MM-dd") : v))));
		}

		[Fact]
		public void SumsByDayDomainIpAndUserOnlyInTheRange()
		{
			// Two days, two domains; the last row is a day after the range.
			DateTime begin = new DateTime(2031, 3, 1), end = new DateTime(2031, 3, 2, 23, 59, 59);
			// Hours 9 and 10 fall on the first day and hour 33 on the second; end plus 9 hours is
			// past the range. So day one sums 2 rows and 120 bytes, day two 1 row and 3 bytes, and
			// the 4000-byte row never counts.
			DateTime[] at = { begin.AddHours(9), begin.AddHours(10), begin.AddHours(33), end.AddHours(9) };
			string[] domain = { "a.test", "b.test", "a.test", "a.test" };
			int[] size = { 100, 20, 3, 4000 };
			for (int i = 0; i < 4; i++)
			{
				TestData.Scalar("INSERT INTO dbo.McImapLog VALUES (@p0, @p1, @p2)", at[i], domain[i], size[i]);
				TestData.Scalar("INSERT INTO dbo.McPop3Log VALUES (@p0, @p1, @p2)", at[i], domain[i], size[i]);
				// Row 1 has no authenticated user, so the auth sums see only rows 0 and 2 (100 + 3
				// = 103). The IP ends cycle 1, 2, 3, 1 through i % 3 + 1.
				TestData.Scalar("INSERT INTO dbo.McSmtprLog VALUES (@p0, @p1, @p2, @p3, @p4)", at[i], domain[i],
					"10.0.0." + (i % 3 + 1), i == 1 ? (object)DBNull.Value : "kim@a.test", size[i]);
				// i % 2 * 550 gives code 0 for even rows and 550 for odd ones, so the only error
				// in range is row 1 (to.b.test, 20 bytes).
				TestData.Scalar("INSERT INTO dbo.McSmtpsLog VALUES (@p0, @p1, @p2, @p3, @p4)", at[i], domain[i], "to." + domain[i], i % 2 * 550, size[i]);
			}

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				foreach (DataSet daily in new[] { McspReport.McImapLogSelectDailySum(conn, begin, end), McspReport.McPop3LogSelectDailySum(conn, begin, end),
					McspReport.McSmtprLogSelectDailySum(conn, begin, end), McspReport.McSmtpsLogSelectDailySum(conn, begin, end) })
					Assert.Equal("03-01,2,120 03-02,1,3", Rows(daily));
				foreach (DataSet byDomain in new[] { McspReport.McImapLogSelectDomainSum(conn, begin, end), McspReport.McPop3LogSelectDomainSum(conn, begin, end),
					McspReport.McSmtprLogSelectDomainSum(conn, begin, end), McspReport.McSmtpsLogSelectFromDomainSum(conn, begin, end) })
					Assert.Equal("a.test,2,103 b.test,1,20", Rows(byDomain));
				Assert.Equal("to.a.test,2,103 to.b.test,1,20", Rows(McspReport.McSmtpsLogSelectDomainSum(conn, begin, end)));
				Assert.Equal("to.b.test,550,1,20", Rows(McspReport.McSmtpsLogSelectErrorDomain(conn, begin, end)));
				Assert.Equal("10.0.0.1,1,100 10.0.0.2,1,20 10.0.0.3,1,3", Rows(McspReport.McSmtprLogSelectIpSum(conn, begin, end)));
				Assert.Equal("kim@a.test,2,103", Rows(McspReport.McSmtprLogSelectAuthSum(conn, begin, end)));
				Assert.Equal("kim@a.test,10.0.0.1,1,100 kim@a.test,10.0.0.3,1,3", Rows(McspReport.McSmtprLogSelectAuthSum2(conn, begin, end)));
			}
		}

		[Fact]
		public void ErrorDomainExSumsOnlyTheSenderRecipientAndCodeAsked()
		{
			DateTime day = new DateTime(2032, 1, 5);
			const string insert = "INSERT INTO dbo.McSmtpsLog VALUES (@p0, @p1, @p2, @p3, @p4)";
			TestData.Scalar(insert, day, "a.test", "x.test", 550, 10);
			TestData.Scalar(insert, day.AddHours(1), "a.test", "x.test", 550, 20);
			TestData.Scalar(insert, day, "b.test", "x.test", 550, 1);
			TestData.Scalar(insert, day, "a.test", "y.test", 550, 1);
			TestData.Scalar(insert, day, "a.test", "x.test", 421, 1);
			TestData.Scalar(insert, day.AddDays(1), "a.test", "x.test", 550, 1);

			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Of the six rows, only the two with sender a.test, recipient x.test and code 550
				// within the day match, giving 10 + 20 = 30. The others differ in sender,
				// recipient, code or day.
				Assert.Equal("x.test,550,2,30", Rows(McspReport.McSmtpsLogSelectErrorDomainEx(conn, day, day.AddHours(23), "a.test", "x.test", 550)));
			}
		}
	}
}
