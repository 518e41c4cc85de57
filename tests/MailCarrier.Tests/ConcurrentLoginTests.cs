/*
 * Checks web login session tracking by logging session ids in against user addresses. The tests
 * then read back whether another session is online and whether a session must log out. Last-access
 * times are moved back by SQL to stand for idle time. Each CreateUserAddress call makes a fresh
 * domain, so no two tests share an address.
 */
using System;
using System.IO;
using System.Web;
using TORVINIA.MailCarrier.AuxLib;
using Xunit;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Web login sessions (AuxLib.ConcurrentLogin) with PreventConcurrentLoginType 2 (App.config).
	/// Alone, after the other tests: making an HttpRequest swaps the configuration system (see TestData.KeepingAppSettings).</summary>
	[Collection("System.Web")]
	public class ConcurrentLoginTests
	{
		[Fact]
		public void ALoginThatEndsTheOtherSessionForcesItsLogout()
		{
			string address = CreateUserAddress("pat");
			ConcurrentLogin logins = new ConcurrentLogin();
			// Session ids are 32-digit hex strings from new Guids.
			string first = Guid.NewGuid().ToString("N"), second = Guid.NewGuid().ToString("N");
			bool forceLogout;

			// The stored row keeps the account part of the address, "pat".
			logins.Login(first, Request(), address);
			Assert.Equal("pat", TestData.Scalar("SELECT au_name FROM dbo.McWebLoginUser WHERE au_sessionid = @p0", first));
			// A session never counts itself: from first's view nobody else is online, while from
			// second's view first is.
			Assert.False(logins.IsOtherOnline(first, address));
			Assert.True(logins.IsOtherOnline(second, address));
			logins.UpdateOnlineStatus(first, out forceLogout);
			Assert.False(forceLogout);

			// The second browser sees the first online, ends it and logs in.
			logins.LogoutOther(address);
			logins.Login(second, Request(), address);
			// After LogoutOther and the second login, the first session is told to log out.
			logins.UpdateOnlineStatus(first, out forceLogout);
			Assert.True(forceLogout);
			logins.UpdateOnlineStatus(second, out forceLogout);
			Assert.False(forceLogout);
			Assert.True(logins.IsOtherOnline(first, address));

			// With second logged out nobody is online, and second itself is then told to log out.
			logins.Logout(second);
			Assert.False(logins.IsOtherOnline(first, address));
			logins.UpdateOnlineStatus(second, out forceLogout);
			Assert.True(forceLogout);
		}

		[Fact]
		public void IdleSessionsAreOfflineAfterFiveMinutesAndRemovedAfterADay()
		{
			string address = CreateUserAddress("quinn");
			ConcurrentLogin logins = new ConcurrentLogin();
			string idle = Guid.NewGuid().ToString("N"), stale = Guid.NewGuid().ToString("N"), other = Guid.NewGuid().ToString("N");
			bool forceLogout;

			// Only time moves a session's last access back; no SDK call does.
			logins.Login(idle, Request(), address);
			// Six minutes idle is past the five-minute online limit, so idle no longer counts as
			// online.
			TestData.Scalar("UPDATE dbo.McWebLoginUser SET au_lastaccesstime = au_lastaccesstime - interval '6 minutes' WHERE au_sessionid = @p0", idle);
			Assert.False(logins.IsOtherOnline(other, address));

			logins.Login(stale, Request(), CreateUserAddress("rita"));
			// Two days idle makes the row garbage; after RemoveGarbageData that session is told to
			// log out.
			TestData.Scalar("UPDATE dbo.McWebLoginUser SET au_lastaccesstime = au_lastaccesstime - interval '2 days' WHERE au_sessionid = @p0", stale);
			logins.RemoveGarbageData();
			logins.UpdateOnlineStatus(stale, out forceLogout);
			Assert.True(forceLogout);
			// The merely idle session survives the cleanup, and polling it brings it back online
			// for the next check.
			logins.UpdateOnlineStatus(idle, out forceLogout);
			Assert.False(forceLogout);
			Assert.True(logins.IsOtherOnline(other, address));
		}

		static string CreateUserAddress(string account)
		{
			Guid domainId = TestData.CreateDomain();
			TestData.CreateUser(domainId, account);
			// Address = account + "@" + the new domain's name.
			return account + "@" + TestData.Scalar("SELECT dm_name FROM dbo.McDomain WHERE dm_id = @p0", domainId);
		}

		/// <summary>
		/// A request as Mono can make one: Browser needs the request to have a context.
		/// </summary>
		static HttpRequest Request()
		{
			HttpRequest request = TestData.KeepingAppSettings(() => new HttpRequest("login.aspx", "http://127.0.0.1/webmail/login.aspx", ""));
			new HttpContext(request, new HttpResponse(new StringWriter()));
			return request;
		}
	}

	/// <summary>
	/// Tests in this collection do not run in parallel with others, so no other test touches the
	/// System.Web state while they run.
	/// </summary>
	[CollectionDefinition("System.Web", DisableParallelization = true)]
	public class SystemWebCollection
	{
	}
}
