using System;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;

namespace TORVINIA.MailCarrier.Tests
{
	/// <summary>Test data made through the SDK's own calls, and reads of what the calls stored.</summary>
	static class TestData
	{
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
