using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;
using Compare = TORVINIA.MailCarrier.AuxLib.ArchiveClient.SearchItem.Compare;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>The archive server stand-in over a folder of three messages made by AuxMailMaker.</summary>
	public sealed class ArchiveServer : IDisposable
	{
		/// <summary>
		/// A new folder per fixture, so runs do not share stored messages.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "mailcarrier-archive-" + Guid.NewGuid().ToString("N"));
		public readonly int Port = StandIn.FreePort();
		private readonly StandIn _server;

		public ArchiveServer()
		{
			Directory.CreateDirectory(Folder);
			Store("park@example.test", "kim@example.test", "Quarterly report", "<p>Sales <b>rose</b> by 4%</p>");
			Store("kim@example.test", "park@example.test", "Re: Quarterly report", "<p>Thanks, well done</p>");
			Store("lee@example.test", "choi@example.test", "Lunch", "<p>Noodles at noon?</p>");
			_server = new StandIn("ArchiveServer", Port.ToString(), Folder);
		}

		private void Store(string from, string to, string subject, string body)
		{
			AuxMailMaker maker = new AuxMailMaker(false);
			maker.FromAddress = from;
			maker.To.Add(new AuxRcpt(to, ""));
			maker.Subject = subject;
			maker.BodyFormat = AuxMailMaker.BodyFormatType.Html;
			maker.Body = body;
			int size = 0;
			// Each message is named by a new GUID, which the licence test parses back as the
			// message id.
			Assert.True(maker.CreateSaveMsg(Path.Combine(Folder, Guid.NewGuid() + ".eml"), ref size));
		}

		public void Dispose()
		{
			_server.Dispose();
			// The recursive delete removes the stored .eml files along with the folder.
			Directory.Delete(Folder, true);
		}
	}

	public class ArchiveClientTests : IClassFixture<ArchiveServer>
	{
		private readonly ArchiveServer _server;

		public ArchiveClientTests(ArchiveServer server)
		{
			_server = server;
		}

		private string[] Search(string mailbox, int max, params ArchiveClient.SearchItem[] items)
		{
			ArchiveClient.SearchQuery query = new ArchiveClient.SearchQuery();
			query.AddRange(items);
			ArchiveClient client = new ArchiveClient("127.0.0.1", _server.Port);
			string xml;
			// The error code is the assertion message, so a failed search shows why it failed.
			Assert.True(client.Search(Guid.NewGuid(), mailbox, max, query, out xml), client.LastErrorCode.ToString());
			// Sorting the subjects lets results compare by content rather than by server order.
			return XElement.Parse(xml).Elements("record").Select(r => (string)r.Attribute("subject")).OrderBy(s => s).ToArray();
		}

		private static ArchiveClient.SearchItem Item(string field, string value, Compare compare)
		{
			return new ArchiveClient.SearchItem(field, value, compare);
		}

		[Fact]
		public void SearchFindsArchivedMessagesBySubject()
		{
			Assert.Equal(new[] { "Quarterly report", "Re: Quarterly report" }, Search("", 10, Item("subject", "quarterly", Compare.SUBSTR)));
		}

		[Fact]
		public void SearchTakesFieldsOperatorsMailboxAndMaxCount()
		{
			string yesterday = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");
			// EXACT on the sender matches despite the different case, and SUBSTR on the recipient
			// finds part of the address.
			Assert.Equal(new[] { "Quarterly report" }, Search("", 10, Item("from", "PARK@example.test", Compare.EXACT)));
			Assert.Equal(new[] { "Lunch" }, Search("", 10, Item("to", "choi", Compare.SUBSTR)));
			// The body search matches across HTML tags: 'sales rose' is found though 'rose' is in
			// bold.
			Assert.Equal(new[] { "Quarterly report" }, Search("", 10, Item("body", "sales rose", Compare.SUBSTR)));
			// All three messages were stored today, so all are after yesterday and none are
			// before.
			Assert.Equal(3, Search("", 10, Item("date", yesterday, Compare.GT)).Length);
			Assert.Empty(Search("", 10, Item("date", yesterday, Compare.LT)));
			// The items are combined: only the reply has 'report' in its subject and 'kim' in its
			// sender.
			Assert.Equal(new[] { "Re: Quarterly report" }, Search("", 10, Item("subject", "report", Compare.SUBSTR), Item("from", "kim", Compare.SUBSTR)));
			// With no items, the mailbox limits results to its two messages, and a max count of 1
			// returns a single record.
			Assert.Equal(new[] { "Quarterly report", "Re: Quarterly report" }, Search("kim@example.test", 10));
			Assert.Single(Search("", 1));
			// EXACT on the subject needs the whole subject, so 'quarterly' matches nothing.
			Assert.Empty(Search("", 10, Item("subject", "quarterly", Compare.EXACT)));
		}

		[Fact]
		public void FailedRequestsSetLastErrorCode()
		{
			ArchiveClient.SearchQuery query = new ArchiveClient.SearchQuery();
			// The server rejects the size field, so Search fails with InvalidParameter and an
			// empty xml.
			query.Add(Item("size", "1", Compare.GT));
			ArchiveClient client = new ArchiveClient("127.0.0.1", _server.Port);
			string xml;
			Assert.False(client.Search(Guid.NewGuid(), "", 10, query, out xml));
			Assert.Equal(ArchiveClient.ReturnCode.InvalidParameter, client.LastErrorCode);
			Assert.Equal("", xml);

			// No server listens on a fresh free port, so GetStat fails with NetworkError.
			client = new ArchiveClient("127.0.0.1", StandIn.FreePort());
			Assert.False(client.GetStat(new ArchiveClient.StatInfo()));
			Assert.Equal(ArchiveClient.ReturnCode.NetworkError, client.LastErrorCode);
		}

		[Fact]
		public void GetLogListPagesTheSearchesNewestFirst()
		{
			Search("first@example.test", 10);
			Search("second@example.test", 10);
			ArchiveClient client = new ArchiveClient("127.0.0.1", _server.Port);
			string xml;
			// GetLogList takes a starting index and a page size: index 0 gives the newest search
			// and index 1 the one before it.
			Assert.True(client.GetLogList(0, 1, out xml));
			XElement page = XElement.Parse(xml);
			// Other tests search through the same server, so only a lower bound on total holds.
			Assert.True((int)page.Attribute("total") >= 2);
			Assert.Equal("second@example.test", (string)page.Element("log").Attribute("mailbox"));
			Assert.True(client.GetLogList(1, 1, out xml));
			Assert.Equal("first@example.test", (string)XElement.Parse(xml).Element("log").Attribute("mailbox"));
		}

		[Fact]
		public void GetStatReportsTheArchiveSize()
		{
			ArchiveClient.StatInfo info = new ArchiveClient.StatInfo();
			// The field is set to -1 first, so the assertion of 0 shows that GetStat wrote it.
			info.DBAvailable = -1;
			ArchiveClient client = new ArchiveClient("127.0.0.1", _server.Port);
			Assert.True(client.GetStat(info));
			// Both sizes must equal the total bytes of the message files in the folder.
			long size = Directory.GetFiles(_server.Folder).Sum(f => new FileInfo(f).Length);
			Assert.Equal(size, info.DBFilesize);
			Assert.Equal(size, info.DBDatasize);
			Assert.Equal(0, info.DBAvailable);
			Assert.Equal(1u, info.DBVersion);
			Assert.True(info.DBDisktotal >= info.DBDiskfree && info.DBDiskfree > 0);
		}

		[Fact]
		public void GetMessageRefusesWithoutALicenceKey()
		{
			// Both licence checks are reset before the message is requested.
			LicenseCheck.Reset();
			MaintenanceLicenseCheck.Reset();
			ArchiveClient client = new ArchiveClient("127.0.0.1", _server.Port);
			// The message id is the file name that Store wrote.
			Guid msgId = Guid.Parse(Path.GetFileNameWithoutExtension(Directory.GetFiles(_server.Folder)[0]));
			byte[] data;
			Assert.False(client.GetMessage(Guid.NewGuid(), "", msgId, "127.0.0.1", "admin", "view", out data));
			// On refusal the data is null and the error code is LicenseExpired.
			Assert.Null(data);
			Assert.Equal(ArchiveClient.ReturnCode.LicenseExpired, client.LastErrorCode);
		}
	}
}
