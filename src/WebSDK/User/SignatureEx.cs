/*
 * Represents one named signature record with a flag, HTML and text bodies, and an update time. It
 * can be constructed empty, from an ID, which loads the record at once, or from values already
 * read. Update writes the name, flag and both bodies back by ID, and Remove deletes by ID; both do
 * nothing while the ID is Guid.Empty. The update time is read from the record but never written by
 * this class.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
    /// <summary>
    /// 署名機能の情報へのアクセスを提供します。
    /// </summary>
    public class SignatureEx
    {
        /// <summary>
        /// 署名のフラグの列挙体です。
        /// </summary>
        [Flags]
        public enum SigFlagType
        {
            /// <summary>
            /// 特殊なフラグの無い署名です。
            /// </summary>
            None = 0,

            /// <summary>新規作成・返信・転送の初期状態のデフォルトの署名かどうかを表します。</summary>
            Default = 0x0001
        }

        private SigFlagType _flag;
        private Guid _id = Guid.Empty;
        private string _name = "";
        private string _html = "";
        private string _text = "";
        /// <summary>
        /// Local time at construction unless loaded or passed in; Update does not send it.
        /// </summary>
        private DateTime _updateTime = DateTime.Now;

        /// <summary>
        /// 署名情報。
        /// </summary>
        public SignatureEx()
        {
        }

        /// <summary>
        /// 指定される IDを持つ署名情報。
        /// </summary>
        /// <param name="id">署名ID。</param>
        public SignatureEx(System.Guid id)
        {
            this._id = id;
            // If the ID does not match exactly one row, the name, flag and bodies keep their
            // defaults.
            this.Load();
        }

        /// <summary>
        /// 署名情報。
        /// </summary>
        /// <param name="id">署名ID。</param>
        /// <param name="name">署名名。</param>
        /// <param name="flag">署名のフラグ。</param>
        /// <param name="html">HTML形式の署名。</param>
        /// <param name="text">テキスト形式の署名。</param>
        /// <param name="updateTime">更新時間。</param>
        internal SignatureEx(System.Guid id, string name, 
            SigFlagType flag, string html, string text, System.DateTime updateTime)
        {
            this._id = id;
            this._name = name;
            this._flag = flag;
            this._html = html;
            this._text = text;
            this._updateTime = updateTime;
        }

        /// <summary>
        /// 署名ID。
        /// </summary>
        public System.Guid ID
        {
            get { return this._id; }
        }

        /// <summary>
        /// 署名名。
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// 署名のフラグ。
        /// </summary>
        public SigFlagType Flag
        {
            get { return _flag; }
            set { _flag = value; }
        }

        /// <summary>
        /// HTML形式の署名です。
        /// </summary>
        public string Html
        {
            get { return this._html; }
            set { this._html = value; }
        }

        /// <summary>
        /// テキスト形式の署名です。
        /// </summary>
        public string Text
        {
            get { return this._text; }
            set { this._text = value; }
        }

        /// <summary>
        /// 更新時間。
        /// </summary>
        public DateTime UpdateTime
        {
            get { return _updateTime; }
            set { _updateTime = value; }
        }

        /// <summary>
        /// システム上の指定の署名をロードします。
        /// </summary>
        private void Load()
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = McspUserSignature.McUserSignatureSelectById(conn, _id);
                if (ds.Tables[0].Rows.Count == 1)
                {
                    System.Data.DataRow dr = ds.Tables[0].Rows[0];

                    // Each column is cast directly, so it must hold a non-null value of the cast
                    // type; a DBNull value throws InvalidCastException. The flag column is unboxed
                    // as int before the conversion to SigFlagType.
                    this._name = (string)dr["us_name"];
                    this._flag = (SigFlagType)(int)dr["us_flag"];
                    this._html = (string)dr["us_html"];
                    this._text = (string)dr["us_text"];
                    this._updateTime = (DateTime)dr["us_update"];
                }
            }
        }

        /// <summary>
        /// システムから指定の署名を削除します。
        /// </summary>
        public void Remove()
        {
            // An object still holding Guid.Empty, as one from the parameterless constructor does,
            // has no record to delete.
            if (this._id != Guid.Empty)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

                try
                {
                    conn.Open();
                    McspUserSignature.McUserSignatureDelete(conn, null, this._id);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// 署名の名前、フラグ、HTML、テキストを更新する。
        /// </summary>
        public void Update()
        {
            // Same guard as Remove: an object without an ID is not saved, since this class creates
            // no new record.
            if (this._id != Guid.Empty)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
                try
                {
                    conn.Open();
                    // The flag is passed as its int value; the update time is not part of the
                    // call.
                    McspUserSignature.McUserSignatureUpdate(conn, null, 
                        this._id, this._name, (int)this._flag, this._html, _text);
                }
                finally
                {
                    conn.Close();
                }
            }
        }
    }
}
