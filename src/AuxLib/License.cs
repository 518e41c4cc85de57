/*
 * Decodes 21-character license keys, checks them against checksums and a product id, and reports
 * user limits from them. It also asks a remote activation service to activate keys. Decode fills
 * the shared _setKey grid through Translate, and IsValid and the Decode* helpers then read that
 * grid, so Translate must run first on each key. GetLicenseSummary reads the stored key from the
 * database and folds it into a LicenseSummary. CanCreateUser and IsValidUserLicense compare that
 * summary's limit with the current user count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TORVINIA.MailCarrier.StgBase;
using System.Data.SqlClient;
using System.Net;
using System.IO;
using TORVINIA.MailCarrier.Crypt;

namespace TORVINIA.MailCarrier.AuxLib {

    /// <summary>
    /// TORVINIA Mail CARRIER 7.x 라이센스 클래스
    /// </summary>
    public class License {

        #region class LicenseInfo
        /// <summary>
        /// 라이센스 정보
        /// </summary>
        public class LicenseInfo {
            /// <summary>
            /// 라이센스의 유효성 여부
            /// </summary>
            public bool Valid;

            /// <summary>
            /// 제품 고유 아이디(227)
            /// </summary>
            public int ProductID;

            /// <summary>
            /// 라이센스 정보 문자열
            /// (99 : PERMANENT / 98 : LEASE / 97 : FREE / 96 : EXPRESS / 그외 : TRIAL)
            /// </summary>
            public string InfoStr;
            
            /// <summary>
            /// 라이센스 발급 날짜
            /// </summary>
            public DateTime IssueDate;
            
            /// <summary>
            /// Starts out invalid with an empty info string; only Decode sets Valid to true, after
            /// every checksum passes.
            /// </summary>
            public LicenseInfo() {
                Valid = false;
                ProductID = 0;
                InfoStr = "";
            }

            /// <summary>
            /// 라이센스 명
            /// </summary>
            public string LicenseName {
                get {
                    string licName = "";
                    // The first two info characters pick the license kind. Any pair other than 99,
                    // 98, 97 or 96 counts as a trial.
                    switch (InfoStr.Substring(0, 2)) {
                        case "99" :
                            licName = USER_PERMANENT;
                            break;
                        case "98":
                            licName = USER_LEASE;
                            break;
                        case "97":
                            licName = USER_FREE;
                            break;
                        case "96":
                            licName = USER_EXPRESS;
                            break;
                        default :
                            licName = USER_TRIAL;
                            break;
                    }
                    return licName;
                }
            }
            

            /// <summary>
            /// PERMANENT, LEASE 일 경우 라이센스 수량
            /// </summary>
            public int PermitCount {
                get {
                    int cnt = 0;
                    switch (LicenseName) {
                        case License.USER_FREE :
                            cnt = License.FREE_USER_COUNT;
                            break;
                        case USER_TRIAL :
                            cnt = License.TRIAL_LICENSE_COUNT;
                            break;
                        default :
                            // For permanent, lease and express keys, characters 2–5 are a decimal
                            // count of ten-user blocks. For example, InfoStr "990003" parses
                            // "0003" to 3, giving 3 * 10 = 30 users.
                            cnt = Int32.Parse(InfoStr.Substring(2, 4)) * License.FREE_USER_COUNT;
                            break;
                    }
                    return cnt;
                }
            }
        }
        #endregion

        #region class MaintenanceLicenseInfo
        /// <summary>
        /// Maintenance key details, built from a LicenseInfo decoded with the maintenance shift
        /// value.
        /// </summary>
        public class MaintenanceLicenseInfo {

            /// <summary>
            /// 라이센스의 유효성 여부
            /// </summary>
            public bool Valid;

            /// <summary>
            /// 제품 고유 아이디(228)
            /// </summary>
            public int ProductID;

            /// <summary>
            /// 라이센스 정보 문자열
            /// </summary>
            public string InfoStr;

            public MaintenanceLicenseInfo() {
                Valid = false;
                ProductID = 0;
                InfoStr = "";
            }

            /// <summary>
            /// Copies the three decoded fields; IssueDate is not carried over.
            /// </summary>
            public MaintenanceLicenseInfo(LicenseInfo licInfo) {
                this.Valid = licInfo.Valid;
                this.ProductID = licInfo.ProductID;
                this.InfoStr = licInfo.InfoStr;
            }

            /// <summary>
            /// 라이센스 명
            /// </summary>
            public string LicenseName {
                get {
                    return "Maintenance";
                }
            }


            /// <summary>
            /// 라이센스 만료 일자
            /// </summary>
            public DateTime ExpireDate {
                get {
                    if (InfoStr.Length == 6) {
                        // A six-character info string holds day, two-digit year and month, in that
                        // order. The year digits are offset from 2000.
                        int yy = Int32.Parse(InfoStr.Substring(2, 2)) + 2000;
                        int mm = Int32.Parse(InfoStr.Substring(4, 2));
                        int dd = Int32.Parse(InfoStr.Substring(0, 2));
                        return new DateTime(yy, mm, dd);
                    }
                    // Any other info length yields a fixed fallback date rather than throwing.
                    return new DateTime(2000, 1, 1);
                }
            }


        }
        #endregion

        #region class LicenseSummary
        /// <summary>
        /// 등록된 라이센스 정보를 요약 정리
        /// [사용자 라이센스(영구, REG, EXPRESS), 무료사용자 라이센스, TRIAL 디코드키]
        /// </summary>
        public class LicenseSummary {
            /// <summary>
            /// Running permit totals keyed by license name. Add sums counts when the same name is
            /// added twice.
            /// </summary>
            private Dictionary<string, int> _licInfo;
            private bool _trialKey;
            private bool _trialExpired;
            private bool _existRegKey;
            private bool _existFreeKey;
            private bool _existPermanentKey;
            private bool _existExpressKey;
            public LicenseSummary() {
                this._licInfo = new Dictionary<string, int>();
                this._existRegKey = false;
                this._existFreeKey = false;
                this._existPermanentKey = false;
                this._trialKey = false;
                this._trialExpired = false;
                this._existExpressKey = false;
            }

            /// <summary>
            /// The answer comes from the kind flags, checked in this priority: free, then
            /// registered (permanent or lease), then trial, then express. A free key always returns
            /// 10, whatever else was added.
            /// </summary>
            public int this[string licName] {
                get {
                    int cnt = 0;

                    // 무료 등록자
                    if (_existFreeKey) {
                        return FREE_USER_COUNT;
                    }

                    if (_existRegKey) {
                        // Permanent 또는 Lease 등록자
                        if (this.IsPermanent) {
                            // Permanent takes precedence over lease whenever both were added; a
                            // missing entry yields 0.
                            if (!_licInfo.TryGetValue(USER_PERMANENT, out cnt)) {
                                return 0;
                            }
                        } else {
                            if (!_licInfo.TryGetValue(USER_LEASE, out cnt)) {
                                return 0;
                            }
                        }
                        return cnt;
                    } else if (_trialKey) {
                        // Trial 등록자
                        return TRIAL_LICENSE_COUNT;
                    } else if (_existExpressKey) {
                        // Express 등록자
                        if (!_licInfo.TryGetValue(USER_EXPRESS, out cnt)) {
                            return 0;
                        }
                        return cnt;
                    }

                    return 0;
                }
            }

            public bool IsFreeKey {
                get {
                    return _existFreeKey;
                }
            }

            public bool IsPermanent {
                get {
                    return _existPermanentKey;
                }
            }

            public bool IsExpress {
                get {
                    return _existExpressKey;
                }
            }

            public bool IsTrial {
                get {
                    return _trialKey;
                }
            }

            public bool IsTrialExpired {
                get {
                    return _trialExpired;
                }
                set {
                    _trialExpired = value;
                }
            }

            /// <summary>
            /// Records the count and sets the flag for the given kind. A name outside the five
            /// constants is still counted in _licInfo, but it sets no flag, so the indexer never
            /// reports it.
            /// </summary>
            public void AddPermitCount(string licName, int permitCount) {
                this.Add(licName, permitCount);
                
                if (licName == USER_TRIAL) {
                    this._trialKey = true;
                } else if (licName == USER_PERMANENT) {
                    this._existRegKey = true;
                    this._existPermanentKey = true;
                } else if (licName == USER_LEASE) {
                    this._existRegKey = true;
                } else if (licName == USER_EXPRESS) {
                    this._existExpressKey = true;
                } else if(licName == USER_FREE) {
                    this._existFreeKey = true;
                }
            }


            /// <summary>
            /// The first add stores the count and later adds accumulate. For example, adding 30 and
            /// then 20 under one name leaves 50.
            /// </summary>
            private void Add(string licName, int permitCount) {
                int cnt = 0;
                if (this._licInfo.TryGetValue(licName, out cnt)) {
                    cnt += permitCount;
                    this._licInfo[licName] = cnt;
                } else {
                    this._licInfo[licName] = permitCount;
                }
            }
        }
        #endregion

        #region License
        /// <summary>
        /// Key characters are rotated back by this amount during Translate. Maintenance keys use 7
        /// instead.
        /// </summary>
        private const int SHIFTVAL = 4;
        private const int PRODUCTID = 227;    // TORVINIA Mail CARRIER 7.x은 227

        /// <summary>
        /// 라이센스 키문자열은 21자리 문자열 
        /// </summary>
        private const int MAX_SERIALKEY_LEN = 21;

        /// <summary>
        /// 라이센스 정보는 6자리 문자열
        /// </summary>
        private const int MAX_LICENSEINFO_LEN = 6;
        /// <summary>
        /// Each key character's index in this 36-character alphabet is its digit value before
        /// shifting.
        /// </summary>
        private const string BASE_CHAR_SET = "RLV7I3NFK4D0BH1QAX6GZE95ST8JCPMUY2OW";

        /// <summary>
        /// A 3×7 grid of base-36 digits for the key being decoded. Decode recreates it, and IsValid
        /// and the Decode* helpers read from it.
        /// </summary>
        private int[,] _setKey;
        private string _connString;

        public License(string connString) {
            this._connString = connString;
        }

        
        /// <summary>
        /// 라이센스 정보 객체 반환
        /// </summary>
        /// <param name="licenseKey">라이센스 키 문자열</param>
        /// <returns>라이센스 정보 객체</returns>
        public LicenseInfo GetLicenseInfo(string licenseKey) {
            // A key that passes the checksums but carries a different product id is returned with
            // Valid cleared, so callers need only check Valid.
            LicenseInfo licInfo = Decode(SHIFTVAL, licenseKey);
            if (licInfo.ProductID != PRODUCTID) {
                licInfo.Valid = false;
                return licInfo;
            }
            return licInfo;
        }
        #endregion

        private const int MAINTENANCE_SHIFTVAL = 7;
        private const int MAINTENANCE_PRODUCTID = 228;

        /// <summary>
        /// 라이센스 정보 객체 반환
        /// </summary>
        /// <param name="licenseKey">라이센스 키 문자열</param>
        /// <returns>라이센스 정보 객체</returns>
        public MaintenanceLicenseInfo GetMaintenanceLicenseInfo(string licenseKey) {
            // Same path as GetLicenseInfo, but with the maintenance shift and product id. The
            // result is wrapped in a MaintenanceLicenseInfo in both branches.
            LicenseInfo licInfo = Decode(MAINTENANCE_SHIFTVAL, licenseKey);
            if (licInfo.ProductID != MAINTENANCE_PRODUCTID) {
                licInfo.Valid = false;
                return new MaintenanceLicenseInfo(licInfo);
            }

            return new MaintenanceLicenseInfo(licInfo);
        }
        

        /// <summary>
        /// 등록된 라이센스 요약 정보를 반환한다.
        /// </summary>
        /// <returns>라이센스 요약 정보 객체</returns>
        public LicenseSummary GetLicenseSummary() {

            License.LicenseSummary licSummary = new LicenseSummary();

            string licKeyStr;

            // The connection is closed in finally, even when the config read or decoding throws.
            SqlConnection conn = new SqlConnection(_connString);
            try {
                conn.Open();
                // Only one stored key is read, so the summary holds at most one license kind.
                Mcsp.McGlobalConfigGetValue(conn, "LicenseKey", out licKeyStr);

                // 라이센스 객체 생성
                LicenseInfo licInfo = GetLicenseInfo(licKeyStr);
                // An invalid key adds nothing, and the summary's indexer then returns 0.
                if (licInfo.Valid) {
                    licSummary.AddPermitCount(licInfo.LicenseName, licInfo.PermitCount);
                }
            } finally {
                conn.Close();
            }

            return licSummary;
        }

        /// <summary>
        /// [DB에 저장된 정보] 유지보수 라이센스 정보를 반환한다.
        /// </summary>
        /// <returns>유지보수 라이센스 정보 객체</returns>
        public MaintenanceLicenseInfo GetMaintenanceLicenseInfo() {
            string licKeyStr;
            SqlConnection conn = new SqlConnection(_connString);            
            try {
                conn.Open();
                // Reads the stored maintenance key. The connection is closed before decoding,
                // since decoding needs no database access.
                Mcsp.McGlobalConfigGetValue(conn, "MaintenanceKey", out licKeyStr);
            } finally {
                conn.Close();
            }

            return this.GetMaintenanceLicenseInfo(licKeyStr);
        }


        /// <summary>
        /// Mail CARRIER 사용자 생성 가능 여부
        /// </summary>
        /// <returns>사용자 생성 가능 여부</returns>
        public bool CanCreateUser() {

            License.LicenseSummary licSummary = GetLicenseSummary();
            // Takes the largest limit among the three kinds, although the indexer's result does
            // not depend on the name passed.
            int maxUserCnt = Math.Max(licSummary[USER_PERMANENT], licSummary[USER_LEASE]);
            maxUserCnt = Math.Max(maxUserCnt, licSummary[USER_EXPRESS]);

            using (SqlConnection conn = new SqlConnection(_connString)) {
                // A strict less-than leaves room for one more user. With a limit of 30, 29
                // existing users allow creation but 30 do not.
                return (Mcsp.McDomainUserCount(conn) < maxUserCnt);
            }
        }


        /// <summary>
        /// Mail CARRIER 사용자 라이센스가 valid한 상태인지를 파악한다.
        /// (사용자 수가 라이센스 국제 초과)
        /// </summary>
        public bool IsValidUserLicense() {
            License.LicenseSummary licSummary = GetLicenseSummary();
            int maxUserCnt = Math.Max(licSummary[USER_PERMANENT], licSummary[USER_LEASE]);
            maxUserCnt = Math.Max(maxUserCnt, licSummary[USER_EXPRESS]);

            using (SqlConnection conn = new SqlConnection(_connString)) {
                // Unlike CanCreateUser, this allows equality. With a limit of 30, 30 users is
                // valid and 31 is not.
                return (Mcsp.McDomainUserCount(conn) <= maxUserCnt);
            }
        }

        /// <summary>
        /// One block of ten users; also the free-key limit and the multiplier in PermitCount.
        /// </summary>
        private const int FREE_USER_COUNT = 10;
        private const int TRIAL_LICENSE_COUNT = 10000;
        public const string USER_PERMANENT = "User Permanent";
        public const string USER_LEASE = "User Lease";
        public const string USER_FREE = "Free";
        public const string USER_TRIAL = "Trial";
        public const string USER_EXPRESS = "Express";

        /// <summary>
        /// 라이센스 활성화 처리
        /// </summary>
        /// <param name="licenseKey">라이센스 키 문자열</param>
        /// <param name="version">Mail CARRIER 버젼</param>
        /// <returns>
        /// 0: 정상처리
        /// 1: 유효하지 않은 라이센스 키
        /// 2: 인터넷 연결 불가능
        /// </returns>
        public int Activation(string licenseKey, string version) {
            // Tries HTTPS first, and retries over plain HTTP only when the secure attempt ends in
            // a WebException (code 2).
            int rt = Activation(licenseKey, version, true);
            if (rt == 2) {
                rt = Activation(licenseKey, version, false);
            }
            return rt;
        }

        private int Activation(string licenseKey, string version, bool ssl) {
            int rt = 0;
            // The key is encrypted with CryptData before being placed in the query string.
            string enc_key = CryptData.Encrypt(licenseKey);
            string url = string.Format("{3}://update.vendor.example/activation/activation.asp?st={0}&sk={1}&sv={2}", 4, enc_key, version, ssl ? "https" : "http");
            if (ssl) {
                // This setting is process-wide, so it also affects other HTTP requests made later
                // in the same process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            HttpWebRequest HwqReq = (HttpWebRequest)System.Net.WebRequest.Create(url);

            try {
                HttpWebResponse HwsRep = (HttpWebResponse)HwqReq.GetResponse();

                if (HwsRep.StatusCode == HttpStatusCode.OK) {
                    Stream ReceiveStream = HwsRep.GetResponseStream();
                    // Only the first 256 characters of the body are read, decoded as ISO-8859-1.
                    Encoding ReceiveEncode = System.Text.Encoding.GetEncoding("iso-8859-1");
                    StreamReader Stdata = new StreamReader(ReceiveStream, ReceiveEncode);
                    Char[] Read = new Char[256];
                    int BytesRead = Stdata.Read(Read, 0, 256);
                    string strData = new string(Read, 0, BytesRead);
                    // When the marker is present, every decimal digit from index 7 onward is
                    // concatenated and parsed. For example, "RetVal=1" yields "1", then 1.
                    if (strData.IndexOf("RetVal=") != -1) {
                        string s = "";
                        for (int i = 7; i < strData.Length; i++) {
                            if (strData[i] >= '0' && strData[i] <= '9') {
                                s += strData[i];
                            }
                        }
                        rt = Int32.Parse(s);
                    }
                    HwsRep.Close();
                }
            } catch (WebException) {
                // Network failures map to 2, which triggers the HTTP fallback in the public
                // overload.
                rt = 2;
            }

            // A non-OK status, or a body without the marker, leaves the result at 0.
            return rt;
        }

        /// <summary>
        /// 무료 라이센스 활성화 처리
        /// </summary>
        /// <param name="licenseKey">라이센스 키 문자열</param>
        /// <returns>
        /// 0: 정상처리
        /// 1: 유효하지 않은 라이센스 키
        /// 2: 인터넷 연결 불가능
        /// </returns>
        public int FreeActivation(string licenseKey, string version) {
            // Same HTTPS-then-HTTP fallback as Activation, keyed on a result of 2.
            int rt = FreeActivation(licenseKey, version, true);
            if (rt == 2) {
                rt = FreeActivation(licenseKey, version, false);
            }
            return rt;
        }

        public int FreeActivation(string licenseKey, string version, bool ssl) {
            int rt = 1;

            // Unlike Activation, the key is sent without encryption, and the product id 227 is
            // fixed in the query.
            string url = string.Format("{2}://update.vendor.example/activation/free_activation.asp?sk={0}&sp=227&sv={1}", licenseKey, version, (ssl ? "https" : "http"));

            HttpWebRequest HwqReq = (HttpWebRequest)System.Net.WebRequest.Create(url);

            try {
                HttpWebResponse HwsRep = (HttpWebResponse)HwqReq.GetResponse();

                if (HwsRep.StatusCode == HttpStatusCode.OK) {
                    Stream ReceiveStream = HwsRep.GetResponseStream();
                    Encoding ReceiveEncode = System.Text.Encoding.GetEncoding("iso-8859-1");
                    StreamReader Stdata = new StreamReader(ReceiveStream, ReceiveEncode);
                    Char[] Read = new Char[256];
                    int BytesRead = Stdata.Read(Read, 0, 256);
                    String strData = new String(Read, 0, BytesRead);

                    HwsRep.Close();
                }
            } catch (WebException) {
            }

            return rt;
        }
   
        #region Decode
        /// <summary>
        /// A key of any length other than 21 (three rows of seven) returns the default, invalid
        /// LicenseInfo without touching the grid.
        /// </summary>
        private LicenseInfo Decode(int shiftVal, string serialKey) {
            LicenseInfo licInfo = new LicenseInfo();

            if (serialKey.Length == MAX_SERIALKEY_LEN) {
                this._setKey = new int[3, 7];
                // Fills _setKey, and IsValid and the Decode* helpers below depend on it. A
                // character not in the alphabet leaves its cell at 0.
                Translate(shiftVal, serialKey);
                if (IsValid()) {
                    DecodeProductId(out licInfo.ProductID);
                    DecodeInfo(out licInfo.InfoStr);
                    DecodeDate(out licInfo.IssueDate);
                    licInfo.Valid = true;
                }
            }
            return licInfo;
        }

        /// <summary>
        /// Row j, column k comes from key character j * 7 + k, so the key is read left to right as
        /// three groups of seven.
        /// </summary>
        private void Translate(int shiftVal, string serialKey) {
            for (int j = 0; j < 3; j++) {
                for (int k = 0; k < 7; k++) {
                    char c = serialKey[j * 7 + k];

                    for (int i = 0; i < 36; i++) {
                        if (c == BASE_CHAR_SET[i]) {

                            // Adding 36 before subtracting keeps the value non-negative, and the
                            // modulo wraps it into 0–35. With shift 4, index 2 gives (38 - 4) % 36
                            // = 34 and index 5 gives 37 % 36 = 1.
                            int val = 36 + i;
                            val -= shiftVal;
                            val %= 36;

                            _setKey[j, k] = val;
                            break;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Every check works modulo 36. Columns 0 and 1 of each row hold checksums over that row's
        /// later digits, and cell [2,6] checks the checksum columns of all three rows.
        /// </summary>
        private bool IsValid() {
            int substractVal_1;

            // 테스트1
            substractVal_1 = (this._setKey[0, 0] + this._setKey[0, 1] +
                            this._setKey[1, 0] + this._setKey[1, 1] +
                            this._setKey[2, 0] + this._setKey[2, 1]) % 36;
            // [2,6] must equal the sum of columns 0 and 1 across all rows, modulo 36.
            if (this._setKey[2, 6] != substractVal_1) return false;

            // 테스트2
            int tempVal1 =
                this._setKey[0, 2] +
                this._setKey[0, 3] +
                this._setKey[0, 4] +
                this._setKey[0, 5] +
                this._setKey[0, 6];

            // Row 0's weighted sum uses weights 1, 3, 5, 7 and 11 over columns 2–6 and must match
            // [0,0]. The plain sum of the same columns must match [0,1].
            substractVal_1 =
                (this._setKey[0, 2] +
                this._setKey[0, 3] * 3 +
                this._setKey[0, 4] * 5 +
                this._setKey[0, 5] * 7 +
                this._setKey[0, 6] * 11) % 36;

            int substractVal_2 = tempVal1 % 36;
            if (this._setKey[0, 0] != substractVal_1 || this._setKey[0, 1] != substractVal_2) return false;

            // 테스트3
            tempVal1 =
                this._setKey[1, 2] +
                this._setKey[1, 3] +
                this._setKey[1, 4] +
                this._setKey[1, 5] +
                this._setKey[1, 6];

            substractVal_1 =
            (this._setKey[1, 2] +
            this._setKey[1, 3] * 3 +
            this._setKey[1, 4] * 5 +
            this._setKey[1, 5] * 7 +
            this._setKey[1, 6] * 11) % 36;

            substractVal_2 = tempVal1 % 36;
            if (this._setKey[1, 0] != substractVal_1 || this._setKey[1, 1] != substractVal_2) return false;

            // 테스트4
            tempVal1 =
                this._setKey[2, 2] +
                this._setKey[2, 3] +
                this._setKey[2, 4] +
                this._setKey[2, 5];

            // Row 2 covers only columns 2–5, because column 6 holds the cross-row check from the
            // first test.
            substractVal_1 =
                (this._setKey[2, 2] +
                this._setKey[2, 4] * 3 +
                this._setKey[2, 4] * 5 +
                this._setKey[2, 5] * 7) % 36;

            substractVal_2 = tempVal1 % 36;
            if (this._setKey[2, 0] != substractVal_1 || this._setKey[2, 1] != substractVal_2) return false;

            return true;
        }

        private void DecodeProductId(out int productId) {
            // The product id is two base-36 digits, high then low. For example, 227 = 6 * 36 + 11
            // and 228 = 6 * 36 + 12.
            productId = (this._setKey[0, 4] * 36) + this._setKey[2, 2];
        }

        private bool DecodeInfo(out string infoStr) {
            infoStr = "";

            int[] tempInfo = new int[6];

            tempInfo[0] = this._setKey[1, 3];
            tempInfo[1] = this._setKey[2, 5];
            tempInfo[2] = this._setKey[0, 2];
            tempInfo[3] = this._setKey[1, 5];
            tempInfo[4] = this._setKey[1, 6];
            tempInfo[5] = this._setKey[2, 3];


            for (int i = 0; i < 6; i++) {
                char c;
                int val = tempInfo[i];

                // Values 0–9 become decimal digits. The bound reuses FREE_USER_COUNT, which is 10.
                if (val >= 0 && val < FREE_USER_COUNT) {
                    infoStr += val.ToString();
                }
                else if (val > 9 && val < 36) {
                    // Values 10–35 map to 'A'–'Z', since 55 + 10 = 65 is 'A' and 55 + 35 = 90 is
                    // 'Z'. This is how InfoStr can hold letters as well as digits.
                    int temp = 55 + val;
                    c = Convert.ToChar(temp);
                    infoStr += Convert.ToString(c);
                }
                else {
                    return false;
                }

            }

            return true;

        }

        private void DecodeDate(out DateTime issueDate) {


            long[] time_temp = new long[6];
            time_temp[0] = this._setKey[0, 3];
            time_temp[1] = this._setKey[0, 5];
            time_temp[2] = this._setKey[1, 2];
            time_temp[3] = this._setKey[0, 6];
            time_temp[4] = this._setKey[1, 4];
            time_temp[5] = this._setKey[2, 4];

            long totalSeconds = 0;
            // The six digits form a base-36 number of seconds, most significant first: 1679616 is
            // 36^4, 46656 is 36^3 and 1296 is 36^2. Digits 0,0,0,0,1,2 give 1 * 36 + 2 = 38
            // seconds.
            totalSeconds += time_temp[0] * 1679616 * 36;
            totalSeconds += time_temp[1] * 1679616;
            totalSeconds += time_temp[2] * 46656;
            totalSeconds += time_temp[3] * 1296;
            totalSeconds += time_temp[4] * 36;
            totalSeconds += time_temp[5];


            DateTime dt1970 = new DateTime(1970, 1, 1, 0, 0, 0);
            // TimeSpan counts 100-nanosecond ticks, so seconds are multiplied by 10,000,000. The
            // result is then added to the Unix epoch.
            TimeSpan timeSpan = new TimeSpan(totalSeconds * 10000000);
            issueDate = dt1970 + timeSpan;
        }

        #endregion
    }
}
