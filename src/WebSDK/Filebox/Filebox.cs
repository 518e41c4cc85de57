using System;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Filebox
{
    /// <summary>
    /// A filebox as a user's filebox lists show it (UserFilebox): its id, name, usage, size limit,
    /// the user's rights on it, its kind, and its folder tree under RootFolder.
    /// </summary>
    public class Filebox
    {
        /// <summary>Rights on a filebox (accessFlag, fb_guestAccess), the bits of Mcsp.FileboxAccessFlag.</summary>
        [Flags]
        public enum RsAccessFlag
        {
            None = 0,
            Download = 0x00000001,
            Upload = 0x00000008,
            Admin = 0x00000010,
            All = 0x0FFFFFFF
        }

        private Guid _id;
        private string _name;
        private string _desc;
        private long _usedSize;
        private int _fileNum;
        private long _maxSize;
        private RsAccessFlag _accessFlag;
        private Mcsp.ResourceType _resourceType;
        private FileboxFolder _rootFolder;

        public Filebox(Guid id, string name, string desc, long usedSize, int fileNum, long maxSize,
            RsAccessFlag accessFlag, Mcsp.ResourceType resourceType)
        {
            _id = id;
            _name = name;
            _desc = desc;
            _usedSize = usedSize;
            _fileNum = fileNum;
            _maxSize = maxSize;
            _accessFlag = accessFlag;
            _resourceType = resourceType;
            // Stays an empty folder until UserFilebox loads the filebox's root folder into it.
            _rootFolder = new FileboxFolder(Guid.Empty, "", id);
            _rootFolder.RelatedFilebox = this;
        }

        public Guid ID
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
        }

        public string Description
        {
            get { return _desc; }
        }

        public long SpaceUsed
        {
            get { return _usedSize; }
        }

        public int FileCount
        {
            get { return _fileNum; }
        }

        public long SpaceAllowed
        {
            get { return _maxSize; }
        }

        public RsAccessFlag AccessFlag
        {
            get { return _accessFlag; }
        }

        public Mcsp.ResourceType ResourceType
        {
            get { return _resourceType; }
        }

        public FileboxFolder RootFolder
        {
            get { return _rootFolder; }
        }
    }
}
