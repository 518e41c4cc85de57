using System;
using System.Data.SqlClient;
using System.IO;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    /// <summary>
    /// A folder of a filebox, with its sub folders as UserFilebox loads them, and the storing of files
    /// into it.
    /// </summary>
    public class FileboxFolder
    {
        private Guid _id;
        private string _name = "";
        private Guid _fileboxId = Guid.Empty;
        private FileboxFolder[] _subFolders = new FileboxFolder[0];

        public FileboxFolder(Guid folderId)
        {
            _id = folderId;
        }

        public FileboxFolder(Guid folderId, string name, Guid fileboxId)
        {
            SetProp(folderId, name, fileboxId);
        }

        public Guid ID
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public FileboxFolder[] SubFolders
        {
            get { return _subFolders; }
        }

        public Filebox RelatedFilebox { get; internal set; }

        internal void SetProp(Guid folderId, string name, Guid fileboxId)
        {
            _id = folderId;
            _name = name;
            _fileboxId = fileboxId;
        }

        internal void AllocSubFolderArray(int count)
        {
            _subFolders = new FileboxFolder[count];
        }

        /// <summary>
        /// The characters a file system path cannot hold in a name are refused (as for address book
        /// folders).
        /// </summary>
        internal static bool IsValidFolderName(string name)
        {
            char[] invalidChars = new char[] { '\\', '/', '*', ':', '?', '"', '<', '>', '|' };
            return (name.IndexOfAny(invalidChars) == -1);
        }

        /// <summary>
        /// Stores a copy of srcFilePath as a file of this folder: its McFileboxFile row, and the data
        /// file in the file group's data folder (GlobalConfig.FileGroup.GetDataFilePath). fileGroupId
        /// names the data file group; Guid.Empty takes one by the groups' weights. Returns the new
        /// file's id. Nothing is kept if either step fails.
        /// </summary>
        public Guid AddFile(FileboxFile file, string srcFilePath, Guid fileGroupId)
        {
            if (fileGroupId == Guid.Empty)
            {
                fileGroupId = GlobalConfig.FileGroup.GetDataFileGroupId();
            }

            SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
            SqlTransaction tran = null;
            try
            {
                conn.Open();
                tran = conn.BeginTransaction();
                Guid fileId = Mcsp.McFileboxFileInsert(conn, tran, fileGroupId, _id, file.Name, file.Size, file.Creator, file.Description);
                Directory.CreateDirectory(GlobalConfig.FileGroup.GetDataFileFolder(fileGroupId, fileId));
                File.Copy(srcFilePath, GlobalConfig.FileGroup.GetDataFilePath(fileGroupId, fileId));
                tran.Commit();
                return fileId;
            }
            catch
            {
                if (tran != null)
                {
                    tran.Rollback();
                }
                throw;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
