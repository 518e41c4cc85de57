/*
 * Holds one user's signature settings: whether to sign new mail, whether to sign replies and
 * forwards, and the HTML and text bodies. The constructor loads them from the user's record,
 * callers change the properties, and Update or UpdateEx writes them back. The reply/forward
 * setting is kept as a bit of a separate flag column and is read or written only when
 * GlobalConfig.SchemaVersion is high enough.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// 署名機能の情報へのアクセスを提供します。
	/// </summary>
	public class Signature
	{
		private Guid	_domainUserId;
		private bool	_apply;
		private bool	_apply4Reply;
		private string	_html = "";
		private string	_text = "";

        /// <summary>
        /// UIから内部的に利用するためのコンストラクタです。
        /// </summary>
        /// <param name="domainUserId">ユーザーID</param>
        internal Signature(Guid domainUserId)
		{
			this._domainUserId = domainUserId;
			// Loads at once; if no user row is found, the fields keep their defaults of false and
			// empty strings.
			this.Load();
		}

		/// <summary>
		/// メール新規作成時に、署名を適用するかどうか示すプロパティです。
		/// 署名を適用する場合は、True にします。
		/// </summary>
		public bool Apply
		{
			get { return this._apply; }
			set { this._apply = value; }
		}

        /// <summary>
        /// メール返信、回送時に、署名を適用するかどうか示すプロパティです。
        /// 署名を適用する場合は、True にします。
        /// </summary>
        public bool ApplyForReplyForward
        {
            get { return this._apply4Reply; }
            set { this._apply4Reply = value; }
        }


        /// <summary>
        /// HTML メールにおいてメール末尾に表示される署名のHTML形式です。
        /// </summary>
        public string Html
		{
			get { return this._html; }
			set { this._html = value; }
		}

		/// <summary>
		/// テキストメールにおいてメール末尾に表示される署名のテキスト形式です。
		/// </summary>
		public string Text
		{
			get { return this._text; }
			set { this._text = value; }
		}

		/// <summary>
		/// 署名の設定情報を、この Signature オブジェクトからシステムに更新します。
		/// </summary>
		public void Update()
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try {
				conn.Open();

				Mcsp.McDomainUserUpdateSignature(conn, null, this._domainUserId, this._apply, this._text, this._html);
                // The reply/forward bit is stored only from schema 732 on; below that,
                // ApplyForReplyForward is not saved.
                if (GlobalConfig.SchemaVersion >= 732)
                {
                    Mcsp.McDomainUserUpdateFlag(conn, null, this._domainUserId, 
                                                (int)Mcsp.UserEtcFlag.AddSignReplyFwd, this._apply4Reply);
                }
			}
			finally {
				conn.Close();
			}
		}

        /// <summary>
        /// ユーザーが自由に設定できる署名以外の設定を更新します。
        /// </summary>
        public void UpdateEx()
        {
            // Does nothing below schema 752. SqlString.Null is passed in place of the text and
            // HTML, so Html and Text are not sent; only the two apply settings carry this object's
            // values.
            if (GlobalConfig.SchemaVersion >= 752)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
                try
                {
                    conn.Open();
                    Mcsp.McDomainUserUpdateSignature(conn, null, this._domainUserId, this._apply, SqlString.Null, SqlString.Null);
                    Mcsp.McDomainUserUpdateFlag(conn, null, this._domainUserId, (int)Mcsp.UserEtcFlag.AddSignReplyFwd, this._apply4Reply);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// ユーザーに設定された署名をロードします。
        /// </summary>
        private void Load()
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
                System.Data.DataSet ds = Mcsp.McDomainUserSelectById(conn, _domainUserId);
				if(ds.Tables[0].Rows.Count > 0) {
					System.Data.DataRow dr = ds.Tables[0].Rows[0];

					this._apply		= (bool)dr["du_useSignature"];
					// A null signature column becomes an empty string.
					this._html		= McspUtil.IsNull(dr["du_htmlSignature"], "");
					this._text		= McspUtil.IsNull(dr["du_textSignature"], "");

                    if (GlobalConfig.SchemaVersion >= 732)
                    {
                        Mcsp.UserEtcFlag etcFlag = (Mcsp.UserEtcFlag)McspUtil.IsNull(dr["du_etcflag"], 0);
                        // A set AddSignReplyFwd bit in du_etcflag turns the setting on; a null
                        // column reads as 0, so the setting is off.
                        this._apply4Reply = ((etcFlag & Mcsp.UserEtcFlag.AddSignReplyFwd) > 0);
                    }
				}
			}
		}
	}
}
