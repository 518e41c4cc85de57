/*
 * Loads one domain user row through one of three lookups: by id, by account within a domain, or by
 * mail address. Load copies that row into the fields. The settings properties build a fresh object
 * from the user id (and the domain id for spam options) on every access. The list methods run a
 * stored procedure through Select and map each returned row to an SDK object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK.Mobile;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// A user of a domain, loaded by id, by account and domain, or by mail address; it hands out
	/// the user's settings objects. An unknown user leaves DomainUserID empty.
	/// </summary>
	public class DomainUser
	{
		/// <summary>
		/// Stays Guid.Empty when the lookup finds no row. The settings properties and list methods
		/// then pass Guid.Empty to their queries.
		/// </summary>
		private Guid _id = Guid.Empty;
		private Guid _domainId = Guid.Empty;
		private string _account = "";
		private string _name = "";
		private string _mailAddress = "";
		private Mcsp.UserEtcFlag _etcFlag = Mcsp.UserEtcFlag.None;

		public DomainUser(Guid domainUserId)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				Load(Mcsp.McDomainUserSelectById(conn, domainUserId));
			}
		}

		public DomainUser(string account, Guid domainId)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				// The domainId given here is passed on to Load, where it takes precedence over the
				// row's dm_id.
				Load(McspEx.McDomainUserSelectByAccount2(conn, account, domainId), domainId);
			}
		}

		/// <summary>
		/// Loads the user of a mail address "account@domain".
		/// </summary>
		public DomainUser(string mailAddress)
		{
			// "jo@dom" splits into "jo" and "dom". An address without '@' looks up the account
			// with domain "", and only the first two parts are used.
			string[] parts = mailAddress.Split('@');
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				Load(Mcsp.McDomainUserSelectByUser(conn, parts[0], parts.Length > 1 ? parts[1] : ""));
			}
		}

		private void Load(DataSet ds, Guid domainId = default(Guid))
		{
			// With no row every field keeps its initial value: an empty Guid, "" and
			// UserEtcFlag.None.
			if (ds.Tables[0].Rows.Count == 0)
				return;
			DataRow dr = ds.Tables[0].Rows[0];
			_id = (Guid)dr["du_id"];
			// Only the account constructor passes a domain id; the others pass the default
			// Guid.Empty, so the row's dm_id is used.
			_domainId = domainId != Guid.Empty ? domainId : (Guid)dr["dm_id"];
			_account = (string)dr["du_userId"];
			_name = McspUtil.IsNull(dr["du_name"], "");
			// Built from the stored account and the row's domain name, not from the text the
			// caller passed in.
			_mailAddress = _account + "@" + (string)dr["dm_name"];
			// A null du_etcflag becomes 0 before the cast to the flag type.
			_etcFlag = (Mcsp.UserEtcFlag)McspUtil.IsNull(dr["du_etcflag"], 0);
		}

		public Guid DomainUserID
		{
			get { return _id; }
		}

		public string Account
		{
			get { return _account; }
		}

		public string Name
		{
			get { return _name; }
		}

		public string MailAddress
		{
			get { return _mailAddress; }
		}

		public Mcsp.UserEtcFlag EtcFlag
		{
			get { return _etcFlag; }
		}

		public AutoResponse AutoResponse
		{
			// A new object is built from the id on every access; nothing is cached here.
			get { return new AutoResponse(_id); }
		}

		public ForwardOption ForwardOption
		{
			get { return new ForwardOption(_id); }
		}

		public Signature Signature
		{
			get { return new Signature(_id); }
		}

		public SpamOption SpamOption
		{
			// Unlike the other settings, spam options also take the domain id.
			get { return new SpamOption(_domainId, _id); }
		}

		public ExternalPop3[] GetExternalPop3List()
		{
			List<ExternalPop3> list = new List<ExternalPop3>();
			foreach (DataRow dr in Select(conn => Mcsp.McExternalPop3SelectByUser(conn, _id)))
			{
				ExternalPop3 pop3 = new ExternalPop3((Guid)dr["ep_id"], true);
				pop3.Name = (string)dr["ep_name"];
				pop3.Apply = (bool)dr["ep_use"];
				pop3.Server = (string)dr["ep_server"];
				pop3.Port = (int)dr["ep_port"];
				// ToString turns a DBNull pop3 id into "" instead of failing like a direct string
				// cast would.
				pop3.UserID = dr["ep_pop3Id"].ToString();
				pop3.FolderID = (Guid)dr["ep_mboxId"];
				list.Add(pop3);
			}
			return list.ToArray();
		}

		public Sender[] GetSenderList(Sender.SenderType type)
		{
			List<Sender> list = new List<Sender>();
			// The numeric value of the sender type is passed to the procedure as the filter.
			foreach (DataRow dr in Select(conn => Mcsp.McUserBwListSelectByUser(conn, _id, (int)type)))
			{
				Sender sender = new Sender((Guid)dr["ubw_id"], true);
				sender.Type = (Sender.SenderType)dr["ubw_isblack"];
				sender.AddrType = (Sender.AddressType)dr["ubw_itemType"];
				sender.Value = (string)dr["ubw_item"];
				list.Add(sender);
			}
			return list.ToArray();
		}

		/// <summary>
		/// The received or sent mail rules in their sequence.
		/// </summary>
		public MailRule[] GetMailRuleList(MailRule.RuleType type)
		{
			List<MailRule> list = new List<MailRule>();
			// Received rules come from McUserFilterSelectByUser and every other type from
			// McUserFilter2SelectByUser. The rows keep the order the procedure returns, and each
			// rule carries its uf_sequence.
			foreach (DataRow dr in Select(conn => type == MailRule.RuleType.Received ? Mcsp.McUserFilterSelectByUser(conn, _id) : Mcsp.McUserFilter2SelectByUser(conn, _id)))
			{
				MailRule rule = new MailRule((Guid)dr["uf_id"], (int)dr["uf_sequence"], type);
				rule.Apply = (bool)dr["uf_use"];
				rule.Name = (string)dr["uf_name"];
				rule.CompareField = (MailRule.CompareFieldType)dr["uf_target"];
				rule.Keyword = (string)dr["uf_keyword"];
				rule.Operator = (MailRule.OperatorType)dr["uf_condition"];
				rule.Action = (MailRule.ActionType)dr["uf_action"];
				rule.ActionParam = (string)dr["uf_action_info"];
				list.Add(rule);
			}
			return list.ToArray();
		}

		public SignatureEx[] GetSignatureExList()
		{
			List<SignatureEx> list = new List<SignatureEx>();
			foreach (DataRow dr in Select(conn => McspUserSignature.McUserSignatureSelectByUser(conn, _id)))
			{
				// us_flag is unboxed as int first, because a boxed int cannot be unboxed straight
				// into the enum type here.
				list.Add(new SignatureEx((Guid)dr["us_id"], (string)dr["us_name"], (SignatureEx.SigFlagType)(int)dr["us_flag"],
					(string)dr["us_html"], (string)dr["us_text"], (DateTime)dr["us_update"]));
			}
			return list.ToArray();
		}

		public DeviceInfo[] GetDeviceInfoList()
		{
			List<DeviceInfo> list = new List<DeviceInfo>();
			foreach (DataRow dr in Select(conn => Mcsp.AsSyncKeyCacheSelectDeviceByUser(conn, _id)))
			{
				list.Add(new DeviceInfo(_id, (string)dr["ak_deviceId"], (string)dr["ak_deviceType"],
					(DateTime)dr["ak_firstTime"], (DateTime)dr["ak_syncTime"]));
			}
			return list.ToArray();
		}

		/// <summary>
		/// Runs the query on a new connection and returns the rows of its first table. The DataSet
		/// lives in memory, so the rows can still be read after the connection is disposed.
		/// </summary>
		private static DataRowCollection Select(Func<SqlConnection, DataSet> select)
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				return select(conn).Tables[0].Rows;
			}
		}
	}
}
