/*
 * Models one approval document stored through the Mcsp procedure wrappers. The id comes from the
 * constructor or SetID and must be set before Load or any id-based call. Load reads the document
 * row and can also sort its file rows into inline files and regular attachments. Update writes the
 * fields back and reconciles file rows inside a single transaction. Every other method opens its
 * own connection and issues one call keyed by an id, with no transaction. Setting Code also
 * queries the database, to build a numbered code.
 */
namespace TORVINIA.MailCarrier.WebSDK.Approval
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;

	using TORVINIA.MailCarrier.AuxLib;
	using TORVINIA.MailCarrier.StgBase;

	public class ApprovalDocument
	{
		#region ========== class fields ==========

		private ApdStatus _status;
		private int _completeStep;
		private int _keepDays;
		private int _securityLevel;
		private Guid _id = Guid.Empty;
		private Guid _domainId = Guid.Empty;
		private string _subject = "";
		private string _content = "";
		private string _searchText = "";
		private DateTime _createDate = DateTime.MinValue;
		/// <summary>
		/// Load stores DateTime.MinValue here when apd_apvdate is NULL, so MinValue means "no
		/// approval date".
		/// </summary>
		private DateTime _apvDate = DateTime.MinValue;
		private string _personXml = "";
		private string _code = "";
		/// <summary>
		/// Load only appends to this list and to _inlines and never clears them, so calling Load
		/// twice with loadAll duplicates every entry.
		/// </summary>
		private List<Attachment> _attachments = new List<Attachment>();
		private List<Attachment> _inlines = new List<Attachment>();
		private string _referees = "";
		private string _drafter = "";

		#endregion ===========================================

		#region ========== constructors and destructor ==========

		public ApprovalDocument()
		{
		}

		public ApprovalDocument(Guid apdId)
		{
			_id = apdId;
		}

		#endregion ===========================================

		#region ========== properties ==========

		public Guid ID
		{
			get { return _id; }
		}

		/// <summary>
		/// ID has no public setter, so this internal method is the only way to change the id after
		/// construction.
		/// </summary>
		internal void SetID(Guid id)
		{
			_id = id;
		}

		public Guid DomainID
		{
			get { return _domainId; }
			set { _domainId = value; }
		}

		public string Subject
		{
			get { return _subject; }
			set { _subject = value; }
		}

		public string Content
		{
			get { return _content; }
			set { _content = value; }
		}

		public string SearchText
		{
			get { return _searchText; }
			set { _searchText = value; }
		}

		public DateTime CreateDate
		{
			get { return _createDate; }
			set { _createDate = value; }
		}

		public DateTime ApvDate
		{
			get { return _apvDate; }
			set { _apvDate = value; }
		}

		public ApdStatus Status
		{
			get { return _status; }
			set { _status = value; }
		}

		public int CompleteStep
		{
			get { return _completeStep; }
			set { _completeStep = value; }
		}

		public int KeepDays
		{
			get { return _keepDays; }
			set { _keepDays = value; }
		}

		public int SecurityLevel
		{
			get { return _securityLevel; }
			set { _securityLevel = value; }
		}

		public string PersonXml
		{
			get { return _personXml; }
			set { _personXml = value; }
		}

		public string Code
		{
			get { return _code; }
			// The assigned value is not stored as is; it becomes the middle segment. For value
			// "HR" and returned number N, _code becomes "<current local year>-HR-N". Each
			// assignment opens a connection, and if the lookup throws, _code keeps its previous
			// value. Load writes _code directly and skips this lookup.
			set
			{
				int year = DateTime.Now.Year;
				string bulkCode;

				SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					objConn.Open();

					Mcsp.ApvDocumentCodeGetLastNumber(objConn, year, value, out bulkCode);
					_code = string.Format("{0}-{1}-{2}", year, value, bulkCode);
				}
				finally
				{
					objConn.Close();
				}
			}
		}

		public string Referees
		{
			get { return _referees; }
			set { _referees = value; }
		}

		public string Drafter
		{
			get { return _drafter; }
			set { _drafter = value; }
		}

		public List<Attachment> Attachments
		{
			get { return _attachments; }
		}

		public List<Attachment> Inlines
		{
			get { return _inlines; }
		}

		#endregion ===========================================

		#region ========== public methods ==========

		public void Load(bool loadAll = true)
		{
			using (SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.ApvDocumentSelectById(objConn, _id);
				// Fields are copied only when exactly one row comes back; with zero rows they all
				// keep their prior values and no error is raised.
				if (ds.Tables[0].Rows.Count == 1)
				{
					DataRow dr = ds.Tables[0].Rows[0];
					_domainId = (Guid)dr["dm_id"];
					_subject = (string)dr["apd_subject"];
					_content = (string)dr["apd_content"];
					_searchText = (string)dr["apd_searchText"];
					// Only the two date columns and apd_referee are checked for NULL; a NULL in
					// any other column makes its direct cast throw InvalidCastException.
					_createDate = (dr["apd_createdate"] is DBNull) ? DateTime.MinValue : (DateTime)dr["apd_createdate"];
					_apvDate = (dr["apd_apvdate"] is DBNull) ? DateTime.MinValue : (DateTime)dr["apd_apvdate"];
					_status = (ApdStatus)dr["apd_status"];
					_completeStep = (int)dr["apd_completestep"];
					_keepDays = (int)dr["apd_keepdays"];
					_securityLevel = (int)dr["apd_securitylevel"];
					_personXml = (string)dr["apd_personxml"];
					_code = (string)dr["apd_code"];
					_referees = (dr["apd_referee"] is DBNull) ? "" : (string)dr["apd_referee"];
					_drafter = (string)dr["apd_username"];
				}

				// This block runs even if the document row was not found. With loadAll false, both
				// attachment lists are left untouched.
				if (loadAll)
				{
					ds = Mcsp.ApvFileSelectByApdId(objConn, _id);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						Guid apfId = (Guid)dr["apf_id"];
						Guid groupId = (Guid)dr["fg_id"];
						string attachOwner = (dr["apf_owner"] is DBNull) ? "" : (string)dr["apf_owner"];
						// The disk path is derived from the file group id and file id, not read
						// from the row.
						string filepath = GlobalConfig.FileGroup.GetDataFilePath(groupId, apfId);

						Attachment attachment = new Attachment(apfId, (string)dr["apf_name"], (long)dr["apf_size"], (Attachment.AttachType)(dr["apf_type"]), filepath, attachOwner);
						// Inline files go to Inlines; every other type goes to Attachments.
						if ((Attachment.AttachType)(dr["apf_type"]) == Attachment.AttachType.Inline)
						{
							_inlines.Add(attachment);
						}
						else
						{
							_attachments.Add(attachment);
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds one ApprovalPerson per row, in the order the query returns them; no rows gives a
		/// zero-length array, not null.
		/// </summary>
		public ApprovalPerson[] GetApprovalPersons()
		{
			using (SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.ApvPersonSelectByApdId(objConn, _id);

				int nCount = ds.Tables[0].Rows.Count;
				ApprovalPerson[] persons = new ApprovalPerson[nCount];

				for (int i = 0; i < nCount; i ++)
				{
					DataRow dr = ds.Tables[0].Rows[i];
					persons[i] = new ApprovalPerson();
					persons[i].Id = (Guid)dr["app_id"];
					persons[i].DocumentId = (Guid)dr["apd_id"];
					persons[i].UserId = (string)dr["app_userId"];
					persons[i].Name = (string)dr["app_name"];
					persons[i].Status = (ApprovalPerson.AppStatus)dr["app_status"];
					// DateTime.MinValue stands for "not yet opened" or "not yet decided".
					persons[i].OpenDate = (dr["app_opendate"] is DBNull) ? DateTime.MinValue : (DateTime)dr["app_opendate"];
					persons[i].DecisionDate = (dr["app_decisiondate"] is DBNull) ? DateTime.MinValue : (DateTime)dr["app_decisiondate"];
					persons[i].Step = (int)dr["app_step"];
					persons[i].Rights = (ApprovalPerson.AppRights)dr["app_rights"];
					persons[i].Reject = (string)dr["app_reject"];
					persons[i].Department = (dr["app_department"] is DBNull) ? "" : (string)dr["app_department"];
				}

				return persons;
			}
		}

		/// <summary>
		/// Only Id, UserId (read from du_userId rather than app_userId), Name, Step and Rights are
		/// filled; every other ApprovalPerson member keeps its default.
		/// </summary>
		public ApprovalPerson[] GetAbsentPersons()
		{
			using (SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.ApvAbsentPersonSelectByApdId(objConn, _id);

				int nCount = ds.Tables[0].Rows.Count;
				ApprovalPerson[] persons = new ApprovalPerson[nCount];
				for (int i = 0; i < nCount; i++)
				{
					DataRow dr = ds.Tables[0].Rows[i];
					persons[i] = new ApprovalPerson();
					persons[i].Id = (Guid)dr["app_id"];
					persons[i].UserId = (string)dr["du_userId"];
					persons[i].Name = (string)dr["app_name"];
					persons[i].Step = (int)dr["app_step"];
					persons[i].Rights = (ApprovalPerson.AppRights)dr["app_rights"];
				}

				return persons;
			}
		}

		public void AddApprovalPerson(string account, string displayName, int step, int rights, string department)
		{
			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();

				// A null transaction and a null SqlDateTime are passed, so the person is inserted
				// with no date and is committed at once, apart from any Update.
				Mcsp.ApvPersonInsert(objConn, null, _id, account, displayName, System.Data.SqlTypes.SqlDateTime.Null, step, rights, department, "");
			}
			finally
			{
				objConn.Close();
			}
		}

		public void RemoveApprovalPerson(Guid personId)
		{
			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();

				Mcsp.ApvPersonDelete(objConn, null, personId);
			}
			finally
			{
				objConn.Close();
			}
		}

		public void ResetApprovalPerson(Guid personId)
		{
			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();

				Mcsp.ApvPersonReset(objConn, null, personId);
			}
			finally
			{
				objConn.Close();
			}
		}

		/// <summary>
		/// Saves the document and applies attachment changes in one transaction. SqlException is
		/// rolled back and rethrown; other exceptions propagate.
		/// </summary>
		public void Update(List<Attachment> added, List<Attachment> removed)
		{
			SqlTransaction objTran = null;

			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();
				objTran = objConn.BeginTransaction();

				// When content is empty, the previous _searchText is kept and saved unchanged.
				if (_content != "")
				{
					HtmlStripper objHtmlStripper = new HtmlStripper();
					_searchText = objHtmlStripper.Strip(_content, false, 4000);
				}
				
				Mcsp.ApvDocumentUpdate(objConn, objTran, _id, _subject, _content, _searchText, (int)_status, _keepDays, _code, _securityLevel, _personXml, _referees);

				// The existing file rows are read on a second connection outside objTran, so they
				// show the state before this call's inserts.
				using (SqlConnection objConnLocal = new SqlConnection(GlobalConfig.ConnString))
				{
					DataSet ds = Mcsp.ApvFileSelectByApdId(objConnLocal, _id);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						if ((Attachment.AttachType)(dr["apf_type"]) == Attachment.AttachType.Inline)
						{
							Guid apfId = (Guid)dr["apf_id"];
							// An inline file whose id no longer appears in the content is queued
							// for deletion. This adds to the caller's list, or to a new list when
							// removed is null.
							if (_content.IndexOf(apfId.ToString()) == -1)
							{
								if (removed == null)
									removed = new List<Attachment>();
								removed.Add(new Attachment(apfId));
							}
						}
					}
				}

				if (added != null)
				{
					foreach (Attachment attachment in added)
					{
						// Entries with Size -1 are skipped entirely: no row is inserted and no
						// file is saved.
						if (attachment.Size != -1)
						{
							// A data file group id is fetched again for each added file.
							Guid dataGroupId = GlobalConfig.FileGroup.GetDataFileGroupId();
                            
							// A regular attachment gets its id from the insert, and that id names
							// the saved file. An inline file keeps its own ID, because the content
							// check above matches inline ids against the content text.
							if (attachment.Type == Attachment.AttachType.Attachment)
							{
								Guid fileId = Mcsp.ApvFileInsert(objConn, objTran, _id, dataGroupId, attachment.FileName, attachment.Size, System.Data.SqlTypes.SqlString.Null);
								ApprovalDocuments.SaveFile(dataGroupId, fileId, attachment.FilePath);
							}
							else if (attachment.Type == Attachment.AttachType.Inline)
							{
								Mcsp.ApvFileInsertInline(objConn, objTran, _id, dataGroupId, attachment.ID, attachment.FileName, attachment.Size);
								ApprovalDocuments.SaveFile(dataGroupId, attachment.ID, attachment.FilePath);
							}
						}
					}
				}

				// Deletes run after the inserts. The list holds the caller's entries plus any
				// orphaned inline ids queued above.
				if (removed != null)
				{
					foreach (Attachment attachment in removed)
					{
						Mcsp.ApvFileDelete(objConn, objTran, attachment.ID);
					}
				}

				// Nothing reaches the database as a committed change until every insert and delete
				// above has succeeded.
				objTran.Commit();
			}
			catch(SqlException)
			{
				if (objTran != null)
					objTran.Rollback();
				throw;
			}
			finally
			{
				objConn.Close();
			}
		}


		/// <summary>
		/// Unlike the other overload, this one neither regenerates _searchText nor inserts inline
		/// entries from added. It stamps attachOwner on each regular attachment it inserts, and it
		/// rolls back on any exception, not just SqlException.
		/// </summary>
		public void Update(List<Attachment> added, List<Attachment> removed, string attachOwner)
		{
			SqlTransaction objTran = null;

			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();
				objTran = objConn.BeginTransaction();
                

				Mcsp.ApvDocumentUpdate(objConn, objTran, _id, _subject, _content, _searchText, (int)_status, _keepDays, _code, _securityLevel, _personXml, _referees);

				using (SqlConnection objConnLocal = new SqlConnection(GlobalConfig.ConnString))
				{
					DataSet ds = Mcsp.ApvFileSelectByApdId(objConnLocal, _id);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						if ((Attachment.AttachType)(dr["apf_type"]) == Attachment.AttachType.Inline)
						{
							Guid apfId = (Guid)dr["apf_id"];
							if (_content.IndexOf(apfId.ToString()) == -1)
							{
								if (removed == null)
									removed = new List<Attachment>();
								removed.Add(new Attachment(apfId));
							}
						}
					}
				}

				if (added != null)
				{
					foreach (Attachment attachment in added)
					{
						if (attachment.Size != -1)
						{
							Guid dataGroupId = GlobalConfig.FileGroup.GetDataFileGroupId();
                            
							if (attachment.Type == Attachment.AttachType.Attachment)
							{
								Guid fileId = Mcsp.ApvFileInsert(objConn, objTran, _id, dataGroupId, attachment.FileName, attachment.Size, attachOwner);
								ApprovalDocuments.SaveFile(dataGroupId, fileId, attachment.FilePath);
							}
						}
					}
				}

				if (removed != null)
				{
					foreach (Attachment attachment in removed)
					{
						Mcsp.ApvFileDelete(objConn, objTran, attachment.ID);
					}
				}

				objTran.Commit();
			}
			catch(Exception e)
			{
                if (objTran != null)
                    objTran.Rollback();

				// Rethrows the caught exception object after any rollback.
				throw e;
			}
			finally
			{
				objConn.Close();
			}
		}

		/// <summary>
		/// Does nothing when the id is empty; otherwise issues one delete call with no transaction.
		/// </summary>
		public void Remove()
		{
			if (_id != Guid.Empty)
			{
				SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					objConn.Open();

					Mcsp.ApvDocumentDelete(objConn, null, _id);
				}
				finally
				{
					objConn.Close();
				}
			}
		}

		/// <summary>
		/// Same empty-id guard as Remove, but it calls the force-delete procedure instead.
		/// </summary>
		public void RemoveForce()
		{
			if (_id != Guid.Empty)
			{
				SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					objConn.Open();

					Mcsp.ApvDocumentDeleteForce(objConn, null, _id);
				}
				finally
				{
					objConn.Close();
				}
			}
		}

		/// <summary>
		/// Unlike Remove and Cancel, this has no empty-id guard. The flag is inverted on the way
		/// down: saveToTemp true passes 0 and false passes 1.
		/// </summary>
		public void Reset(bool saveToTemp)
		{
			SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
			try
			{
				objConn.Open();

				Mcsp.ApvDocumentReset(objConn, null, _id, saveToTemp?0:1);
			}
			finally
			{
				objConn.Close();
			}
		}

		public void Cancel()
		{
			if (_id != Guid.Empty)
			{
				SqlConnection objConn = new SqlConnection(GlobalConfig.ConnString);
				try
				{
					objConn.Open();

					// Only the stored status changes; the in-memory _status keeps its old value
					// until Load runs again.
					Mcsp.ApvDocumentUpdateStatus(objConn, null, _id, (int)ApdStatus.Cancel);
				}
				finally
				{
					objConn.Close();
				}
			}
		}

		#endregion ===========================================
		
		#region public enum variables

		/// <summary>
		/// Stored as its int value in apd_status and cast back in Load, so the members map to 0
		/// through 5 in this order; inserting or reordering members would change the meaning of
		/// existing rows.
		/// </summary>
		public enum ApdStatus
		{
			Edit,
			Wait,
			Apply,
			Reject,
			Cancel,
			Suspended
		}
		#endregion
	}
}
