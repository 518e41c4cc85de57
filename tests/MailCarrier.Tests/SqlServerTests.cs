/*
 * Runs Mcsp's stored-procedure wrappers against the database in GlobalConfig.ConnString and checks
 * Attachment's MIME lookups both ways. Each database test opens its own connection, and later
 * checks read through TestData.Scalar on a separate one.
 */
using System;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Mail;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class SqlServerTests
	{
		[Fact]
		public void OutParametersComeBackAndARollbackUndoesTheWrappersWork()
		{
			// A fresh key per run, so no config row from another run is touched.
			string key = "Test" + Guid.NewGuid().ToString("N");
			// Declared outside the using so the rollback can be checked after the connection is
			// disposed.
			Guid domainId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.McGlobalConfigUpdate(conn, key, "42");
				string value;
				Mcsp.McGlobalConfigGetValue(conn, key, out value);
				Assert.Equal("42", value);

				SqlTransaction tran = conn.BeginTransaction();
				domainId = Mcsp.McDomainInsert(conn, tran, "rolled-back.test", "");
				tran.Rollback();
			}
			// Read on a new connection: zero rows means the insert ran inside tran and the
			// rollback undid it.
			Assert.Equal(0, TestData.Scalar("SELECT COUNT(*) FROM dbo.McDomain WHERE dm_id = @p0", domainId));
		}

		[Fact]
		public void AFailedSearchLeavesItsConnectionUsable()
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// The filter names a column that does not exist, so the server raises; the next
				// call on the same connection must still succeed.
				Assert.Throws<SqlException>(() => Mcsp.McMailboxMsgSelectPage(conn, Guid.NewGuid(), 1, 10, "mm_rsTime", "(no_such_column = 1)"));
				// The first cell of the first table is 0 for a random mailbox id that holds no
				// message.
				Assert.Equal(0, Mcsp.McMailboxMsgSelectPage(conn, Guid.NewGuid(), 1, 10, "mm_rsTime", "").Tables[0].Rows[0][0]);
			}
		}

		[Fact]
		public void AttachmentTypesComeFromTheMimeMap()
		{
			// ".PDF" in capitals still maps to application/pdf, and an unknown extension falls
			// back to application/octet-stream.
			Assert.Equal("application/pdf", Attachment.GetContentTypeByFileName("Report.PDF"));
			Assert.Equal("application/octet-stream", Attachment.GetContentTypeByFileName("notes.unknownext"));
			// The extension comes from the content type, not from the file name's ".bin", and an
			// unknown type gives "".
			Assert.Equal(".pdf", new Attachment("a.bin", "/tmp/a.bin", "application/pdf").GetExtension());
			Assert.Equal("", new Attachment("a.bin", "/tmp/a.bin", "application/x-unknown").GetExtension());
		}
	}
}
