/*
 * Loads the password rules (minimum length, maximum age in days, required number of character
 * classes) from the global configuration when constructed, lets callers change them, and writes
 * them back with Update. It also scores a password against those rules. Check examines a plaintext
 * password. Check4OnewayPassword instead takes a length, a class count and an account-overlap
 * result worked out elsewhere, and falls back to an age-only check when the length is 0. Each
 * check returns a SatisfiedPolicy bit set plus a four-character code and recomputes
 * PasswordAvailableDays, so that property is only meaningful after a check on the same instance.
 */
using System;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.User
{
	/// <summary>
	/// パスワードポリシーを表すクラスです。
	/// </summary>
	public class PasswordPolicy
	{
		/// <summary>
		/// These defaults last only if the constructor's database access fails before the matching
		/// setting is read; each int.TryParse call overwrites its field, with 0 when parsing fails.
		/// </summary>
		private int _pwdMinPasswordLen = 6;
		private int _pwdMaxPasswordAge = 30;
		private int _pwdMatchcount = 3;
		/// <summary>
		/// -1 means no remaining-day count was computed, as when age is unlimited or the check is
		/// skipped.
		/// </summary>
		private int _pwdAvailableDays = -1;

        /// <summary>
        /// 強度ポリシーの種類を表現した列挙体です。
        /// </summary>
        [Flags]
        public enum SatisfiedPolicy
        {
            None        = 0,        // なし
			MinLength	= 0x0001,	// 長さ
			MaxAge		= 0x0002,	// 有効日数
			Complexity	= 0x0004,	// 複雑さ
			DupAccount	= 0x0008,	// 利用者重複チェック

			All			= MinLength | MaxAge | Complexity | DupAccount
        };

		public PasswordPolicy()
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				try {
					conn.Open();

					string tmp;
					// Each setting is read as a string over the one open connection; an exception
					// here goes to the empty catch below, leaving the fields not yet read at their
					// defaults.
					Mcsp.McGlobalConfigGetValue(conn, "PwdMinPasswordLen", out tmp);
					int.TryParse(tmp, out this._pwdMinPasswordLen);
					Mcsp.McGlobalConfigGetValue(conn, "PwdMaxPasswordAge", out tmp);
					int.TryParse(tmp, out this._pwdMaxPasswordAge);
					Mcsp.McGlobalConfigGetValue(conn, "PwdMatchRuleCount", out tmp);
					int.TryParse(tmp, out this._pwdMatchcount);
					// Only 2 to 4 classes are accepted, since IsComplexPassword can count at most
					// four; anything else, including 0 from a failed parse, resets to 3.
					if(this._pwdMatchcount < 2 || this._pwdMatchcount > 4) {
						this._pwdMatchcount = 3;
					}
				}
				catch(Exception) {}
				finally {
					conn.Close();
				}
			}
		}

        /// <summary>
        /// パスワードの長さを表す設定値です。
        /// </summary>
		public int MinPasswordLen
		{
			get { return this._pwdMinPasswordLen; }
			set { this._pwdMinPasswordLen = value; }
		}

        /// <summary>
        /// パスワードの期限（日数）を表す設定値です。
        /// </summary>
		public int MaxPasswordAge
		{
			get { return this._pwdMaxPasswordAge; }
			set { this._pwdMaxPasswordAge = value; }
		}

        /// <summary>
        /// パスワードに含まれるべき文字、数字の種類数を表す設定値です。
        /// </summary>
        public int MatchRuleCount
        {
            get { return this._pwdMatchcount; }
            set { this._pwdMatchcount = value; }
        }

        /// <summary>
        /// パスワードの有効期限までの日数です。
        /// </summary>
		public int PasswordAvailableDays
		{
			// Read-only; holds the result of the last Check or Check4OnewayPassword call on this
			// instance.
			get { return this._pwdAvailableDays; }
		}

        /// <summary>
        /// この PasswordPolicy オブジェクトを元に、サーバー上のポリシー設定を更新します。
        /// </summary>
        public void Update()
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString)) {
				try {
					conn.Open();

					// Writes the three settings but not PasswordAvailableDays; there is no catch
					// here, so database errors reach the caller.
					Mcsp.McGlobalConfigUpdate(conn, "PwdMinPasswordLen", this._pwdMinPasswordLen.ToString());
					Mcsp.McGlobalConfigUpdate(conn, "PwdMaxPasswordAge", this._pwdMaxPasswordAge.ToString());
					Mcsp.McGlobalConfigUpdate(conn, "PwdMatchRuleCount", this._pwdMatchcount.ToString());
				}
				finally {
					conn.Close();
				}
			}
		}

        /// <summary>
        /// 指定されたアカウント名のパスワードを、ポリシーに従ってチェックをします。
        /// </summary>
        /// <param name="account">アカウント</param>
        /// <param name="password">パスワード文字列</param>
        /// <param name="pwdSetDate">パスワード最終設定日付</param>
        /// <param name="noPwdAgeCheck">パスワード有効期限チェックを無効にするかどうかの指定。</param>
        /// <param name="satisfiedPolicyCode">各ポリシーにマッチしたかどうかを示すビット文字列</param>
        /// <returns>ポリシーにマッチしたパターンを表す SatisfiedPolicy 列挙体型の値が返されます。</returns>
		public SatisfiedPolicy Check(string account,
									 string password,
									 DateTime pwdSetDate,
									 bool noPwdAgeCheck,
									out string satisfiedPolicyCode)
		{
			SatisfiedPolicy ret = SatisfiedPolicy.None;
			// Code positions: 0 is age 'A', 1 is complexity 'C', 2 is no account overlap 'D', 3 is
			// length 'L'; a dash marks a failed rule, so a fully passing password yields "ACDL".
			satisfiedPolicyCode = "----";
			char[] code = satisfiedPolicyCode.ToCharArray();

			//パスワードポリシー No.1 No.6
			if(password.Length >= this._pwdMinPasswordLen) {
				ret |= SatisfiedPolicy.MinLength;
				code[3] = 'L';
			}

			//パスワードポリシー No.2 No.7
			this._pwdAvailableDays = -1;
			// A non-positive maximum age, or the caller's opt-out, counts as passed and leaves the
			// day count at -1.
			if(this._pwdMaxPasswordAge <= 0 || noPwdAgeCheck) {	//制限なし
				code[0] = 'A';
				ret |= SatisfiedPolicy.MaxAge;
			}
			else if(this._pwdMaxPasswordAge > 0) {
				TimeSpan ts = DateTime.UtcNow.Subtract(pwdSetDate);
				// Whole days are truncated. With a maximum of 30, a password set 10.5 days ago
				// gives 30 - 10 = 20 days left and passes; one set 30.2 days ago gives 0 and
				// fails.
				this._pwdAvailableDays = this._pwdMaxPasswordAge - (int)ts.TotalDays;
				if(this._pwdAvailableDays < 0) {
					this._pwdAvailableDays = 0;
				}
				// The upper bound rejects a set date in the future, where elapsed days are
				// negative and the remainder exceeds the maximum.
				if(this._pwdAvailableDays > 0 && this._pwdAvailableDays <= this._pwdMaxPasswordAge) {
					ret |= SatisfiedPolicy.MaxAge;
					code[0] = 'A';
				}
			}

			//パスワードポリシー No.3 No.8
            if(this.IsComplexPassword(password)) {
				ret |= SatisfiedPolicy.Complexity;
				code[1] = 'C';
			}

			//パスワードポリシー No.4 No.9
			bool dupaccount = false;

			//1. 利用者名
			//2. 利用者名の連続した4文字

			if(password.IndexOf(account) != -1) {	//No.4
				// An empty account name is always found, because IndexOf("") returns 0, so it
				// fails this rule.
				dupaccount = true;
			}
			else {
				int len = account.Length;
				// Each 4-character window of the account is searched for. Account "tanaka" tries
				// "tana", "anak" and "naka", so password "xnaka1" overlaps. An account shorter
				// than 4 characters gets only the whole-name test.
				for(int pos = 0; pos <= len - 4; ++pos) {
					string next4 = account.Substring(pos, 4);
					if(password.IndexOf(next4) != -1) {
						dupaccount = true;
						break;
					}
				}
			}

			// DupAccount is a passing bit, set only when no overlap was found.
			if(!dupaccount) {
				ret |= SatisfiedPolicy.DupAccount;
				code[2] = 'D';
			}

			satisfiedPolicyCode = new String(code);

			return ret;
		}


		/// <summary>
		/// 指定されたアカウント名のパスワードを、ポリシーに従ってチェックをします。
		/// </summary>
		/// <param name="account">アカウント</param>
		/// <param name="pwdSetDate">パスワード最終設定日付</param>
		/// <param name="noPwdAgeCheck">パスワード有効期限チェックを無効にするかどうかの指定</param>
		/// <param name="satisfiedPolicyCode">パスワードポリシーにマッチしているかどうか</param>
		/// <returns>satisfiedPolicyCode がビット文字列で返されます。</returns>
		public SatisfiedPolicy Check4OnewayPassword(
						  string		account,
						  DateTime		pwdSetDate,
						  bool			noPwdAgeCheck,
						  int			pwdLength,
						  int			pwdCategory,
						  int			pwdAccountDup,
						  out string	satisfiedPolicyCode)
		{
			// A length of 0 switches to the age-only overload, where the other three rules count
			// as met.
			if (pwdLength == 0)
			{
				return Check4OnewayPassword(account, pwdSetDate, noPwdAgeCheck, out satisfiedPolicyCode);
			}
			SatisfiedPolicy ret = SatisfiedPolicy.None;
			satisfiedPolicyCode = "----";

			char[] code = satisfiedPolicyCode.ToCharArray();

			// パスワードポリシー No.1 No.6
			if(pwdLength >= this._pwdMinPasswordLen) {
				ret |= SatisfiedPolicy.MinLength;
				code[3] = 'L';
			}

			// パスワードポリシー No.2 No.7
			this._pwdAvailableDays = -1;
			if(this._pwdMaxPasswordAge <= 0 || noPwdAgeCheck) {	//制限なし
				ret			   |= SatisfiedPolicy.MaxAge;
				code[0] = 'A';
			}
			else if(this._pwdMaxPasswordAge > 0) {
				TimeSpan ts = DateTime.UtcNow.Subtract(pwdSetDate);
				this._pwdAvailableDays = this._pwdMaxPasswordAge - (int)ts.TotalDays;
				if(this._pwdAvailableDays < 0) {
					this._pwdAvailableDays = 0;
				}
				if(this._pwdAvailableDays > 0 && this._pwdAvailableDays <= this._pwdMaxPasswordAge) {
					ret			   |= SatisfiedPolicy.MaxAge;
					code[0] = 'A';
				}
			}

			// パスワードポリシー No.3 No.8
			if(pwdCategory >= _pwdMatchcount) {
				// pwdCategory is a class count computed by the caller, compared with the same
				// threshold IsComplexPassword uses.
				ret			   |= SatisfiedPolicy.Complexity;
				code[1] = 'C';
			}

			// パスワードポリシー No.4 No.9
			if(pwdAccountDup == 1)
			{
				// Only the value 1 means no account overlap; any other value leaves DupAccount
				// unset.
				ret  |= SatisfiedPolicy.DupAccount;
				code[2] = 'D';
			}

			satisfiedPolicyCode = new String(code);

			return ret;
		}

		/// <summary>
		/// 指定されたアカウント名のパスワードを、ポリシーに従ってチェックをします。
		/// PasswordPolicy.Check4OnewayPasswordのWrapperです。
		/// 最小長、複雑さ、利用者名を含まない
		/// の条件は満たしているものとみなします。
		/// </summary>
		/// <param name="account">アカウント</param>
		/// <param name="pwdSetDate">パスワード最終設定日付</param>
		/// <param name="noPwdAgeCheck">パスワード有効期限チェックを無効にするかどうかの指定</param>
		/// <param name="satisfiedPolicyCode">パスワードポリシーにマッチしているかどうか</param>
		/// <returns>satisfiedPolicyCode がビット文字列で返されます。</returns>
		public SatisfiedPolicy Check4OnewayPassword(
						  string		account,
						  DateTime		pwdSetDate,
						  bool			noPwdAgeCheck,
						  out string	satisfiedPolicyCode)
		{
			// Length, complexity and account overlap are taken as met, yet the code string below
			// records only the age result, for example "A---" when age passes.
			SatisfiedPolicy ret =	SatisfiedPolicy.MinLength | 
									SatisfiedPolicy.Complexity |
									SatisfiedPolicy.DupAccount;
			satisfiedPolicyCode = "----";


			// パスワードポリシー No.2 No.7
			this._pwdAvailableDays = -1;

			if(this._pwdMaxPasswordAge <= 0 || noPwdAgeCheck) {	//制限なし
				ret			   |= SatisfiedPolicy.MaxAge;
				satisfiedPolicyCode = "A---";
			}
			else if(this._pwdMaxPasswordAge > 0) {
				TimeSpan ts = DateTime.UtcNow.Subtract(pwdSetDate);
				this._pwdAvailableDays = this._pwdMaxPasswordAge - (int)ts.TotalDays;
				if(this._pwdAvailableDays < 0) {
					this._pwdAvailableDays = 0;
				}
				if(this._pwdAvailableDays > 0 && this._pwdAvailableDays <= this._pwdMaxPasswordAge) {
					ret			   |= SatisfiedPolicy.MaxAge;
					satisfiedPolicyCode = "A---";
				}
			}

			return ret;
		}

        /// <summary>
        /// 指定された文字列がパスワードポリシの複雑さで指定されている条件を満たしているかをチェックします。
        /// </summary>
        /// <param name="passwd">パスワード文字列</param>
        /// <returns>条件をみたしていればtrueを返されます。</returns>
        private bool IsComplexPassword(string passwd)
		{
			bool uppercased = false;
			bool lowercased = false;
			bool number		= false;
			bool extended	= false;

			foreach(char ch in passwd) {
				// Only ASCII letters and digits form their own classes; every other character,
				// including spaces and non-ASCII letters, counts as extended.
				if(ch >= 'A' && ch <= 'Z')
					uppercased = true;
				else if(ch >= 'a' && ch <= 'z')
					lowercased = true;
				else if(ch >= '0' && ch <= '9')
					number = true;
				else
					extended = true;
			}

			int cls = 0;
			if(uppercased) ++cls;
			if(lowercased) ++cls;
			if(number)	   ++cls;
			if(extended)   ++cls;

			// For example, "Abc12" has upper, lower and digit, 3 classes, and passes the default
			// threshold of 3, while "abc12" has 2 and fails.
			return cls >= this._pwdMatchcount;
		}
	}
}
