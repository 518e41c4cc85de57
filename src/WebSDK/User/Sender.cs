using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// 安全対象列、ブロック対象列の項目を表現するクラスです。
	/// </summary>
	public class Sender
	{
		/// <summary>
		/// 送信者アドレスのフィルター条件の種類を表現した列挙体です。
		/// </summary>
		public enum SenderType
		{
			/// <summary>	安全な送信者として、送信者アドレス（メールアドレスまたは送信者ドメイン）を指定できます。	</summary>
			Safe	= 0,
            /// <summary>	保護しない送信者として、送信者アドレスを指定できます。	</summary>
            Block	= 1,
		}

		/// <summary>
		/// 送信者アドレスの種類を表現した列挙体です。
		/// </summary>
		public enum AddressType
		{
            /// <summary>	送信者アドレスは、ドメイン名です。	</summary>
            Domain	    = 1,
            /// <summary>	送信者アドレスは、メールアドレスです。	</summary>
            MailAddress	= 2,
		}

		/// <summary>
		/// An empty ID marks an item with no stored entry; Remove ignores it.
		/// </summary>
		private Guid			_id = Guid.Empty;
		private SenderType		_senderType = SenderType.Block;
		private AddressType		_addrType = AddressType.Domain;
		private string			_value = "";

		public Sender()
		{
		}

		/// <summary>
		/// Loads at once; unless exactly one row is found, the field defaults stay.
		/// </summary>
		public Sender(Guid id)
		{
			this._id = id;
			this.Load();
		}

		/// <summary>
		/// UIから内部的に利用するためのコンストラクタです。
		/// dummy パラメータは使用されていません。
		/// </summary>
		/// <param name="id">送信者ID</param>
		/// <param name="dummy">未使用</param>
		internal Sender(Guid id, bool dummy)
		{
			// Load is skipped, so Type, AddrType and Value keep their defaults until set.
			this._id = id;
		}

		/// <summary>
		/// 送信者IDを表すプロパティです。
		/// </summary>
		public Guid ID
		{
			get { return this._id; }
		}

		/// <summary>
		/// 送信者の表示タイプ (安全な送信者または保護しない送信者) を表すプロパティです。
		/// </summary>
		public SenderType Type
		{
			get { return _senderType; }
			set { _senderType = value; }
		}

		/// <summary>
		/// 送信者アドレスの種類を表す AddressType プロパティです。
		/// </summary>
		/// <remarks>
		/// <list type="bullet">
		/// <item>
		/// <term>1</term>
		/// <description>送信者アドレスは、ドメイン名です。</description>
		/// </item>
		/// <item>
		/// <term>2</term>
		/// <description>送信者アドレスは、メールアドレスです。</description>
		/// </item>
		/// </list>
		/// </remarks>
		public AddressType AddrType
		{
			get { return this._addrType; }
			set { this._addrType = value; }
		}

		/// <summary>
		/// 送信者アドレスを返します。
		/// </summary>
		public string Value
		{
			get { return this._value; }
			set { this._value = value; }
		}

		/// <summary>
		/// システム上の安全送信者・非保護送信者リストに登録された指定の送信者IDの情報を、この Sender オブジェクトにロードします。
		/// </summary>
		private void Load()
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
                System.Data.DataSet ds = McspEx.McUserBwListSelectById(conn, _id);
				if(ds.Tables[0].Rows.Count == 1) {
					System.Data.DataRow dr = ds.Tables[0].Rows[0];

					// Unboxing into the enums needs these columns to come back as 32-bit integers;
					// ubw_isblack 0 is Safe, 1 is Block.
					this._senderType = (SenderType)dr["ubw_isblack"];
					this._addrType	 = (AddressType)dr["ubw_itemType"];
					this._value		 = (string)dr["ubw_item"];
				}
			}
		}

		/// <summary>
		/// システムから指定の送信者を削除します。
		/// </summary>
		public void Remove()
		{
			if(this._id != Guid.Empty) {
				SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

				try {
					conn.Open();
					Mcsp.McUserBwListDelete(conn, null, this._id);
				}
				finally {
					conn.Close();
				}
			}
		}
	}
}
