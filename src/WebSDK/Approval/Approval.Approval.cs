/*
 * Data-access classes for an approval workflow. Each class holds a user, domain or record id and,
 * for every call, opens its own SqlConnection from GlobalConfig.ConnString. It hands the SQL to
 * Mcsp helper methods and maps the returned DataSet rows or reader columns into plain objects.
 * Signature images are written in 16 KB chunks inside one transaction and read back in 16 KB
 * chunks through a data reader. Template and category queries switch stored procedures or columns
 * on GlobalConfig.SchemaVersion at 731, and user folders are loaded once per instance and grouped
 * in memory by fixed parent ids.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Collections.Generic;

using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Approval
{
	/// <summary>
	/// 審核意見項目通知
	/// </summary>
	public class ApprovalAutoCmplPersonSteps
	{
		/// <summary>
		/// User whose recently used entries are queried; set once in the constructor and never
		/// changed.
		/// </summary>
		private Guid _domainUserId;

		public ApprovalAutoCmplPersonSteps(Guid domainUserId)
		{
			_domainUserId = domainUserId;
		}

		/// <summary>
		/// 取得最近使用的意見項目通知
		/// </summary>
		/// <returns></returns>
		public ApprovalAutoCmplPersonStep[] GetRecentUsedPersonXml()
		{
			using ( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				// The array keeps the row order returned by the Mcsp helper, and a result with no
				// rows gives an empty array rather than null.
				DataSet ds = Mcsp.ApvAutoCmplPersonStepSelectByUserId( conn, _domainUserId );
				ApprovalAutoCmplPersonStep[] steps = new ApprovalAutoCmplPersonStep[ds.Tables[0].Rows.Count];
				for ( int i = 0; i < steps.Length; i++ )
				{
					DataRow row = ds.Tables[0].Rows[i];
					// apa_id and apa_name are cast directly, so each row needs a non-null Guid id
					// and string name; a DBNull value makes the cast throw InvalidCastException.
					steps[i] = new ApprovalAutoCmplPersonStep( ( Guid )row["apa_id"] );
					steps[i].Name = ( string )row["apa_name"];
				}
				return steps;
			}
		}
	}

	/// <summary>
	/// 簽名檔
	/// </summary>
	public class ApprovalSignature
	{

		/// <summary>
		/// Owner of the signature image; Update, Remove and GetImage all act on this id, while the
		/// static Exists takes its own argument.
		/// </summary>
		private Guid _domainUserId;

		/// <summary>
		/// 建構式
		/// </summary>
		/// <param name="domainUserId"></param>
		public ApprovalSignature( Guid domainUserId )
		{
			_domainUserId = domainUserId;
		}

		/// <summary>
		/// 確認是否有簽名圖章
		/// </summary>
		/// <param name="domainUserId"></param>
		/// <returns></returns>
		public static bool Exists( Guid domainUserId )
		{
			using ( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				// A user has a signature when the lookup returns at least one row; being static,
				// it needs no instance.
				return Mcsp.ApvSignatureSelectById( conn, domainUserId ).Tables[0].Rows.Count > 0;
			}
		}

		/// <summary>
		/// 上傳簽名圖章
		/// </summary>
		/// <param name="imageFile"></param>
		public void Update( string imageFile )
		{
			SqlTransaction tran = null;
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// One transaction covers both the row update and the chunked image write, so a
				// SqlException in either step rolls back both.
				tran = conn.BeginTransaction();

				FileStream file = null;
				// An empty path skips the file, so the call only updates the row through
				// ApvSignatureUpdate and writes no image data.
				if ( imageFile != "" )
					file = new FileStream( imageFile, FileMode.Open );

				// ApvSignatureUpdate fills this by ref; its bytes are the pointer StoreImageData
				// passes to UPDATETEXT to locate this user's image column. It is read only when a
				// file was opened.
				SqlBinary pointer = default( SqlBinary );
				Mcsp.ApvSignatureUpdate( conn, tran, _domainUserId, ref pointer );

				if ( file != null )
					StoreImageData( conn, tran, ( byte[] )pointer, file );

				tran.Commit();
			}
			catch ( SqlException )
			{
				// Only SqlException triggers the explicit rollback; tran is still null when Open
				// or BeginTransaction failed, so there is nothing to undo then.
				if ( tran != null ) tran.Rollback();
				throw;
			}
			finally
			{
				// Runs on success and on failure, so the connection is closed even when the
				// exception is rethrown.
				conn.Close();
			}
		}

		/// <summary>
		/// 刪除簽名圖章
		/// </summary>
		public void Remove()
		{
			// A Guid.Empty owner skips the delete and returns without touching the database.
			if ( _domainUserId != Guid.Empty )
			{
				SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
				try
				{
					conn.Open();
					// Passing null for the transaction makes the delete run on its own.
					Mcsp.ApvSignatureDelete( conn, null, _domainUserId );
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// 取得圖片
		/// </summary>
		/// <returns></returns>
		public byte[] GetImage()
		{
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// The image is taken from column 0 of the first row; any later rows are not read.
				SqlDataReader reader = Mcsp.ApvSignatureSelectImageById( conn, _domainUserId );

				if ( reader.Read() )
				{
					using( MemoryStream stream = new MemoryStream() )
					{
						int bufferSize = 16384;
						byte[] outByte = new byte[bufferSize];
						long startIndex = 0;
						long retval;
						// GetBytes copies up to 16384 bytes from startIndex and returns how many
						// it copied, so 0 ends the loop. Example: a 40000-byte image reads 16384,
						// 16384, 7232, then 0, leaving stream.Length at 40000.
						while ( ( retval = reader.GetBytes( 0, startIndex, outByte, 0, bufferSize ) ) > 0 )
						{
							stream.Write( outByte, 0, ( int )retval );
							startIndex += retval;

						}

						// Only data longer than one byte is returned; a zero- or one-byte value
						// falls through to the final return of null, as does a lookup with no row.
						if ( stream.Length > 1 )
						{
							// The reader is closed before the early return because the finally
							// block closes only the connection.
							reader.Close();

							// Rewinds the buffer and copies its whole content into an array sized
							// to the stream length.
							byte[] returnBytes = new byte[stream.Length];
							stream.Seek( 0, SeekOrigin.Begin );
							// Read bytes from MemoryStream
							stream.Read( returnBytes, 0, ( int )stream.Length );

							return returnBytes;
						}
					}
				}
				reader.Close();
			}
			finally
			{
				conn.Close();
			}

			return null;
		}

		/// <summary>
		/// Appends the stream to the image column in 16 KB chunks with UPDATETEXT, whose insert
		/// offset grows by bufferSize per chunk and whose delete length of 0 inserts without
		/// removing bytes. Example: a 40000-byte file goes as chunks of 16384, 16384 and 7232 bytes
		/// at offsets 0, 16384 and 32768. The caller supplies the open connection, the transaction
		/// and the pointer.
		/// </summary>
		private void StoreImageData( SqlConnection conn, SqlTransaction tran, byte[] pointer, Stream stream )
		{
			int bufferSize = 16384;

			SqlCommand command = new SqlCommand(
				"UPDATETEXT ApvSignature.aps_image @Pointer @Offset 0 @Bytes",
				conn );

			// The pointer is sent as a fixed 16-byte binary value.
			command.Parameters.Add( "@Pointer", SqlDbType.Binary, 16 ).Value = pointer;

			SqlParameter parameterBytes =
				command.Parameters.Add( "@Bytes", SqlDbType.Image, bufferSize );

			SqlParameter parameterOffset =
				command.Parameters.Add( "@Offset", SqlDbType.Int );
			parameterOffset.Value = 0;

			BinaryReader reader = new BinaryReader( stream );
			byte[] buffer = reader.ReadBytes( bufferSize );
			int offset = 0;
			// The command must join the caller's transaction, since SqlClient refuses to run a
			// command on a connection with a pending transaction unless it is enlisted in it.
			if ( tran != null )
				command.Transaction = tran;
			while ( buffer.Length > 0 )
			{
				parameterBytes.Value = buffer;
				command.ExecuteNonQuery();

				// The offset grows by the full buffer size even after a short last chunk;
				// ReadBytes then returns an empty array and the loop ends, so that offset is never
				// sent.
				offset += bufferSize;
				parameterOffset.Value = offset;

				buffer = reader.ReadBytes( bufferSize );
			}
			// Closing the BinaryReader also closes the underlying stream, which here is the
			// FileStream opened in Update.
			reader.Close();
		}


	}

	/// <summary>
	/// 公文稿
	/// </summary>
	public class ApprovalTemplate
	{
		/// <summary>
		/// Stays Guid.Empty unless set by the id constructor; Remove skips the delete while it is
		/// empty.
		/// </summary>
		private Guid _id = Guid.Empty;
		private Guid _domainId = Guid.Empty;
		private string _name = "";
		private string _content = "";
		private string _remark = "";
		private string _code = "";
		private int _keepDays = 0;
		private string _referees = "";
		private string _category = "";
		/// <summary>
		/// Held and returned unchanged through ApvLineXml; this class does not parse it.
		/// </summary>
		private string _apvLine = "";
		private int _apvLineFlag = 0;
		/// <summary>
		/// Flag bits read from apt_flag only on schema 731 or later; GetTemplatesByCategory hides
		/// templates whose lowest bit is set.
		/// </summary>
		private int _apvFlag = 0;

		/// <summary>
		/// 建構式
		/// </summary>
		public ApprovalTemplate()
		{
		}

		/// <summary>
		/// 建構式
		/// </summary>
		/// <param name="aptId"></param>
		public ApprovalTemplate( Guid aptId )
		{
			// Only the id is set here; Load must be called to fill the other fields from the
			// database.
			_id = aptId;
		}

		/// <summary>
		/// Read-only, so a template's identity can come only from the constructor.
		/// </summary>
		public Guid ID
		{
			get { return _id; }
		}

		public Guid DomainID
		{
			get { return _domainId; }
			set { _domainId = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string Content
		{
			get { return _content; }
			set { _content = value; }
		}

		public string Remark
		{
			get { return _remark; }
			set { _remark = value; }
		}

		public string Code
		{
			get { return _code; }
			set { _code = value; }
		}

		public int KeepDays
		{
			get { return _keepDays; }
			set { _keepDays = value; }
		}

		public string Referees
		{
			get { return _referees; }
			set { _referees = value; }
		}

		public string Category
		{
			get { return _category; }
			set { _category = value; }
		}

		public string ApvLineXml
		{
			get { return _apvLine; }
			set { _apvLine = value; }
		}

		public int ApvLineFlag
		{
			get { return _apvLineFlag; }
			set { _apvLineFlag = value; }
		}

		/// <summary>
		///  0:一般公文
		///  1:來文
		///  2:草稿單位受文
		///  3:草稿跨單位受文
		/// </summary>
		public int ApvFlag
		{
			get{ return _apvFlag; }
			set{ _apvFlag = value; }
		}

		public void Load()
		{
			using ( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				DataSet ds = Mcsp.ApvTemplateSelectById( conn, _id );
				// Fields change only when exactly one row matches; zero or several rows leave the
				// object as it was, with no error raised.
				if ( ds.Tables[0].Rows.Count == 1 )
				{
					DataRow row = ds.Tables[0].Rows[0];
					// These columns are cast directly and must be non-null, while the nullable
					// ones below fall back to an empty string or 0.
					_domainId = ( Guid )row["dm_id"];
					_name     = ( string )row["apt_name"];
					_content  = ( string )row["apt_content"];
					_remark   = ( string )row["apt_remark"];
					_code     = ( string )row["apt_code"];
					_category = row["apt_category"]  is DBNull ? "" : ( string )row["apt_category"];
					_keepDays = ( int )row["apt_keepdays"];
					_referees = row["apt_referee"]   is DBNull ? "" : ( string )row["apt_referee"];
					_apvLine  = row["apt_apvline"]   is DBNull ? "" : ( string )row["apt_apvline"];
					_apvLineFlag = row["apt_apvline_flag"] is DBNull ? 0 : ( int )row["apt_apvline_flag"];

					// On schemas older than 731 apt_flag is not read, so _apvFlag keeps its
					// current value, 0 for a fresh object; 0 is passed as the fallback for a null
					// column.
					if ( GlobalConfig.SchemaVersion >= 731 )
						_apvFlag = McspUtil.IsNull(row["apt_flag"], 0);
				}
			}
		}

		public void Update()
		{
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// DomainID is not among the values passed, so changing it on the object has no
				// effect on this update.
				Mcsp.ApvTemplateUpdate( conn, null,
					_id, _name, _content, _remark, _code, _keepDays, _referees, _category, _apvLine, _apvLineFlag, _apvFlag );
			}
			finally
			{
				conn.Close();
			}
		}

		public void Remove()
		{
			if ( _id != Guid.Empty )
			{
				SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
				try
				{
					conn.Open();
					// No transaction is passed, so the delete stands alone.
					Mcsp.ApvTemplateDelete( conn, null, _id );
				}
				finally
				{
					conn.Close();
				}
			}
		}

	}

	/// <summary>
	/// ApprovalTemplates 的摘要描述。
	/// </summary>
	public class ApprovalTemplates
	{
		/// <summary>
		/// Domain whose templates are listed and into which AddTemplate inserts new ones.
		/// </summary>
		private Guid _domainId;

		public ApprovalTemplates( Guid domainId )
		{
			_domainId = domainId;
		}

		/// <summary>
		/// Each call runs a fresh query and builds new template objects.
		/// </summary>
		public ApprovalTemplate[] GetAllTemplates()
		{
			using ( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				DataSet ds = Mcsp.ApvTemplateSelectAll( conn, _domainId );
				ApprovalTemplate[] templates = new ApprovalTemplate[ds.Tables[0].Rows.Count];
				int i = 0;
				foreach ( DataRow row in ds.Tables[0].Rows )
				{
					// The list view fills only id, name, code and category; Load must be called on
					// a template for content, keep days and the other fields.
					ApprovalTemplate template = new ApprovalTemplate( ( Guid )row["apt_id"] );
					template.Name       = ( string )row["apt_name"];
					template.Code       = ( string )row["apt_code"];
					template.Category   = row["apt_category"] is DBNull ? "" : ( string )row["apt_category"];
					templates[i++] = template;

				}
				return templates;
			}
		}

		public ApprovalTemplate[] GetTemplatesByCategory( string category )
		{
			using( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				DataSet ds = Mcsp.ApvTemplateSelectAll( conn, _domainId );

				// From schema 731 a template is listed only when its category matches exactly and
				// bit 0x1 of apt_flag is clear. Example: flag 2 passes (2 & 1 = 0), flag 3 is
				// skipped (3 & 1 = 1). A null category counts as an empty string, so passing ""
				// selects uncategorized templates.
				if (GlobalConfig.SchemaVersion >= 731)
				{
					List<ApprovalTemplate> templates = new List<ApprovalTemplate>();

					foreach (DataRow row in ds.Tables[0].Rows)
					{
						string cat = McspUtil.IsNull(row["apt_category"], "");
						int flag = McspUtil.IsNull(row["apt_flag"], 0);
						
						if (cat == category && (flag & 0x1) == 0)
						{
							ApprovalTemplate template = new ApprovalTemplate((Guid)row["apt_id"]);
							template.Name = (string)row["apt_name"];
							templates.Add(template);
						}
					}

					return templates.ToArray();
				}
				else
				{
					// Below schema 731 apt_flag is not read, so only the category is compared.
					ApprovalTemplate[] templates = new ApprovalTemplate[ds.Tables[0].Rows.Count];
					int count = 0;

					foreach (DataRow row in ds.Tables[0].Rows)
					{
						if (McspUtil.IsNull(row["apt_category"], "") == category)
						{
							ApprovalTemplate template = new ApprovalTemplate((Guid)row["apt_id"]);
							template.Name = (string)row["apt_name"];
							templates[count++] = template;
						}
					}

					return templates;
				}
			}
		}

		public string[] GetAllCategories()
		{
			using( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				// Schema 731 and later use a separate category query; both results need a non-null
				// apt_category, since it is cast straight to string.
				DataSet ds = GlobalConfig.SchemaVersion >= 731 ? Mcsp.ApvTemplateCategorySelectAllVer731(conn, _domainId) : Mcsp.ApvTemplateCategorySelectAll( conn, _domainId );
				string[] categories = new string[ds.Tables[0].Rows.Count];
				int i = 0;
				foreach ( DataRow row in ds.Tables[0].Rows )
				{
					categories[i++] = ( string )row["apt_category"];
				}
				return categories;
			}
		}

		public void AddTemplate( string name, string content, string remark, string code, int keepDays, string referees, string category, string apvLineXml, int apvLineFlag, int apvFlag )
		{
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// The new row belongs to this collection's domain; the id assigned by the insert
				// is not returned to the caller.
				Mcsp.ApvTemplateInsert( conn, null,
					_domainId, name, content, remark, code, keepDays, referees, category, apvLineXml, apvLineFlag, apvFlag );
			}
			finally
			{
				conn.Close();
			}
		}
	}

	/// <summary>
	/// 個人有草稿 已核定草稿 已退回草稿 已撤回草稿 已核定未運發公文 已核定已運發公文 已退回公文 已撤回公文
	/// 								會辦單 已核定會辦單 已撤簽會辦單 技術会办   已核定技術会辦
	/// </summary>
	public class ApprovalUserFolder
	{
		private Guid _domainUserId;
		private Guid _id;
		private Guid _parentId;
		private string _name;

		/// <summary>
		/// Filled by LoadApprovalSubFolders and keyed by document type; it stays empty until that
		/// call, so GetSubFolders throws KeyNotFoundException before loading.
		/// </summary>
		private Dictionary<ApprovalDocuments.EnumDocumentType, List<ApprovalUserFolder>> _subFolders = new Dictionary<ApprovalDocuments.EnumDocumentType, List<ApprovalUserFolder>>(); 

		public ApprovalUserFolder()
		{}

		public ApprovalUserFolder( Guid id, Guid domainUserId )
		{
			_id = id;
			_domainUserId = domainUserId;
		}		

		public ApprovalUserFolder( Guid id, string name, Guid domainUserId, Guid parentId )
		{
			_id = id;			
			_name = name;
			_domainUserId = domainUserId;
			_parentId = parentId;
		}

		public Guid DomainUserId
		{
			get{ return _domainUserId; }
		}

		public Guid Id
		{
			get{ return _id; }
		}

		public string Name
		{
			get{ return _name; }
		}

		public Guid ParentId
		{
			get{ return _parentId; }
		}

		public void LoadApprovalSubFolders()
		{
			DataSet ds = null;
			using ( SqlConnection conn = new SqlConnection( GlobalConfig.ConnString ) )
			{
				// All of the user's folders come back in one query; the connection is closed
				// before the in-memory grouping below.
				ds = Mcsp.ApvUserFolderSelectByUserId( conn, _domainUserId );
			}

			// 草擬夾 
			DataRow[] rows = ds.Tables[0].Select("auf_parent='916501ec-b226-4436-a49d-590b34a1f4a8'");
			// Each block below selects rows whose auf_parent equals one fixed id and stores them
			// under one document type; rows with any other parent are left out. This first block
			// fills the DRAFT entry.
			List<ApprovalUserFolder> foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				// Each child gets its id, name, owner and parent from the row, but its own
				// _subFolders stays empty, so the grouping is one level deep.
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			// Dictionary.Add throws ArgumentException on a duplicate key, so a second call of this
			// method on the same instance fails here.
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.DRAFT, foldersList );

			// 草擬核定夾
			rows = ds.Tables[0].Select("auf_parent='070510e7-33e8-4de4-b326-bc787cad7914'");
			// A new list for each document type, so no two entries share a list.
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.DRAFT_APPROVED, foldersList );

			// 草擬退回夾
			rows = ds.Tables[0].Select("auf_parent='17257b51-7f35-4955-9015-ab314ab75d84'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.DRAFT_REJECTED, foldersList );

			// 草擬撤簽夾
			rows = ds.Tables[0].Select("auf_parent='f69b5ded-63f9-4114-a9b8-db957a05c39d'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.DRAFT_CANCELED, foldersList );

			// 核稿夾
			rows = ds.Tables[0].Select("auf_parent='3d2074a6-c591-40bd-b8d5-f92072936dac'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.APPROVAL, foldersList );

			// 已核稿夾
			rows = ds.Tables[0].Select("auf_parent='b7c32ed6-8dc5-475b-b577-06322adfa4f7'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.APPROVAL_APPROVED, foldersList );

			// 退回夾
			rows = ds.Tables[0].Select("auf_parent='76a4976d-4f58-4c88-8895-0f5c6a909fdc'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.APPROVAL_REJECTED, foldersList );

			// 會辦夾
			rows = ds.Tables[0].Select("auf_parent='deba262f-79c4-4d12-8b7b-721c5e193a2d'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.REFEREE, foldersList );

			// 會辦核定夾
			rows = ds.Tables[0].Select("auf_parent='f37ce85a-b2a2-42a0-b6ca-5cc4ed1e18d4'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.REFEREE_APPROVED, foldersList );

			// 會辦退回夾
			rows = ds.Tables[0].Select("auf_parent='6d93074a-87c1-4bbd-84e6-9ba374a0bcfe'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.REFEREE_REJECTED, foldersList );

			// 會辦撤簽夾
			rows = ds.Tables[0].Select("auf_parent='32b1de86-874e-44ca-bfcc-eea35b7b3a03'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.REFEREE_CANCELED, foldersList );

			// 傳閱夾
			rows = ds.Tables[0].Select("auf_parent='f496dec4-9fd4-4144-83a9-0c07521c0dba'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.CIRCULATION, foldersList );

			// 傳閱核定夾
			rows = ds.Tables[0].Select("auf_parent='872b792b-0f12-4bb1-8be8-22bc302d6b80'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.CIRCULATION_APPROVED, foldersList );

			// 傳閱退回夾
			rows = ds.Tables[0].Select("auf_parent='ecbb8dcb-dddd-4111-9b61-cabff15c7453'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.CIRCULATION_REJECTED, foldersList );

			// 暫存夾
			rows = ds.Tables[0].Select("auf_parent='97f176e5-efca-4e6f-b799-eee0172578d8'");
			foldersList = new List<ApprovalUserFolder>();

			for ( int i = 0; i < rows.Length; i++ )
			{
				ApprovalUserFolder folder = new ApprovalUserFolder( ( Guid )rows[i]["auf_id"], ( string )rows[i]["auf_name"], (Guid)rows[i]["du_id"], (Guid)rows[i]["auf_parent"] );
				foldersList.Add( folder );
			}
			// TEMP is the fifteenth and last type filled; any document type not added in this
			// method has no key.
			_subFolders.Add( ApprovalDocuments.EnumDocumentType.TEMP, foldersList );
		}

		public List<ApprovalUserFolder> GetSubFolders( ApprovalDocuments.EnumDocumentType docType )
		{
			// Returns the stored list itself, so changes the caller makes to it show up in later
			// calls on this instance.
			return _subFolders[docType];
		}

		public Guid CreateSubFolder( string folderName )
		{
			Guid folderId = Guid.Empty;
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// The new folder is created under this folder's id with the same owner; the
				// returned id comes from the insert.
				folderId = Mcsp.ApvUserFolderInsert( conn, null, _domainUserId, folderName, _id );
			}
			finally
			{
				conn.Close();
			}

			return folderId;
		}

		public void Rename( string folderName )
		{
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// SqlGuid.Null is passed for the parent argument, with only the name given as a
				// new value.
				Mcsp.ApvUserFolderUpdate( conn, null, _id, folderName, SqlGuid.Null );
			}
			finally
			{
				conn.Close();
			}
		}

		public void Remove()
		{
			SqlConnection conn = new SqlConnection( GlobalConfig.ConnString );
			try
			{
				conn.Open();
				// Unlike the template and signature Remove, there is no Guid.Empty check; the id
				// goes to the delete as it is.
				Mcsp.ApvUserFolderDelete( conn, null, _id );
			}
			finally
			{
				conn.Close();
			}
		}
	}

	/// <summary>
	/// 公文角色人員
	/// </summary>
	[Serializable]
	public class ApvLinePerson
	{
		/// <summary>
		/// Generated per instance, so two entries for the same person and step still have distinct
		/// keys.
		/// </summary>
		private Guid _key;
		private int _stepNo;
		private string _name;
		private string _department;
		private Guid _duid;
		private ApprovalPerson.AppRights _appRight;
		private bool _ambiguous;

		public ApvLinePerson( int stepNo, string name, string department, string duid, ApprovalPerson.AppRights appRight )
		{
			_key = Guid.NewGuid();
			_stepNo = stepNo;
			_name = name;
			_department = department;

			try
			{
				// Any parse failure, including a null or malformed string, leaves DuId as
				// Guid.Empty instead of throwing.
				_duid = new Guid( duid );
			}
			catch 
			{
				_duid = Guid.Empty;
			}

			_appRight = appRight;
			// Starts false; only the setter changes it.
			_ambiguous = false;
		}

		public Guid Key
		{
			get{ return _key; }
		}

		public int StepNo
		{
			get { return _stepNo; }
			set { _stepNo = value; }
		}

		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}

		public string Department
		{
			get { return _department; }
			set { _department = value; }
		}
	
		public Guid DuId
		{
			get { return _duid; }
			set { _duid = value; }
		}

		/// <summary>
		/// Read-only after construction, unlike step, name, department and user id.
		/// </summary>
		public ApprovalPerson.AppRights AppRight
		{
			get { return _appRight; }
		}

		public string AppRightName
		{
			get 
			{
				string rightName = "";
				// Maps each of the four known rights to its resource text; any other value gives
				// an empty string.
				switch ( _appRight )
				{
					case ApprovalPerson.AppRights.Draft:
						rightName = Resource.Approval.AppRights_Draft;
						break;
					case ApprovalPerson.AppRights.Decision:
						rightName = Resource.Approval.AppRights_Decision;
						break;
					case ApprovalPerson.AppRights.Collaboration:
						rightName = Resource.Approval.AppRights_Collaboration;
						break;
					case ApprovalPerson.AppRights.Refer:
						rightName = Resource.Approval.AppRights_Refer;
						break;
				}

				return rightName; 
			}
		}

		public bool Ambiguous
		{
			get { return _ambiguous; }
			set { _ambiguous = value; }
		}
	}
}
