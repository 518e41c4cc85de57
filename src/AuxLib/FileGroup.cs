/*
 * Loads the storage locations for message files and data files from the database once, at
 * construction. It then picks a weighted random group for each new file and builds folder and file
 * paths from a group id. Mailbox and filebox rows go into two lists whose weights are rescaled to
 * percentages. A WebShareTemp row replaces the share temp path, which otherwise equals the web
 * temp path, and an empty list sets the matching IsStore flag to true. The lists are filled only
 * in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class FileGroup
    {
        /// <summary>
        /// One storage location; Weight holds the raw database value until ComputeWeight turns it
        /// into a percentage of its list's total.
        /// </summary>
        protected class FileGroupItem
        {
            public Guid Id;
            public String Path;
            public double Weight;

            public FileGroupItem(Guid id, string path, double weight)
            {
                Id = id;
                Path = path;
                Weight = weight;
            }
        }

        private Random _random;
        protected List<FileGroupItem> _MsgFileGroup;
        protected List<FileGroupItem> _DataFileGroup;
        protected string _connString;

        public FileGroup(string connString, string webTempPath)
        {
            _random = new Random();
            _MsgFileGroup = new List<FileGroupItem>();
            _DataFileGroup = new List<FileGroupItem>();
            _connString = connString;
            _WebTempPath = webTempPath;
            // Default share temp path; if several WebShareTemp rows exist, the last one read wins.
            _WebShareTempPath = _WebTempPath;
            using (SqlConnection conn = new SqlConnection(_connString))
            {
                DataSet dsFileGroup = Mcsp.McFileGroupSelectAll(conn);
                foreach (DataRow dr in dsFileGroup.Tables[0].Rows)
                {
                    Guid id = (Guid)dr["fg_id"];
                    var type = (Mcsp.FileGroupType)dr["fg_type"];
                    String path = (String)dr["fg_Path"];
                    int weight = (int)dr["fg_weight"];
                    FileGroupItem item;
                    switch (type)
                    {
                        case Mcsp.FileGroupType.Mailbox:
                            item = new FileGroupItem(id, path, weight);
                            _MsgFileGroup.Add(item);
                            break;
                        case Mcsp.FileGroupType.Filebox:
                            item = new FileGroupItem(id, path, weight);
                            _DataFileGroup.Add(item);
                            break;
                        case Mcsp.FileGroupType.WebShareTemp:
                            _WebShareTempPath = path;
                            break;
                        default:
                            break;
                    }
                }
            }
            // The id draws below assume each list's weights add up to about 100, so normalizing
            // must happen here, after every row is read.
            ComputeWeight(_MsgFileGroup);
            ComputeWeight(_DataFileGroup);
            _isStoreMsgDB = _MsgFileGroup.Count == 0;
            _isStoreFileDB = _DataFileGroup.Count == 0;
        }

        /// <summary>
        /// Rescales weights in place to percentages; maxWeight holds the sum, not the maximum. Raw
        /// weights 1 and 3 sum to 4 and become 25 and 75. An empty list leaves both loops doing
        /// nothing.
        /// </summary>
        protected void ComputeWeight(List<FileGroupItem> fileGroup)
        {
            double maxWeight = 0;
            foreach (FileGroupItem item in fileGroup)
            {
                maxWeight += item.Weight;
            }
            foreach (FileGroupItem item in fileGroup)
            {
                item.Weight = item.Weight * 100 / maxWeight;
            }
        }


        private bool _isStoreMsgDB = true;
        public bool IsStoreMsgDB
        {
            get { return _isStoreMsgDB; }
        }
        private bool _isStoreFileDB = true;
        public bool IsStoreFileDB
        {
            get { return _isStoreFileDB; }
        }

        protected string _WebTempPath;
        protected string _WebShareTempPath;

        /// <summary>
        /// Gives "&lt;group root&gt;\&lt;hash, at least four digits&gt;\&lt;message id&gt;.eml", so
        /// a hash of 7 yields the folder "0007". An id not in the mailbox list yields an empty root
        /// and a path starting with a backslash.
        /// </summary>
        public string GetMsgFilePath(Guid fgId, Guid msgId)
        {
            return string.Format("{0}\\{1:d4}\\{2}.eml", GetMsgFileGroup(fgId), McspUtil.GetHashValueFromGuid(msgId),
                                 msgId.ToString());
        }

        public string GetMsgFileFolder(Guid fgId, Guid msgId)
        {
            return string.Format("{0}\\{1:d4}", GetMsgFileGroup(fgId), McspUtil.GetHashValueFromGuid(msgId));
        }

        /// <summary>
        /// Data-file counterpart of GetMsgFilePath: roots come from the filebox list and the
        /// extension is ".dat".
        /// </summary>
        public string GetDataFilePath(Guid fgId, Guid fileId)
        {
            return string.Format("{0}\\{1:d4}\\{2}.dat", GetDataFileGroup(fgId), McspUtil.GetHashValueFromGuid(fileId),
                                 fileId.ToString());
        }

        public string GetDataFileFolder(Guid fgId, Guid fileId)
        {
            return string.Format("{0}\\{1:d4}", GetDataFileGroup(fgId), McspUtil.GetHashValueFromGuid(fileId));
        }

        /// <summary>
        /// Linear search by id; the empty string means no mailbox group has that id.
        /// </summary>
        public string GetMsgFileGroup(Guid fgId)
        {
            foreach (FileGroupItem item in _MsgFileGroup)
            {
                if (item.Id == fgId)
                {
                    return item.Path;
                }
            }
            return "";
        }

        /// <summary>
        /// Weighted draw: rd runs 0 to 99 and the first item whose running percentage total reaches
        /// rd wins. Weights 25 and 75 give the first item for rd 0 through 25 and the second for 26
        /// through 99. The second loop handles a total left just short of rd by rounding, taking
        /// the first item with positive weight; an empty list gives Guid.Empty.
        /// </summary>
        public Guid GetMsgFileGroupId()
        {
            int rd = _random.Next(100);
            double total = 0;
            foreach (FileGroupItem item in _MsgFileGroup)
            {
                total += item.Weight;
                if (rd <= total)
                {
                    return item.Id;
                }
            }
            foreach (FileGroupItem item in _MsgFileGroup)
            {
                if (item.Weight > 0)
                {
                    return item.Id;
                }
            }
            return Guid.Empty;
        }

        public string GetDataFileGroup(Guid fgId)
        {
            foreach (FileGroupItem item in _DataFileGroup)
            {
                if (item.Id == fgId)
                {
                    return item.Path;
                }
            }
            return "";
        }

        /// <summary>
        /// Same weighted draw as GetMsgFileGroupId, over the filebox list.
        /// </summary>
        public Guid GetDataFileGroupId()
        {
            int rd = _random.Next(100);
            double total = 0;
            foreach (FileGroupItem item in _DataFileGroup)
            {
                total += item.Weight;
                if (rd <= total)
                {
                    return item.Id;
                }
            }
            foreach (FileGroupItem item in _DataFileGroup)
            {
                if (item.Weight > 0)
                {
                    return item.Id;
                }
            }
            return Guid.Empty;
        }

        public string GetWebShareTemp()
        {
            return _WebShareTempPath;
        }

        public string GetWebTemp()
        {
            return _WebTempPath;
        }
    }
}
