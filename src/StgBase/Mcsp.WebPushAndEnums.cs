/*
 * Declares the bit-flag and plain enums that the Mcsp data layer uses for access rights, message
 * and user state, service options and spam settings, and adds static SQL Server helpers for
 * domestic IPv4 ranges, web login sessions, web push subscriptions and notification queues. Each
 * helper takes a SqlConnection from the caller and builds one SqlCommand: readers fill a new
 * DataSet through SqlDataAdapter, and writers call ExecuteNonQuery. Some commands are inline SQL
 * text, while methods marked SqlCommandMethod with the stored-procedure command type get theirs
 * from SqlCommandGenerator.GenerateCommand. Methods with a SqlTransaction parameter enlist the
 * command only when it is non-null, and the rest never set a transaction. The recipient selectors
 * choose users by testing single bits of ud_service in WpuUserSubscription, and separate insert
 * methods queue board, mail and approval notifications.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;

namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        /// <summary>
        /// Access bits are sparse: Read is 0x01 and Write is 0x08, so Read | Write is 0x09. All
        /// sets the low 28 bits and so contains every defined member, e.g. (All &amp; Write) ==
        /// Write.
        /// </summary>
        [Flags]
        public enum MailboxAccessFlag
        {
            None = 0,
            Read = 0x00000001,
            Write = 0x00000008,
            All = 0x0FFFFFFF
        }

        /// <summary>
        /// Same layout as MailboxAccessFlag plus Admin at 0x10; Read | Write | Admin is 0x19, which
        /// All still contains.
        /// </summary>
        [Flags]
        public enum CalendarAccessFlag
        {
            None = 0,
            Read = 0x00000001,
            Write = 0x00000008,
            Admin = 0x00000010,
            All = 0x0FFFFFFF,
        }

        /// <summary>
        /// Matches CalendarAccessFlag value for value, so the same number means the same bits in
        /// both, though a cast is needed to move a value between the two types.
        /// </summary>
        [Flags]
        public enum AddrBookAccessFlag
        {
            None = 0,
            Read = 0x00000001,
            Write = 0x00000008,
            Admin = 0x00000010,
            All = 0x0FFFFFFF,
        }

        /// <summary>
        /// Download and Upload take the bit positions that Read and Write use in the other access
        /// enums (0x01 and 0x08).
        /// </summary>
        [Flags]
        public enum FileboxAccessFlag
        {
            None = 0,

            Download = 0x00000001,
            Upload = 0x00000008,
            Admin = 0x00000010,
            All = 0x0FFFFFFF,
        }

        /// <summary>
        /// Has no Write bit; Read | Admin is 0x11.
        /// </summary>
        [Flags]
        public enum OrgzAccessFlag
        {
            None = 0,
            Read = 0x00000001,
            Admin = 0x00000010,
            All = 0x0FFFFFFF,
        }

        /// <summary>
        /// Message bits fall in separate ranges: reply and forward actions in the lowest nibble,
        /// status marks from 0x1000 upward, IMAP marks at 0x01000000 and 0x02000000, and Recovered
        /// at 0x10000000. NoAction is the empty set, and a message marked both Reply and Forward
        /// holds 0x05.
        /// </summary>
        [Flags]
        public enum MsgActionFlag
        {
            NoAction = 0,
            Reply = 0x00000001,
            ReplyAll = 0x00000002,
            Forward = 0x00000004,

            Spam = 0x00001000,
            Editing = 0x00010000,
            Sent = 0x00020000,
            OutlookRead = 0x00040000,
            LoadedImage = 0x00080000,
            ScheduledMailing = 0x00100000,
            CanceledMailing = 0x00200000,

            ImapDeleted = 0x01000000,
            ImapRecent = 0x02000000,
            Recovered = 0x10000000
        };

        /// <summary>
        /// Has no zero member, so an empty filter formats as 0 rather than a name; MailFrom (0x80)
        /// is declared out of numeric order, which does not change its value.
        /// </summary>
        [Flags]
        public enum MsgFilterFlag
        {
            MaxSize = 0x00000040,
            From = 0x00000100,
            Subject = 0x00000200,
            Body = 0x00000400,
            Attach = 0x00000800,
            MailFrom = 0x00000080,
            NoTitle = 0x00001000,
            NoLocal = 0x00002000
        };

        /// <summary>
        /// Not marked [Flags]: 0, 1 and 2 are separate states rather than bits, so testing
        /// ForceNotRead (2) with &amp; against NotRead (1) gives 0.
        /// </summary>
        public enum MsgNewFlag
        {
            Read = 0,
            NotRead = 1,
            ForceNotRead = 2
        }

        /// <summary>
        /// Numbering starts at 1, so User is 2 and default(ResourceType), 0, matches no member.
        /// </summary>
        public enum ResourceType
        {
            Default = 1,
            User
        }

        /// <summary>
        /// AllDay, Alert and Alerted are independent bits; a value with all three set is 0x07.
        /// </summary>
        [Flags]
        public enum AppointmentFlag
        {
            None = 0,

            AllDay = 0x00000001,
            Alert = 0x00000002,
            Alerted = 0x00000004
        };

        /// <summary>
        /// Plain values 0 to 4, where None is 0 and so is also the default value.
        /// </summary>
        public enum RecurAppointmentType
        {
            None = 0,
            Everyday = 1,
            Everyweek = 2,
            Everymonth = 3,
            Everyyear = 4
        }

        public enum RecurFinishType
        {
            None = 0,
            SpecificCount = 1,
            SpecificDay = 2
        }

        /// <summary>
        /// Numbering starts at 1, so 0 is neither a contact nor a group.
        /// </summary>
        public enum ContactType
        {
            Contact = 1,
            ContactGroup = 2
        }

        /// <summary>
        /// Board options combine; Push | NoComment is 0x03.
        /// </summary>
        [Flags]
        public enum BoardFlag
        {
            None = 0,

            Push = 0x00000001,
            NoComment = 0x00000002,
            ExcludeFromGlobalSearch = 0x00000004
        }

        public enum BoardFileType
        {
            Attach = 1,
            Inline = 2
        };

        /// <summary>
        /// Has no zero member, so a domain with no options holds 0, which no member names.
        /// </summary>
        [Flags]
        public enum DomainFlag
        {
            PublishPrivateContacts = 0x01,
            PublishShareContacts = 0x02,
            PasswordPolicy = 0x04
        };

        /// <summary>
        /// Values are not contiguous: 1 and 2, then 20 to 22, so a cast from an arbitrary int such
        /// as 3 names no member.
        /// </summary>
        public enum AccessGroupType
        {
            None = 0,
            SysAdmin = 1,
            DomainAdmin = 2,
            DomainUsers = 20,
            UserDefine = 21,
            CreatedByOrgz = 22
        };

        public enum OrgzNodeType
        {
            Part = 1,
            Member = 2,
            External = 3
        };

        public enum FileGroupType
        {
            Mailbox = 1,
            Filebox = 2,
            WebShareTemp = 3
        };

        /// <summary>
        /// Per-user option bits from 0x01 to 0x80 fit in one byte; BlockSending | Absence is 0x05.
        /// </summary>
        [Flags]
        public enum UserEtcFlag
        {
            None = 0,
            BlockSending = 0x00000001,
            NoArchive = 0x00000002,
            Absence = 0x00000004,
            NoApprovalMail = 0x00000008,
            AddSignReplyFwd = 0x00000010,
            NoSaveSelfReference = 0x00000020,
            NoAutoReferer = 0x00000040,
            BoardCommentMail = 0x00000080
        }

        public enum SyncEventType
        {
            Add = 1,
            Modify = 2
        }

        public enum AsSyncFromType
        {
            FromCalApp = 1,
            FromCalRecur = 2
        }

        public enum UserBlackListType
        {
            WhiteList = 0,
            BlackList = 1
        }

        public enum UserBlackListItemType
        {
            Domain = 1,
            MailAddress = 2
        }

        /// <summary>
        /// Has no zero member, and Use and NotUse are separate bits rather than one on/off value,
        /// so each bit is tested on its own; Use | ChangePwdNext is 0x401.
        /// </summary>
        [Flags]
        public enum UserStatusFlag
        {
            Use = 0x00000001,
            NotUse = 0x00000002,
            NoPwdAge = 0x00000004,
            OnlyOut = 0x00000008,
            Retiree = 0x00000010,
            TobeDeleted = 0x00000100,
            NoSvcExcept = 0x00000200,
            ChangePwdNext = 0x00000400,
            LoginWithoutOTP = 0x00000800
        }

        /// <summary>
        /// Subject and Mailbox sit in the low byte and the charset bits in the second byte,
        /// starting at 0x100.
        /// </summary>
        [Flags]
        public enum UserSpamFlag
        {
            None = 0,
            Subject = 0x00000001,
            Mailbox = 0x00000002,
            CharsetEN = 0x00000100,
            CharsetJP = 0x00000200,
            CharsetCN = 0x00000400,
            CharsetRU = 0x00000800
        }

        /// <summary>
        /// All (0xFF) covers only the low byte: it includes Smtp through WebMobile but none of the
        /// *Internet bits (0x10000 to 0x80000) and not IpBlock (0x01000000), so (All &amp;
        /// SmtpInternet) is 0.
        /// </summary>
        [Flags]
        public enum UserServiceFlag
        {
            None = 0,
            Smtp = 0x00000001,
            Pop3 = 0x00000002,
            WebMail = 0x00000004,
            Imap = 0x00000008,
            ActiveSync = 0x00000010,
            WebMobile = 0x00000020,
            All = 0x000000FF,
            SmtpInternet = 0x00010000,
            Pop3Internet = 0x00020000,
            WebMailInternet = 0x00040000,
            ImapInternet = 0x00080000,
            IpBlock = 0x01000000
        }

        /// <summary>
        /// All is 0xFF, wider than the six named menus, which together make 0x3F.
        /// </summary>
        [Flags]
        public enum WebAccessTopMenu
        {
            Today = 0x01,
            WebMail = 0x02,
            Addrbook = 0x04,
            Calendar = 0x08,
            Board = 0x10,
            Filebox = 0x20,
            All = 0x000000FF
        }

        /// <summary>
        /// Has no zero member and leaves bit 0x04 unused; Save | SpamNotSave is 0x09.
        /// </summary>
        [Flags]
        public enum ArchiveFlag
        {
            Save = 0x00000001,
            SaveText = 0x00000002,
            SpamNotSave = 0x00000008,
            Attach = 0x00000010
        }

        /// <summary>
        /// A plain 0/1 switch, not flags.
        /// </summary>
        public enum AntiVirusFlag
        {
            Nouse = 0,
            Use = 1
        }

        /// <summary>
        /// Forwarding options combine; Apply | Copy is 0x03.
        /// </summary>
        [Flags]
        public enum UserForwardFlag
        {
            None = 0,
            Apply = 0x00000001,
            Copy = 0x00000002,
            NotEditable = 0x00000004
        }

        /// <summary>
        /// The two logging targets are independent bits, so both on is 0x03.
        /// </summary>
        [Flags]
        public enum ImapEtcFlag
        {
            None = 0,
            FileLogging = 0x00000001,
            DbLogging = 0x00000002
        }

        /// <summary>
        /// Same layout as ImapEtcFlag.
        /// </summary>
        [Flags]
        public enum Pop3EtcFlag
        {
            None = 0,
            FileLogging = 0x00000001,
            DbLogging = 0x00000002
        }

        /// <summary>
        /// Has no zero member; the checks sit in two ranges, 0x01 to 0x20 and 0x4000 to 0x200000,
        /// with the SPF-related options spread over 0x10, 0x40000, 0x100000 and 0x200000.
        /// </summary>
        [Flags]
        public enum SpamFilterFlag
        {
            MaxRcptto = 0x00000001,
            DnsA = 0x00000002,
            DnsMx = 0x00000004,
            DomainKeys = 0x00000008,
            Spf = 0x00000010,
            Spamout = 0x00000020,
            LookupContacts = 0x00004000,
            FromInconsist = 0x00008000,
            ScriptAttach = 0x00010000,
            PEfmtAttach = 0x00020000,
            SpfMitigated = 0x00040000,
            VbaAttach = 0x00080000,
            SpfStrictNoSpf = 0x00100000,
            SpfStrictQualifier = 0x00200000
        }

        public enum SpamOutMsgLearnType
        {
            Unlearned = 0,
            Learned = 1
        }

        public enum SpamOutMsgType
        {
            Spam = 1,
            Unsure = 2,
            TrainSpam = 3,
            TrainHam = 4
        }

        /// <summary>
        /// Queue option bits; ReturnMail | NoRetry is 0x03.
        /// </summary>
        [Flags]
        public enum SenderQueueFlag
        {
            None = 0,
            ReturnMail = 0x00000001,
            NoRetry = 0x00000002,
            NoOutbound = 0x00000004,
            Master = 0x00000008
        }

        /// <summary>
        /// The logging bits match ImapEtcFlag and Pop3EtcFlag, and the port options follow at 0x04,
        /// 0x08 and 0x10.
        /// </summary>
        [Flags]
        public enum SmtprEtcFlag
        {
            None = 0,
            FileLogging = 0x00000001,
            DbLogging = 0x00000002,
            Listen587Port = 0x00000004,
            NoAuth25Port = 0x00000008,
            Listen465Port = 0x00000010
        }

        /// <summary>
        /// The first two bits match the logging bits of the other *EtcFlag enums.
        /// </summary>
        [Flags]
        public enum SmtpsEtcFlag
        {
            None = 0,
            FileLogging = 0x00000001,
            DbLogging = 0x00000002,
            BlockSending = 0x00000004,
            BlockSendingAttach = 0x00000008
        }

        /// <summary>
        /// Not marked [Flags], although its values are single bits.
        /// </summary>
        public enum ServiceStatusFlag
        {
            Start = 0x00000001,
            Stop = 0x00000002
        }

        public enum ServiceRequestFlag
        {
            ChangeOption = 0x00000001
        }

        /// <summary>
        /// The only bit defined is 0x01.
        /// </summary>
        [Flags]
        public enum RsAddressBookFlag
        {
            SyncLDAP = 0x00000001
        }

        /// <summary>
        /// Runs the stored procedure for one numeric IPv4 value and returns true when the first
        /// column of the first row is above zero. The procedure must return at least one row with
        /// an int in that column, because no row makes Rows[0] throw and another type makes the
        /// cast throw. Fill opens the connection itself if it is closed.
        /// </summary>
        public static bool McIp4DomesticUserDefinedContains(SqlConnection connection, long ipAddr)
        {
            var cmd = new SqlCommand("exec dbo.McIp4DomesticUserDefinedContains @IpAddr", connection) { Parameters = { { "@IpAddr", SqlDbType.BigInt } } };

            cmd.Parameters["@IpAddr"].Value = ipAddr;

            var adap = new SqlDataAdapter(cmd);
            var ds = new DataSet();

            adap.Fill(ds, "McIp4DomesticUserDefined");

            return (int)(ds.Tables[0].Rows[0][0]) > 0;
        }

        /// <summary>
        /// Returns the id and the text bounds of each user-defined range; the numeric bounds come
        /// from McIp4DomesticUserDefinedSelectAll.
        /// </summary>
        public static DataSet McIp4DomesticUserDefinedSelect(SqlConnection connection)
        {
            var adap = new SqlDataAdapter(new SqlCommand("SELECT mi_id, mi_snoip, mi_enoip FROM dbo.McIp4DomesticUserDefined", connection));
            var ds = new DataSet();

            adap.Fill(ds, "McIp4DomesticUserDefined");

            return ds;
        }

        /// <summary>
        /// Stores each range twice, as numeric bounds (sno, eno) and as text (snoIp, enoIp).
        /// Callers must keep the two pairs in agreement, because deletion matches on the text
        /// alone.
        /// </summary>
        public static void McIp4DomesticUserDefinedInsert(SqlConnection connection, long sno, long eno, string snoIp, string enoIp)
        {
            var cmd = new SqlCommand("INSERT INTO dbo.McIp4DomesticUserDefined(mi_sno, mi_eno, mi_snoip, mi_enoip) VALUES (@sno, @eno, @snoip, @enoip)", connection) { Parameters = { { "@sno", SqlDbType.BigInt }, { "@eno", SqlDbType.BigInt }, { "@snoip", SqlDbType.NVarChar }, { "@enoip", SqlDbType.NVarChar } } };

            cmd.Parameters["@sno"].Value = sno;
            cmd.Parameters["@eno"].Value = eno;
            cmd.Parameters["@snoip"].Value = snoIp;
            cmd.Parameters["@enoip"].Value = enoIp;

            // Unlike the Fill-based readers, ExecuteNonQuery needs a connection that is already
            // open, and with no transaction set it fails if a local transaction is pending on that
            // connection.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes by exact text match on both bounds, so the strings must be written as they were
        /// inserted. A row whose text differs in formatting stays in place, and duplicate rows with
        /// the same text are all removed together.
        /// </summary>
        public static void McIp4DomesticUserDefinedDelete(SqlConnection connection, string snoIp, string enoIp)
        {
            var cmd = new SqlCommand("DELETE dbo.McIp4DomesticUserDefined WHERE  mi_snoip=@snoip AND mi_enoip=@enoip", connection) { Parameters = { { "@snoip", SqlDbType.NVarChar }, { "@enoip", SqlDbType.NVarChar } } };

            cmd.Parameters["@snoip"].Value = snoIp;
            cmd.Parameters["@enoip"].Value = enoIp;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the numeric start and end of every built-in range in McIp4Domestic.
        /// </summary>
        public static DataSet McIp4DomesticSelectAll(SqlConnection connection)
        {
            SqlDataAdapter adap = new SqlDataAdapter(new SqlCommand("SELECT mi_sno, mi_eno FROM dbo.McIp4Domestic", connection));
            DataSet ds = new DataSet();

            adap.Fill(ds, "McIp4Domestic");

            return ds;
        }

        /// <summary>
        /// Same columns as McIp4DomesticSelectAll but read from the user-defined table, so the two
        /// results line up column for column.
        /// </summary>
        public static DataSet McIp4DomesticUserDefinedSelectAll(SqlConnection connection)
        {
            SqlDataAdapter adap = new SqlDataAdapter(new SqlCommand("SELECT mi_sno, mi_eno FROM dbo.McIp4DomesticUserDefined", connection));
            DataSet ds = new DataSet();

            adap.Fill(ds, "McIp4DomesticUserDefined");

            return ds;
        }

        /// <summary>
        /// Like the other SqlCommandMethod methods, this passes its command values to
        /// SqlCommandGenerator in declaration order, after the connection and a null.
        /// NonCommandParameter marks arguments that are not command values, SqlParameter gives
        /// string sizes, and NoInlining keeps the method as its own stack frame.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McWebLoginUserSelect([NonCommandParameter] SqlConnection connection, [SqlParameter(128)] string email, [SqlParameter(16)] string appName) {

            var adap = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, email, appName));
            var ds = new DataSet();

            adap.Fill(ds, "McWebLoginUser");

            return ds;
        }

        /// <summary>
        /// Same as McWebLoginUserSelect but passes no filter values.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McWebLoginUserSelectAll([NonCommandParameter] SqlConnection connection) {

            var adap = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null));
            var ds = new DataSet();

            adap.Fill(ds, "McWebLoginUser");

            return ds;
        }

        /// <summary>
        /// tran is used only for the command's Transaction and is not a command value; loginTime
        /// carries no size attribute, unlike the strings.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void McWebLoginUserInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameter(128)] string email, [SqlParameter(16)] string appName, [SqlParameter(64)] string sessionId, [SqlParameter(64)] string name, [SqlParameter(200)] string bcAgent, DateTime loginTime, [SqlParameter(32)] string ip) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, email, appName, sessionId, name, bcAgent, loginTime, ip);

            // A command on a connection with a pending local transaction has to be enlisted in it;
            // a null tran leaves the command outside any transaction.
            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes by email and app name, while McWebLoginUserDeleteBySession deletes by session id
        /// and app name; both take an optional transaction.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void McWebLoginUserDeleteByEmail([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameter(128)] string email, [SqlParameter(16)] string appName) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, email, appName);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }

        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void McWebLoginUserDeleteBySession([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameter(64)] string sessionId, [SqlParameter(16)] string appName) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, sessionId, appName);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }

        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void McWebLoginUserUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameter(64)] string sessionId, [SqlParameter(16)] string appName, out int existSession) {
            // An out parameter must be assigned before it can be passed as an argument, so it is
            // set to 0 first and that value goes to the generator.
            existSession = 0;

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, sessionId, appName, existSession);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();

            // The value is read after execution; the cast throws if it is DBNull or not an int.
            existSession = (int)cmd.Parameters["@ExistSession"].Value;
        }

        /// <summary>
        /// Passes no values; which rows the procedure removes is decided inside the procedure.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void McWebLoginUserDeleteOld([NonCommandParameter] SqlConnection connection) {
            var cmd = SqlCommandGenerator.GenerateCommand(connection, null);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Looks up one user's subscription by endpoint text and returns every column; endpoint is
        /// sent as NVarChar, with its size taken from the value.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect(SqlConnection connection, Guid duId, string endpoint) {

            var cmd = new SqlCommand("SELECT * FROM dbo.WpuUserSubscription WHERE du_id=@duId AND ud_endpoint=@endpoint", connection) { Parameters = { { "@duId", SqlDbType.UniqueIdentifier } } };

            cmd.Parameters["@duId"].Value = duId;
            cmd.Parameters.Add("@endpoint", SqlDbType.NVarChar);
            cmd.Parameters["@endpoint"].Value = endpoint;

            var adap = new SqlDataAdapter(cmd);
            var ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Takes SqlString for the text values so that SqlString.Null can be passed; scope,
        /// subscription and endpoint are sized 200, 1000 and 1000.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WpuUserSubscriptionAdd( [NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid duId, [SqlParameter(200)] SqlString scope, [SqlParameter(1000)] SqlString Subscription, [SqlParameter(1000)] SqlString Endpoint ) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, duId, scope, Subscription, Endpoint);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every subscription of every user, with no filter and no transaction.
        /// </summary>
        public static void WpuUserSubscriptionDeleteAll(SqlConnection connection) {
            var cmd = new SqlCommand("DELETE FROM dbo.WpuUserSubscription", connection);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes the same ud_service value to every subscription row of the user, whatever the
        /// endpoint; the recipient queries below test single bits of this value.
        /// </summary>
        public static void WpuUserSubscriptionUpdateService(SqlConnection connection, Guid duId, int service) {

            var cmd = new SqlCommand("UPDATE dbo.WpuUserSubscription SET ud_service=@service WHERE du_id=@duId", connection) { Parameters = { { "@duId", SqlDbType.UniqueIdentifier } } };

            cmd.Parameters["@duId"].Value = duId;
            cmd.Parameters.Add("@service", SqlDbType.Int);
            cmd.Parameters["@service"].Value = service;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the notify rules stored for one user.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet WpuUserNotifyRuleSelect( [NonCommandParameter] SqlConnection connection, Guid duId) {

            var adap = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, duId));
            var ds = new DataSet();

            adap.Fill(ds, "WpuUserNotifyRule");

            return ds;
        }

        /// <summary>
        /// Adds one rule; timeZone is declared with size 10, and the other values have no size
        /// attribute.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WpuUserNotifyRuleInsert( [NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid duId, int flag, [SqlParameter(10)] string timeZone, long utcOffset, int weekday, long beginTime, long endTime ) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, duId, flag, timeZone, utcOffset, weekday, beginTime, endTime);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Queues one mail notification for a user with the message id, receive time, sender and
        /// subject; from and subject are sized 200 and 255.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WpuMailNotifyListInsert( [NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid duId, Guid msgId, DateTime rsTime, [SqlParameter(200)] string from, [SqlParameter(255)] string subject) {

            var cmd = SqlCommandGenerator.GenerateCommand(connection, null, duId, msgId, rsTime, from, subject);

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Selects users to notify about a new article: users subscribed to the board in
        /// McBoardSubscribe who also have a push subscription with bit 0x10 in ud_service. The
        /// inner SELECT DISTINCT stops a user with several endpoints from appearing once per
        /// endpoint, and each row gives du_id, board name and du_userId.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4NewArticle(SqlConnection connection, Guid boardId) {

            var cmd = new SqlCommand(@"SELECT du_id=ws.du_id, b.b_name, du_userId FROM dbo.McRsBoard b, dbo.McBoardSubscribe s, (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x10) > 0) ws, dbo.McDomainUser u WHERE b.b_id=s.b_id AND s.du_id=ws.du_id AND b.b_id=@boardId AND ws.du_id=u.du_id", connection);
            cmd.Parameters.Add("@boardId", SqlDbType.UniqueIdentifier);
            cmd.Parameters["@boardId"].Value = boardId;
            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Returns at most the thread's writer. The thread is joined to its writer through
        /// bt_writer_id = du_userId, and the writer is kept only if some subscription has bit 0x20.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4ReplyArticle( SqlConnection connection, int btId ) {
            var cmd = new SqlCommand(@"SELECT du_id=ws.du_id, b_name, du_userId FROM dbo.McRsBoard b, dbo.McBoardThread t, dbo.McDomainUser u,  (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x20) > 0) ws WHERE t.bt_id=@btId AND b.b_id=t.b_id AND t.bt_writer_id=u.du_userId AND u.du_id=ws.du_id", connection);
            cmd.Parameters.Add("@btId", SqlDbType.Int);
            cmd.Parameters["@btId"].Value = btId;
            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Same join as WpuUserSubscriptionSelect4ReplyArticle, but the writer needs bit 0x40
        /// instead.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4Comment( SqlConnection connection, int btId ) {
            var cmd = new SqlCommand(@"SELECT du_id=ws.du_id, b_name, du_userId FROM dbo.McRsBoard b, dbo.McBoardThread t, dbo.McDomainUser u,  (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x40) > 0) ws WHERE t.bt_id=@btId AND b.b_id=t.b_id AND t.bt_writer_id=u.du_userId AND u.du_id=ws.du_id", connection);
            cmd.Parameters.Add("@btId", SqlDbType.Int);
            cmd.Parameters["@btId"].Value = btId;
            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Unlike the two-argument overload, this ignores the thread's writer: it takes the domain
        /// that owns the thread's board and keeps the user in that domain whose du_userId equals
        /// questionAuthorId, if that user has a subscription with bit 0x40.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4Comment( SqlConnection connection, int btId, String questionAuthorId ) {
            var cmd = new SqlCommand(@"SELECT du_id=ws.du_id, b_name, du_userId FROM dbo.McBoardThread t, dbo.McRsBoard b, dbo.McDomain d, dbo.McDomainUser u,  (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x40) > 0) ws WHERE t.bt_id=@btId AND b.b_id=t.b_id AND b.b_owner_id=d.dm_id AND d.dm_id=u.dm_id AND u.du_id=ws.du_id AND u.du_userId=@questionAuthorId", connection);
            cmd.Parameters.Add("@btId", SqlDbType.Int);
            cmd.Parameters["@btId"].Value = btId;
            cmd.Parameters.Add("@questionAuthorId", SqlDbType.NVarChar);
            cmd.Parameters["@questionAuthorId"].Value = questionAuthorId;
            SqlDataAdapter adap = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Sends two statements, so Fill creates two tables: WpuUserSubscription with the board
        /// name and WpuUserSubscription1 with the recipients. Recipients are users with access bit
        /// 0x8 on the board, granted directly in McResourceDomainUser or through an access group.
        /// UNION removes users reached both ways, and only users with a bit 0x10 subscription
        /// remain.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4One2oneQuestion(SqlConnection connection, Guid boardId) {

            var cmd = new SqlCommand(@"SELECT b_name FROM dbo.McRsBoard b WHERE b.b_id=@boardId; SELECT du_id=u.du_id, du_userId FROM (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x10) > 0) ws, (SELECT u.du_id, u.du_userId FROM dbo.McResourceDomainUser r, dbo.McDomainUser u WHERE r.resourceId=@boardId AND (r.accessFlag & 0x8) > 0 AND r.du_id=u.du_id UNION SELECT u.du_id, u.du_userId FROM dbo.McResourceAccessGroup r, dbo.McAccessGroupUser a, dbo.McDomainUser u WHERE r.resourceId=@boardId AND (r.accessFlag & 0x8) > 0 AND r.ag_id=a.ag_id AND a.du_id=u.du_id) u WHERE ws.du_id=u.du_id;", connection) { Parameters = { { "@boardId", SqlDbType.UniqueIdentifier } } };

            cmd.Parameters["@boardId"].Value = boardId;

            var adap = new SqlDataAdapter(cmd);
            var ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Also returns two tables: the board name, then the single user duId, who is present only
        /// with a subscription that has bit 0x20. An empty second table means there is no
        /// recipient.
        /// </summary>
        public static DataSet WpuUserSubscriptionSelect4One2oneAnswer(SqlConnection connection, Guid boardId, Guid duId) {

            var cmd = new SqlCommand(@"SELECT b_name FROM dbo.McRsBoard b WHERE b.b_id=@boardId; SELECT du_id=u.du_id, du_userId FROM (SELECT DISTINCT du_id FROM dbo.WpuUserSubscription WHERE (ud_service & 0x20) > 0) ws, dbo.McDomainUser u WHERE ws.du_id=u.du_id AND u.du_id=@duId;", connection) { Parameters = { { "@boardId", SqlDbType.UniqueIdentifier }, { "@duId", SqlDbType.UniqueIdentifier } } };

            cmd.Parameters["@boardId"].Value = boardId;
            cmd.Parameters["@duId"].Value = duId;

            var adap = new SqlDataAdapter(cmd);
            var ds = new DataSet();

            adap.Fill(ds, "WpuUserSubscription");

            return ds;
        }

        /// <summary>
        /// Writes one board notification with bn_indate from GETDATE, the server's local time. It
        /// takes no transaction, so it cannot run while a transaction is pending on the connection.
        /// </summary>
        public static void WpuBoardNotifyListInsert(SqlConnection connection, Guid duId, int btId, string boardName, string writer, string subject, int notifyType) {
            var cmd = new SqlCommand(@"INSERT INTO dbo.WpuBoardNotifyList(du_id, bt_id, bn_bname, bn_writer, bn_subject, bn_type, bn_indate) VALUES (@duId, @btId, @boardName, @writer, @subject, @notifyType, GETDATE())", connection) { Parameters = { { "@duId", SqlDbType.UniqueIdentifier }, { "@btId", SqlDbType.Int }, { "@boardName", SqlDbType.NVarChar }, { "@writer", SqlDbType.NVarChar }, { "@subject", SqlDbType.NVarChar }, { "@notifyType", SqlDbType.Int } } };

            cmd.Parameters["@duId"].Value = duId;
            cmd.Parameters["@btId"].Value = btId;
            cmd.Parameters["@boardName"].Value = boardName;
            cmd.Parameters["@writer"].Value = writer;
            cmd.Parameters["@subject"].Value = subject;
            cmd.Parameters["@notifyType"].Value = notifyType;

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts only when the user has a subscription with bit 0x100 in ud_service; otherwise
        /// the statement does nothing and raises no error. an_actdate comes from GETUTCDATE, unlike
        /// the local time used by WpuBoardNotifyListInsert.
        /// </summary>
        public static void WpuApvNotifyListInsert(SqlConnection connection, SqlTransaction tran, Guid duId, Guid apdId, String drafter, String subject, String comment, int actType, string apvType) {
            var cmd = new SqlCommand("IF EXISTS(SELECT * FROM dbo.WpuUserSubscription WHERE du_id=@DuId AND (ud_service & 0x100) > 0) BEGIN INSERT INTO dbo.WpuApvNotifyList(du_id, apd_id, an_drafter, an_subject, an_comment, an_acttype, an_actdate, an_apvtype) VALUES (@duId, @apdId, @drafter, @subject, @comment, @actType, GETUTCDATE(), @apvType) END", connection);
            cmd.Parameters.Add("@duId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@apdId", SqlDbType.UniqueIdentifier);
            cmd.Parameters.Add("@drafter", SqlDbType.NVarChar);
            cmd.Parameters.Add("@subject", SqlDbType.NVarChar);
            cmd.Parameters.Add("@comment", SqlDbType.NVarChar);
            cmd.Parameters.Add("@actType", SqlDbType.Int);
            cmd.Parameters.Add("@apvType", SqlDbType.NVarChar);

            cmd.Parameters["@duId"].Value = duId;
            cmd.Parameters["@apdId"].Value = apdId;
            cmd.Parameters["@drafter"].Value = drafter;
            cmd.Parameters["@subject"].Value = subject;
            cmd.Parameters["@comment"].Value = comment;
            cmd.Parameters["@actType"].Value = actType;
            cmd.Parameters["@apvType"].Value = apvType;

            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }
    }
}
