/*
 * Runs single SQL statements against the mail server's tables: domain users, filters, mailbox and
 * filebox folders, address books, organizations, boards and access groups. Each static method
 * builds a parameterized SqlCommand on a connection the caller supplies. Queries that return rows
 * fill a new DataSet through SqlDataAdapter under a named table. Scalar lookups use ExecuteScalar
 * and map a missing result to 0, "" or Guid.Empty, and updates use ExecuteNonQuery. Only
 * GetPermitFileboxSize opens the connection itself, and only when it is closed; the other
 * ExecuteScalar and ExecuteNonQuery calls need an already open connection, while
 * SqlDataAdapter.Fill opens and closes a closed connection on its own.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.StgBase {

/// <summary>
/// MaCarrier Server Procedreu Extended (メールキャリアサーバ拡張用ストアドプロシジャ群)
/// </summary>
public class McspEx {

	// [1.0.8a] MCUSER
	public static DataSet McDomainUserSelectByAccount(
		SqlConnection connection,
		string userAccount,
		Guid domainId)
	{
		// The join with McDomain limits the match to the given domain and adds dm_name. When
		// nothing matches, the McDomainUser table is empty rather than absent.
		SqlCommand cmd = new SqlCommand(
			"SELECT du_id, du_userid, du_name, du_pwd, dm_name, du_imapclient" +
			" FROM dbo.McDomainUser a, dbo.McDomain b" +
			" WHERE a.dm_id=b.dm_id AND a.du_userid=@userAccount AND b.dm_id=@domainId",
			connection);
		// parameter:@userAccount
		cmd.Parameters.Add("@userAccount", SqlDbType.NVarChar, 64);
		cmd.Parameters["@userAccount"].Value = userAccount;
		// parameter:@domainId
		cmd.Parameters.Add("@domainId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainId"].Value = domainId;
		// Execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McDomainUser");
		return dataSet;
	}

	// [1.0.8a] MCUSER
	public static DataSet McDomainUserSelectByAccount2(
		SqlConnection connection,
		string userAccount,
		Guid domainId)
	{
		// Same filter as McDomainUserSelectByAccount. It also returns the password date, status
		// and flag columns, the second user id, the OTP secret, permitted protocols and the domain
		// flag.
		SqlCommand cmd = new SqlCommand(
			"SELECT du_id, du_userid, du_name, du_pwd, dm_name, du_imapclient," +
			" du_pwdSetDate, du_status, du_etcflag, du_2ndUserId," +
			" du_otpSecret, du_permitProtocol, dm_flag" +
			" FROM dbo.McDomainUser a, dbo.McDomain b" +
			" WHERE a.dm_id=b.dm_id AND a.du_userid=@userAccount AND b.dm_id=@domainId",
			connection);
		// parameter:@userAccount
		cmd.Parameters.Add("@userAccount", SqlDbType.NVarChar, 64);
		cmd.Parameters["@userAccount"].Value = userAccount;
		// parameter:@domainId
		cmd.Parameters.Add("@domainId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainId"].Value = domainId;
		// Execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McDomainUser");
		return dataSet;
	}

	// [1.0.1a] (ユーザーフィルタ) フィルタ通番最大値取得
	public static int GetMaxUserFilterSequence(
		SqlConnection connection,
		Guid domainUserId)
	{
		// MAX over no rows still returns one row holding NULL, which ExecuteScalar gives as
		// DBNull. A user with no filters therefore gets 0.
		SqlCommand cmd = new SqlCommand(
			"SELECT max_seq=MAX(uf_sequence)" +
			" FROM dbo.McUserFilter" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Select 
		Object result = cmd.ExecuteScalar();
		if (! (result is DBNull)) {
			// The cast works only if uf_sequence comes back as a SQL int; any other numeric type
			// throws InvalidCastException.
			return (int) result;
		} else {
			return 0;	// not exist
		}
	}

	// [1.0.16] (ユーザーフィルタ2) フィルタ通番最大値取得
	public static int GetMaxUserFilter2Sequence(
		SqlConnection connection,
		Guid domainUserId)
	{
		// Same logic as GetMaxUserFilterSequence, but it reads McUserFilter2.
		SqlCommand cmd = new SqlCommand(
			"SELECT max_seq=MAX(uf_sequence)" +
			" FROM dbo.McUserFilter2" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Select 
		Object result = cmd.ExecuteScalar();
		if (! (result is DBNull)) {
			return (int) result;
		} else {
			return 0;	// not exist
		}
	}

	// [1.0.1a] (パスワード管理) ドメインユーザーパスワード変更
	public static void McDomainUserUpdatePassword(
		SqlConnection connection,
		Guid domainUserId,
		string password)
	{
		// Writes the password value exactly as given, with no encryption here. An unknown
		// domainUserId updates no row and raises no error.
		SqlCommand cmd = new SqlCommand(
			"UPDATE dbo.McDomainUser" +
			" SET du_pwd=@password" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@password
		cmd.Parameters.Add("@password", SqlDbType.NVarChar, 128);
		cmd.Parameters["@password"].Value = password;
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Update
		cmd.ExecuteNonQuery();
	}

	// [1.0.3a] (パスワード管理) ドメインユーザーパスワード変更(パスワード変更日記録付)
	public static void McDomainUserUpdatePassword2(
		SqlConnection connection,
		Guid domainUserId,
		string password)
	{
		// Also stamps du_pwdSetDate with the server's UTC time and clears only bit 0x400 of
		// du_status, leaving the other bits alone. For example, status 0x401 becomes 0x001.
		SqlCommand cmd = new SqlCommand(
			"UPDATE dbo.McDomainUser" +
			" SET du_pwd=@password, du_pwdSetDate=GETUTCDATE(), du_status=(du_status & ~CAST(0x400 AS INT))" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@password
		cmd.Parameters.Add("@password", SqlDbType.NVarChar, 128);
		cmd.Parameters["@password"].Value = password;
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Update
		cmd.ExecuteNonQuery();
	}


	// [1.0.8a] (パスワード管理) ドメインユーザー新パスワード
	public static void McDomainUserUpdatePasswordEvaluate(
		SqlConnection connection,
		SqlTransaction tran,
		Guid domainUserId,
		int pwdLen,
		int pwdCategoryCount,
		int pwdAccountDup)
	{
		// Stores the password metrics passed in (length, category count and account overlap);
		// nothing is computed here.
		SqlCommand cmd = new SqlCommand(
			"UPDATE dbo.McDomainUser" +
			" SET du_pwdLen=@pwdLen, du_pwdCategory=@pwdCategoryCount," +
			" du_pwdAccountDup=@pwdAccountDup" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@pwdLen
		cmd.Parameters.Add("@pwdLen", SqlDbType.Int);
		cmd.Parameters["@pwdLen"].Value = pwdLen;
		// parameter:@pwdCategoryCount
		cmd.Parameters.Add("@pwdCategoryCount", SqlDbType.Int);
		cmd.Parameters["@pwdCategoryCount"].Value = pwdCategoryCount;
		// parameter:@pwdAccountDup
		cmd.Parameters.Add("@pwdAccountDup", SqlDbType.Int);
		cmd.Parameters["@pwdAccountDup"].Value = pwdAccountDup;
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// transaction
		if (tran != null) {
			cmd.Transaction = tran;
		}
		// Update
		cmd.ExecuteNonQuery();
	}

	// [1.0.8a] (TWO-FACTOR認証) OTP秘密鍵
	public static void McDomainUserUpdateOtpSecret(
		SqlConnection connection,
		Guid domainUserId,
		string secretKey)
	{
		// Stores the OTP secret as given, declared as nvarchar of up to 64 characters.
		SqlCommand cmd = new SqlCommand(
			"UPDATE dbo.McDomainUser" +
			" SET du_otpSecret=@secretKey" +
			" WHERE du_id=@domainUserId",
			connection);
		// parameter:@secretKey
		cmd.Parameters.Add("@secretKey", SqlDbType.NVarChar, 64);
		cmd.Parameters["@secretKey"].Value = secretKey;
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Update
		cmd.ExecuteNonQuery();
	}

	// [1.0.8a] ドメイン所属ユーザーアカウントを取得
	public static string GetDomainUserAccount(
		SqlConnection connection,
		Guid domainUserId)
	{
		SqlCommand cmd = new SqlCommand(
			"SELECT du_userid FROM dbo.McDomainUser" +
			" WHERE du_id=@domainUserId", connection);
		// parameter:@domainUserId
		cmd.Parameters.Add("@domainUserId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@domainUserId"].Value = domainUserId;
		// Select 
		Object result = cmd.ExecuteScalar();
		// ExecuteScalar returns null when no row matches, and that case becomes "".
		if (result != null) {
			return (string) result;
		} else {
			return "";	// not exist
		}
	}

	// [1.0.1a] (メールボックス) カレントメールボックスの ROOTフォルダのIDを取得
	public static Guid GetRootMailboxFolderId(
		SqlConnection connection,
		Guid mailboxId)
	{
		// The root is the folder whose md_parent is the empty GUID. The join with McRsMailBox
		// requires the mailbox row to exist.
		SqlCommand cmd = new SqlCommand(
			"SELECT md_id" +
			" FROM dbo.McRsMailBox a, dbo.McMailboxFolder b" +
			" WHERE a.mb_id = b.mb_id AND a.mb_id=@mailboxId AND b.md_parent='00000000-0000-0000-0000-000000000000'",
			connection);
		// parameter:@mailboxId
		cmd.Parameters.Add("@mailboxId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@mailboxId"].Value = mailboxId;
		// Select 
		Object result = cmd.ExecuteScalar();
		if (result != null) {
			// ExecuteScalar takes the first column of the first row. The GUID goes through
			// ToString and is parsed back.
			return new Guid(result.ToString());
		} else {
			return Guid.Empty;	// not found
		}
	}

	// [1.0.1a] (メールボックス) メッセージが存在するフォルダのIDを取得
	public static Guid GetMessageFolderId(
		SqlConnection connection,
		Guid msgId)
	{
		// Gives Guid.Empty when the message id is unknown.
		SqlCommand cmd = new SqlCommand(
			"SELECT md_id" +
			" FROM dbo.McMailboxMsg" +
			" WHERE mm_id=@msgId",
			connection);
		// parameter:@msgId
		cmd.Parameters.Add("@msgId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@msgId"].Value = msgId;
		// Select 
		Object result = cmd.ExecuteScalar();
		if (result != null) {
			return new Guid(result.ToString());
		} else {
			return Guid.Empty;	// not found
		}
	}

	// [1.0.1a] (ユーザー受信拒否/許可) 指定受信拒否/許可アドレスレコード取得 (個々ユーザーまたはグループ)
	public static DataSet McUserBwListSelectById(
		SqlConnection connection,
		Guid ubwId)
	{
		// Returns all columns of the matching McUserBwList row. The table is empty when the id is
		// unknown.
		SqlCommand cmd = new SqlCommand(
			"SELECT * FROM dbo.McUserBwList WHERE ubw_id=@ubwId",
			connection);
		// parameter:@ubwId
		cmd.Parameters.Add("@ubwId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@ubwId"].Value = ubwId;
		// Execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McUserBwList");
		return dataSet;
	}

	// [1.0.1a] (組織) 指定組織階層直下の組織階層取得
	public static DataSet McOrganizationSelectByParent(
		SqlConnection connection,
		Guid parentId)
	{
		// Returns only the direct children of parentId, sorted by orz_type and then by orz_name.
		SqlCommand cmd = new SqlCommand(
			"SELECT * FROM dbo.McOrganization WHERE orz_parent=@parentId ORDER BY orz_type, orz_name",
			connection);
		// parameter:@parentId
		cmd.Parameters.Add("@parentId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@parentId"].Value = parentId;
		// Execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McOrganization");
		return dataSet;
	}

	// [1.0.15] (アドレス帳) 特定個人のaddrbookId, folderIdを取得
	public static void GetAddressBookAndFolderId(
		SqlConnection connection,
		Guid contactId,
		out Guid addrbookId,
		out Guid folderId)
	{
		// Both outputs are set to Guid.Empty first, so they are assigned even when the lookup
		// finds nothing.
		folderId = Guid.Empty;
		addrbookId = Guid.Empty;
		// パフォーマンスUp
		SqlCommand cmd = new SqlCommand(
			"SELECT r.ab_id, f.bf_id" +
			" FROM McRsAddressBook r, McAddressBookFolder f, McAddressBookContact c " +
			" WHERE r.ab_id=f.ab_id AND f.bf_id=c.bf_id AND c.ct_id=@contactId",
			connection);
		// parameter:@contactId
		cmd.Parameters.Add("@contactId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@contactId"].Value = contactId;
		// execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McRsAddressBook");
		// Exactly one row must match. Zero or several rows leave both outputs at Guid.Empty.
		if (dataSet.Tables[0].Rows.Count == 1) {
			DataRow row    = dataSet.Tables[0].Rows[0];
			addrbookId = (Guid) row["ab_id"];
			folderId   = (Guid) row["bf_id"];
		}
	}

	// [1.0.15] (権限) ドメインユーザーの許可FileBoxサイズを取得
	public static Int64 GetPermitFileboxSize(
		SqlConnection connection,
		Guid duId)
	{
		// Records whether this method opened the connection, so finally closes only a connection
		// it opened. A connection the caller left open stays open.
		bool opened = false;
		try {
			// 使うタイミングによってはクローズされているので
			if (connection.State == ConnectionState.Closed) {
				connection.Open();
				opened = true;
			}
			SqlCommand cmd = new SqlCommand(
				"SELECT du_permitFboxSize FROM dbo.McDomainUser WHERE du_id=@duId",
				connection);
			cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
			cmd.Parameters["@duId"].Value = duId;
			Object result = cmd.ExecuteScalar();
			// A null result, meaning no such user, becomes 0. Otherwise the value is unboxed as
			// Int64.
			return (result == null) ? 0 : (Int64) result;
		} finally {
			if (opened) {
				connection.Close();
			}
		}
	}

	// [1.0.15] (ファイル交換) カレントファイルボックスの ROOTフォルダのIDを取得
	public static Guid GetRootFileboxFolderId(
		SqlConnection connection,
		Guid fileboxId)
	{
		// Uses the same root rule as GetRootMailboxFolderId, with the empty GUID as fd_parent.
		SqlCommand cmd = new SqlCommand(
			"SELECT fd_id" +
			" FROM dbo.McRsFilebox a, dbo.McFileboxFolder b" +
			" WHERE a.fb_id = b.fb_id AND a.fb_id=@fileboxId AND b.fd_parent='00000000-0000-0000-0000-000000000000'",
			connection);
		// parameter:@fileboxId
		cmd.Parameters.Add("@fileboxId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@fileboxId"].Value = fileboxId;
		// Select 
		Object result = cmd.ExecuteScalar();
		if (result != null) {
			return new Guid(result.ToString());
		} else {
			return Guid.Empty;	// not found
		}
	}

	// [1.0.15] (ファイル交換) 特定ファイルのfileboxId, folderIdを取得
	public static void GetFileboxAndFolderId(
		SqlConnection connection,
		Guid fileId,
		out Guid fileboxId,
		out Guid folderId)
	{
		// Follows the same pattern as GetAddressBookAndFolderId: both outputs stay Guid.Empty
		// unless exactly one row matches.
		folderId = Guid.Empty;
		fileboxId = Guid.Empty;
		// パフォーマンスUp
		SqlCommand cmd = new SqlCommand(
			"SELECT r.fb_id, f.fd_id" +
			" FROM McRsFilebox r, McFileboxFolder f, McFileboxFile c " +
			" WHERE r.fb_id=f.fb_id AND f.fd_id=c.fd_id AND c.fl_id=@fileId",
			connection);
		// parameter:@fileId
		cmd.Parameters.Add("@fileId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@fileId"].Value = fileId;
		// execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McRsFilebox");
		if (dataSet.Tables[0].Rows.Count == 1) {
			DataRow row    = dataSet.Tables[0].Rows[0];
			fileboxId = (Guid) row["fb_id"];
			folderId  = (Guid) row["fd_id"];
		}
	}

	// [1.0.15] (ファイル交換) リソース購読取得
	public static DataSet McRsFileboxSelectBySubscribe(
		SqlConnection connection,
		Guid duId)
	{
		// fb_name and fb_myPwd come from the subscription row (a), while fb_guestPwd comes from
		// the filebox (b). The result table is named "McOrganization", and callers must look it up
		// under that name.
		SqlCommand cmd = new SqlCommand(
			"SELECT fb_id=b.fb_id, fb_owner_id, fb_name=a.fb_name," +
			" fb_desc, fb_usedSize, fb_fileNum, fb_guestPwd=b.fb_guestPwd," +
			" fb_myPwd=a.fb_guestPwd, fb_guestAccess" +
			" FROM dbo.McFileboxGuestSubscribe a, dbo.McRsFilebox b" +
			" WHERE a.fb_id = b.fb_id AND a.du_id = @duId ORDER BY a.fb_name",
			connection);
		// parameter:@duId
		cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@duId"].Value = duId;
		// execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McOrganization");
		return dataSet;
	}

	// [1.0.24] カレント掲示板(Available) を取得
	// 合成はできないか？ orする→accessFlgあるのでできない
	public static DataSet McRsBoardSelectByUser(
		SqlConnection connection,
		Guid duId)
	{
		SqlCommand cmd;

		// The first half of the UNION lists boards granted directly to the user; the second lists
		// boards reached through access groups. GROUP BY with MAX(accessFlag) leaves one row per
		// board with its highest flag. For example, a direct flag of 1 and a group flag of 3 give
		// 3.
		cmd = new SqlCommand(
			"SELECT resourceId, b_name, b_resourceType, b_boardType, b_usedSize," +
				" b_articleNum, b_flag, accessFlag=MAX(accessFlag)" +
			" FROM " +
				"(SELECT b_name=a.b_name, b_resourceType, b_boardType, b_usedSize," +
					" b_articleNum, b_flag, resourceId, accessFlag, b_order" +
				" FROM dbo.McRsBoard a, dbo.McResourceDomainUser b" +
				" WHERE a.b_id=b.resourceId AND b.du_id=@duId" +
				" UNION " +
				" SELECT b_name=a.b_name, b_resourceType, b_boardType, b_usedSize," +
					" b_articleNum, b_flag, resourceId, accessFlag, b_order" +
				" FROM dbo.McRsBoard a, dbo.McResourceAccessGroup b, dbo.McAccessGroupUser c" +
				" WHERE a.b_id=b.resourceId AND b.ag_id=c.ag_id AND c.du_id=@duId" +
				") RsBoard" +
			" GROUP BY resourceId, b_name, b_resourceType, b_boardType, b_usedSize," +
				" b_articleNum, b_flag, b_order" +
			" ORDER BY b_order, b_name",
			connection);

		// parameter:@duId
		cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@duId"].Value = duId;

		// execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McRsBoard");
		return dataSet;
	}

	// カレント記事コメント取得(id指定)
	public static DataSet McBoardCommentSelectById(
		SqlConnection connection,
		int bcId)
	{
		// Returns all columns of the comment with this integer id, or an empty table when there is
		// none.
		SqlCommand cmd = new SqlCommand(
			"SELECT * FROM dbo.McBoardComment WHERE bc_id=@bcId",
			connection);
		// parameter:@bcId
		cmd.Parameters.Add("@bcId", SqlDbType.Int);
		cmd.Parameters["@bcId"].Value = bcId;
		// Execute
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McBoardComment");
		return dataSet;
	}

	// [1.0.24] アクセス許可グループユーザID取得
	public static DataSet McAccessGroupUserSelectByGroup(
		SqlConnection connection,
		SqlTransaction tran,
		Guid agId)
	{
		// The transaction goes into the command constructor, so the query can run inside the
		// caller's transaction. Pass null when there is none.
		SqlCommand cmd = new SqlCommand(
			"SELECT du_id FROM dbo.McAccessGroupUser" +
			" WHERE ag_id=@agId", connection, tran);
		// parameter:@agId
		cmd.Parameters.Add("@agId", SqlDbType.UniqueIdentifier);
		cmd.Parameters["@agId"].Value = agId;
		// Select 
		SqlDataAdapter adapter = new SqlDataAdapter(cmd);
		DataSet dataSet = new DataSet();
		adapter.Fill(dataSet, "McAccessGroupUser");
		return dataSet;
	}
}
}
