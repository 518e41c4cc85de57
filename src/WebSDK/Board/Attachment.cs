/*
 * Holds the metadata of one board file: its id, display name, path on disk, size in bytes and
 * whether it is a regular or an inline attachment. Each constructor fills these values from a
 * different source: a database record, a local file, or values supplied directly. Once built, the
 * object only exposes them through read-only properties.
 */
using System;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.WebSDK.Board
{
	[Serializable]
	public class Attachment
	{
		public enum AttachType
		{
			Attachment = 1,
			Inline = 2
		}

		private long _fileSize;
		private Guid _id = Guid.Empty;
		private string _fileName = "";
		private string _filePath = "";
		private AttachType _attachType = AttachType.Attachment;

		/// <summary>
		/// Looks up the board file record for this id. If the query does not return exactly one
		/// row, the id is still set but the other fields keep their defaults: an empty name and
		/// path, size 0 and the Attachment type.
		/// </summary>
		public Attachment(Guid fileId)
		{
			this._id = fileId;
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				System.Data.DataSet ds = StgBase.Mcsp.McBoardFileSelectById(conn,this._id);
				if(ds.Tables[0].Rows.Count == 1)
				{
					System.Data.DataRow dr = ds.Tables[0].Rows[0];
					this._attachType = (AttachType)dr["bf_type"];
					this._fileName = (string)dr["bf_name"];
					// The disk path is not read from the row. It is built from the row's file
					// group id together with this attachment's id.
					this._filePath = GlobalConfig.FileGroup.GetDataFilePath((Guid)dr["fg_id"],this._id);
					this._fileSize = (long)dr["bf_size"];
				}
			}
		}

		/// <summary>
		/// Creates a new regular attachment with a fresh random id. The size is read from disk at
		/// construction time and is -1 if no file exists at that path.
		/// </summary>
		public Attachment(string fileName, string filePath)
		{
			this._attachType = AttachType.Attachment;
			this._id = Guid.NewGuid();
			this._fileName = fileName;
			this._filePath = filePath;
			System.IO.FileInfo f = new System.IO.FileInfo(this._filePath);
			this._fileSize = f.Exists?f.Length:-1;
		}

		/// <summary>
		/// Like the constructor above, but it keeps the caller's id and marks the attachment as
		/// Inline.
		/// </summary>
		public Attachment(Guid fileId,string fileName, string filePath)
		{
			this._attachType = AttachType.Inline;
			this._id = fileId;
			this._fileName = fileName;
			this._filePath = filePath;
			System.IO.FileInfo f = new System.IO.FileInfo(this._filePath);
			this._fileSize = f.Exists?f.Length:-1;
		}

		/// <summary>
		/// Takes every value exactly as given and touches neither the disk nor the database.
		/// </summary>
		internal Attachment(Guid fileId, string fileName, long fileSize,AttachType attachType, string filePath)
		{
			this._id = fileId;
			this._fileName = fileName;
			this._fileSize = fileSize;
			this._attachType = attachType;
			this._filePath = filePath;
		}

		public Guid ID
		{
			get
			{
				return this._id;
			}
		}
		public string FileName
		{
			get
			{
				return this._fileName;
			}
		}
		public long Size
		{
			get
			{
				return this._fileSize;
			}
		}
		public string FilePath
		{
			get
			{
				return this._filePath;
			}
		}
		public AttachType Type
		{
			get
			{
				return this._attachType;
			}
		}
	}
}
