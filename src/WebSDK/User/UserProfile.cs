/*
 * Keeps a user's web-mail preferences as a string-to-string map, loaded from an XML document in
 * the user's profile record and saved back as XML. The indexer reads and writes entries and marks
 * the map dirty only on real changes. Update rebuilds the XML from the map and writes it only when
 * something changed. Assigning "" removes a key, so empty strings are not kept as values.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using System.Xml;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    /// <summary>
    /// WEBメールのプロファイルをアクセスする操作を表します。
    /// </summary>
    [Serializable()]
    public class UserProfile
    {
        /// <summary>
        /// 利用者IDです。
        /// </summary>
		private Guid _userId;

        /// <summary>
        /// プロファイルのテーブルです。
        /// </summary>
        private Dictionary<string, string> _map;

        /// <summary>
        /// データ変更のフラグです。
        /// 変更なければ、保存しない。
        /// </summary>
        private bool _dirtyFlag;


        /// <summary>
        /// 利用者IDを指定して、UserProfile情報を読み込む
        /// </summary>
        public UserProfile(Guid domainUserId)
		{
            _userId = domainUserId;
            _dirtyFlag = false;
            _map = new Dictionary<string, string>();

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                System.Data.DataSet ds = Mcsp.McUserWebProfileSelectById(conn, _userId);
                
                // With no profile row the map stays empty, so every key reads as "".
                if (ds.Tables[0].Rows.Count == 0)
                {
                    return;
                }

                System.Data.DataRow dr = ds.Tables[0].Rows[0];
                // A null column is treated as "", which fails to parse and also leaves an empty
                // map.
                SetConfigXml(McspUtil.IsNull(dr["pf_configxml"], ""));
            }
        }

        /// <summary>
        /// key情報で、webプリファレンス情報を参照や設定する。
        /// </summary>
        /// <param name="key">設定情報を参照や設定する時、必要なキー</param>
        /// <returns>設定された値</returns>
		public string this[string key]
		{
			get 
            {
                string retVal;
                if (_map.TryGetValue(key, out retVal) == false)
                {
                    // A missing key reads as "" rather than throwing, matching how removed keys
                    // behave.
                    return "";
                }
                return retVal;
            }
            set 
            { 
                if (value != "") 
                {
                    string tempValue;
                    if (_map.TryGetValue(key, out tempValue) == true)
                    {
                        // Assigning the same value again does not mark the map dirty, so Update
                        // can skip the write.
                        if (tempValue != value)
                        { 
                            _map[key] = value;
                            _dirtyFlag = true;
                        }
                    }
                    else
                    {
                        _map[key] = value;
                        _dirtyFlag = true;
                    }
                }
                else
                {
                    // "" deletes the key and marks the map dirty even if the key was absent.
                    _map.Remove(key);
                    _dirtyFlag = true;
                }
            }
		}

        /// <summary>
        /// サーバに保存されているプロファイル情報を、このインスタンスから更新をします。
        /// </summary>
		public void Update()
        {
            // Nothing changed since the load or the last Update, so no database call is made.
            if (_dirtyFlag == false)
            {
                return;
            }

            try 
            {
                string profileVer = "";

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml("<webprofile></webprofile>");

                foreach (KeyValuePair<string, string>sp in _map)
                {
                    if (sp.Value != "")
                    {
                        // Each entry becomes an item element with key and value attributes under
                        // the webprofile root; XmlAttribute escapes characters such as & and
                        // quotes when the document is serialized.
                        XmlElement configItemElem = xmldoc.CreateElement("item");

                        XmlAttribute keyattr = xmldoc.CreateAttribute("key");
                        keyattr.Value = sp.Key;
                        configItemElem.Attributes.Append(keyattr);

                        XmlAttribute valueattr = xmldoc.CreateAttribute("value");
                        valueattr.Value = sp.Value;
                        configItemElem.Attributes.Append(valueattr);

                        xmldoc.DocumentElement.AppendChild(configItemElem);
                    }
                }

                using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
                {
                    try
                    {
                        conn.Open();
                        // The profile version is sent as an empty string. Exceptions other than
                        // XmlException propagate from here to the caller.
                        Mcsp.McUserWebProfileUpdate(conn, null, _userId, xmldoc.OuterXml, profileVer);
                    }
                    finally 
                    {
                        conn.Close();
                        _dirtyFlag = false;
                    }
                }
            }
            catch(XmlException) 
            {
            }
        }

        /// <summary>
        /// 配置情報から、このインスタンステーブルを読み込む
        /// </summary>
        /// <param name="xmlConfig">XMLの配置情報</param>
		private void SetConfigXml(string xmlConfig)
		{
            _map.Clear();
            XmlDocument xmldoc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the stored XML are not
            // fetched.
            xmldoc.XmlResolver = null;
            
            try 
            {
                xmldoc.LoadXml(xmlConfig);
                foreach (XmlNode childNode in xmldoc.DocumentElement.ChildNodes)
                {
                    string key = childNode.Attributes["key"].Value;
                    string val = childNode.Attributes["value"].Value;
                    // A later item with the same key overwrites an earlier one. Malformed XML
                    // throws in LoadXml before this loop and is caught below, leaving the map
                    // empty.
                    _map[key] = val;
                }
            }
            catch(XmlException) 
            {
            }
		}
	}
}
