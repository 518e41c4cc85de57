/*
 * Drives LdapConnector against the directory server from the Slapd class fixture. Each test first
 * builds domains, users, address books and contacts in the database through TestData and raw SQL,
 * then reads back the entries the connector wrote. The constructor points the global LDAP settings
 * at the fixture before every test, and the DN helpers rebuild expected names from the dm_name
 * stored for the generated domain, so no test hard-codes a directory name. The dm_flag bits
 * written by Domain decide what a connector may publish, and a new connector is built for each
 * call.
 */
using System;
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>
	/// AuxLib.LdapConnector against slapd (Slapd). Directory layout: o=domain,dc=mailcarrier,dc=test;
	/// users at uid=user,ou=Users under it, a user's private contacts below the user, shared address
	/// books at ou=address book id,ou=AddressBooks with their contacts below them.
	/// </summary>
	public class LdapConnectorTests : IClassFixture<Slapd>
	{
		/// <summary>
		/// The domain flag bits as plain ints, so they can be combined with | and written straight
		/// into dm_flag; Private | Share sets both.
		/// </summary>
		private const int Private = (int)Mcsp.DomainFlag.PublishPrivateContacts;
		private const int Share = (int)Mcsp.DomainFlag.PublishShareContacts;

		public LdapConnectorTests()
		{
			// Rewrites the LDAP host, port, root DN and password before every test, since xUnit
			// builds a new instance per test; this also puts back the fixture port after
			// AnUnreachableServerSetsTheLastError writes a closed one.
			Configure(Slapd.Port);
		}

		[Fact]
		public void TheSyncFlagsFollowTheDomainFlags()
		{
			// Each check uses a connector over a freshly created domain: flag 0 leaves both
			// properties false, and each flag turns on only its own property.
			Assert.False(Connector(Domain(0)).SyncPrivate);
			Assert.False(Connector(Domain(0)).SyncShare);
			Assert.True(Connector(Domain(Private)).SyncPrivate);
			Assert.False(Connector(Domain(Private)).SyncShare);
			Assert.False(Connector(Domain(Share)).SyncPrivate);
			Assert.True(Connector(Domain(Share)).SyncShare);
		}

		[Fact]
		public void CreateUserPublishesTheUserUnderItsDomain()
		{
			Guid domainId = Domain(Share);

			// Share alone is enough for CreateUser to publish a user; the Private-only tests below
			// succeed as well, while flag 0 is refused.
			Assert.True(Connector(domainId).CreateUser("alice", "pw1", "Alice Liddell"));

			string dn = UserDn(domainId, "alice");
			Assert.Equal("Alice Liddell", Slapd.Value(dn, "cn"));
			// mail is the login name joined to the generated domain name with @.
			Assert.Equal("alice@" + DomainName(domainId), Slapd.Value(dn, "mail"));
			Assert.Equal("pw1", Slapd.Value(dn, "userPassword"));
			// The domain node itself is created on demand, its o attribute holding the domain
			// name.
			Assert.Equal(DomainName(domainId), Slapd.Value(DomainDn(domainId), "o"));
		}

		[Fact]
		public void UsersStayOutOfTheDirectoryWithoutADomainFlag()
		{
			Guid domainId = Domain(0);

			Assert.False(Connector(domainId).CreateUser("alice", "pw1", "Alice"));
			// A null Read means no entry exists, so not even the domain node was written when
			// CreateUser refused.
			Assert.Null(Slapd.Read(DomainDn(domainId)));
		}

		[Fact]
		public void ModifyUserChangesNameAndPassword()
		{
			Guid domainId = Domain(Private);
			Connector(domainId).CreateUser("bob", "pw1", "Bob");

			Assert.True(Connector(domainId).ModifyUser("bob", "pw2", "Robert"));

			Assert.Equal("Robert", Slapd.Value(UserDn(domainId, "bob"), "cn"));
			Assert.Equal("pw2", Slapd.Value(UserDn(domainId, "bob"), "userPassword"));
		}

		[Fact]
		public void DeleteUserRemovesTheUserWithItsPrivateContacts()
		{
			Guid domainId = Domain(Private);
			// TestData.CreateUser makes the database user whose personal book OwnAddressBook
			// finds, while the connector's CreateUser only writes the directory entry, so the test
			// needs both.
			Guid userId = TestData.CreateUser(domainId, "carol");
			Connector(domainId).CreateUser("carol", "pw", "Carol");
			Guid contactId = AddContact(Folder(OwnAddressBook(userId)), "Dan", "Brown", "dan@example.org");
			// Publishing a contact puts a child under the user entry, so DeleteUser must remove a
			// subtree, because an LDAP server refuses to delete an entry that still has children.
			Connector(Guid.Empty).CreateContact(contactId);

			Assert.True(Connector(domainId).DeleteUser(userId));

			Assert.Null(Slapd.Read(UserDn(domainId, "carol")));
			// The login-name overload on a user that is already gone returns false.
			Assert.False(Connector(domainId).DeleteUser("carol"));
		}

		[Fact]
		public void DeleteDomainRemovesEverythingUnderIt()
		{
			Guid domainId = Domain(Private | Share);
			Guid userId = TestData.CreateUser(domainId, "dave");
			Connector(domainId).CreateUser("dave", "pw", "Dave");
			// The book belongs to a user of the same domain, so the domain holds both a Users and
			// an AddressBooks branch for DeleteDomain to remove.
			Guid bookId = SharedAddressBook(userId);
			AddContact(Folder(bookId), "Eve", "Adams", "eve@example.org");
			Connector(domainId).CreateShareAddressBook(bookId);

			Assert.True(Connector(domainId).DeleteDomain());

			Assert.Null(Slapd.Read(DomainDn(domainId)));
		}

		[Fact]
		public void CreateShareAddressBookPublishesItsContactsAndDeleteShareAddressBookRemovesThem()
		{
			Guid domainId = Domain(Share);
			// CreateShareAddressBook gets only the book id and publishes every contact in the
			// book's folder in one call, here two.
			Guid bookId = SharedAddressBook(TestData.CreateUser(domainId, "erin"));
			Guid folderId = Folder(bookId);
			Guid first = AddContact(folderId, "Fay", "Green", "fay@example.org");
			Guid second = AddContact(folderId, "Gus", "Hill", "gus@example.org");

			Assert.True(Connector(domainId).CreateShareAddressBook(bookId));
			// Contacts are named uid=<contact id> under ou=<book id>, so the test can find them
			// from ids it generated itself.
			Assert.Equal("fay@example.org", Slapd.Value(ContactDn(BookDn(domainId, bookId), first), "mail"));
			Assert.Equal("Hill", Slapd.Value(ContactDn(BookDn(domainId, bookId), second), "sn"));

			Assert.True(Connector(domainId).DeleteShareAddressBook(bookId));
			// Deleting the book removes its ou entry together with the contacts below it.
			Assert.Null(Slapd.Read(BookDn(domainId, bookId)));
		}

		[Fact]
		public void APrivateContactIsCreatedModifiedAndDeleted()
		{
			Guid domainId = Domain(Private);
			Guid userId = TestData.CreateUser(domainId, "frank");
			Connector(domainId).CreateUser("frank", "pw", "Frank");
			// AddContact fills the job fields with fixed values, and the assertions below expect
			// each of them in its own directory attribute.
			Guid contactId = AddContact(Folder(OwnAddressBook(userId)), "Hal", "Ives", "hal@example.org");
			string dn = ContactDn(UserDn(domainId, "frank"), contactId);

			// The domain is Guid.Empty, yet the entry is expected under frank's DN, so the
			// connector must place a contact from the contact's own rows; the failure message
			// shows LastErrorCode and LastErrorText.
			LdapConnector ldap = Connector(Guid.Empty);
			Assert.True(ldap.CreateContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			// cn comes from ct_display, which AddContact built as first and last name joined by a
			// space.
			Assert.Equal("Hal Ives", Slapd.Value(dn, "cn"));
			Assert.Equal("Hal", Slapd.Value(dn, "givenName"));
			Assert.Equal("Acme", Slapd.Value(dn, "o"));
			Assert.Equal("+1 555 0100", Slapd.Value(dn, "telephoneNumber"));
			Assert.Equal("IL", Slapd.Value(dn, "st"));
			// The job street keeps its embedded newline, and the job city is written to
			// postalAddress.
			Assert.Equal("1 Main St\nSuite 2", Slapd.Value(dn, "street"));
			Assert.Equal("Springfield", Slapd.Value(dn, "postalAddress"));

			// Emptying ct_job_phone in the row must make ModifyContact drop telephoneNumber, not
			// keep the old value.
			TestData.Scalar("UPDATE dbo.McAddressBookContact SET ct_display = 'Harold Ives', ct_job_phone = '' WHERE ct_id = @p0", contactId);
			// A new connector for each step keeps error state from one call out of the next.
			ldap = Connector(Guid.Empty);
			Assert.True(ldap.ModifyContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			Assert.Equal("Harold Ives", Slapd.Value(dn, "cn"));
			Assert.Null(Slapd.Value(dn, "telephoneNumber"));

			ldap = Connector(Guid.Empty);
			Assert.True(ldap.DeleteContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			Assert.Null(Slapd.Read(dn));
		}

		[Fact]
		public void ASharedContactIsCreatedModifiedAndDeleted()
		{
			Guid domainId = Domain(Share);
			Guid bookId = SharedAddressBook(TestData.CreateUser(domainId, "grace"));
			// With an empty last name, AddContact's trimmed display is just "Ivy", with no
			// trailing space.
			Guid contactId = AddContact(Folder(bookId), "Ivy", "", "ivy@example.org");
			string dn = ContactDn(BookDn(domainId, bookId), contactId);

			LdapConnector ldap = Connector(Guid.Empty);
			Assert.True(ldap.CreateContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			// no last name: the display name stands in for it
			Assert.Equal("Ivy", Slapd.Value(dn, "sn"));

			// Only the email is changed in the row, and after ModifyContact the directory must
			// show the new address.
			TestData.Scalar("UPDATE dbo.McAddressBookContact SET ct_email = 'ivy@example.com' WHERE ct_id = @p0", contactId);
			ldap = Connector(Guid.Empty);
			Assert.True(ldap.ModifyContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			Assert.Equal("ivy@example.com", Slapd.Value(dn, "mail"));

			ldap = Connector(Guid.Empty);
			Assert.True(ldap.DeleteContact(contactId), ldap.LastErrorCode + " " + ldap.LastErrorText);
			Assert.Null(Slapd.Read(dn));
		}

		[Fact]
		public void ContactsStayOutOfTheDirectoryWithoutTheirDomainFlag()
		{
			// Two refusals: a private contact in a domain with only Share set, and a shared-book
			// contact in a domain with only Private set.
			Guid domainId = Domain(Share);
			Guid userId = TestData.CreateUser(domainId, "heidi");
			Connector(domainId).CreateUser("heidi", "pw", "Heidi");
			// The user entry does exist here, so the null Read below shows that only the contact
			// was refused.
			Guid privateId = AddContact(Folder(OwnAddressBook(userId)), "Jo", "King", "jo@example.org");
			Assert.False(Connector(Guid.Empty).CreateContact(privateId));
			Assert.Null(Slapd.Read(ContactDn(UserDn(domainId, "heidi"), privateId)));

			Guid otherDomainId = Domain(Private);
			Guid bookId = SharedAddressBook(TestData.CreateUser(otherDomainId, "ivan"));
			Guid sharedId = AddContact(Folder(bookId), "Kim", "Lee", "kim@example.org");
			Assert.False(Connector(Guid.Empty).CreateContact(sharedId));
			// Nothing is written for the Private-only domain, not even its domain node.
			Assert.Null(Slapd.Read(DomainDn(otherDomainId)));
		}

		[Fact]
		public void AnUnreachableServerSetsTheLastError()
		{
			// Binding to port 0 lets the OS pick a free port; stopping the listener at once leaves
			// a port with most likely nothing listening on it.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			// Only this test instance sees the closed port, because the next test's constructor
			// writes the fixture port back.
			Configure(closedPort);
			LdapConnector connector = Connector(Domain(Private));

			Assert.False(connector.CreateUser("judy", "pw", "Judy"));

			// The failure shows up as a false return with 91 in LastErrorCode and a non-empty
			// LastErrorText, not as an exception.
			Assert.Equal(91, connector.LastErrorCode);
			Assert.NotEqual("", connector.LastErrorText);
		}

		private static void Configure(int port)
		{
			// All four settings are written on one connection; only the port varies between
			// callers.
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				Mcsp.McGlobalConfigUpdate(conn, "LdapHost", Slapd.Host);
				Mcsp.McGlobalConfigUpdate(conn, "LdapPort", port.ToString());
				Mcsp.McGlobalConfigUpdate(conn, "LdapRootDn", Slapd.RootDn);
				Mcsp.McGlobalConfigUpdate(conn, "LdapPassword", Slapd.Password);
			}
		}

		private static LdapConnector Connector(Guid domainId)
		{
			return new LdapConnector(GlobalConfig.ConnString, domainId);
		}

		/// <summary>
		/// Creates a domain and overwrites its dm_flag with the given bits, so 0 publishes nothing.
		/// </summary>
		private static Guid Domain(int flag)
		{
			Guid domainId = TestData.CreateDomain();
			TestData.Scalar("UPDATE dbo.McDomain SET dm_flag = @p1 WHERE dm_id = @p0", domainId, flag);
			return domainId;
		}

		private static string DomainName(Guid domainId)
		{
			return (string)TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", domainId);
		}

		private static string DomainDn(Guid domainId)
		{
			// Every other DN helper nests under this one: o=<dm_name>, followed by the fixture's
			// suffix.
			return "o=" + DomainName(domainId) + "," + Slapd.Suffix;
		}

		private static string UserDn(Guid domainId, string userId)
		{
			// The userId parameter is a login name, not a Guid: the result is
			// uid=<login>,ou=Users,<domain DN>.
			return "uid=" + userId + ",ou=Users," + DomainDn(domainId);
		}

		private static string BookDn(Guid domainId, Guid bookId)
		{
			// The Guid is concatenated in its default lowercase, hyphenated form, which has to
			// match the form the connector writes.
			return "ou=" + bookId + ",ou=AddressBooks," + DomainDn(domainId);
		}

		private static string ContactDn(string parentDn, Guid contactId)
		{
			return "uid=" + contactId + "," + parentDn;
		}

		/// <summary>The personal address book DomainUser.CreateUser gives a user.</summary>
		private static Guid OwnAddressBook(Guid userId)
		{
			// Scalar takes the first row, so a user with exactly one owned book gets that book
			// back.
			return (Guid)TestData.Scalar("SELECT ab_id FROM dbo.McRsAddressBook WHERE ab_owner_id = @p0", userId);
		}

		/// <summary>An address book of the user's, shared (Mcsp.RsAddressBookFlag.SyncLDAP).</summary>
		private static Guid SharedAddressBook(Guid userId)
		{
			Guid bookId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				bookId = Mcsp.McRsAddressBookInsert(conn, null, userId, "Team", "", (int)Mcsp.ResourceType.User);
			}
			// The UPDATE replaces whatever ab_flag the insert stored with SyncLDAP alone.
			TestData.Scalar("UPDATE dbo.McRsAddressBook SET ab_flag = @p1 WHERE ab_id = @p0", bookId, (int)Mcsp.RsAddressBookFlag.SyncLDAP);
			return bookId;
		}

		private static Guid Folder(Guid bookId)
		{
			Guid folderId = Guid.NewGuid();
			// A single root folder for the book, its parent set to Guid.Empty.
			TestData.Scalar("INSERT INTO dbo.McAddressBookFolder (bf_id, ab_id, bf_parent, bf_name) VALUES (@p0, @p1, @p2, 'root')",
				folderId, bookId, Guid.Empty);
			return folderId;
		}

		private static Guid AddContact(Guid folderId, string firstName, string lastName, string email)
		{
			Guid contactId = Guid.NewGuid();
			// ct_display is first and last name joined and then trimmed, so "Ivy" plus "" gives
			// "Ivy"; the company, phone, city and state are the same for every contact.
			TestData.Scalar("INSERT INTO dbo.McAddressBookContact (ct_id, bf_id, ct_firstname, ct_lastname, ct_display, ct_email," +
				" ct_job_company, ct_job_phone, ct_job_street, ct_job_city, ct_job_state) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'Acme', '+1 555 0100', @p6, 'Springfield', 'IL')",
				contactId, folderId, firstName, lastName, (firstName + " " + lastName).Trim(), email, "1 Main St\nSuite 2");
			return contactId;
		}
	}
}
