/*
 * Checks the web profile, the password policy, the web operation log and the licence checks, each
 * against the database in GlobalConfig. The profile and licence tests make their own domain and
 * user; the policy and the log are used without one.
 */
using System;
using TORVINIA.MailCarrier.WebSDK.User;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	public class UserSettingsTests
	{
		[Fact]
		public void UserProfileStoresChangesAndWritesNothingUnchanged()
		{
			Guid userId = TestData.CreateUser(TestData.CreateDomain(), "dave");
			UserProfile profile = new UserProfile(userId);
			profile["language"] = "en";
			profile["theme"] = "blue";
			profile.Update();

			UserProfile reloaded = new UserProfile(userId);
			Assert.Equal("en", reloaded["language"]);
			Assert.Equal("blue", reloaded["theme"]);
			// A key never set gives "", not null.
			Assert.Equal("", reloaded["missing"]);

			// The stored XML is overwritten behind the profile's back; because "language" is set
			// to the value it already holds, Update must write nothing and leave this XML as it
			// is.
			TestData.Scalar("UPDATE dbo.McUserWebProfile SET pf_configxml = '<webprofile/>' WHERE du_id = @p0", userId);
			reloaded["language"] = "en";
			reloaded.Update();
			Assert.Equal("<webprofile/>", TestData.Scalar("SELECT pf_configxml FROM dbo.McUserWebProfile WHERE du_id = @p0", userId));
		}

		[Fact]
		public void PasswordPolicyIsStoredAndChecksPasswords()
		{
			PasswordPolicy policy = new PasswordPolicy();
			policy.MinPasswordLen = 8;
			policy.MaxPasswordAge = 30;
			policy.MatchRuleCount = 3;
			policy.Update();

			// A new PasswordPolicy reads the values just saved.
			policy = new PasswordPolicy();
			Assert.Equal(8, policy.MinPasswordLen);
			string code;
			policy.Check("tanaka", "Blue7-sky", DateTime.UtcNow.AddDays(-10), false, out code);
			Assert.Equal("ACDL", code);
			// Maximum age 30 days, password set 10 days ago: 30 - 10 = 20 days left.
			Assert.Equal(20, policy.PasswordAvailableDays);
			policy.Check("tanaka", "anakin", DateTime.UtcNow.AddDays(-31), false, out code);
			Assert.Equal("----", code);
		}

		[Fact]
		public void WebOperationLogWritesARow()
		{
			string login = Guid.NewGuid().ToString("N") + "@example.test";
			WebOperationLog.Write(login, "127.0.0.1", "Mail.aspx", "send", "test");
			// The random login makes a count of exactly 1 mean this call's row.
			Assert.Equal(1, TestData.Scalar("SELECT COUNT(*) FROM dbo.McWebAccessOperationLog WHERE wo_loginAddr = @p0", login));
		}

		[Fact]
		public void LicenceChecksRefuseWithoutAKey()
		{
			// A user is made first so the checks run with at least one user in the database.
			TestData.CreateUser(TestData.CreateDomain(), "erin");
			LicenseCheck.Reset();
			MaintenanceLicenseCheck.Reset();
			Assert.False(LicenseCheck.IsValid());
			Assert.False(MaintenanceLicenseCheck.IsValid());
			Assert.False(new AuxLib.License(WebSDK.GlobalConfig.ConnString).CanCreateUser());
		}
	}
}
