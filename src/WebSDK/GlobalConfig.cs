using System;
using System.Configuration;
using TORVINIA.MailCarrier.AuxLib;

namespace TORVINIA.MailCarrier.WebSDK
{
	/// <summary>
	/// The web SDK's settings, read from the appSettings of the application's configuration file
	/// under the names of the members. A missing setting reads as 0, false or null.
	/// </summary>
	public static class GlobalConfig
	{
		private static FileGroup _fileGroup;

		public static string ConnString { get { return ConfigurationManager.AppSettings["ConnString"]; } }
		public static int SchemaVersion { get { return Convert.ToInt32(ConfigurationManager.AppSettings["SchemaVersion"]); } }
		public static string WebAppName { get { return ConfigurationManager.AppSettings["WebAppName"]; } }
		public static string WebTempPath { get { return ConfigurationManager.AppSettings["WebTempPath"]; } }
		public static bool SupportSmtpUtf8 { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["SupportSmtpUtf8"]); } }
		public static bool ApprovalEmailNotifyEnable { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["ApprovalEmailNotifyEnable"]); } }
		public static bool WebPushApply { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["WebPushApply"]); } }
		public static bool DisplayMailSummary { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["DisplayMailSummary"]); } }
		public static bool SupportFulltextEx { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["SupportFulltextEx"]); } }
		public static bool UseEncryptExtPop3Password { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["UseEncryptExtPop3Password"]); } }
		public static bool LoggingWebOperation { get { return Convert.ToBoolean(ConfigurationManager.AppSettings["LoggingWebOperation"]); } }
		public static int PreventConcurrentLoginType { get { return Convert.ToInt32(ConfigurationManager.AppSettings["PreventConcurrentLoginType"]); } }

		/// <summary>
		/// The file groups of McFileGroup, loaded on first use with ConnString and WebTempPath.
		/// </summary>
		public static FileGroup FileGroup
		{
			get
			{
				if (_fileGroup == null)
					_fileGroup = new FileGroup(ConnString, WebTempPath);
				return _fileGroup;
			}
		}
	}
}
