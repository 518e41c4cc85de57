/*
 * Describes one approval file, either an attachment or an image inlined in the body, by id,
 * display name, path, size, type and owner. Values come from the ApvFile table by id, from a file
 * on disk whose size is read at construction, or, for internal callers, from given values with no
 * I/O. After construction they are read-only.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.WebSDK;

namespace TORVINIA.MailCarrier.WebSDK.Approval
{
  /// <summary>
  /// 文件属性类
  /// </summary>
  public sealed class Attachment
  {
    // 文件大小
    private long _fileSize = 0;
    // 文件ID
    private Guid _id = Guid.Empty;
    // 文件名称
    private string _fileName = "";
    // 文件路径
    private string _filePath = "";
    // 附件类型
    private AttachType _attachType = AttachType.Attachment;

    /// <summary>
    /// Stays empty unless one of the owner overloads sets it.
    /// </summary>
    private string _owner = "";

    /// <summary>
    /// 附件类型
    /// </summary>
    public enum AttachType : int
    {
      /// <summary>
      /// 附件文件
      /// </summary>
      Attachment = 1,
      /// <summary>
      /// 正文内嵌图片文件
      /// </summary>
      Inline = 2
    };

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="fileId"></param>
    public Attachment(Guid fileId)
    {
      _id = fileId;
      using (SqlConnection conn = new SqlConnection (GlobalConfig.ConnString))
      {
        DataSet ds = Mcsp.ApvFileSelectById (conn, _id);
        // Fields are filled only when exactly one row exists; otherwise the object keeps its
        // defaults: Attachment type, empty name and path, and size 0.
        if (ds.Tables[0].Rows.Count == 1)
        {
          DataRow row = ds.Tables[0].Rows[0];

          // These casts unbox, so apf_type must hold an int and apf_size a long; the path is
          // derived from the row's file group id and this file's id.
          _attachType = (AttachType)row["apf_type"];
          _fileName = (string)row["apf_name"];
          //filepath
          _filePath = GlobalConfig.FileGroup.GetDataFilePath((Guid)row["fg_id"], _id);
          _fileSize = (long)row["apf_size"];
        }
      }
    }

    /// <summary>
    /// 附件文件构造函数
    /// </summary>
    /// <param name="fileName">显示的文件名</param>
    /// <param name="filePath">文件存放的路径</param>
    public Attachment(string fileName, string filePath)
    {
      _attachType = AttachType.Attachment;
      // A fresh random id identifies the new attachment. Size is -1 when no file exists at
      // filePath, so a missing file does not throw here.
      _id = Guid.NewGuid();
      _fileName = fileName;
      _filePath = filePath;
      FileInfo fileInfo = new FileInfo(_filePath);
      _fileSize = ((fileInfo.Exists)?(fileInfo.Length):(-1));
    }

    public Attachment(string fileName, string filePath, string owner)
    {
      // Same as the two-argument form, plus Owner.
      _attachType = AttachType.Attachment;
      _id = Guid.NewGuid();
      _fileName = fileName;
      _filePath = filePath;
      FileInfo fileInfo = new FileInfo(_filePath);
      _fileSize = ((fileInfo.Exists)?(fileInfo.Length):(-1));
      _owner = owner;
    }

    /// <summary>
    /// 正文内嵌图片构造函数
    /// </summary>
    /// <param name="fileId">GUIDfilename</param>
    /// <param name="fileName">显示的文件名</param>
    /// <param name="filePath">文件所在路径</param>
    public Attachment(Guid fileId, string fileName, string filePath)
    {
      // Inline images keep the caller's id instead of getting a new one.
      _attachType = AttachType.Inline;
      _id = fileId;
      _fileName = fileName;
      _filePath = filePath;
      FileInfo fileInfo = new FileInfo(_filePath);
      _fileSize = ((fileInfo.Exists)?(fileInfo.Length):(-1));
    }

    public Attachment(Guid fileId, string fileName, string filePath, string owner)
    {
      // Same as the three-argument inline form, plus Owner.
      _attachType = AttachType.Inline;
      _id = fileId;
      _fileName = fileName;
      _filePath = filePath;
      FileInfo fileInfo = new FileInfo(_filePath);
      _fileSize = ((fileInfo.Exists)?(fileInfo.Length):(-1));
      _owner = owner;
    }

    /// <summary>
    /// constructor 
    /// </summary>
    /// <param name="fileId"></param>
    /// <param name="fileName"></param>
    /// <param name="fileSize"></param>
    /// <param name="attachType"></param>
    /// <param name="filePath"></param>
    internal Attachment (Guid fileId, string fileName, long fileSize, AttachType attachType, string filePath)
    {
      // Every value is taken as given, without reading the database or the disk, so Size is
      // whatever the caller passes.
      _id = fileId;
      _fileName = fileName;
      _fileSize = fileSize;
      _attachType = attachType;
      _filePath = filePath;
    }

    internal Attachment(Guid fileId, string fileName, long fileSize, AttachType attachType, string filePath, string owner)
    {
      // Same as the five-argument form, plus Owner.
      _id = fileId;
      _fileName = fileName;
      _fileSize = fileSize;
      _attachType = attachType;
      _filePath = filePath;
      _owner = owner;
    }

    /// <summary>
    /// GUID(only value) filename
    /// </summary>
    public Guid ID
    {
      get { return _id; }
    }

    /// <summary>
    /// Display Filename
    /// </summary>
    public string FileName
    {
      get { return _fileName; }
    }

    /// <summary>
    /// File Size
    /// </summary>
    public long Size
    {
      get { return _fileSize; }
    }

    public string FilePath
    {
      // A path on disk; for attachments loaded by id, it is the path derived from the file group.
      get { return _filePath; }
    }

    /// <summary>
    /// Attachment Type
    /// </summary>
    public AttachType Type
    {
      get { return _attachType; }
    }

    public string Owner
    {
      // An empty string when no owner was given.
      get { return _owner; }
    }

  }
}
