/*
 * Writes one web-operation log row per call, but only when the schema is at least version 731 and
 * web-operation logging is enabled in the global configuration.
 */
using System.Data.SqlTypes;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// Web操作ログを表現します。
	/// </summary>
	public class WebOperationLog
	{
        /// <summary>
        /// Web操作ログを保存します。
        /// </summary>
        /// <param name="loginAddr">ログインアドレス</param>
        /// <param name="clientIp">クライアントのIPアドレス</param>
        /// <param name="pageName">ページ名</param>
        /// <param name="operation">操作</param>
        /// <param name="desc">説明</param>
		public static void Write(string loginAddr, string clientIp, string pageName, string operation, string desc)
		{
			if(GlobalConfig.SchemaVersion >= 731 && GlobalConfig.LoggingWebOperation == true) {
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

				try {
					// Any failure to open the connection or insert the row is swallowed, so
					// logging never raises an error in the caller.
					conn.Open();
					Mcsp.McWebAccessOperationLogInsert(conn, null, loginAddr, clientIp, pageName, operation, desc);
				}
				catch {
				}
				finally {
					conn.Close();
				}
			}
		}
	}
}
