/*
 * Checks the web SDK's address-book code against a live database. ContactData writes folders and
 * contacts through the stored-procedure wrappers and reaches the internal CSV importer by
 * reflection, so setup never passes the licence check. ContactTests drives the public SDK for
 * listing, searching, renaming and removing folders, and for loading, merging, moving and grouping
 * contacts. It also covers pictures, CSV import and export, and favourites. Most tests make their
 * own domain and user, while the two theories share one user built once through the Lazy field
 * Lists.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.Contact;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;
using Flag = TORVINIA.MailCarrier.WebSDK.Contact.AddressBook.RsAccessFlag;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Contact test data, stored with the wrappers that AddressBookFolder's adding calls use
	/// below their licence check (McAddressBookFolderInsert, McAddressBookContactInsert), and the CSV
	/// import below its check (the internal ImportContacts, by reflection: no other way reaches it).</summary>
	static class ContactData
	{
		/// <summary>
		/// Root folder of the user's first own address book.
		/// </summary>
		public static Guid Root(Guid userId)
		{
			return new UserAddressBook(userId).MyAddressBooks[0].RootFolder.ID;
		}

		/// <summary>
		/// The parent folder is loaded first to find which book the new folder belongs to.
		/// </summary>
		public static Guid Folder(Guid parentId, string name)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				return Mcsp.McAddressBookFolderInsert(conn, null, new AddressBookFolder(parentId).AddressBookID, name, parentId);
			}
		}

		/// <summary>
		/// Other fields, Memo among them, stay as a new Contact leaves them.
		/// </summary>
		public static Contact Person(string display, string email, string company = "")
		{
			return new Contact { DisplayName = display, Email = email, JobCompany = company };
		}

		/// <summary>Stores the contact (type 2: a group) as AddContact does.</summary>
		public static Guid Add(Guid folderId, Contact c, int type = 1)
		{
			// Passed by ref because the wrapper requires it; its value is not used afterwards.
			SqlBinary pointer = new SqlBinary();
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// Title fills two columns and two columns get "". A null Memo becomes "", Email2
				// and Email3 go through GetSqlString, and a missing Birthday becomes SQL NULL.
				return Mcsp.McAddressBookContactInsert(conn, null, folderId, type, c.FirstName, c.LastName, c.MiddleName, c.DisplayName,
					c.Title, "", c.Email, c.HomeStreet, c.HomeCity, c.HomeZipcode, c.HomeState, c.HomeCountry, c.HomePhone, c.HomeFax,
					c.HomeMobile, c.HomeWebpage, c.JobStreet, c.JobCity, c.JobZipcode, c.JobState, c.JobCountry, c.JobWebpage, c.JobPhone,
					c.JobFax, "", c.JobCompany, c.Title, c.JobDepartment, c.JobOffice, c.Memo ?? "", McspUtil.GetSqlString(c.Email2),
					McspUtil.GetSqlString(c.Email3), c.Birthday.HasValue ? c.Birthday.Value : SqlDateTime.Null, ref pointer);
			}
		}

		public static int Import(string csvFile, Guid folderId, bool overwrite)
		{
			// ImportContacts is internal: it is created through its non-public constructor, and
			// its Import(string, Guid, bool) returns the number of contacts written.
			Type importer = typeof(Contact).Assembly.GetType("TORVINIA.MailCarrier.WebSDK.Contact.ImportContacts");
			return (int)importer.GetMethod("Import", new[] { typeof(string), typeof(Guid), typeof(bool) })
				.Invoke(Activator.CreateInstance(importer, true), new object[] { csvFile, folderId, overwrite });
		}

		public static string Csv(string text)
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
			// UTF8Encoding(true) makes WriteAllText write the UTF-8 byte-order mark ahead of the
			// text.
			File.WriteAllText(path, text, new UTF8Encoding(true));
			return path;
		}

		public static string Names(IEnumerable<Contact> contacts)
		{
			// Comma-joined display names in the order given; "" for no contacts.
			return string.Join(",", contacts.Select(c => c.DisplayName));
		}
	}

	/// <summary>Address books, folders, contacts, groups, CSV import/export and favourites
	/// (WebSDK.Contact).</summary>
	public class ContactTests
	{
		/// <summary>
		/// One user "lia" with Park, Kim and Choi in the root, all three favourites. It is built on
		/// first use and shared by both theories, and the folder-name theory only adds folders, so
		/// the contact lists stay at three.
		/// </summary>
		private static readonly Lazy<Guid> Lists = new Lazy<Guid>(() =>
		{
			Guid user = TestData.CreateUser(TestData.CreateDomain(), "lia"), root = ContactData.Root(user);
			Favorites favorites = new Favorites(user);
			foreach (Contact c in new[] { ContactData.Person("Park", "park@example.test", "Acme"), ContactData.Person("Kim", "kim@example.test"),
				ContactData.Person("Choi", "choi@example.test", "Acme") })
				favorites.AddContact(new Contact(ContactData.Add(root, c)));
			return user;
		});

		[Fact]
		public void UserAddressBookListsOwnAndSharedBooksAndOrganisationsAndSearchesThemAll()
		{
			Guid domainId = TestData.CreateDomain();
			Guid ann = TestData.CreateUser(domainId, "ann"), bob = TestData.CreateUser(domainId, "bob");
			AddressBook bobsBook = new UserAddressBook(bob).MyAddressBooks.Single();
			// orgId is a fresh id for the organisation row inserted by SQL below.
			Guid team = ContactData.Folder(bobsBook.RootFolder.ID, "Team"), orgId = Guid.NewGuid();
			ContactData.Add(team, ContactData.Person("Kim Minsu", "kim@example.test", "Acme"));
			ContactData.Add(ContactData.Root(ann), ContactData.Person("Lee Jia", "lee@example.test", "Kimchi 100%"));
			TestData.Scalar("INSERT INTO dbo.McRsOrganization (or_id, or_owner_id, or_name) VALUES (@p0, @p1, 'Acme')", orgId, domainId);
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// ann gets Read on bob's whole book and on the organisation; nothing else is
				// shared.
				Mcsp.McResourceDomainUserInsert(conn, null, ann, bobsBook.ID, (int)Flag.Read);
				Mcsp.McResourceDomainUserInsert(conn, null, ann, orgId, (int)Organization.RsAccessFlag.Read);
			}

			UserAddressBook books = new UserAddressBook(ann);
			AddressBook own = Assert.Single(books.MyAddressBooks), shared = Assert.Single(books.ShareAddressBooks);
			// The own book carries All and the default name on both the book and its root; the
			// shared book carries Read and shows bob's Team folder.
			Assert.Equal(new object[] { "개인 주소록", Flag.All, "개인 주소록", bobsBook.ID, Flag.Read, "Team" },
				new object[] { own.Name, own.AccessFlag, own.RootFolder.Name, shared.ID, shared.AccessFlag, shared.RootFolder.SubFolders.Single().Name });
			// FindFolder reaches into shared books too, and returns null for an unknown id.
			Assert.Equal(team, books.FindFolder(team).ID);
			Assert.Null(books.FindFolder(Guid.NewGuid()));
			Organization org = Assert.Single(books.Organizations);
			Assert.Equal(new object[] { orgId, "Acme", Organization.RsAccessFlag.Read }, new object[] { org.ID, org.Name, org.AccessFlag });

			// The first criterion does not look at company names: "kim" finds Kim Minsu but not
			// Lee Jia of "Kimchi 100%".
			Assert.Equal("Kim Minsu", ContactData.Names(books.SearchAll("kim", "", "", "", "", "")));
			// The third criterion matches company names, and "%" is taken literally, finding only
			// "Kimchi 100%".
			Assert.Equal("Lee Jia", ContactData.Names(books.SearchAll("", "", "kim", "", "", "")));
			Assert.Equal("Lee Jia", ContactData.Names(books.SearchAll("", "", "%", "", "", "")));
			// Two criteria must both match, and case is ignored: "MINSU" together with "example".
			Assert.Equal("Kim Minsu", ContactData.Names(books.SearchAll("MINSU", "example", "", "", "", "")));
			// The sixth argument is a raw filter expression on the contact columns.
			Assert.Equal("Lee Jia", ContactData.Names(books.SearchAll("", "", "", "", "", "ct_email = 'lee@example.test'")));
			// With no criterion at all nothing is returned, not every contact.
			Assert.Empty(books.SearchAll("", "", "", "", "", ""));
			// bob finds his own contact but not ann's, which he has no right to.
			Assert.Equal("Kim Minsu", ContactData.Names(new UserAddressBook(bob).SearchAll("", "example", "", "", "", "")));
		}

		// the adding calls stand behind the licence check
		[Fact]
		public void AddingFoldersContactsGroupsAndImportsIsRefusedWithoutALicenceKey()
		{
			Guid mia = TestData.CreateUser(TestData.CreateDomain(), "mia");
			LicenseCheck.Reset();	// checked again now that the database holds users (and no key)
			AddressBookFolder root = new UserAddressBook(mia).MyAddressBooks[0].RootFolder;
			string csv = ContactData.Csv("First Name,Last Name,E-mail Address\r\nJohn,Smith,john@example.test\r\n");

			Assert.Throws<InvalidLicenseException>(() => root.CreateSubFolder("Work"));
			Assert.Throws<InvalidLicenseException>(() => root.AddContact(ContactData.Person("Kim", "kim@example.test"), ""));
			Assert.Throws<InvalidLicenseException>(() => root.AddContactGroup(new Contact { Type = Contact.ContactType.ContactGroup, DisplayName = "Team" },
				new ContactGroupItem[0]));
			Assert.Throws<InvalidLicenseException>(() => root.Import(csv, false));
			// Each refusal left nothing behind: no contact and no subfolder.
			Assert.Empty(root.GetContacts());
			Assert.Empty(new UserAddressBook(mia).MyAddressBooks[0].RootFolder.SubFolders);
		}

		[Fact]
		public void FoldersAreListedRenamedSearchedAndRemovedAndTheOwnBooksRootStays()
		{
			Guid mia = TestData.CreateUser(TestData.CreateDomain(), "mia");
			AddressBook book = new UserAddressBook(mia).MyAddressBooks[0];
			// Tree: the root holds Work (which holds Old) and Home; Kim is in Work, Park in Old
			// and Choi in the root.
			Guid root = book.RootFolder.ID, work = ContactData.Folder(root, "Work"), old = ContactData.Folder(work, "Old");
			ContactData.Folder(root, "Home");
			Guid kim = ContactData.Add(work, ContactData.Person("Kim", "kim@example.test"));
			ContactData.Add(old, ContactData.Person("Park", "park@example.test"));
			ContactData.Add(root, ContactData.Person("Choi", "choi@example.test"));

			AddressBookFolder[] subFolders = new UserAddressBook(mia).MyAddressBooks[0].RootFolder.SubFolders;
			// Home is listed before Work even though it was made after it, and each name is
			// followed by its subfolders.
			Assert.Equal("Home,Work/Old", string.Join(",", subFolders.Select(f => f.Name + string.Concat(f.SubFolders.Select(s => "/" + s.Name)))));
			AddressBookFolder folder = new AddressBookFolder(work);
			Assert.Equal(new object[] { "Work", book.ID, false, true }, new object[] { folder.Name, folder.AddressBookID, folder.IsRootFolder, new AddressBookFolder(root).IsRootFolder });
			folder.Rename("Clients");
			Assert.Equal("Clients", new AddressBookFolder(work).Name);
			// The owner's right on the own book is All.
			Assert.Equal(Flag.All, AddressBook.GetAccessFlag(mia, book.ID));

			AddressBook loaded = new AddressBook(book.ID);
			Assert.Equal("개인 주소록", loaded.Name);
			// Search covers only the listed folders: "example" matches Kim in Work and Park in
			// Old, but not Choi in the root.
			Assert.Equal("Kim,Park", ContactData.Names(loaded.Search(new List<Guid> { work, old }, "", "example", "", "", "", "")));
			Assert.Equal("Choi", ContactData.Names(loaded.Search(new List<Guid> { root }, "", "", "", "", "", "ct_email LIKE 'choi%'")));
			// As with SearchAll, empty criteria return nothing.
			Assert.Empty(loaded.Search(new List<Guid> { work, old }, "", "", "", "", "", ""));

			// Removing Work takes its subtree with it: the contact inside no longer loads and the
			// nested Old row is gone.
			new AddressBookFolder(work).Remove();
			Assert.Equal("Home", new UserAddressBook(mia).MyAddressBooks[0].RootFolder.SubFolders.Single().Name);
			Assert.Throws<LoadFailException>(() => new Contact(kim).Load());
			Assert.Equal(0, TestData.Scalar("SELECT count(*) FROM dbo.McAddressBookFolder WHERE bf_id = @p0", old));
			// The own book's root folder is reserved and cannot be removed.
			Assert.Throws<ReservedNameException>(() => new AddressBookFolder(root).Remove());

			Guid teamBook;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				// A second book owned by mia with full rights, showing that another book's root
				// may be removed.
				teamBook = Mcsp.McRsAddressBookInsert(conn, null, mia, "Team", "", (int)Mcsp.ResourceType.User);
				Mcsp.McResourceDomainUserInsert(conn, null, mia, teamBook, (int)Flag.All);
			}
			AddressBook team = new UserAddressBook(mia).MyAddressBooks.Single(b => b.ID == teamBook);
			// Removing this root removes the whole book, leaving only the default one.
			new AddressBookFolder(team.RootFolder.ID).Remove();
			Assert.Equal(book.ID, new UserAddressBook(mia).MyAddressBooks.Single().ID);
		}

		/// <summary>
		/// Accepted names keep punctuation such as &amp;, parentheses and non-Latin letters. Each
		/// refused name holds one of \ / * : ? " &lt; &gt; | and leaves the folder's name
		/// unchanged.
		/// </summary>
		[Theory]
		[InlineData("Q&A (2027) - old", true)]
		[InlineData("고객", true)]
		[InlineData("a\\b", false)]
		[InlineData("a/b", false)]
		[InlineData("a*b", false)]
		[InlineData("a:b", false)]
		[InlineData("a?b", false)]
		[InlineData("a\"b", false)]
		[InlineData("a<b", false)]
		[InlineData("a>b", false)]
		[InlineData("a|b", false)]
		public void AFolderNameWithAPathOrWildcardCharacterIsRefused(string name, bool valid)
		{
			// Each case renames a new Work folder in the shared user's root, so cases never see
			// each other's renames.
			AddressBookFolder folder = new AddressBookFolder(ContactData.Folder(ContactData.Root(Lists.Value), "Work"));
			if (valid)
				folder.Rename(name);
			else
				Assert.Throws<InvalidNameException>(() => folder.Rename(name));
			Assert.Equal(valid ? name : "Work", new AddressBookFolder(folder.ID).Name);
		}

		/// <summary>
		/// Filter and sort are column expressions. An empty sort gives Choi,Kim,Park although they
		/// were added as Park, Kim, Choi, LIKE takes '*' as its wildcard, and a filter that matches
		/// nothing gives "".
		/// </summary>
		[Theory]
		[InlineData("", "", "Choi,Kim,Park")]
		[InlineData("", "ct_display DESC", "Park,Kim,Choi")]
		[InlineData("ct_job_company = 'Acme'", "ct_email DESC", "Park,Choi")]
		[InlineData("ct_display LIKE 'K*' OR ct_display = 'Park'", "ct_display", "Kim,Park")]
		[InlineData("ct_job_company = 'None'", "", "")]
		public void FolderAndFavouriteListsAreFilteredAndSortedByTheCallersExpressions(string filter, string sort, string expected)
		{
			Assert.Equal(expected, ContactData.Names(new AddressBookFolder(ContactData.Root(Lists.Value)).GetContacts(filter, sort)));
			// Favourites filter and sort in the same way as the folder.
			Assert.Equal(expected, ContactData.Names(new Favorites(Lists.Value).GetContacts(filter, sort)));
		}

		[Fact]
		public void AContactLoadsUpdatesMergesMovesKeepsAPictureAndGroupsAndIsRemoved()
		{
			Guid mia = TestData.CreateUser(TestData.CreateDomain(), "mia"), root = ContactData.Root(mia), other = ContactData.Folder(root, "Other");
			Contact kim = ContactData.Person("Kim Minsu", "kim@example.test", "Acme");
			kim.LastName = "Kim";
			kim.HomePhone = "02-555-0100";
			kim.HomeFax = "02-555-0199";
			kim.HomeWebpage = "kim.example.test";
			kim.Memo = "met at the fair";
			kim.Birthday = new DateTime(1980, 4, 12);
			Guid id = ContactData.Add(root, kim), lee = ContactData.Add(root, ContactData.Person("Lee", "lee@example.test"));

			Contact c = new Contact(id);
			c.Load();
			// An unset Email2 loads as "", and ExistImage is false before any picture is stored.
			Assert.Equal(new object[] { "Kim Minsu", "Kim", "kim@example.test", "", "Acme", "02-555-0100", "met at the fair", new DateTime(1980, 4, 12), false },
				new object[] { c.DisplayName, c.LastName, c.Email, c.Email2, c.JobCompany, c.HomePhone, c.Memo, c.Birthday, c.ExistImage });
			c.Merge(new Contact { JobCompany = "NewCo", Email2 = "minsu@example.test" });	// a fresh contact's memo is null: Update keeps the stored one
			c.Update("");
			c = new Contact(id);
			c.Load();
			// Only the fields given to Merge changed; phone, fax, webpage, first e-mail and memo
			// kept their stored values.
			Assert.Equal(new object[] { "NewCo", "minsu@example.test", "kim@example.test", "02-555-0100", "02-555-0199", "kim.example.test", "met at the fair" },
				new object[] { c.JobCompany, c.Email2, c.Email, c.HomePhone, c.HomeFax, c.HomeWebpage, c.Memo });

			byte[] picture = Enumerable.Range(0, 40000).Select(i => (byte)(i * 7)).ToArray();	// three UPDATETEXT chunks
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
			File.WriteAllBytes(file, picture);
			// A file path stores the file's bytes as the picture, and GetImage returns them
			// unchanged.
			c.Update(file);
			Assert.Equal(picture, new Contact(id).GetImage());
			c.Load();
			Assert.True(c.ExistImage);

			// Move changes the folder but not the book.
			c.Move(other);
			Guid bookId, folderId;
			c.GetAddressBookAndFolderID(out bookId, out folderId);
			Assert.Equal(new[] { new AddressBookFolder(root).AddressBookID, other }, new[] { bookId, folderId });

			// Type 2 stores a group.
			Guid groupId = ContactData.Add(root, new Contact { DisplayName = "Team" }, 2);
			Contact group = new Contact(groupId);
			group.Load();
			// A group update takes the items to add, then the items to remove; members show their
			// contacts' current names and addresses.
			group.Update(new[] { new ContactGroupItem(id), new ContactGroupItem(lee) }, new ContactGroupItem[0]);
			Assert.Equal("Kim Minsu kim@example.test,Lee lee@example.test", string.Join(",", new Contact(groupId).GroupItems.Select(i => i.DisplayName + " " + i.Email)));
			// Removing lee leaves Kim as the sole member.
			group.Update(new ContactGroupItem[0], new[] { new ContactGroupItem(lee) });
			Assert.Equal(id, new Contact(groupId).GroupItems.Single().ID);

			// Removing the contact also drops it from the group and removes its picture.
			new Contact(id).Remove();
			Assert.Throws<LoadFailException>(() => new Contact(id).Load());
			Assert.Empty(new Contact(groupId).GroupItems);
			Assert.Null(new Contact(id).GetImage());
		}

		[Fact]
		public void OutlookCsvFilesWithKoreanOrEnglishHeadersImport()
		{
			Guid folder = ContactData.Root(TestData.CreateUser(TestData.CreateDomain(), "mia"));
			// One data row, with an empty full-name column. It holds a quoted company containing a
			// comma, a memo spanning two lines with doubled quotes, and an ISO birthday.
			string korean = ContactData.Csv("\"호칭(영문)\",\"이름\",\"성\",\"전체 이름\",\"전자 메일 주소\",\"회사\",\"부서\",\"근무처 전화\",\"메모\",\"생일\"\r\n" +
				"\"\",\"민수\",\"김\",\"\",\"minsu@example.test\",\"에이씨미, 주식회사\",\"영업\",\"02-555-0100\",\"첫 줄\r\n둘째 줄, \"\"인용\"\" 끝\",\"1980-04-12\"\r\n");
			// Two rows; the second carries only an e-mail address.
			string english = ContactData.Csv("First Name,Last Name,E-mail Address,Company,Business Phone,Home Country/Region,Pager\r\n" +
				"John,Smith,john@example.test,\"Acme, Inc.\",555-0100,USA,123\r\n,,nobody@example.test,,,,\r\n");

			// Import returns the number of contacts written.
			Assert.Equal(1, ContactData.Import(korean, folder, false));
			Assert.Equal(2, ContactData.Import(english, folder, false));

			Contact[] contacts = new AddressBookFolder(folder).GetContacts("", "ct_email");
			// Sorted by e-mail. Without a full name the display name is composed: first then last
			// for John Smith, last then first for the Korean row, and the bare address when no
			// name is given.
			Assert.Equal("John Smith,김민수,nobody@example.test", ContactData.Names(contacts));
			Assert.Equal(new object[] { "Acme, Inc.", "555-0100", "USA", "Smith" },
				new object[] { contacts[0].JobCompany, contacts[0].JobPhone, contacts[0].HomeCountry, contacts[0].LastName });
			Contact minsu = new Contact(contacts[1].ID);
			minsu.Load();
			// The quoted commas, the line break and the doubled quotes come back as plain text,
			// and the birthday comes back as a date.
			Assert.Equal(new object[] { "민수", "김", "에이씨미, 주식회사", "영업", "02-555-0100", "첫 줄\r\n둘째 줄, \"인용\" 끝", new DateTime(1980, 4, 12) },
				new object[] { minsu.FirstName, minsu.LastName, minsu.JobCompany, minsu.JobDepartment, minsu.JobPhone, minsu.Memo, minsu.Birthday });
		}

		[Fact]
		public void ImportingWithOverwriteMergesRowsIntoContactsOfTheSameEmailOrNameAndAddsTheRest()
		{
			Guid folder = ContactData.Root(TestData.CreateUser(TestData.CreateDomain(), "mia"));
			Contact kim = ContactData.Person("Kim", "kim@example.test", "OldCo");
			kim.JobPhone = "111";
			ContactData.Add(folder, kim);
			ContactData.Add(folder, ContactData.Person("Park", "park@example.test", "P"));
			// A group sharing kim's address; the merge below leaves it as it is.
			ContactData.Add(folder, ContactData.Person("Team", "kim@example.test"), 2);
			// Rows: Kim under a differently cased address, PARK by name alone, and Choi, who
			// matches nobody.
			string csv = ContactData.Csv("First Name,Last Name,Name,E-mail Address,Company,Business Phone\r\n" +
				",,Kim Minsu,KIM@example.test,NewCo,\r\n,,PARK,,ParkCo,222\r\n,,Choi,choi@example.test,,\r\n");

			// With overwrite, matched rows merge into the existing contacts and Choi is added; all
			// three count.
			Assert.Equal(3, ContactData.Import(csv, folder, true));
			// Kim keeps the phone 111 that the CSV left blank, and takes the CSV's name, company
			// and address as written. PARK keeps Park's address, and the group is unchanged.
			Assert.Equal("Choi  choi@example.test,Kim Minsu NewCo 111 KIM@example.test,PARK ParkCo 222 park@example.test,Team  kim@example.test",
				string.Join(",", new AddressBookFolder(folder).GetContacts("", "ct_display").Select(c => $"{c.DisplayName} {c.JobCompany}{(c.JobPhone == "" ? "" : " " + c.JobPhone)} {c.Email}")));
			// Without overwrite all three rows are added again: 4 + 3 = 7.
			Assert.Equal(3, ContactData.Import(csv, folder, false));
			Assert.Equal(7, new AddressBookFolder(folder).GetContacts().Length);
		}

		[Fact]
		public void AnExportedFolderImportsBackToTheSameContacts()
		{
			Guid mia = TestData.CreateUser(TestData.CreateDomain(), "mia"), source = ContactData.Root(mia), copy = ContactData.Folder(source, "Copy");
			Contact kim = ContactData.Person("김민수", "kim@example.test", "Acme, \"Korea\"");
			kim.FirstName = "민수";
			kim.LastName = "김";
			kim.Email2 = "minsu@example.test";
			kim.HomeStreet = "1 Main St";
			kim.HomeCity = "Seoul";
			kim.JobDepartment = "영업";
			kim.Title = "Director";
			kim.Memo = "first line\r\nsecond, line";
			kim.Birthday = new DateTime(1980, 4, 12);
			ContactData.Add(source, kim);
			ContactData.Add(source, ContactData.Person("Park", "park@example.test"));
			ContactData.Add(source, new Contact { DisplayName = "Team" }, 2);
			string first = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"), second = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");

			new AddressBookFolder(source).Export(first);
			// The group is not exported, so only two contacts import back.
			Assert.Equal(2, ContactData.Import(first, copy, false));
			new AddressBookFolder(copy).Export(second);

			Assert.Equal(3, File.ReadAllLines(first).Length - 1);	// header, Park, and Kim's two lines
			// Exporting the imported copy reproduces the first file exactly.
			Assert.Equal(File.ReadAllText(first), File.ReadAllText(second));
			Contact back = new AddressBookFolder(copy).GetContacts("ct_email = 'kim@example.test'", "").Single();
			Assert.Equal(new object[] { "김민수", "민수", "김", "minsu@example.test", "Acme, \"Korea\"", "영업", "Director", "1 Main St", "Seoul", "first line\r\nsecond, line", new DateTime(1980, 4, 12) },
				new object[] { back.DisplayName, back.FirstName, back.LastName, back.Email2, back.JobCompany, back.JobDepartment, back.Title, back.HomeStreet, back.HomeCity, back.Memo, back.Birthday });
		}

		[Fact]
		public void FavouritesAreAddedListedCheckedAndRemoved()
		{
			Guid domainId = TestData.CreateDomain();
			Guid mia = TestData.CreateUser(domainId, "mia"), root = ContactData.Root(mia);
			Contact kim = new Contact(ContactData.Add(root, ContactData.Person("Kim", "kim@example.test", "Acme")));
			Contact park = new Contact(ContactData.Add(root, ContactData.Person("Park", "park@example.test")));
			Contact choi = new Contact(ContactData.Add(root, ContactData.Person("Choi", "choi@example.test", "Acme")));
			Favorites favorites = new Favorites(mia);

			favorites.AddContact(kim);
			favorites.AddContact(choi);
			// Adding kim a second time still leaves a single entry.
			favorites.AddContact(kim);
			Assert.Equal("Choi,Kim", ContactData.Names(favorites.GetContacts()));
			// Filters use '*' as the LIKE wildcard, as in folder lists.
			Assert.Equal("Kim Acme kim@example.test", favorites.GetContacts("ct_email LIKE 'kim*'", "").Select(c => $"{c.DisplayName} {c.JobCompany} {c.Email}").Single());
			// Contains is per user: another user's favourites do not include kim.
			Assert.Equal(new[] { true, false, false }, new[] { Favorites.Contains(mia, kim), Favorites.Contains(mia, park), Favorites.Contains(TestData.CreateUser(domainId, "max"), kim) });

			favorites.RemoveContact(kim);
			Assert.False(Favorites.Contains(mia, kim));
			// Removing a contact removes it from favourites too.
			choi.Remove();
			Assert.Empty(favorites.GetContacts());
		}
	}
}
