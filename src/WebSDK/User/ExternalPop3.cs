/*
 * Keeps one external POP3 account's settings in a database row and fetches new mail from that
 * server into a mailbox folder. GetMails checks the folder, loads the stored UIDLs of
 * already-fetched messages into _uidlList, runs the POP3 session, then writes the list back, so
 * that shared list must be loaded before the session and saved after it. Each message with an
 * unknown UIDL is downloaded to a temporary .eml file and passed to SaveIntoMailboxFolder, which
 * checks the quota, scans attachments and stores the message.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.Crypt;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    public class ExternalPop3
    {

		#region private member
		private Guid _id = Guid.Empty;
		private string _dispName = "";
		private bool _apply = true;
		private string _server = "";
		private int _port = 110;
		private string _userId = "";
		private string _password = "";
		private Guid _folderId = Guid.Empty;
		private Pop3Option _option;
		/// <summary>
		/// Newline-separated UIDLs read by GetMails; UpdateUidlList saves the new list to the
		/// database without refreshing this field, and Update does not write it.
		/// </summary>
		private string _msgList = "";
		#endregion

		public ExternalPop3()
		{
		}

		public ExternalPop3(Guid id)
		{
			_id = id;
			Load();
		}

		internal ExternalPop3(Guid id, bool dummy)
		{
			_id = id;
		}

		public Guid ID
		{
			get { return _id; }
		}

		public string Name
		{
			get { return _dispName; }
			set { _dispName = value; }
		}
		
		public bool Apply
		{
			get { return _apply;}
			set { _apply = value; }
		}

		public string Server
		{
			get { return _server; }
			set { _server = value; }
		}

		public int Port
		{
			get { return _port; }
			set { _port = value; }
		}

		public string UserID
		{
			get { return _userId; }
			set { _userId = value; }
		}

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		public Guid	FolderID
		{
			get { return _folderId; }
			set { _folderId = value;	 }
		}

		public Pop3Option	Option
		{
			get { return _option; }
			set { _option = value; }
		}

		internal string MsgList
		{
			get { return _msgList; }
			set { _msgList = value; }
		}

		private void Load()
		{
			using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ext = Mcsp.McExternalPop3SelectById(conn, _id);
				// Zero or several rows leave every field at its default.
				if(ext.Tables[0].Rows.Count == 1)
				{
					DataRow row = ext.Tables[0].Rows[0];
					_apply = (bool)row["ep_use"];
					_dispName = (string)row["ep_name"];
					_server = (string)row["ep_server"];
					_port = (int)	row["ep_port"];
					_userId = row["ep_pop3Id"].ToString();
					// Update uses the same flag to encrypt, so a password saved there loads back
					// as plain text here.
					if (GlobalConfig.UseEncryptExtPop3Password)
					{
						_password = CryptPassword.Decrypt(row["ep_pop3Pwd"].ToString());
					}
					else
					{
						_password = row["ep_pop3Pwd"].ToString();
					}
	
					_folderId = (Guid)row["ep_mboxId"];
					_option = (Pop3Option)row["ep_option"];
					_msgList = McspUtil.IsNull(row["ep_msgList"], "");
				}
			}
		}

		public void Remove()
		{
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();
					Mcsp.McExternalPop3Delete(conn, null, _id);
				}
				finally
				{
					conn.Close();
				}
			}
		}

		public void Update()
		{
			if(_id != Guid.Empty)
			{
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					conn.Open();

					string pwd;
					if (GlobalConfig.UseEncryptExtPop3Password)
					{
						pwd = CryptPassword.Encrypt(_password);
					}
					else
					{
						pwd = _password;
					}
	
					Mcsp.McExternalPop3Update(conn, null, _id, _dispName, (_apply? 1:0), _server, _port, _userId, pwd, _folderId, (int)_option);
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Returns true when the session reached QUIT, otherwise errorMsg holds the reason;
		/// totalRetrCount counts new messages that were stored, infected or unparsable, never ones
		/// already known.
		/// </summary>
		public bool GetMails(Guid domainUserId, int timeoutSec, int	maxRetrCount, out int totalRetrCount, out int virusMsgCount, out string errorMsg)
		{
			virusMsgCount = 0;
			totalRetrCount = 0;
			errorMsg = "";
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McMailboxFolderSelectById(conn, _folderId);
				if(ds.Tables[0].Rows.Count != 1)
				{
					errorMsg = "The folder specified does not exist.";
					return false;
				}
			}

			// DoPop3Transaction reads and marks _uidlList, so the list is loaded first and saved
			// afterwards, with the outcome deciding how much is kept; if an exception other than
			// Pop3ClientException escapes, the stored list stays unchanged.
			LoadUidlList(_msgList);
			bool result = DoPop3Transaction(domainUserId, timeoutSec, maxRetrCount, out totalRetrCount, out virusMsgCount, out errorMsg);
			UpdateUidlList(result);
			return result;
		}

		class UidlList : Dictionary<string, UidlState> {}
		enum UidlState
		{
			None	= 0,
			Exist	= 1
		}
		/// <summary>
		/// All entries start at None; e.g. "a\nb\n" gives keys a and b because ReadLine returns
		/// null after the last newline, and an empty string gives no keys. A repeated line makes
		/// Dictionary.Add throw.
		/// </summary>
		void LoadUidlList(string msgList)
		{
			_uidlList = new UidlList();
			StringReader sr = new StringReader(msgList);
			for(;;)
			{
				string msg = sr.ReadLine();
				if(msg == null)
					break;

				_uidlList.Add(msg, UidlState.None);
			}
		}

		/// <summary>
		/// After a completed session only Exist entries survive: UIDLs seen on the server this run
		/// and not deleted there, so the UIDLs of vanished or DELE-marked messages drop out.
		/// </summary>
		void UpdateUidlList(bool pop3Completed)
		{
			StringBuilder sb = new StringBuilder();

			if(pop3Completed)
			{
				foreach(KeyValuePair<string, UidlState> kv in _uidlList)
				{
					if(kv.Value == UidlState.Exist)
					{
						sb.Append(kv.Key);
						sb.Append("\n");
					}
				}
			}
			else
			{
				// After a failure every key is kept, including new and DELE-marked ones, so
				// messages that may still be on the server are not fetched again.
				foreach(KeyValuePair<string, UidlState> kv in _uidlList)
				{
					sb.Append(kv.Key);
					sb.Append("\n");
				}
			}

			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				conn.Open();
				Mcsp.McExternalPop3UpdateMsgList(conn, null, _id, sb.ToString());
			}
			finally
			{
				conn.Close();
			}
		}

		/// <summary>
		/// Marking Exist here is what keeps a known message's UIDL in the list on a completed run.
		/// </summary>
		bool ExistInUidlList(string key)
		{
			if(_uidlList.ContainsKey(key))
			{
				_uidlList[key] = UidlState.Exist;
				return true;
			}

			return false;
		}

		void AddIntoUidlList(string key)
		{
			_uidlList[key] = UidlState.Exist;
		}

		void SetDelMarkInUidlList(string key)
		{
			if(_uidlList.ContainsKey(key))
			{
				_uidlList[key] = UidlState.None;
			}
		}

		/// <summary>
		/// Logs in, walks message numbers from 1 to the STAT count, downloads and stores each
		/// unknown message, and sends DELE for each processed one when the option is Remove. Only a
		/// Pop3ClientException is caught and turned into errorMsg and false; the client is closed
		/// on every path.
		/// </summary>
		bool DoPop3Transaction(Guid domainUserId, int timeoutSec, int maxRetrCount, out int totalRetrCount, out int virusMsgCount, out string errorMsg)
		{
			bool result = false;

			virusMsgCount = 0;
			totalRetrCount = 0;
			errorMsg = "";
			string greeting;
			Pop3Client client = new Pop3Client(timeoutSec * 1000);

			try
			{
				int totalCount = 0;
				string uidl;
				string webTempPath = GlobalConfig.WebTempPath;

				client.Connect(_server, _port, out greeting);
				client.UserCommand(_userId);
				client.PassCommand(_password);

				client.StatCommand(out totalCount);
				// Known messages do not count toward maxRetrCount; e.g. with 10 messages, the
				// first 4 known and a limit of 3, numbers 5 to 7 are fetched and 8 to 10 wait for
				// the next run.
				for(int msgNo=1; msgNo <= totalCount && totalRetrCount < maxRetrCount; msgNo++)
				{
					SaveStatus status = SaveStatus.Success;
					client.UidlCommand(msgNo, out uidl);

				    if(!ExistInUidlList(uidl))
				    {
					    Guid msgId = Guid.NewGuid();
					    string emlPath = string.Format("{0}\\{1}.eml", webTempPath, msgId);
					    using (FileStream fs = File.Create(emlPath))
					    {
						    client.RetrCommand(msgNo, fs);
					    }

					    status = SaveIntoMailboxFolder(domainUserId, msgId, emlPath, _folderId);

						// A message refused for quota is neither recorded nor counted, so a later
						// run downloads it again.
						if(status != SaveStatus.NotEnoughSpace)
						{
							AddIntoUidlList(uidl);
							totalRetrCount++;
						}
				    }

					// Breaking before DELE leaves that message on the server and tries no later
					// ones.
					if(status == SaveStatus.NotEnoughSpace)
						break;

					if(status == SaveStatus.VirusFound)
						virusMsgCount++;

					// Known, infected and unparsable messages are deleted too; status can't be
					// NotEnoughSpace here because that case already left the loop.
					if(_option != Pop3Option.NoRemove)
					{
						client.DeleCommand(msgNo);
						SetDelMarkInUidlList(uidl);
					}
				}

				client.QuitCommand();
				result = true;
			}
			catch(Pop3ClientException e)
			{
				errorMsg = string.Format("{0} {1}", e.Source, e.Message);
			}
			finally
			{
				client.Close();
			}
			
			return result;
		}

		enum SaveStatus
		{
			Success				= 0,
			InvalidMime			= 1,
			VirusFound			= 2,
			NotEnoughSpace		= 3
		}

		/// <summary>
		/// Every return path deletes the .eml file; the message is stored only if it fits the
		/// quota, parses, and no attachment is reported infected.
		/// </summary>
		SaveStatus SaveIntoMailboxFolder(Guid domainUserId, Guid msgId, string emlPath, Guid folderId)
		{
			SaveStatus result = SaveStatus.Success;
			bool virusFound, canRepair;
			string virusName = "";

			string webTempDir = GlobalConfig.FileGroup.GetWebTemp();
			long mailboxSize, mailboxUsage;

			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				Mcsp.McDomainUserGetMailboxUsage(conn, domainUserId, out mailboxSize, out mailboxUsage);
			}
			
			FileInfo fi = new FileInfo(emlPath);
			// E.g. size 1000 and usage 900: a 150-byte file gives 1050 and is refused, while a
			// 100-byte file gives exactly 1000 and fits.
			if(mailboxUsage + fi.Length > mailboxSize)
			{
				result = SaveStatus.NotEnoughSpace;
				DeleteFile(emlPath);
				return result;
			}

			AntiVirus av = new AntiVirus();
			// If the scanner does not open, nothing is scanned and virusFound stays false, so the
			// message is stored.
			bool avOpened = av.Open();

			AuxMailParser	parser = new AuxMailParser(GlobalConfig.SupportSmtpUtf8);
			if(parser.ParseAll(emlPath, webTempDir, msgId.ToString(), AuxMailParser.AttachFlag.AttachFile))
			{
				virusFound = false;
				foreach(AuxAttachContent attach in parser.Attachments)
				{
					string fileName = string.Format("{0}\\{1}", webTempDir, attach.SaveFileName);
					if(avOpened)
						av.CheckVirus(fileName, out virusFound, out virusName, out canRepair);
					DeleteFile(fileName);
					if(virusFound)
						break;
				}

				if(!virusFound)
				{
					MailboxMsg mmsg = new MailboxMsg(GlobalConfig.ConnString, GlobalConfig.FileGroup);
					mmsg.AddToWebPush(domainUserId);	
					mmsg.SaveIntoFolder(parser, emlPath, msgId, folderId, Mcsp.MsgNewFlag.NotRead, Mcsp.MsgActionFlag.NoAction, "");
				}
				else
				{
					result = SaveStatus.VirusFound;
				}
			}
			else
			{
				result = SaveStatus.InvalidMime;
			}

			DeleteFile(emlPath);
			if(avOpened)
				av.Close();

			return result;
		}

		void DeleteFile(string delPath)
		{
			try
			{
				File.Delete(delPath);
			}
			catch
			{
			}
		}

		ExternalPop3.UidlList	_uidlList;
	
		/// <summary>
		/// NoRemove leaves messages on the server and relies on the UIDL list to skip them on later
		/// runs.
		/// </summary>
		public enum Pop3Option
		{
			Remove		= 0,
			NoRemove	= 1
		}
    }
}
