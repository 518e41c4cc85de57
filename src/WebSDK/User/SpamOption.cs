/*
 * Loads a user's spam-filter option bits and the domain's discard-notification setting when
 * constructed, and lets the caller change and save only the user's bits. The two values come from
 * separate queries on one connection: the user record supplies du_SpamOption and the domain
 * spam-notify record supplies dmn_apply.
 */
using System;
using System.Web;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// 迷惑メール対策機能の各オプションの定義です。
	/// ビット論理和で組み合わせて利用します。
	/// </summary>
	public class SpamOption
	{
		/// <summary>
		/// Bits combine by OR, so Subject | CharsetJP is stored as 0x0201.
		/// </summary>
		[Flags]
		public enum SpamOptionFlag
		{
            /// <summary>	未設定	</summary>
			None			= 0x0000,
            /// <summary>	"信頼対象列"に設定されたドメインを対象にする。	</summary>
			Subject			= 0x0001,
			/// <summary>	Outlook、Unix系MailerのXへッダ付き迷惑メールを対象にする。	</summary>
			Mailbox			= 0x0002,
			/// <summary>	英字で使われることが少ない文字コードの文字列が含まれるメールを対象にする。	</summary>
			CharsetEN		= 0x0100,
			/// <summary>	日本語で使われることが少ない文字コードの文字列が含まれるメールを対象にする。	</summary>
			CharsetJP		= 0x0200,
			/// <summary>	中国語で使われることが少ない文字コードの文字列が含まれるメールを対象にする。	</summary>
			CharsetCN		= 0x0400,
			/// <summary>	ロシア語で使われることが少ない文字コードの文字列が含まれるメールを対象にする。	</summary>
			CharsetRU		= 0x0800
		}

		private Guid				_domainId;
		private Guid				_domainUserId;
		private SpamOptionFlag		_flag;
		private bool				_useSpamNotifier = false;


		/// <summary>
		/// UIから内部的に利用するためのコンストラクタです。
		/// </summary>
		/// <param name="domainId">ドメインのID。</param>
		/// <param name="domainUserId">ユーザーのID。</param>
		internal SpamOption(Guid domainId, Guid domainUserId)
		{
			this._domainId		= domainId;
			this._domainUserId	= domainUserId;
			this.Load();
		}

		/// <summary>
		/// 迷惑メールフィルターのオプションのフラグのプロパティです。
		/// </summary>
		public SpamOptionFlag Flag
		{
			get { return this._flag; }
			set { this._flag = value; }
		}

		/// <summary>
		/// 管理者が迷惑メール対策機能の廃棄通知を使用しているかどうかの値です。
		/// 読み取り専用です。
		/// </summary>
		public bool UseSpamNotifier
		{
			// Reflects the domain setting at load time and is never saved by this class.
			get { return this._useSpamNotifier; }
		}

		/// <summary>
		/// 迷惑メールのオプションの設定情報を、システムに更新します。
		/// </summary>
		public void Update()
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try {
				conn.Open();
				// The whole bit set is stored as an int; UseSpamNotifier is not written.
				Mcsp.McDomainUserUpdateSpamOption(conn, null, this._domainUserId, (int)this._flag);
			}
			finally {
				conn.Close();
			}
		}

		/// <summary>
		/// ユーザーに設定された迷惑メールオプションの設定情報をロードします。
		/// </summary>
		private void Load()
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
                System.Data.DataSet ds = Mcsp.McDomainUserSelectById(conn, _domainUserId);
				if(ds.Tables[0].Rows.Count > 0) {
					System.Data.DataRow dr = ds.Tables[0].Rows[0];
					// The column is unboxed straight to the enum, so it must hold an int; with no
					// user row, the flag stays None.
					this._flag = (SpamOptionFlag)dr["du_SpamOption"];
				}

                ds = Mcsp.McDomainSpamNotifySelectById(conn, _domainId);
				if(ds.Tables[0].Rows.Count == 1) {
					System.Data.DataRow dr = ds.Tables[0].Rows[0];

					// Only the value 1 counts as on; no row, or more than one, leaves it false.
					this._useSpamNotifier = ((int)dr["dmn_apply"] == 1);
				}
			}
		}
	}
}
