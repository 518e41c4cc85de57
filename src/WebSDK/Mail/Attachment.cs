/*
 * Describes a file attached to a mail message: its path, display name, MIME type, whether it is a
 * normal or inline attachment, its size and positions. It also maps between file extensions and
 * MIME types through database lookups. Constructors that receive only a name or path resolve the
 * content type from the extension through GetContentTypeByFileName, which opens a database
 * connection. Constructors that receive a content type skip that lookup. AttachmentCollection is a
 * List that can skip entries whose file path is already present.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using TORVINIA.MailCarrier.StgBase;


namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// A file attached to e-mail contain.
	/// </summary>
	[Serializable]
	public sealed class Attachment {
		private int _fileSize = 0;
		private bool _deleted = false;
		private int _beginPos = 0;
		private int _endPos = 0;

		/// <summary>
		/// New attachments are normal attachments unless Type is set to Inline.
		/// </summary>
		private AttachType _attachType = AttachType.Attachment;
		private string _contentId = "";
		private string _contentType = "";
		private string _addCntTypeAttr = "";
		private string _fileName = "";
		private string _filePath = "";

		public enum AttachType {
			/// <summary>
			/// Normal attachements
			/// </summary>
			Attachment = 1,

			/// <summary>
			/// Embeded attachements(images)
			/// </summary>
			Inline = 2
		}

		public Attachment() {
		}

		/// <summary>
		/// The display name is the last segment of the path, and the content type comes from a
		/// database lookup on its extension. For example, "C:\tmp\a.PNG" gives the name "a.PNG" and
		/// the lookup key ".PNG".
		/// </summary>
		public Attachment(string filePath) {
			_filePath = filePath;
			_fileName = System.IO.Path.GetFileName(filePath);
			_contentType = GetContentTypeByFileName(_fileName);
		}

		public Attachment(string fileName, string filePath) {
			_fileName = fileName;
			_filePath = filePath;
			_contentType = GetContentTypeByFileName(_fileName); 
		}

		/// <summary>
		/// The caller supplies the content type, so no database lookup happens here.
		/// </summary>
		public Attachment(string fileName, string filePath, string contentType) {
			_fileName = fileName;
			_filePath = filePath;
			_contentType = contentType;
		}

		public Attachment(string fileName, string filePath, string contentType, string addContentTypeAttr) {
			_fileName = fileName;
			_filePath = filePath;
			_contentType = contentType;
			_addCntTypeAttr = addContentTypeAttr;
		}

		/// <summary>
		/// The lookup key is the extension including its dot, so "report.pdf" gives ".pdf". A name
		/// without a dot makes Substring(-1) throw. That exception, a null name or any lookup
		/// failure yields "application/octet-stream". A failure in Open happens outside the try and
		/// propagates to the caller.
		/// </summary>
		public static string GetContentTypeByFileName(string fileName) {
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				conn.Open();
				string typeByExt;
				try {
					Mcsp.McMimeMapSelectByExt(conn,  fileName.Substring(fileName.LastIndexOf('.')), out typeByExt);
				} 
				catch {
					typeByExt = "application/octet-stream";				
				}
				return typeByExt;
			}
		}
		/// <summary>
		/// Attachment content ID.
		/// </summary>
		public string ContentID {
			get {
				return _contentId;
			}
			set {
				_contentId = value;
			}
		}

		/// <summary>
		/// Attachment content type.
		/// </summary>
		public string ContentType {
			get {
				return _contentType;
			}
			set {
				_contentType = value;
			}
		}

		/// <summary>
		/// Additional content type attribute.
		/// </summary>
		public string AdditionalContentTypeAttribute {
			get {
				return _addCntTypeAttr;
			}
			set {
				_addCntTypeAttr = value;
			}
		}

		public string FileName {
			get {
				return _fileName;
			}
			set {
				_fileName = value;
			}
		}

		/// <summary>
		/// Attachment size.(Bytes)
		/// </summary>
		public int Size {
			get {
				return _fileSize;
			}
			set {
				_fileSize = value;
			}
		}

		public string FilePath {
			get {
				return _filePath;
			}
			set {
				_filePath = value;
			}
		}

		public AttachType Type {
			get {
				return _attachType;
			}
			set {
				_attachType = value;
			}
		}

		/// <summary>
		/// Does the reverse lookup, from the current content type to an extension. There is no
		/// fallback, so any database error propagates to the caller.
		/// </summary>
		public string GetExtension() {
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				conn.Open();
				string ext;
				Mcsp.McMimeMapSelectByType(conn, _contentType, out ext);
				return ext;
			}

		}

		public bool Deleted {
			get { return _deleted; }
			set { _deleted = value; }
		}

		public int BeginPos {
			get { return _beginPos; }
			set { _beginPos = value; }
		}

		public int EndPos {
			get { return _endPos; }
			set { _endPos = value; }
		}

	}

	/// <summary>
	/// Collection of <see cref="Attachment"/>
	/// </summary>
	[Serializable]
	public class AttachmentCollection : List<Attachment> {
		/// <summary>
		/// An attachment whose FilePath equals an existing one (ordinal, case-sensitive ==) is
		/// ignored, so the first entry for a path is kept.
		/// </summary>
		public void AddUnique(Attachment attach) {
			if(this.Find(delegate(Attachment atmt) { return atmt.FilePath == attach.FilePath; })== null) {
				this.Add(attach);
			}
		}
	}
}
