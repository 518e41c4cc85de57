/*
 * Creates a domain through its own connection, which is closed before the next step, then adds a
 * user to that domain and sets one web-profile value, saving it with Update. It reads the value
 * back through a second UserProfile rather than the edited one.
 */
using System;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;
using TORVINIA.MailCarrier.WebSDK.User;

namespace TORVINIA.MailCarrier.Example
{
	/// <summary>
	/// Creates a domain and a user, stores a web-profile setting for the user and reads it back.
	/// </summary>
	class Program
	{
		static void Main()
		{
			Guid domainId;
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				domainId = Mcsp.McDomainInsert(conn, null, "example.test", "Example domain");
			}
			Console.WriteLine("created domain example.test: {0}", domainId);

			AuxLib.DomainUser users = new AuxLib.DomainUser(GlobalConfig.ConnString);
			// 100 << 20 is 100 × 1,048,576 = 104,857,600, passed twice.
			Guid userId = users.CreateUser(domainId, "alice", "Alice", "secret", Mcsp.UserForwardFlag.None, "",
				Mcsp.UserSpamFlag.None, Mcsp.UserServiceFlag.WebMail, 100 << 20, 100 << 20, users.GetDomainUsersAccessGroup(domainId));
			Console.WriteLine("created user alice@example.test: {0}", userId);

			UserProfile profile = new UserProfile(userId);
			profile["language"] = "en";
			profile.Update();
			Console.WriteLine("stored web profile setting language = en");

			// A fresh instance, so the printed value is not read from profile.
			Console.WriteLine("reloaded web profile setting language = {0}", new UserProfile(userId)["language"]);
		}
	}
}
