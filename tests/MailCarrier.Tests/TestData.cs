using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Test data made through the SDK's own calls, and reads of what the calls stored.</summary>
	static class TestData
	{
		/// <summary>The one message, data and web-share file group of the tests, in a folder of their own;
		/// add them before GlobalConfig.FileGroup is first used.</summary>
		public static readonly string Store = Path.Combine(Path.GetTempPath(), "mailcarrier-store-" + Guid.NewGuid().ToString("N"));
		public static readonly Guid MsgGroup = Guid.NewGuid(), DataGroup = Guid.NewGuid();
		private static bool _fileGroups;

		public static void AddFileGroups()
		{
			lock (Store)
			{
				if (_fileGroups)
					return;
				Directory.CreateDirectory(GlobalConfig.WebTempPath);
				using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
				{
					conn.Open();
					Mcsp.McFileGroupInsert(conn, null, MsgGroup, (int)Mcsp.FileGroupType.Mailbox, "messages", Store + "/msg", 1);
					Mcsp.McFileGroupInsert(conn, null, DataGroup, (int)Mcsp.FileGroupType.Filebox, "files", Store + "/data", 1);
					Mcsp.McFileGroupInsert(conn, null, Guid.NewGuid(), (int)Mcsp.FileGroupType.WebShareTemp, "share", Store + "/share", 0);
				}
				_fileGroups = true;
			}
		}

		public static Guid CreateDomain()
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				return Mcsp.McDomainInsert(conn, null, Guid.NewGuid().ToString("N") + ".test", "");
			}
		}

		public static Guid CreateUser(Guid domainId, string userId)
		{
			AuxLib.DomainUser users = new AuxLib.DomainUser(GlobalConfig.ConnString);
			return users.CreateUser(domainId, userId, userId, "secret", Mcsp.UserForwardFlag.None, "", Mcsp.UserSpamFlag.None,
				Mcsp.UserServiceFlag.WebMail, 1 << 20, 1 << 20, users.GetDomainUsersAccessGroup(domainId));
		}

		/// <summary>
		/// Makes a System.Web object. Under Mono, in xunit's AppDomain (no entry assembly), System.Web
		/// puts its own configuration system in place on first use, which reads machine.config only:
		/// the tests' appSettings (GlobalConfig) are put back into it.
		/// </summary>
		public static T KeepingAppSettings<T>(Func<T> make)
		{
			NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
			T made = make();
			foreach (string key in settings)
				ConfigurationManager.AppSettings[key] = settings[key];
			return made;
		}

		public static object Scalar(string sql, params object[] values)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				conn.Open();
				SqlCommand cmd = new SqlCommand(sql, conn);
				for (int i = 0; i < values.Length; i++)
					cmd.Parameters.AddWithValue("@p" + i, values[i]);
				return cmd.ExecuteScalar();
			}
		}
	}
}
