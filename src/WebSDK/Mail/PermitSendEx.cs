/*
 * Manages per-domain settings and the workflow for mail that must be approved before it is sent,
 * all stored in SQL Server tables. A PermitSendEx instance is bound to one domain ID and holds
 * that domain's filter settings and notification templates. LoadConfig fills them from PsConfig,
 * or from built-in defaults when no row exists, and SaveConfig writes them back as an upsert; the
 * filter URL, regex and allowed-recipient lists travel together in one XML column. The other
 * methods work per approver or per pending entry: approver rules and delegation live in
 * PsConfirmRule, sender notify flags in PsConfirmRuleSender, and pending entries in PsConfirmList,
 * which the confirm, reject and cancel methods resolve while also updating the outgoing queue.
 * Many queries branch on GlobalConfig.SchemaVersion and read or write extra columns from 757 on,
 * and the notification senders reload the configuration, fill placeholders and put the generated
 * message straight into the sender's inbox.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Web;
using System.Collections.Generic;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.AuxLib;
using DomainUser = TORVINIA.MailCarrier.WebSDK.User.DomainUser;
using TORVINIA.MailCarrier.WebSDK.User;
using TORVINIA.MailCarrier.WebSDK.Mail;

namespace TORVINIA.MailCarrier.WebSDK.Mail
{
/// <summary>
/// The public properties mirror one PsConfig row for the domain in _dmId, but only after LoadConfig
/// copies them in; SaveConfig writes whatever they hold at call time. The approver and pending-list
/// methods do not use these properties, except for the two notification senders, which reload them
/// first.
/// </summary>
public class PermitSendEx
{
	/// <summary>
	/// Bit flags persisted as an int in pc_fltFlag, so values combine; for example Attach | RegExp
	/// is stored as 33. LoadConfig's no-row branch defaults to AllMsg (4), while the constructor
	/// starts at 0.
	/// </summary>
	[Flags]
	public enum PsFilterFlag : int
	{
		Attach = 1,
		DownloadLink = 2,
		AllMsg = 4,
		AllowToAddr = 8,
		InlineAttach = 16,
		RegExp = 32
	}

	/// <summary>
	/// Bit flags kept in cr_notifyflag and cr_sender_notifyflag, where a NULL column is read as 0
	/// (None). SendRejectMail only proceeds when the sender's flag has the Decline bit, and
	/// SendPermitMail only when it has the Approval bit.
	/// </summary>
	[Flags]
	public enum PsNotifyMailFlag : int
	{
		None = 0,
		Authority = 1,
		Pending = 2,
		Approval = 4,
		Decline = 8
	}

	/// <summary>
	/// Stored as an int in cr_flag; LoadApproverConfig reads a NULL there as None.
	/// </summary>
	[Flags]
	public enum PsApproverFlag : int
	{
		None = 0,
		AutoApproval = 1,
		AutoDecline = 2
	}

	/// <summary>
	/// Still written by SaveConfig on schemas before 757. LoadConfig fills it from the pc_rjtm
	/// columns and copies its sender from NotifyAdminName and NotifyAdminAddr.
	/// </summary>
	[Obsolete()]
	public class PsRejectMail
	{
		public PsRejectMail()
		{
			Apply = false;
			FromName = FromAddr = "";
			Subject = Body = "";
		}
		public bool Apply { get; set; }
		public string FromName { get; set; }
		public string FromAddr { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
	}

	/// <summary>
	/// FormatText true means a plain-text body. It is persisted in the matching *Format column as 0
	/// for text and 1 otherwise, and SendMessage uses it to choose between a text and an HTML body.
	/// </summary>
	public class PsNotifyMail
	{
		public PsNotifyMail()
		{
			Apply = false;
			FormatText = true;
			Subject = Body = "";
		}
		public bool Apply { get; set; }
		public bool FormatText { get; set; }
		public string Subject { get; set; }
		public string Body { get; set; }
	}

	public class PsApproverConfig
	{
		/// <summary>
		/// These defaults match the ISNULL fallbacks in LoadApproverConfig's query (0 flags, 20
		/// minutes, an empty delegate, the current UTC time), so a loaded rule with NULL columns
		/// looks the same as a fresh object.
		/// </summary>
		public PsApproverConfig()
		{
			ID = Guid.Empty;
			Flag = PsApproverFlag.None;
			AutoSendWaitMin = 20;
			AutoDeclineWaitMin = 20;
			DelegateID = Guid.Empty;
			DelegateOption = 0;
			DelegateOptionBegin = DateTime.UtcNow;
			DelegateOptionEnd = DateTime.UtcNow;
			NotifyMailFlag = PsNotifyMailFlag.None;
		}
		public Guid ID { get; set; }
		public PsApproverFlag Flag { get; set; }
		public int AutoSendWaitMin { get; set; }
		public string AutoSendComment { get; set; }
		public int AutoDeclineWaitMin { get; set; }
		public string AutoDeclineComment { get; set; }
		public Guid DelegateID { get; set; }
		/// <summary>
		/// 0 means the delegation is in force at all times. Any other value limits it to the window
		/// from DelegateOptionBegin through the whole day of DelegateOptionEnd, as checked in
		/// GetApproverInfoByDelegate and CanConfirmByDelegate.
		/// </summary>
		public int DelegateOption { get; set; }
		public DateTime DelegateOptionBegin { get; set; }
		public DateTime DelegateOptionEnd { get; set; }
		public PsNotifyMailFlag NotifyMailFlag { get; set; }
	}

	/// <summary>
	/// One approver whose delegation is currently active. The query that fills it joins cr_id to
	/// du_id, so ID and DomainUserID carry the same value.
	/// </summary>
	public class PsApproverInfo
	{
		public PsApproverInfo()
		{
			ID = Guid.Empty;
			DomainUserID = Guid.Empty;
			Account = "";
			Name = "";
		}
		public Guid ID { get; set; }
		public Guid DomainUserID { get; set; }
		public string Account { get; set; }
		public string Name { get; set; }
	}

	public class PsApproverInfoList : List<PsApproverInfo>
	{
	}

	/// <summary>
	/// Persisted as pc_apply, 1 for true and 0 for false.
	/// </summary>
	public bool Apply { get; set; }
	public PsFilterFlag FilterFlag { get; set; }
	/// <summary>
	/// FilterURLs, FilterRegExps and AllowToAddrs are not separate columns; SaveConfig stores them
	/// as the text of the filterurl, regexp and allowtoaddr elements inside pc_fltConfigXml.
	/// </summary>
	public string FilterURLs { get; set; }
	public string FilterRegExps { get; set; }
	public string AllowToAddrs { get; set; }
	/// <summary>
	/// Sender address and name for every notification mail. They are persisted in the
	/// pc_rjtmFromAddr and pc_rjtmFromName columns.
	/// </summary>
	public string NotifyAdminAddr { get; set; }
	public string NotifyAdminName { get; set; }
	public PsRejectMail RejectMail { get; set; }
	public PsNotifyMail ConfirmMail { get; set; }
	public PsNotifyMail WaitMail { get; set; }
	/// <summary>
	/// Reads the same pc_rjtm columns as RejectMail. On schemas from 757 on, SaveConfig writes
	/// these columns from RejectMailEx and ignores RejectMail.
	/// </summary>
	public PsNotifyMail RejectMailEx { get; set; }
	public PsNotifyMail PermitMail { get; set; }
	/// <summary>
	/// Set only by LoadConfig from a fixed McRsFilebox row; it stays 0 when that row is missing.
	/// </summary>
	public long CurrentUsage { get; set; }

	/// <summary>
	/// 메일 승인을 위한 설정 정보를 집합, 저장/복원하는 역할을 합니다.
	/// </summary>
	/// <param name="dmId">도메인 ID</param>
	/// <remarks>도메인 ID는 메일 승인 기능을 적용하는 사용자계정의 도메인 ID가 되며 빈 도메인ID(Gudi.Empty)를 사용할 수 없습니다.</remarks>
	public PermitSendEx(Guid dmId)
	{
		// Only assigns defaults; nothing is read from the database until LoadConfig is called.
		_dmId = dmId;

		// Default Values
		Apply = false;
		FilterFlag = 0;
		FilterURLs = "";
		FilterRegExps = "";
		AllowToAddrs = "";
		NotifyAdminAddr = "";
		NotifyAdminName = "";
		RejectMail = new PsRejectMail();

		ConfirmMail = new PsNotifyMail();
		WaitMail = new PsNotifyMail();
		RejectMailEx = new PsNotifyMail();
		PermitMail = new PsNotifyMail();
	}

	/// <summary>
	/// Fixed for the lifetime of the instance. It is the key used by IsApplied, LoadConfig,
	/// SaveConfig and GetDomainName.
	/// </summary>
	private Guid _dmId = Guid.Empty;

	/// <summary>
	/// 설정된 도메인ID로 메일승인 기능을 설정했는지 확인
	/// </summary>
	public bool IsApplied()
	{
		// Returns true only when exactly one PsConfig row exists for the domain and its pc_apply
		// is 1. No row, or any other value, gives false.
		bool result = false;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			SqlCommand cmd = new SqlCommand(@"SELECT pc_apply FROM PsConfig WHERE dm_id=@dmId", conn);
			cmd.Parameters.Add("@dmId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@dmId"].Value = _dmId;
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			// SqlDataAdapter.Fill opens the closed connection and closes it again, so no explicit
			// Open is needed here.
			da.Fill(ds, "PsConfig");
			if (ds.Tables[0].Rows.Count == 1)
				result = ((int)ds.Tables[0].Rows[0]["pc_apply"] == 1) ? true : false;
		}
		return result;
	}

	/// <summary>
	/// 설정 정보를 SQL Server로부터 복원합니다.
	/// </summary>
	/// <returns>SQL Server에 설정 항목이 존재하면 true를, 그렇지 않으면 false를 반환합니다.</returns>
	public bool LoadConfig()
	{
		// Both branches below set result to true, so the return value is true whenever the query
		// completes. Database errors propagate to the caller.
		bool result = false;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			SqlCommand cmd = new SqlCommand(@"SELECT * FROM PsConfig WHERE dm_id=@dmId", conn);
			cmd.Parameters.Add("@dmId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@dmId"].Value = _dmId;
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "PsConfig");
			if (ds.Tables[0].Rows.Count == 1)
			{
				DataRow row = ds.Tables[0].Rows[0];
				// The direct int and string casts require these columns to be non-NULL of those
				// types; a NULL would throw InvalidCastException.
				Apply = ((int)row["pc_apply"] == 1) ? true : false;
				FilterFlag = (PsFilterFlag)row["pc_fltFlag"];
				string filterConfigXml = (string)row["pc_fltConfigXml"];
				NotifyAdminName = (string)row["pc_rjtmFromName"];
				NotifyAdminAddr = (string)row["pc_rjtmFromAddr"];
				// RejectMail takes its sender from the NotifyAdmin values read just above, so they
				// must be assigned before this point.
				RejectMail.Apply = ((int)row["pc_rjtmApply"] == 1) ? true : false;
				RejectMail.FromAddr = NotifyAdminAddr;
				RejectMail.FromName = NotifyAdminName;
				RejectMail.Subject = (string)row["pc_rjtmSubject"];
				RejectMail.Body = (string)row["pc_rjtmBody"];
				// Newer schemas carry four templates. A *Format value of 0 maps to FormatText true
				// (plain text), and any other value maps to HTML.
				if (GlobalConfig.SchemaVersion >= 757)
				{
					ConfirmMail.Apply = ((int)row["pc_cnfmApply"] == 1) ? true : false;
					ConfirmMail.Subject = (string)row["pc_cnfmSubject"];
					ConfirmMail.Body = (string)row["pc_cnfmBody"];
					ConfirmMail.FormatText = ((int)row["pc_cnfmFormat"] == 0) ? true : false;
					WaitMail.Apply = ((int)row["pc_waitmApply"] == 1) ? true : false;
					WaitMail.Subject = (string)row["pc_waitmSubject"];
					WaitMail.Body = (string)row["pc_waitmBody"];
					WaitMail.FormatText = ((int)row["pc_waitmFormat"] == 0) ? true : false;
					// RejectMailEx deliberately reads the same pc_rjtm columns as RejectMail; on
					// newer schemas the two objects start out with identical text.
					RejectMailEx.Apply = ((int)row["pc_rjtmApply"] == 1) ? true : false;
					RejectMailEx.Subject = (string)row["pc_rjtmSubject"];
					RejectMailEx.Body = (string)row["pc_rjtmBody"];
					RejectMailEx.FormatText = ((int)row["pc_rjtmFormat"] == 0) ? true : false;
					PermitMail.Apply = ((int)row["pc_pemtmApply"] == 1) ? true : false;
					PermitMail.Subject = (string)row["pc_pemtmSubject"];
					PermitMail.Body = (string)row["pc_pemtmBody"];
					PermitMail.FormatText = ((int)row["pc_pemtmFormat"] == 0) ? true : false;
				}

				// filter configuration
				XmlDocument filterDoc = new XmlDocument();
				// With no resolver, LoadXml does not fetch external DTDs or entities referenced by
				// the stored XML.
				filterDoc.XmlResolver = null;
				try
				{
					// If pc_fltConfigXml is not well-formed, the XmlException is swallowed and the
					// three filter properties keep their current values; a missing element
					// likewise leaves its property unchanged.
					filterDoc.LoadXml(filterConfigXml);
					// The XPath is absolute, so the stored document's root must be named config
					// for any value to be picked up.
					XmlNode node = filterDoc.DocumentElement.SelectSingleNode("/config/filterurl");
					if (node != null)
					{
						FilterURLs = node.InnerText;
					}
					node = filterDoc.DocumentElement.SelectSingleNode("/config/regexp");
					if (node != null)
					{
						FilterRegExps = node.InnerText;
					}
					node = filterDoc.DocumentElement.SelectSingleNode("/config/allowtoaddr");
					if (node != null)
					{
						AllowToAddrs = node.InnerText;
					}
				}
				catch (XmlException)
				{
					// do nothing
				}
				result = true;
			}
			else
			{
				// Default Values
				Apply = false;
				// No saved row: the defaults below exist only in memory until SaveConfig is
				// called, and filtering applies to all messages.
				FilterFlag = PsFilterFlag.AllMsg;
				FilterURLs = "";
				FilterRegExps = "";
				AllowToAddrs = "";
				NotifyAdminName = "관리자";
				// If the domain lookup does not return exactly one row, GetDomainName yields a
				// placeholder name, and the sender becomes postmaster at that name.
				NotifyAdminAddr = string.Format("postmaster@{0}", GetDomainName(conn, _dmId));
				RejectMail.Apply = false;
				RejectMail.FromName = NotifyAdminName;
				RejectMail.FromAddr = NotifyAdminAddr;
				RejectMail.Subject = "발송 거부: <$src_subject$>";
				RejectMail.Body = "다음 받는 사람으로 메시지를 전송하지 못했습니다.\n\n<$rcpt_addr$>\n\n승인자(<$confirmer_name$>)에 의해 메일 발송이 거부되었습니다.";
				// Default templates contain <$...$> placeholders that ReplaceMessageText fills at
				// send time. FormatText false marks these bodies as HTML.
				if (GlobalConfig.SchemaVersion >= 757)
				{
					ConfirmMail.Apply = false;
					ConfirmMail.FormatText = false;
					ConfirmMail.Subject = "승인할 메일: <$src_subject$>";
					ConfirmMail.Body = "<html>\r\n<body>\r\n  <div>승인할 메일이 수신되었습니다.</div>\r\n  <div>&nbsp;</div>\r\n  <div>제목: <$src_subject$></div>\r\n  <div>발송자: <$from_addr$></div>\r\n  <div>수신자: <$rcpt_addr$></div>\r\n  <div>&nbsp;</div>\r\n  <div>\r\n    <a href=\"https://webaccess_host/Mail/Default.aspx?select=_mc7_sendpermit_\" target=\"_blank\">메일 승인 바로가기</a> |\r\n    <a href=\"https://webmobile_host/Mail/Folders.aspx?webpush=true\" target=\"_blank\">메일 승인(모바일) 바로가기</a>\r\n  </div>\r\n</body>\r\n</html>";
					WaitMail.Apply = false;
					WaitMail.FormatText = false;
					WaitMail.Subject = "승인 대기: <$src_subject$>";
					WaitMail.Body = "<html>\r\n<body>\r\n  <div>아래 메일이 승인 대기 상태에 있습니다.</div>\r\n  <div>&nbsp;</div>\r\n  <div>제목: <$src_subject$></div>\r\n  <div>발송자: <$from_addr$></div>\r\n  <div>수신자: <$rcpt_addr$></div>\r\n  <div>승인권자: <$confirmer_name$></div>\r\n  <div>&nbsp;</div>\r\n</body>\r\n</html>";
					RejectMailEx.Apply = false;
					RejectMailEx.FormatText = false;
					RejectMailEx.Subject = "발송 거부: <$src_subject$>";
					RejectMailEx.Body = "<html>\r\n<body>\r\n  <div>다음 받는 사람으로 메시지를 전송하지 못했습니다.</div>\r\n  <div>&nbsp;</div>\r\n  <div><$rcpt_addr$></div>\r\n  <div>&nbsp;</div>\r\n  <div>승인자(<$confirmer_name$>)에 의해 메일 발송이 거부되었습니다.</div>\r\n  <div>&nbsp;</div>\r\n  <div>코멘트</div>\r\n  <div style=\"border:solid lightgray 1px;padding:10px;\"><$confirmer_comment$></div>\r\n</body>\r\n</html>";
					PermitMail.Apply = false;
					PermitMail.FormatText = false;
					PermitMail.Subject = "발송 승인: <$src_subject$>";
					PermitMail.Body = "<html>\r\n<body>\r\n  <div>아래 메일이 발송 승인되었습니다.</div>\r\n  <div>&nbsp;</div>\r\n  <div>제목: <$src_subject$></div>\r\n  <div>발송자: <$from_addr$></div>\r\n  <div>수신자: <$rcpt_addr$></div>\r\n  <div>승인권자: <$confirmer_name$></div>\r\n  <div>&nbsp;</div>\r\n  <div>코멘트</div>\r\n  <div style=\"border:solid lightgray 1px;padding:10px;\"><$confirmer_comment$></div>\r\n</body>\r\n</html>";
				}
				result = true;
			}

			// Reset before the lookup so that a missing filebox row leaves 0 instead of a value
			// from an earlier call.
			CurrentUsage = 0;
			using (SqlDataAdapter daUsage = new SqlDataAdapter(@"SELECT fb_usedSize FROM McRsFilebox WHERE fb_id='{6ffb1f9e-30db-4e64-b2cd-4843959fb2ba}'", conn))
			{
				DataSet ds2 = new DataSet();
				daUsage.Fill(ds2, "McRsFilebox");
				if (ds2.Tables[0].Rows.Count == 1)
				{
					// The cast to long requires fb_usedSize to be a non-NULL bigint.
					CurrentUsage = (long)ds2.Tables[0].Rows[0][0];
				}
			}
		}
		return result;
	}
	public bool SaveConfig()
	{
		// Returns true once ExecuteNonQuery completes. On an exception the finally block closes
		// the connection and the exception propagates, so false is never actually returned.
		bool result = false;

		XmlDocument filterDoc = new XmlDocument();
		// Builds a config root with one child element per filter list. InnerText escapes markup,
		// so a value such as "a<b" is stored as a&lt;b and comes back unchanged through
		// LoadConfig's InnerText.
		filterDoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-16"" ?><config></config>");
		XmlNode filterConfig = filterDoc.DocumentElement.SelectSingleNode("/config");
		filterDoc.AppendChild(filterConfig);
		XmlNode filterURL = filterDoc.CreateElement("filterurl");
		filterURL.InnerText = FilterURLs;
		filterConfig.AppendChild(filterURL);
		XmlNode regExp = filterDoc.CreateElement("regexp");
		regExp.InnerText = FilterRegExps;
		filterConfig.AppendChild(regExp);
		XmlNode allowToAddr = filterDoc.CreateElement("allowtoaddr");
		allowToAddr.InnerText = AllowToAddrs;
		filterConfig.AppendChild(allowToAddr);

		StringWriter sb = new StringWriter();
		XmlTextWriter tw = new XmlTextWriter(sb);
		// The serialized text in sb becomes pc_fltConfigXml for both schema branches.
		filterDoc.WriteTo(tw);

		// Older schemas only have the base columns. The IF EXISTS batch updates the domain's row
		// or inserts one, so repeated saves never create a second row.
		if (GlobalConfig.SchemaVersion < 757)
		{

			const string updateSql = @"IF EXISTS(SELECT * FROM PsConfig WHERE dm_id=@dmid)
UPDATE PsConfig SET pc_apply=@apply, pc_fltFlag=@fltFlag, pc_fltConfigXml=@fltConfigXml, pc_rjtmApply=@rjtmApply, pc_rjtmFromName=@rjtmFromName,
pc_rjtmFromAddr=@rjtmFromAddr, pc_rjtmSubject=@rjtmSubject, pc_rjtmBody=@rjtmBody
WHERE dm_id=@dmId
ELSE
INSERT INTO PsConfig(dm_id, pc_apply, pc_fltFlag, pc_fltConfigXml, pc_rjtmApply, pc_rjtmFromName, pc_rjtmFromAddr, pc_rjtmSubject, pc_rjtmBody)
VALUES (@dmId, @apply, @fltFlag, @fltConfigXml, @rjtmApply, @rjtmFromName, @rjtmFromAddr, @rjtmSubject, @rjtmBody)";
			// This connection is opened explicitly because ExecuteNonQuery, unlike Fill, does not
			// open it.
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				conn.Open();
				SqlCommand cmd = new SqlCommand(updateSql, conn);
				cmd.Parameters.Add("@dmId", SqlDbType.UniqueIdentifier);
				cmd.Parameters.Add("@apply", SqlDbType.Int);
				cmd.Parameters.Add("@fltFlag", SqlDbType.Int);
				cmd.Parameters.Add("@fltConfigXml", SqlDbType.Text);
				cmd.Parameters.Add("@rjtmApply", SqlDbType.Int);
				cmd.Parameters.Add("@rjtmFromName", SqlDbType.NVarChar);
				cmd.Parameters.Add("@rjtmFromAddr", SqlDbType.NVarChar);
				cmd.Parameters.Add("@rjtmSubject", SqlDbType.NVarChar);
				cmd.Parameters.Add("@rjtmBody", SqlDbType.Text);
				cmd.Parameters["@dmId"].Value = _dmId;
				cmd.Parameters["@apply"].Value = (Apply == true) ? 1 : 0;
				cmd.Parameters["@fltFlag"].Value = (int)FilterFlag;
				cmd.Parameters["@fltConfigXml"].Value = sb.ToString();
				cmd.Parameters["@rjtmApply"].Value = (RejectMail.Apply == true) ? 1 : 0;
				cmd.Parameters["@rjtmFromName"].Value = RejectMail.FromName;
				cmd.Parameters["@rjtmFromAddr"].Value = RejectMail.FromAddr;
				cmd.Parameters["@rjtmSubject"].Value = RejectMail.Subject;
				cmd.Parameters["@rjtmBody"].Value = RejectMail.Body;
				cmd.ExecuteNonQuery();
				result = true;
			}
			finally
			{
				conn.Close();
			}
		}
		else
		{
			// Newer schemas also store the confirm, wait and permit templates and their formats.
			// The pc_rjtm columns are written from NotifyAdmin* and RejectMailEx here, not from
			// RejectMail.
			const string updateSql = @"IF EXISTS(SELECT * FROM PsConfig WHERE dm_id=@dmid)
UPDATE PsConfig SET pc_apply=@apply, pc_fltFlag=@fltFlag, pc_fltConfigXml=@fltConfigXml, pc_rjtmFromName=@rjtmFromName, pc_rjtmFromAddr=@rjtmFromAddr,
pc_rjtmApply=@rjtmApply, pc_rjtmSubject=@rjtmSubject, pc_rjtmBody=@rjtmBody, pc_rjtmFormat=@rjtmFormat,
pc_cnfmApply=@cnfmApply, pc_cnfmSubject=@cnfmSubject, pc_cnfmBody=@cnfmBody, pc_cnfmFormat=@cnfmFormat,
pc_waitmApply=@waitmApply, pc_waitmSubject=@waitmSubject, pc_waitmBody=@waitmBody, pc_waitmFormat=@waitmFormat,
pc_pemtmApply=@pemtmApply, pc_pemtmSubject=@pemtmSubject, pc_pemtmBody=@pemtmBody, pc_pemtmFormat=@pemtmFormat
WHERE dm_id=@dmId
ELSE
INSERT INTO PsConfig(dm_id, pc_apply, pc_fltFlag, pc_fltConfigXml, pc_rjtmApply, pc_rjtmFromName, pc_rjtmFromAddr, pc_rjtmSubject, pc_rjtmBody, pc_cnfmApply, pc_cnfmSubject,
pc_cnfmBody, pc_waitmApply, pc_waitmSubject, pc_waitmBody, pc_pemtmApply, pc_pemtmSubject, pc_pemtmBody, pc_rjtmFormat, pc_cnfmFormat, pc_waitmFormat, pc_pemtmFormat)
VALUES (@dmId, @apply, @fltFlag, @fltConfigXml, @rjtmApply, @rjtmFromName, @rjtmFromAddr, @rjtmSubject, @rjtmBody, @cnfmApply, @cnfmSubject, @cnfmBody, @waitmApply, @waitmSubject,
@waitmBody, @pemtmApply, @pemtmSubject, @pemtmBody, @rjtmFormat, @cnfmFormat, @waitmFormat, @pemtmFormat)";
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				conn.Open();
				SqlCommand cmd = new SqlCommand(updateSql, conn);
				cmd.Parameters.Add("@dmId", SqlDbType.UniqueIdentifier);
				cmd.Parameters.Add("@apply", SqlDbType.Int);
				cmd.Parameters.Add("@fltFlag", SqlDbType.Int);
				cmd.Parameters.Add("@fltConfigXml", SqlDbType.Text);
				cmd.Parameters.Add("@rjtmFromName", SqlDbType.NVarChar);
				cmd.Parameters.Add("@rjtmFromAddr", SqlDbType.NVarChar);
				cmd.Parameters.Add("@cnfmApply", SqlDbType.Int);
				cmd.Parameters.Add("@cnfmSubject", SqlDbType.NVarChar);
				cmd.Parameters.Add("@cnfmBody", SqlDbType.Text);
				cmd.Parameters.Add("@waitmApply", SqlDbType.Int);
				cmd.Parameters.Add("@waitmSubject", SqlDbType.NVarChar);
				cmd.Parameters.Add("@waitmBody", SqlDbType.Text);
				cmd.Parameters.Add("@pemtmApply", SqlDbType.Int);
				cmd.Parameters.Add("@pemtmSubject", SqlDbType.NVarChar);
				cmd.Parameters.Add("@pemtmBody", SqlDbType.Text);
				cmd.Parameters.Add("@rjtmApply", SqlDbType.Int);
				cmd.Parameters.Add("@rjtmSubject", SqlDbType.NVarChar);
				cmd.Parameters.Add("@rjtmBody", SqlDbType.Text);
				cmd.Parameters.Add("@rjtmFormat", SqlDbType.Int);
				cmd.Parameters.Add("@cnfmFormat", SqlDbType.Int);
				cmd.Parameters.Add("@waitmFormat", SqlDbType.Int);
				cmd.Parameters.Add("@pemtmFormat", SqlDbType.Int);
				cmd.Parameters["@dmId"].Value = _dmId;
				cmd.Parameters["@apply"].Value = (Apply == true) ? 1 : 0;
				cmd.Parameters["@fltFlag"].Value = (int)FilterFlag;
				cmd.Parameters["@fltConfigXml"].Value = sb.ToString();
				cmd.Parameters["@rjtmFromName"].Value = NotifyAdminName;
				cmd.Parameters["@rjtmFromAddr"].Value = NotifyAdminAddr;
				cmd.Parameters["@cnfmApply"].Value = (ConfirmMail.Apply == true) ? 1 : 0;
				cmd.Parameters["@cnfmSubject"].Value = ConfirmMail.Subject;
				cmd.Parameters["@cnfmBody"].Value = ConfirmMail.Body;
				cmd.Parameters["@waitmApply"].Value = (WaitMail.Apply == true) ? 1 : 0;
				cmd.Parameters["@waitmSubject"].Value = WaitMail.Subject;
				cmd.Parameters["@waitmBody"].Value = WaitMail.Body;
				cmd.Parameters["@pemtmApply"].Value = (PermitMail.Apply == true) ? 1 : 0;
				cmd.Parameters["@pemtmSubject"].Value = PermitMail.Subject;
				cmd.Parameters["@pemtmBody"].Value = PermitMail.Body;
				cmd.Parameters["@rjtmApply"].Value = (RejectMailEx.Apply == true) ? 1 : 0;
				cmd.Parameters["@rjtmSubject"].Value = RejectMailEx.Subject;
				cmd.Parameters["@rjtmBody"].Value = RejectMailEx.Body;
				// Inverse of LoadConfig's mapping: FormatText true is stored as 0, false as 1.
				cmd.Parameters["@rjtmFormat"].Value = RejectMailEx.FormatText ? 0 : 1;
				cmd.Parameters["@cnfmFormat"].Value = ConfirmMail.FormatText ? 0 : 1;
				cmd.Parameters["@waitmFormat"].Value = WaitMail.FormatText ? 0 : 1;
				cmd.Parameters["@pemtmFormat"].Value = PermitMail.FormatText ? 0 : 1;
				cmd.ExecuteNonQuery();
				result = true;
			}
			finally
			{
				conn.Close();
			}
		}

		return result;
	}
	/// <summary>
	/// Looks up the domain by the instance's _dmId and returns dm_name only when exactly one row
	/// comes back; otherwise the placeholder string is returned.
	/// </summary>
	private string GetDomainName(SqlConnection conn, Guid dmId)
	{
		string result = "your_domain";
		DataSet ds = Mcsp.McDomainSelectById(conn, _dmId);
		if (ds.Tables[0].Rows.Count == 1)
		{
			result = (string)ds.Tables[0].Rows[0]["dm_name"];
		}
		return result;
	}

	/// <summary>
	/// duId is matched against cr_id, so an approver's rule is keyed by their domain user ID.
	/// Returns null when no rule row exists.
	/// </summary>
	public PsApproverConfig LoadApproverConfig(Guid duId)
	{
		PsApproverConfig apvCfg = null;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			conn.Open();
			if (GlobalConfig.SchemaVersion >= 757)
			{
				// ISNULL supplies defaults for every optional column, so the direct casts below
				// never meet DBNull; NULL delegate dates become the server's current UTC time.
				const string sql = "SELECT cr_id, cr_name, ISNULL(cr_flag, 0) as cr_flag, ISNULL(cr_waitmin4apv, 20) as cr_waitmin4apv, ISNULL(cr_waitmin4dec, 20) as cr_waitmin4dec, ISNULL(cr_comment4apv, '') as cr_comment4apv, ISNULL(cr_comment4dec, '') as cr_comment4dec, ISNULL(cr_delegate_id, '00000000-0000-0000-0000-000000000000') AS cr_delegate_id, ISNULL(cr_delegate_option, 0) as cr_delegate_option, ISNULL(cr_delegate_begin, GETUTCDATE()) as cr_delegate_begin, ISNULL(cr_delegate_end, GETUTCDATE()) as cr_delegate_end, ISNULL(cr_notifyflag, 0) as cr_notifyflag FROM PsConfirmRule WHERE cr_id=@duId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@duId"].Value = duId;
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRule");
				if (ds.Tables[0].Rows.Count == 1)
				{
					DataRow row = ds.Tables[0].Rows[0];
					apvCfg = new PsApproverConfig();
					apvCfg.ID = (Guid)row["cr_id"];
					apvCfg.Flag = (PsApproverFlag)row["cr_flag"];
					apvCfg.AutoSendWaitMin = (int)row["cr_waitmin4apv"];
					apvCfg.AutoSendComment = (string)row["cr_comment4apv"];
					apvCfg.AutoDeclineWaitMin = (int)row["cr_waitmin4dec"];
					apvCfg.AutoDeclineComment = (string)row["cr_comment4dec"];
					apvCfg.DelegateID = (Guid)row["cr_delegate_id"];
					apvCfg.DelegateOption = (int)row["cr_delegate_option"];
					apvCfg.DelegateOptionBegin = (DateTime)row["cr_delegate_begin"];
					apvCfg.DelegateOptionEnd = (DateTime)row["cr_delegate_end"];
					apvCfg.NotifyMailFlag = (PsNotifyMailFlag)row["cr_notifyflag"];
				}
			}
			else
			{
				// Older schemas only store the flag. The auto-approval wait comes from the global
				// setting PermitSendAutoApvWaitMin, and int.Parse throws if that text is not an
				// integer. All other fields keep their constructor defaults.
				const string sql = "SELECT cr_id, cr_name, ISNULL(cr_flag, 0) as cr_flag FROM PsConfirmRule WHERE cr_id=@duId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@duId"].Value = duId;
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRule");
				if (ds.Tables[0].Rows.Count == 1)
				{
					DataRow row = ds.Tables[0].Rows[0];
					apvCfg = new PsApproverConfig();
					apvCfg.ID = (Guid)row["cr_id"];
					apvCfg.Flag = (PsApproverFlag)row["cr_flag"];
					string autoSendWaitMinText = "";
					Mcsp.McGlobalConfigGetValue(conn, "PermitSendAutoApvWaitMin", out autoSendWaitMinText);
					apvCfg.AutoSendWaitMin = int.Parse(autoSendWaitMinText);
				}
			}
		}
		return apvCfg;
	}

	/// <summary>
	/// Only updates an existing PsConfirmRule row. If no row has cr_id equal to apvCfg.ID, nothing
	/// changes and no error is raised.
	/// </summary>
	public void SaveApproverConfig(PsApproverConfig apvCfg)
	{
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			conn.Open();
			if (GlobalConfig.SchemaVersion >= 757)
			{
				const string sql = "UPDATE dbo.PsConfirmRule SET cr_flag=@crFlag, cr_waitmin4apv=@crWaitmin4apv, cr_waitmin4dec=@crWaitmin4dec, cr_comment4apv=@crComment4apv, cr_comment4dec=@crComment4dec, cr_modify=GETDATE(), cr_delegate_id=@crDelegateId, cr_delegate_option=@crDelegateOption, cr_delegate_begin=@crDelegateBegin, cr_delegate_end=@crDelegateEnd, cr_notifyflag=@notifyflag WHERE cr_id=@crId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@crFlag", SqlDbType.Int);
				cmd.Parameters["@crFlag"].Value = (int)apvCfg.Flag;
				cmd.Parameters.Add("@crId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@crId"].Value = apvCfg.ID;
				cmd.Parameters.Add("@crWaitmin4apv", SqlDbType.Int);
				cmd.Parameters["@crWaitmin4apv"].Value = apvCfg.AutoSendWaitMin;
				cmd.Parameters.Add("@crWaitmin4dec", SqlDbType.Int);
				cmd.Parameters["@crWaitmin4dec"].Value = apvCfg.AutoDeclineWaitMin;
				cmd.Parameters.Add("@crComment4apv", SqlDbType.NVarChar);
				cmd.Parameters["@crComment4apv"].Value = apvCfg.AutoSendComment;
				cmd.Parameters.Add("@crComment4dec", SqlDbType.NVarChar);
				cmd.Parameters["@crComment4dec"].Value = apvCfg.AutoDeclineComment;
				cmd.Parameters.Add("@crDelegateId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@crDelegateId"].Value = apvCfg.DelegateID;
				cmd.Parameters.Add("@crDelegateOption", SqlDbType.Int);
				cmd.Parameters["@crDelegateOption"].Value = apvCfg.DelegateOption;
				cmd.Parameters.Add("@crDelegateBegin", SqlDbType.DateTime);
				cmd.Parameters["@crDelegateBegin"].Value = apvCfg.DelegateOptionBegin;
				cmd.Parameters.Add("@crDelegateEnd", SqlDbType.DateTime);
				cmd.Parameters["@crDelegateEnd"].Value = apvCfg.DelegateOptionEnd;
				cmd.Parameters.Add("@notifyflag", SqlDbType.Int);
				cmd.Parameters["@notifyflag"].Value = (int)apvCfg.NotifyMailFlag;
				cmd.ExecuteNonQuery();
			}
			else
			{
				// Older schemas persist only cr_flag, so the wait times, comments, delegation and
				// notify flag set on apvCfg are not saved.
				const string sql = "UPDATE dbo.PsConfirmRule SET cr_flag=@crFlag, cr_modify=GETDATE() WHERE cr_id=@crId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@crFlag", SqlDbType.Int);
				cmd.Parameters["@crFlag"].Value = (int)apvCfg.Flag;
				cmd.Parameters.Add("@crId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@crId"].Value = apvCfg.ID;
				cmd.ExecuteNonQuery();
			}
		}
	}

	/// <summary>
	/// Lists the approvers who have delegated to apvDelegateID and whose delegation is active right
	/// now. The join keeps only rules whose cr_id matches a McDomainUser.
	/// </summary>
	public PsApproverInfoList GetApproverInfoByDelegate(Guid apvDelegateID)
	{
		PsApproverInfoList apvList = new PsApproverInfoList();
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			SqlCommand cmd;
			cmd = new SqlCommand("SELECT cr_id, ISNULL(cr_delegate_option, 0) as cr_delegate_option, ISNULL(cr_delegate_begin, GETUTCDATE()) as cr_delegate_begin, ISNULL(cr_delegate_end, GETUTCDATE()) as cr_delegate_end, du_id, du_userid, du_name FROM dbo.PsConfirmRule c JOIN dbo.McDomainUser u ON c.cr_id=u.du_id WHERE c.cr_delegate_id=@apvDelegateID", conn);
			cmd.Parameters.Add("@apvDelegateID", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@apvDelegateID"].Value = apvDelegateID;

			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "PsConfirmRule");
			foreach (DataRow row in ds.Tables[0].Rows)
			{
				// Option 0 means the delegation is always active, so no date check is made.
				if ((int)row["cr_delegate_option"] == 0)
				{
					// always
					PsApproverInfo apvInfo = new PsApproverInfo();
					apvInfo.ID = (Guid)row["cr_id"];
					apvInfo.DomainUserID = (Guid)row["du_id"];
					apvInfo.Account = (string)row["du_userid"];
					apvInfo.Name = (string)row["du_name"];
					apvList.Add(apvInfo);
				}
				else
				{
					// by date and time
					DateTime begin = (DateTime)row["cr_delegate_begin"];
					DateTime end = (DateTime)row["cr_delegate_end"];
					// The end date counts as a whole day. For example, a window with begin at
					// 00:00 of day D and end at 00:00 of day D+2 stays open until just before
					// 00:00 of day D+3.
					end = end.AddDays(1);
					DateTime now = DateTime.UtcNow;

					// The stored times are compared with DateTime.UtcNow, so they are treated as
					// UTC; begin is inclusive and the extended end is exclusive.
					if (begin <= now && now < end)
					{
						PsApproverInfo apvInfo = new PsApproverInfo();
						apvInfo.ID = (Guid)row["cr_id"];
						apvInfo.DomainUserID = (Guid)row["du_id"];
						apvInfo.Account = (string)row["du_userid"];
						apvInfo.Name = (string)row["du_name"];
						apvList.Add(apvInfo);
					}
				}
			}
		}
		return apvList;
	}

	/// <summary>
	/// True when duId has a rule row in PsConfirmRule. A SqlException is swallowed and gives false,
	/// the same result as having no rule.
	/// </summary>
	public bool IsConfirmer(Guid duId)
	{
		bool result = false;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			try
			{
				string sql = "SELECT cr_id FROM dbo.PsConfirmRule WHERE cr_id=@duId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@duId"].Value = duId;
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRule");
				result = ds.Tables[0].Rows.Count > 0 ? true : false;
			}
			catch (SqlException)
			{
				// do nothing
			}
		}
		return result;
	}

	/// <summary>
	/// True when duId is listed as a sender in PsConfirmRuleSender. A SqlException is swallowed and
	/// gives false.
	/// </summary>
	public bool IsConfirmed(Guid duId)
	{
		bool result = false;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			try
			{
				string sql = "SELECT cr_senderid FROM dbo.PsConfirmRuleSender WHERE cr_senderid=@duId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@duId"].Value = duId;
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRuleSender");
				result = ds.Tables[0].Rows.Count > 0 ? true : false;
			}
			catch (SqlException)
			{
				// do nothing
			}
		}
		return result;
	}

	/// <summary>
	/// Returns false with nmFlag None when the sender has no row or the query fails. A NULL flag
	/// column is read as None while still returning true.
	/// </summary>
	public bool GetSenderInfo(Guid duId, out PsNotifyMailFlag nmFlag)
	{
		bool result = false;
		nmFlag = PsNotifyMailFlag.None;

		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			try
			{
				string sql = "SELECT ISNULL(cr_sender_notifyflag, 0) as cr_sender_notifyflag FROM dbo.PsConfirmRuleSender WHERE cr_senderid=@duId";
				SqlCommand cmd = new SqlCommand(sql, conn);
				cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@duId"].Value = duId;
				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRuleSender");
				if (ds.Tables[0].Rows.Count > 0)
				{
					DataRow row = ds.Tables[0].Rows[0];
					nmFlag = (PsNotifyMailFlag)row["cr_sender_notifyflag"];
					result = true;
				}
			}
			catch (SqlException)
			{
				// do nothing
			}
		}
		return result;
	}

	/// <summary>
	/// Returns true whenever the UPDATE runs, even if no sender row matched. Only a SqlException
	/// gives false, and any other exception propagates after the connection is closed.
	/// </summary>
	public bool SetSenderInfo(Guid duId, PsNotifyMailFlag nmFlag)
	{
		bool result = false;

		string sql = "UPDATE dbo.PsConfirmRuleSender SET cr_sender_notifyflag=@nmFlag WHERE cr_senderid=@duId";
		SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
		try
		{
			conn.Open();
			SqlCommand cmd = new SqlCommand(sql, conn);
			cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@nmFlag", SqlDbType.Int);
			cmd.Parameters["@duId"].Value = duId;
			cmd.Parameters["@nmFlag"].Value = nmFlag;
			cmd.ExecuteNonQuery();
			result = true;
		}
		catch (SqlException)
		{
			// do nothing
		}
		finally
		{
			conn.Close();
		}
		return result;
	}

	/// <summary>
	/// Checks whether duId4Delegate may decide on the pending entry clId on behalf of the entry's
	/// approver: the entry's cl_rulerid must have a rule whose cr_delegate_id is that user. Only
	/// the first returned row is examined.
	/// </summary>
	public bool CanConfirmByDelegate(Guid clId, Guid duId4Delegate)
	{
		bool result = false;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			try
			{
				SqlCommand cmd;
				cmd = new SqlCommand("SELECT cr_id, ISNULL(cr_delegate_option, 0) as cr_delegate_option, ISNULL(cr_delegate_begin, GETUTCDATE()) as cr_delegate_begin, ISNULL(cr_delegate_end, GETUTCDATE()) as cr_delegate_end FROM dbo.PsConfirmRule r, dbo.PsConfirmList c WHERE r.cr_id=c.cl_rulerid AND c.cl_id=@clid AND cr_delegate_id=@dgid", conn);
				cmd.Parameters.Add("@clid", SqlDbType.UniqueIdentifier);
                cmd.Parameters["@clid"].Value = clId;
				cmd.Parameters.Add("@dgid", SqlDbType.UniqueIdentifier);
				cmd.Parameters["@dgid"].Value = duId4Delegate;

				SqlDataAdapter da = new SqlDataAdapter(cmd);
				DataSet ds = new DataSet();
				da.Fill(ds, "PsConfirmRule");
				if (ds.Tables[0].Rows.Count > 0)
				{
					DataRow row = ds.Tables[0].Rows[0];
					if ((int)row["cr_delegate_option"] == 0)
					{
						result = true;
					}
					else
					{
						DateTime begin = (DateTime)row["cr_delegate_begin"];
						DateTime end = (DateTime)row["cr_delegate_end"];
						// Same whole-day extension as in GetApproverInfoByDelegate, so the last
						// delegated day is fully included.
						end = end.AddDays(1);
						DateTime now = DateTime.UtcNow;

						if (begin <= now && now < end)
						{
							result = true;
						}
					}
				}
			}
			catch (SqlException)
			{
				// do nothing
			}
		}
		return result;
	}

	/// <summary>
	/// 메일승인 검토자가 처리할 메일목록을 조회합니다.
	/// </summary>
	/// <param name="conn">SqlConnection</param>
	/// <param name="crId">DomainUser ID</param>
	/// <param name="listMode">ListWait, ListAll</param>
	/// <param name="searchField">검색할 필드; sender, receiver, subject</param>
	/// <param name="searchKeyword">검색어</param>
	/// <returns>cl_id, cl_from, cl_to, cl_subject, cl_senderid, cl_date, cl_flag, cl_confirmdate, cl_count, cl_approver</returns>
	public DataSet PsConfirmListSelectByConfirmer(SqlConnection conn, Guid crId, string listMode, string searchField, string searchKeyword)
	{
		// Uses the caller's connection; Fill opens it if it is closed. The {0} slot receives an
		// optional search condition before the command is built.
		string sql = "";
		// Only the exact string "ListWait" restricts the list to entries with cl_flag 0, the state
		// every decision method requires; any other listMode returns all entries for the approver.
		if (listMode == "ListWait")
		{
			sql = @"SELECT cl_id, cl_from, cl_to, cl_subject, cl_senderid, cl_date, cl_flag, cl_confirmdate, cl_count, cl_approver FROM dbo.PsConfirmList WHERE cl_rulerid=@crId AND cl_flag=0 {0} ORDER BY cl_date DESC";
		}
		else
		{
			sql = @"SELECT cl_id, cl_from, cl_to, cl_subject, cl_senderid, cl_date, cl_flag, cl_confirmdate, cl_count, cl_approver FROM dbo.PsConfirmList WHERE cl_rulerid=@crId {0} ORDER BY cl_date DESC";
		}
		// searchKeyword must not be null, because Length is read directly. An empty keyword adds
		// no condition.
		if (searchKeyword.Length > 0)
		{
			string searchCondition = "";
			// An unrecognised searchField leaves the condition empty, so the keyword parameter is
			// added but no filter is applied.
			switch (searchField)
			{
				case "sender":
					searchCondition = "AND cl_from LIKE @keyword";
					break;
				case "receiver":
					// Receiver searches run against cl_searchto, not the displayed cl_to.
					searchCondition = "AND cl_searchto LIKE @keyword";
					break;
				case "subject":
					searchCondition = "AND cl_subject LIKE @keyword";
					break;
			}
			sql = string.Format(sql, searchCondition);
		}
		else
		{
			sql = string.Format(sql, "");
		}

		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@crId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@crId"].Value = crId;
		if (searchKeyword.Length > 0)
		{
			cmd.Parameters.Add("@keyword", SqlDbType.NVarChar);
			// The keyword is wrapped for a substring match, so "abc" becomes "%abc%". Any % or _
			// typed by the user still acts as a LIKE wildcard.
			cmd.Parameters["@keyword"].Value = "%" + searchKeyword + "%";
		}
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmList");
		return ds;
	}
	/// <summary>
	/// 사용자가 요청한 메일승인 상태를 조회합니다.
	/// </summary>
	/// <param name="conn">SqlConnection</param>
	/// <param name="senderId">DomainUser ID</param>
	/// <param name="searchField">검색할 필드; receiver, subject</param>
	/// <param name="searchKeyword">검색어</param>
	/// <returns>cl_id, cl_from, cl_to, cl_subject, cl_date, cl_flag, cl_confirmdate, cl_count, cl_rulername</returns>
	public DataSet PsConfirmListSelectBySender(SqlConnection conn, Guid senderId, string searchField, string searchKeyword)
	{
		// cl_rulername merges the approver's account name and the recorded cl_approver: when both
		// are NULL it is empty, when one is NULL it is the other, when they are equal it is that
		// name, and otherwise it is "A/B". The LEFT JOIN keeps entries whose ruler has no
		// McDomainUser row.
		string sql = @"SELECT cl_id, cl_from, cl_to, cl_subject, cl_date, cl_flag, cl_confirmdate, cl_count, CASE WHEN du_name IS NULL AND cl_approver IS NULL THEN '' WHEN du_name IS NULL THEN ISNULL(cl_approver, '') WHEN cl_approver IS NULL THEN ISNULL(du_name, '') WHEN du_name = cl_approver THEN du_name ELSE du_name + '/' + cl_approver END AS cl_rulername FROM dbo.PsConfirmList p LEFT OUTER JOIN dbo.McDomainUser u ON p.cl_rulerid=u.du_id  WHERE cl_senderid=@senderId {0} ORDER BY cl_date DESC";
		if (searchKeyword.Length > 0)
		{
			string searchCondition = "";
			switch (searchField)
			{
				// Senders can search by receiver or subject only; any other field applies no
				// filter.
				case "receiver":
					searchCondition = "AND cl_searchto LIKE @keyword";
					break;
				case "subject":
					searchCondition = "AND cl_subject LIKE @keyword";
					break;
			}
			sql = string.Format(sql, searchCondition);
		}
		else
		{
			sql = string.Format(sql, "");
		}
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@senderId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@senderId"].Value = senderId;
		if (searchKeyword.Length > 0)
		{
			cmd.Parameters.Add("@keyword", SqlDbType.NVarChar);
			cmd.Parameters["@keyword"].Value = "%" + searchKeyword + "%";
		}
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmList");
		return ds;
	}
	public DataSet PsConfirmListSelectById(SqlConnection conn, Guid clId)
	{
		SqlCommand cmd;
		// The cl_comment column is only selected on schemas from 757 on, so callers must check the
		// schema version before reading it.
		if (GlobalConfig.SchemaVersion < 757)
		{
			cmd = new SqlCommand(@"SELECT cl_rulerid, cl_from, cl_to, cl_subject, cl_senderid, cl_date, cl_flag FROM PsConfirmList WHERE cl_id=@clId", conn);
		}
		else
		{
			cmd = new SqlCommand(@"SELECT cl_rulerid, cl_from, cl_to, cl_subject, cl_senderid, cl_date, cl_flag, ISNULL(cl_comment, '') as cl_comment FROM PsConfirmList WHERE cl_id=@clId", conn);
		}
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmList");
		return ds;
	}
	public int PsConfirmListGetWaitCount(SqlConnection conn, Guid crId)
	{
		// COUNT(*) always returns one row, so the result is the number of entries still at cl_flag
		// 0 for this approver.
		SqlCommand cmd = new SqlCommand(@"SELECT COUNT(*) FROM dbo.PsConfirmList WHERE cl_rulerid=@crId AND cl_flag=0", conn);
		cmd.Parameters.Add("@crId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@crId"].Value = crId;
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmList");
		int result = 0;
		if (ds.Tables[0].Rows.Count == 1)
			result = (int)ds.Tables[0].Rows[0][0];
		return result;
	}
	public DataSet PsConfirmListMsgSelect(SqlConnection conn, Guid clId)
	{
		// Returns one row per queued message of the entry, each carrying its recipient in cm_to.
		SqlCommand cmd = new SqlCommand("SELECT cm_to FROM PsConfirmListMsg WHERE cl_id=@clId", conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmListMsg");
		return ds;
	}
	/// <summary>
	/// Returns 2 when the maintenance licence check fails, 0 when the batch changed rows, and 1
	/// when the entry does not exist or is no longer pending.
	/// </summary>
	public int PsConfirmListConfirm(SqlConnection conn, SqlTransaction tran, Guid clId)
	{
		if (!MaintenanceLicenseCheck.IsValid())
		{
			return 2;
		}

		// The IF EXISTS guard means only an entry still at cl_flag 0 is acted on, so a second call
		// does nothing. Each queued message has bit 32 cleared and bit 64 set; for example sq_flag
		// 33 becomes (33 & ~32) | 64 = 65.
		string sql = @"IF EXISTS(SELECT * FROM PsConfirmList WHERE cl_flag=0 AND cl_id=@clId)
BEGIN
UPDATE dbo.McSmtpsMsgQueue SET sq_flag=((sq_flag & ~32) | 64) WHERE sq_msgid IN (SELECT cm_msgid FROM PsConfirmListMsg WHERE cl_id=@clId)
UPDATE dbo.PsConfirmList SET cl_flag=1, cl_confirmdate=GETUTCDATE() WHERE cl_id=@clId
END";
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		// A null tran runs the batch on its own; otherwise the caller commits or rolls back
		// together with its other work.
		if (tran != null)
		{
			cmd.Transaction = tran;
		}
		// When the guard fails, no statement affects rows and ExecuteNonQuery returns -1, which
		// maps to 1. A pending entry always updates its own PsConfirmList row, so it maps to 0.
		int result = (cmd.ExecuteNonQuery() > 0) ? 0 : 1;
		return result;
	}
	/// <summary>
	/// Same as the overload above, but it also records the reviewer's comment and the approver name
	/// that PsConfirmListSelectBySender later shows.
	/// </summary>
	public int PsConfirmListConfirm(SqlConnection conn, SqlTransaction tran, Guid clId, string comment, string approver)
	{
		if (!MaintenanceLicenseCheck.IsValid())
		{
			return 2;
		}

		string sql = @"IF EXISTS(SELECT * FROM PsConfirmList WHERE cl_flag=0 AND cl_id=@clId)
BEGIN
UPDATE dbo.McSmtpsMsgQueue SET sq_flag=((sq_flag & ~32) | 64) WHERE sq_msgid IN (SELECT cm_msgid FROM PsConfirmListMsg WHERE cl_id=@clId)
UPDATE dbo.PsConfirmList SET cl_flag=1, cl_confirmdate=GETUTCDATE(), cl_comment=@comment, cl_approver=@approver WHERE cl_id=@clId
END";
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters.Add("@comment", SqlDbType.NVarChar);
		cmd.Parameters.Add("@approver", SqlDbType.NVarChar);
		cmd.Parameters["@clId"].Value = clId;
		cmd.Parameters["@comment"].Value = comment;
		cmd.Parameters["@approver"].Value = approver;
		if (tran != null)
		{
			cmd.Transaction = tran;
		}
		int result = (cmd.ExecuteNonQuery() > 0) ? 0 : 1;

		return result;
	}
	/// <summary>
	/// Same return codes as the confirm methods. For a pending entry it deletes the queued messages
	/// instead of releasing them, sets cl_flag to 2 and sets mrr_sendstatus to 8 on the linked
	/// McMailboxRr rows.
	/// </summary>
	public int PsConfirmListReject(SqlConnection conn, SqlTransaction tran, Guid clId)
	{
		if (!MaintenanceLicenseCheck.IsValid())
		{
			return 2;
		}

		string sql = @"IF EXISTS(SELECT * FROM PsConfirmList WHERE cl_flag=0 AND cl_id=@clId)
BEGIN
DELETE FROM dbo.McSmtpsMsgQueue WHERE sq_msgid IN (SELECT cm_msgid FROM PsConfirmListMsg WHERE cl_id=@clId)
UPDATE dbo.PsConfirmList SET cl_flag=2, cl_confirmdate=GETUTCDATE() WHERE cl_id=@clId
UPDATE dbo.McMailboxRr SET mrr_sendstatus=8 WHERE mrr_id in (SELECT mrr_id FROM PsConfirmListMsg WHERE cl_id=@clId)
END";
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		if (tran != null)
		{
			cmd.Transaction = tran;
		}
		int result = (cmd.ExecuteNonQuery() > 0) ? 0 : 1;

		return result;
	}
	/// <summary>
	/// Reject overload that also stores the comment and the approver name on the entry.
	/// </summary>
	public int PsConfirmListReject(SqlConnection conn, SqlTransaction tran, Guid clId, string comment, string approver)
	{
		if (!MaintenanceLicenseCheck.IsValid())
		{
			return 2;
		}

		string sql = @"IF EXISTS(SELECT * FROM PsConfirmList WHERE cl_flag=0 AND cl_id=@clId)
BEGIN
DELETE FROM dbo.McSmtpsMsgQueue WHERE sq_msgid IN (SELECT cm_msgid FROM PsConfirmListMsg WHERE cl_id=@clId)
UPDATE dbo.PsConfirmList SET cl_flag=2, cl_confirmdate=GETUTCDATE(), cl_comment=@comment, cl_approver=@approver WHERE cl_id=@clId
UPDATE dbo.McMailboxRr SET mrr_sendstatus=8 WHERE mrr_id in (SELECT mrr_id FROM PsConfirmListMsg WHERE cl_id=@clId)
END";
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters.Add("@comment", SqlDbType.NVarChar);
		cmd.Parameters.Add("@approver", SqlDbType.NVarChar);
		cmd.Parameters["@clId"].Value = clId;
		cmd.Parameters["@comment"].Value = comment;
		cmd.Parameters["@approver"].Value = approver;
		if (tran != null)
		{
			cmd.Transaction = tran;
		}
		int result = (cmd.ExecuteNonQuery() > 0) ? 0 : 1;

		return result;
	}
	/// <summary>
	/// Same return codes and pending-only guard. It deletes the queued messages, sets cl_flag to 4
	/// and sets mrr_sendstatus to 10.
	/// </summary>
	public int PsConfirmListCancel(SqlConnection conn, SqlTransaction tran, Guid clId)
	{
		if (!MaintenanceLicenseCheck.IsValid())
		{
			return 2;
		}

		string sql = @"IF EXISTS(SELECT * FROM PsConfirmList WHERE cl_flag=0 AND cl_id=@clId)
BEGIN
DELETE FROM dbo.McSmtpsMsgQueue WHERE sq_msgid IN (SELECT cm_msgid FROM PsConfirmListMsg WHERE cl_id=@clId)
UPDATE dbo.PsConfirmList SET cl_flag=4, cl_confirmdate=GETUTCDATE() WHERE cl_id=@clId
UPDATE dbo.McMailboxRr SET mrr_sendstatus=10 WHERE mrr_id in (SELECT mrr_id FROM PsConfirmListMsg WHERE cl_id=@clId)
END";
		SqlCommand cmd = new SqlCommand(sql, conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		if (tran != null)
		{
			cmd.Transaction = tran;
		}
		int result = (cmd.ExecuteNonQuery() > 0) ? 0 : 1;
		return result;
	}
	/// <summary>
	/// Notifies the original sender that their mail was rejected. Nothing is sent unless the reject
	/// template is enabled and the sender's notify flag has the Decline bit.
	/// </summary>
	public void SendRejectMail(SqlConnection conn, Guid clId, string comment, string delegateName)
	{
		// LoadConfig reloads every property from the database, overwriting any unsaved changes on
		// this instance.
		LoadConfig();
		if (RejectMailEx.Apply != true)
			return;

		SqlCommand cmdRcpt = new SqlCommand("SELECT cm_to FROM PsConfirmListMsg WHERE cl_id=@clId", conn);
		cmdRcpt.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmdRcpt.Parameters["@clId"].Value = clId;

		// Inner join with PsConfirmRuleSender: the entry's sender must have a sender row for the
		// query to return the ruler, subject and notify flag.
		SqlCommand cmdRuleId = new SqlCommand("SELECT cl_rulerid, cl_senderid, cl_subject, ISNULL(cr_sender_notifyflag, 0) as cr_sender_notifyflag FROM PsConfirmList c, PsConfirmRuleSender rs WHERE c.cl_senderid=rs.cr_senderid AND cl_id=@clId", conn);
		cmdRuleId.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmdRuleId.Parameters["@clId"].Value = clId;

		SqlDataAdapter daRcpt = new SqlDataAdapter(cmdRcpt);
		SqlDataAdapter daRuleId = new SqlDataAdapter(cmdRuleId);
		DataSet ds = new DataSet();
		daRcpt.Fill(ds, "PsConfirmListMsg");
		daRuleId.Fill(ds, "PsConfirmList");
		// Tables[1] is the second table filled into the DataSet, the result of cmdRuleId;
		// Tables[0] holds the recipients.
		DataRow mRow = ds.Tables[1].Rows[0];
		if ((((PsNotifyMailFlag)mRow["cr_sender_notifyflag"]) & PsNotifyMailFlag.Decline) == 0)
			return;

		string fromAddr = NotifyAdminAddr;
		string fromName = NotifyAdminName;
		string subjectText = RejectMailEx.Subject;
		string bodyText = RejectMailEx.Body;

		// build recipients string
		string rcpts = "";
		// Joins every recipient with "; ", so recipients a and b give "a; b".
		foreach (DataRow row in ds.Tables[0].Rows)
		{
			if (rcpts.Length > 0)
			{
				rcpts += "; ";
			}
			rcpts += (string)row["cm_to"];
		}
		Guid duId = (Guid)mRow["cl_senderid"];
		DomainUser u = new DomainUser(duId);
		DomainUser rulerInfo = new DomainUser((Guid)mRow["cl_rulerid"]);
		// For an HTML template the comment is escaped and its line breaks become <br />; a null
		// comment becomes empty so the placeholder is removed.
		if (comment != null)
		{
			if (!RejectMailEx.FormatText)
				comment = GetHtmlFromPlainText(comment);
		}
		else
		{
			comment = "";
		}
		// Without a delegate the ruler's own name is used; with delegate D the placeholder shows
		// "RulerName/D".
		string rulerName = (delegateName == "") ? rulerInfo.Name : String.Format("{0}/{1}", rulerInfo.Name, delegateName);
		// oldText and newText are paired by index, so both arrays must keep the same order and
		// length.
		string[] oldText = new string[] { "<$src_subject$>", "<$from_addr$>", "<$rcpt_addr$>", "<$confirmer_name$>", "<$confirmer_addr$>", "<$confirmer_comment$>" };
		string[] newText = new string[] { (string)mRow["cl_subject"], u.MailAddress, rcpts, rulerName, rulerInfo.MailAddress, comment };

		// change text with message text
		subjectText = ReplaceMessageText(subjectText, oldText, newText);
		bodyText = ReplaceMessageText(bodyText, oldText, newText);

		// The notice goes to the sender's own address and name, sent from the configured
		// NotifyAdmin address.
		SendMessage(duId, RejectMailEx.FormatText, fromAddr, fromName, u.MailAddress, u.Name, subjectText, bodyText);
	}
	/// <summary>
	/// Same flow as SendRejectMail, but it uses the PermitMail template and requires the Approval
	/// bit in the sender's notify flag.
	/// </summary>
	public void SendPermitMail(SqlConnection conn, Guid clId, string comment, string delegateName)
	{
		LoadConfig();
		if (PermitMail.Apply != true)
			return;

		SqlCommand cmdRcpt = new SqlCommand("SELECT cm_to FROM PsConfirmListMsg WHERE cl_id=@clId", conn);
		cmdRcpt.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmdRcpt.Parameters["@clId"].Value = clId;

		SqlCommand cmdRuleId = new SqlCommand("SELECT cl_rulerid, cl_senderid, cl_subject, ISNULL(cr_sender_notifyflag, 0) as cr_sender_notifyflag FROM PsConfirmList c, PsConfirmRuleSender rs WHERE c.cl_senderid=rs.cr_senderid AND cl_id=@clId", conn);
		cmdRuleId.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmdRuleId.Parameters["@clId"].Value = clId;

		SqlDataAdapter daRcpt = new SqlDataAdapter(cmdRcpt);
		SqlDataAdapter daRuleId = new SqlDataAdapter(cmdRuleId);
		DataSet ds = new DataSet();
		daRcpt.Fill(ds, "PsConfirmListMsg");
		daRuleId.Fill(ds, "PsConfirmList");
		DataRow mRow = ds.Tables[1].Rows[0];
		if ((((PsNotifyMailFlag)mRow["cr_sender_notifyflag"]) & PsNotifyMailFlag.Approval) == 0)
			return;

		string fromAddr = NotifyAdminAddr;
		string fromName = NotifyAdminName;
		string subjectText = PermitMail.Subject;
		string bodyText = PermitMail.Body;
		string rcpts = "";
		foreach (DataRow row in ds.Tables[0].Rows)
		{
			if (rcpts.Length > 0)
			{
				rcpts += "; ";
			}
			rcpts += (string)row["cm_to"];
		}
		Guid duId = (Guid)mRow["cl_senderid"];
		DomainUser u = new DomainUser(duId);
		DomainUser rulerInfo = new DomainUser((Guid)mRow["cl_rulerid"]);
		if (comment != null)
		{
			if (!PermitMail.FormatText)
				comment = GetHtmlFromPlainText(comment);
		}
		else
		{
			comment = "";
		}

		string rulerName = (delegateName == "") ? rulerInfo.Name : String.Format("{0}/{1}", rulerInfo.Name, delegateName);
		string[] oldText = new string[] { "<$src_subject$>", "<$from_addr$>", "<$rcpt_addr$>", "<$confirmer_name$>", "<$confirmer_addr$>", "<$confirmer_comment$>" };
		string[] newText = new string[] { (string)mRow["cl_subject"], u.MailAddress, rcpts, rulerName, rulerInfo.MailAddress, comment };

		// change text with message text
		subjectText = ReplaceMessageText(subjectText, oldText, newText);
		bodyText = ReplaceMessageText(bodyText, oldText, newText);

		SendMessage(duId, PermitMail.FormatText, fromAddr, fromName, u.MailAddress, u.Name, subjectText, bodyText);
	}

	/// <summary>
	/// Returns cl_fl_id for the entry, or Guid.Empty when no single row matches.
	/// </summary>
	public Guid GetEmlFileID(SqlConnection conn, Guid clId)
	{
		SqlCommand cmd = new SqlCommand("SELECT cl_fl_id FROM dbo.PsConfirmList WHERE cl_id=@clid", conn);
		cmd.Parameters.Add("@clId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@clId"].Value = clId;
		SqlDataAdapter da = new SqlDataAdapter(cmd);
		DataSet ds = new DataSet();
		da.Fill(ds, "PsConfirmList");
		Guid result = Guid.Empty;
		if (ds.Tables[0].Rows.Count == 1)
		{
			result = (Guid)ds.Tables[0].Rows[0]["cl_fl_id"];
		}
		return result;
	}

	/// <summary>
	/// Replacements run in array order, so a placeholder that appears inside an earlier replacement
	/// value is replaced too. For example, a subject containing &lt;$rcpt_addr$&gt; is inserted
	/// first and then has that text swapped for the recipient list.
	/// </summary>
	private string ReplaceMessageText(string text, string[] oldText, string[] newText)
	{
		for (int i = 0; i < oldText.Length; i++)
		{
			text = text.Replace(oldText[i], newText[i]);
		}
		return text;
	}
	/// <summary>
	/// Encoding runs before the line breaks are inserted, so the &lt;br /&gt; tags stay as markup.
	/// "\r\n" is handled before "\n" so a CRLF yields a single tag: "a&lt;b\r\nc" becomes
	/// "a&amp;lt;b&lt;br /&gt;c".
	/// </summary>
	private string GetHtmlFromPlainText(string text)
	{
		text = HttpUtility.HtmlEncode(text);
		text = text.Replace("\r\n", "<br />");
		text = text.Replace("\n", "<br />");
		return text;
	}

	// WebPush를 추가
	private void SendMessage(Guid duId, bool textMail, string fromAddr, string fromName, string toAddr, string toName, string subject, string body)
	{
		// build mail message
		Guid inbox = GetInbox(duId);
		// If the user has no inbox, or the lookup fails, the notice is silently dropped.
		if (inbox != Guid.Empty)
		{
			AuxMailMaker msg = new AuxMailMaker();
			msg.To.Add(new AuxRcpt(toAddr, toName));
			msg.BodyFormat = (textMail) ? AuxMailMaker.BodyFormatType.Text : AuxMailMaker.BodyFormatType.Html;
			msg.Encoding = AuxMailMaker.EncodingType.Base64;
			msg.FromAddress = fromAddr;
			msg.FromName = fromName;
			msg.Charset = "utf-8";
			msg.Subject = subject;
			msg.Body = body;
			// Marks the message as a system message and adds a Received line stamped with the
			// current UTC time in RFC 1123 format.
			msg.AddExtHeader("X-MC-MsgType", "system");
			msg.AddExtHeader("Received", string.Format("by MailCarrier WebMail; {0}", DateTime.UtcNow.ToString("R")));

			// write to eml file
			Guid emlFileID = Guid.NewGuid();
			// The message is written to a uniquely named .eml file in the web temp folder, and the
			// same GUID serves as the stored file ID.
			string emlPath = string.Format(@"{0}\{1}.eml", GlobalConfig.FileGroup.GetWebTemp(), emlFileID);
			int errCode = 0;
			// If building or saving the file fails, nothing is delivered and no error is raised;
			// errCode is not examined.
			if (msg.CreateSaveMsg(emlPath, ref errCode))
			{
				// The user is registered for web push before the message is stored in the inbox as
				// unread.
				MailboxMsg mb = new MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);
				// 메일승인 시스템에서 메일을 배달
				mb.AddToWebPush(duId);
				mb.SaveIntoFolder(
					emlPath, // 보관할 EML 파일의 경로
					emlFileID,
					inbox, // 배달할 폴더의 식별자
					Mcsp.MsgNewFlag.NotRead,
					Mcsp.MsgActionFlag.NoAction,
					""
					);
				// The temporary .eml file is removed after SaveIntoFolder returns; a failed delete
				// is ignored.
				DeleteFile(emlPath);
			}
		}
	}

	/// <summary>
	/// Returns the root mcInbox folder ID only when exactly one such folder is found. Any
	/// exception, including connection errors, yields Guid.Empty.
	/// </summary>
	private Guid GetInbox(Guid duId)
	{
		Guid inbox = Guid.Empty;
		using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
		{
			try
			{
				DataSet dsInbox = Mcsp.McMailboxFolderSelectRoot(conn, duId, "mcInbox");
				if (dsInbox.Tables[0].Rows.Count == 1)
				{
					inbox = (Guid)dsInbox.Tables[0].Rows[0]["md_id"];
				}
			}
			catch
			{
			}
		}
		return inbox;
	}

	/// <summary>
	/// Ignores every failure, so a locked or missing file never interrupts sending.
	/// </summary>
	private void DeleteFile(string delFile)
	{
		try
		{
			File.Delete(delFile);
		}
		catch
		{
		}
	}
}
}
