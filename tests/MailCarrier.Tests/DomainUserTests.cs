/*
 * Tests the account lifecycle against the database. Creating a user adds its mailboxes, resource
 * grants and group membership. Marking a user for deletion renames it so the name can be reused,
 * and deleting it removes the row and its mailboxes. Creating a mailbox gives it a root folder.
 */
using System;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.WebSDK;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class DomainUserTests
	{
		[Fact]
		public void CreateUserMakesTheAccountAndItsResourcesAndRefusesATakenName()
		{
			Guid domainId = TestData.CreateDomain();
			Guid userId = TestData.CreateUser(domainId, "alice");

			Assert.NotEqual(Guid.Empty, userId);
			Assert.Equal(5, TestData.Scalar("SELECT COUNT(*) FROM dbo.McRsMailbox WHERE mb_owner_id = @p0", userId));
			// five mailboxes, an address book, two fileboxes and a calendar, each granted to the owner
			Assert.Equal(9, TestData.Scalar("SELECT COUNT(*) FROM dbo.McResourceDomainUser WHERE du_id = @p0", userId));
			// The new user joins exactly one access group, and its flag column starts at zero.
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McAccessGroupUser WHERE du_id = @p0", userId));
			Assert.Equal(0, TestData.Scalar("SELECT du_etcflag FROM dbo.McDomainUser WHERE du_id = @p0", userId));
			// A second user with the same name in the same domain is refused by returning
			// Guid.Empty, not by throwing.
			Assert.Equal(Guid.Empty, TestData.CreateUser(domainId, "alice"));
		}

		[Fact]
		public void ToBeDeletedFreesTheNameAndDeleteUserRemovesTheAccount()
		{
			Guid domainId = TestData.CreateDomain();
			Guid userId = TestData.CreateUser(domainId, "bob");
			DomainUser users = new DomainUser(GlobalConfig.ConnString);

			users.ToBeDeleted(userId);
			// ToBeDeleted keeps the row but prefixes the user id with a marker, which is what
			// frees the plain name for the next CreateUser call.
			Assert.Equal("***DEL***bob", TestData.Scalar("SELECT du_userId FROM dbo.McDomainUser WHERE du_id = @p0", userId));
			Assert.NotEqual(Guid.Empty, TestData.CreateUser(domainId, "bob"));

			// DeleteUser removes the marked row and also the mailboxes it owns.
			users.DeleteUser(userId);
			Assert.Equal(0, TestData.Scalar("SELECT COUNT(*) FROM dbo.McDomainUser WHERE du_id = @p0", userId));
			Assert.Equal(0, TestData.Scalar("SELECT COUNT(*) FROM dbo.McRsMailbox WHERE mb_owner_id = @p0", userId));
		}

		[Fact]
		public void CreateMailboxGivesAMailboxWithARootFolder()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "carol");
			MailboxFolder folders = new MailboxFolder(GlobalConfig.ConnString);

			Guid mailboxId = folders.CreateMailbox(userId, "Projects");

			Assert.Equal("Projects", TestData.Scalar("SELECT mb_name FROM dbo.McRsMailbox WHERE mb_id = @p0", mailboxId));
			Assert.NotEqual(Guid.Empty, folders.GetRootFolder(mailboxId));
			// An unknown mailbox id gives Guid.Empty rather than an exception.
			Assert.Equal(Guid.Empty, folders.GetRootFolder(Guid.NewGuid()));
		}
	}
}
