/*
 * Tests fileboxes end to end on one fixture. The constructor seeds a domain with two users, three
 * fileboxes, a download grant on one of the second user's fileboxes and a subfolder, and each test
 * reads them back through UserFilebox and FileboxFolder. The tests cover listing own, shared and
 * guest-subscribed fileboxes, folder lookup and name checks. They also cover storing a file in the
 * data file group, with the filebox's size and count updated, and the user's space totals. xUnit
 * builds the class anew for each test, so every test gets fresh users and fileboxes.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Filebox;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class FileboxTests
	{
		// kim makes "Projects" (folders Projects > Docs); lee makes "Shared", which kim may download
		// from, and "Private". Each user also has the two fileboxes CreateUser makes.
		private readonly Guid _kim, _lee, _projects, _shared, _private, _root, _docs;

		public FileboxTests()
		{
			// The file groups must exist before any file is added, since AddFile stores into the
			// data group.
			TestData.AddFileGroups();
			Guid domain = TestData.CreateDomain();
			_kim = TestData.CreateUser(domain, "kim");
			_lee = TestData.CreateUser(domain, "lee");
			// The first filebox allows guests with download access; the other two refuse guests.
			new UserFilebox(_kim).CreateMyFilebox("Projects", "kim's", new GuestInfo(true, "pw", Filebox.RsAccessFlag.Download));
			new UserFilebox(_lee).CreateMyFilebox("Shared", "", new GuestInfo(false, "", Filebox.RsAccessFlag.None));
			new UserFilebox(_lee).CreateMyFilebox("Private", "", new GuestInfo(false, "", Filebox.RsAccessFlag.None));
			_projects = FileboxId(_kim, "Projects");
			_shared = FileboxId(_lee, "Shared");
			_private = FileboxId(_lee, "Private");
			// A new filebox comes with its root folder.
			_root = (Guid)TestData.Scalar("SELECT fd_id FROM dbo.McFileboxFolder WHERE fb_id = @p0 AND fd_parent = @p1", _projects, Guid.Empty);
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// This grant is what later puts the second user's filebox in the first user's
				// ShareFileboxes.
				Mcsp.McResourceDomainUserInsert(conn, null, _kim, _shared, (int)Filebox.RsAccessFlag.Download);
				// Docs goes under the root, giving the two-level tree that the folder lookups use.
				_docs = Mcsp.McFileboxFolderInsert(conn, null, _projects, "Docs", _root);
			}
		}

		private static Guid FileboxId(Guid owner, string name)
		{
			// The cast assumes exactly such a row exists.
			return (Guid)TestData.Scalar("SELECT fb_id FROM dbo.McRsFilebox WHERE fb_owner_id = @p0 AND fb_name = @p1", owner, name);
		}

		[Fact]
		public void UserFileboxListsOwnAndSharedFileboxesFindsFoldersAndKeepsGuestSubscriptions()
		{
			UserFilebox boxes = new UserFilebox(_kim);

			// Three own fileboxes: the two CreateUser makes plus the one from the fixture.
			Assert.Equal(3, boxes.MyFileboxes.Length);
			Assert.Contains(_projects, boxes.MyFileboxes.Select(f => f.ID));
			// Only the granted filebox counts as shared; the owner's other filebox is absent.
			Assert.Equal(new[] { _shared }, boxes.ShareFileboxes.Select(f => f.ID));
			Filebox projects = boxes.MyFileboxes.Single(f => f.ID == _projects);
			// A new filebox starts with zero used space and zero files, -1 as allowed space and
			// full access for its owner; its root folder is named after the filebox and already
			// holds Docs.
			Assert.Equal(new object[] { "Projects", "kim's", 0L, 0, -1L, Filebox.RsAccessFlag.All, Mcsp.ResourceType.User, "Projects", "Docs" },
				new object[] { projects.Name, projects.Description, projects.SpaceUsed, projects.FileCount, projects.SpaceAllowed, projects.AccessFlag,
					projects.ResourceType, projects.RootFolder.Name, projects.RootFolder.SubFolders[0].Name });
			// FindFolder returns the very folder objects held in the filebox tree, and each folder
			// links back to its filebox.
			Assert.Same(projects.RootFolder, boxes.FindFolder(_root));
			Assert.Same(projects, boxes.FindFolder(_root).RelatedFilebox);
			Assert.Equal(_docs, boxes.FindFolder(_docs).ID);
			Assert.Null(boxes.FindFolder(Guid.NewGuid()));
			// Guest settings are stored as given: the permit as 1, the password as passed and the
			// access flag as its integer value, while the owner's own grant row holds 0x0FFFFFFF.
			Assert.Equal(new object[] { "kim's", 1, "pw", (int)Filebox.RsAccessFlag.Download, 0x0FFFFFFF },
				new object[] { TestData.Scalar("SELECT fb_desc FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects),
					TestData.Scalar("SELECT fb_guestPermit FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects),
					TestData.Scalar("SELECT fb_guestPwd FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects),
					TestData.Scalar("SELECT fb_guestAccess FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects),
					TestData.Scalar("SELECT accessFlag FROM dbo.McResourceDomainUser WHERE du_id = @p0 AND resourceId = @p1", _kim, _projects) });

			// Subscriptions are stored, not only held in memory: a fresh UserFilebox reads one
			// back, and after Unsubscribe a fresh one finds none.
			boxes.Subscribe(new GuestSubscribe(_private, "Lee's private", "secret"));
			GuestSubscribe guest = new UserFilebox(_kim).GuestSubscribe.Single();
			Assert.Equal(new object[] { _private, "Lee's private", "secret" }, new object[] { guest.FileboxID, guest.Name, guest.Password });
			boxes.Unsubscribe(_private);
			Assert.Empty(new UserFilebox(_kim).GuestSubscribe);
		}

		[Fact]
		public void CreateMyFileboxRefusesNamesWithPathCharacters()
		{
			UserFilebox boxes = new UserFilebox(_kim);
			GuestInfo noGuests = new GuestInfo(false, "", Filebox.RsAccessFlag.None);

			// Each name holds a character not allowed in file names and must throw
			// InvalidNameException, while spaces, parentheses and digits pass.
			foreach (string name in new[] { "a/b", "a\\b", "Q3: plans", "what?", "<x>", "a|b", "a*", "\"a\"" })
				Assert.Throws<InvalidNameException>(() => boxes.CreateMyFilebox(name, "", noGuests));
			boxes.CreateMyFilebox("Q3 plans (2027)", "", noGuests);

			// Four fileboxes means the three from setup plus the one valid name, so none of the
			// refused names was stored.
			Assert.Equal(4, new UserFilebox(_kim).MyFileboxes.Length);
		}

		[Fact]
		public void AddFileStoresTheFileInTheDataFileGroupAndCountsIt()
		{
			string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mbox");
			File.WriteAllText(src, "From kim\nhello\n");
			FileboxFile file = new FileboxFile { Name = "import.mbox", Size = new FileInfo(src).Length, Description = "", Creator = "kim@example.test", CreateTime = DateTime.UtcNow };

			// Passing Guid.Empty as the group lets AddFile pick the data file group, as the stored
			// fg_id below shows.
			Guid fileId = new FileboxFolder(_docs).AddFile(file, src, Guid.Empty);

			// Stored files follow the data-folder layout, with a .dat file named by the new file
			// id.
			string stored = string.Format("{0}/data\\{1:d4}\\{2}.dat", TestData.Store, McspUtil.GetHashValueFromGuid(fileId), fileId);
			Assert.Equal("From kim\nhello\n", File.ReadAllText(stored));
			// AddFile copies the source and leaves the original in place.
			Assert.True(File.Exists(src));
			Assert.Equal(new object[] { "import.mbox", _docs, TestData.DataGroup, "kim@example.test" },
				new object[] { TestData.Scalar("SELECT fl_name FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId),
					TestData.Scalar("SELECT fd_id FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId),
					TestData.Scalar("SELECT fg_id FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId),
					TestData.Scalar("SELECT fl_creator FROM dbo.McFileboxFile WHERE fl_id = @p0", fileId) });
			// The text is 15 bytes, so used size grows by the file's size, and both totals are
			// kept on the filebox even though the file went into its Docs folder.
			Assert.Equal(15L, TestData.Scalar("SELECT fb_usedSize FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects));
			Assert.Equal(1, TestData.Scalar("SELECT fb_fileNum FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects));
			// A missing source throws FileNotFoundException, and the unchanged count shows that
			// nothing was recorded.
			Assert.Throws<FileNotFoundException>(() => new FileboxFolder(_docs).AddFile(file, src + ".gone", TestData.DataGroup));
			Assert.Equal(1, TestData.Scalar("SELECT fb_fileNum FROM dbo.McRsFilebox WHERE fb_id = @p0", _projects));

			// what Mail.MailboxFolder.RegisterImport (out of the build) registers after AddFile
			Guid mailFolder = Guid.NewGuid();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// The import row links a mail address and mail folder to the stored file id.
				Mcsp.McMailboxImportInsert(conn, null, "kim@example.test", mailFolder, "Archive", fileId, 0);
			}
			Assert.Equal(fileId, TestData.Scalar("SELECT fl_id FROM dbo.McMailboxImport WHERE md_id = @p0 AND md_name = 'Archive' AND mi_mailAddr = 'kim@example.test'", mailFolder));
		}

		[Fact]
		public void SubscribeFileboxesListsTheFileboxesSubscribedAsGuest()
		{
			UserFilebox boxes = new UserFilebox(_kim);
			boxes.Subscribe(new GuestSubscribe(_private, "Lee's private", "secret"));

			Assert.Equal(new[] { _private }, new UserFilebox(_kim).SubscribeFileboxes.Select(f => f.ID));
		}

		[Fact]
		public void SpaceAllowedAndUsedComeFromTheUserAndHisFileboxes()
		{
			string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			File.WriteAllText(src, "12345");
			new FileboxFolder(_docs).AddFile(new FileboxFile { Name = "five", Size = 5 }, src, Guid.Empty);
			UserFilebox boxes = new UserFilebox(_kim);

			// SpaceAllowed comes from the user's record, here 1L << 20 = 1,048,576 bytes.
			Assert.Equal(1L << 20, boxes.SpaceAllowed);
			// SpaceUsed totals the user's fileboxes, which here hold the one 5-byte file.
			Assert.Equal(5L, boxes.SpaceUsed);
		}
	}
}
