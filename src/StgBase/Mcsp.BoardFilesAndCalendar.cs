/*
 * Static data-access wrappers for board attachments, read marks, subscriptions, a mail-send list,
 * resource calendars, calendar entries and recurrence records. Apart from three methods, every
 * method is marked as a stored-procedure command and passes its own arguments, in their declared
 * order, to SqlCommandGenerator.GenerateCommand, which returns the command to run. The other three
 * build parameterized SQL text themselves. Writes take an optional transaction and attach it only
 * when it is non-null. Reads fill a new DataSet under a fixed table name, and inserts that return
 * a Guid parse the scalar the command yields. The caller owns the connection: it must be open for
 * ExecuteNonQuery and ExecuteScalar, while SqlDataAdapter.Fill opens a closed connection itself
 * and closes it again afterwards.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Data.SqlTypes;
using System.Runtime.CompilerServices;

namespace TORVINIA.MailCarrier.StgBase
{
    public partial class Mcsp
    {
        #region MailCarrier Board Attachment

        /// <summary>
        /// Returns the new attachment key by turning the first column of the first result row into
        /// text and parsing it as a Guid. A null scalar throws NullReferenceException at ToString.
        /// A DBNull scalar gives an empty string, which makes the Guid constructor throw
        /// FormatException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McBoardFileInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Int32 btId, Guid fileGroupId, [SqlParameter( 255 )] string name, Int64 size)
        {
            // The arguments after the null are passed in the same order as the method's command
            // parameters, so adding, removing or reordering a parameter means changing this call
            // to match.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, btId, fileGroupId, name, size);
            // When the connection has a pending local transaction, SqlClient rejects a command
            // that is not enlisted in it. Callers that opened one must therefore pass it here.
            if( tran != null)
                cmd.Transaction = tran;
            return new Guid( cmd.ExecuteScalar().ToString() );
        }

        /// <summary>
        /// Unlike McBoardFileInsert, the caller supplies fileId itself, so nothing is read back and
        /// ExecuteNonQuery is enough.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McBoardFileInsertInline ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Int32 btId, Guid fileGroupId, Guid fileId, [SqlParameter( 255 )] string name, Int64 size)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, btId, fileGroupId, fileId,  name, size);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Every row the command returns for btId lands in the table named "McBoardFile"; no match
        /// gives that table with zero rows. No transaction can be passed, so this read cannot run
        /// on a connection that has a pending transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardFileSelectByBtId ([NonCommandParameter] SqlConnection connection, Int32 btId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, btId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McBoardFile" );
            return ds;
        }

        /// <summary>
        /// Same shape as McBoardFileSelectByBtId, but keyed by the attachment Guid; callers read
        /// the result from the "McBoardFile" table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardFileSelectById ([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, id);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McBoardFile" );
            return ds;
        }

        #endregion

        #region MailCarrier Board Read

        /// <summary>
        /// Records a read mark for the pair userId and id; the integer id is passed as given, after
        /// the user Guid.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McBoardReadInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid userId, Int32 id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId, id);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the rows for the same userId and id pair used by McBoardReadInsert, in a table
        /// named "McBoardRead"; an empty table means no row matched.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardReadSelect ([NonCommandParameter] SqlConnection connection, Guid userId, Int32 id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId, id);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McBoardRead" );
            return ds;
        }

        #endregion

        #region MailCarrier Board Subscribe

        /// <summary>
        /// Passes boardId, userId and flag in that order; flag is forwarded untouched as an Int32.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McBoardSubscribeInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid boardId, Guid userId, Int32 flag)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, boardId, userId, flag);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Takes the same key pair as McBoardSubscribeInsert, without the flag.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McBoardSubscribeDelete ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid boardId, Guid userId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, boardId, userId);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Plain SQL text rather than a stored procedure; it removes every McBoardSubscribe row
        /// whose du_id equals userId across all boards, and it is not an error if none match.
        /// </summary>
        public static void McBoardSubscribeDeleteAll(SqlConnection connection, SqlTransaction tran, Guid userId)
        {
            string sql = "DELETE dbo.McBoardSubscribe WHERE du_id=@userId";
            SqlCommand sqlCmd = new SqlCommand( sql, connection );
            // The parameter is typed UniqueIdentifier up front, so the Guid value set below is
            // sent without type inference.
            sqlCmd.Parameters.Add( "@userId", SqlDbType.UniqueIdentifier );

            sqlCmd.Parameters["@userId"].Value = userId;

            // Same transaction rule as the generated commands: it is attached only when supplied,
            // which is needed when the connection already has one pending.
            if( tran != null)
                sqlCmd.Transaction = tran;

            sqlCmd.ExecuteNonQuery();
        }
        
        /// <summary>
        /// The result table is named "McRsBoard", not after the method, and callers must index the
        /// DataSet by that name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardSubscribeSelectByUser ([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McRsBoard" );
            return ds;
        }

        /// <summary>
        /// Fetches by board instead of by user; its rows are stored under "McDomainUser".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardSubscribeSelectByBoard ([NonCommandParameter] SqlConnection connection, Guid boardId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, boardId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McDomainUser" );
            return ds;
        }

        #endregion

        /// <summary>
        /// Takes no arguments besides the connection, so the generator call passes only the
        /// connection and null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McBoardSendMailSelect([NonCommandParameter] SqlConnection connection)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McBoardSendMail" );
            return ds;
        }
        /// <summary>
        /// Removes by threadId; it can share the caller's transaction with other writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McBoardSendMailDelete ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Int32 threadId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, threadId);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Joins the thread to its board, the board to the domain given by b_owner_id, and that
        /// domain to its users. It keeps only the user who wrote the thread, and only when bit 0x80
        /// of du_etcflag is set.
        /// </summary>
        public static DataSet McBoardSubscriptionSelect4Comment(SqlConnection connection, int btId)
        {
            // The flag test keeps a user whose du_etcflag is 0x81, because 0x81 & 0x80 = 0x80 > 0,
            // and drops one with 0x7F, because 0x7F & 0x80 = 0. A thread whose writer lacks the
            // bit yields an empty "McBoardSubscription" table.
            string sql = @"SELECT du_id, b_name, du_userId, du_name, dm_name FROM dbo.McBoardThread t, dbo.McRsBoard b, dbo.McDomain d, dbo.McDomainUser u
                            WHERE t.bt_id=@btId AND b.b_id=t.b_id AND b.b_owner_id=d.dm_id AND d.dm_id=u.dm_id
                            AND t.bt_writer_id=u.du_userId AND (u.du_etcflag & 0x80) > 0";

            SqlCommand sqlCmd = new SqlCommand( sql, connection );
            // btId goes in as a typed Int parameter, not by string concatenation, so the value
            // cannot change the SQL text.
            sqlCmd.Parameters.Add( "@btId", SqlDbType.Int );
            sqlCmd.Parameters["@btId"].Value = btId;

            SqlDataAdapter sqlDa = new SqlDataAdapter( sqlCmd );
            DataSet ds = new DataSet();

            sqlDa.Fill( ds, "McBoardSubscription" );

            return ds;
        }

        /// <summary>
        /// Same joins and flag test as the two-argument overload, but the user is chosen by
        /// matching du_userId to questionAuthorId instead of the thread's writer, so the result can
        /// name someone other than the author.
        /// </summary>
        public static DataSet McBoardSubscriptionSelect4Comment(SqlConnection connection, int btId, string questionAuthorId)
        {
            string sql = @"SELECT du_id, b_name, du_userId, du_name, dm_name FROM dbo.McBoardThread t, dbo.McRsBoard b, dbo.McDomain d, dbo.McDomainUser u
                            WHERE t.bt_id=@btId AND b.b_id=t.b_id AND b.b_owner_id=d.dm_id AND d.dm_id=u.dm_id
                            AND (u.du_etcflag & 0x80) > 0 AND u.du_userId=@questionAuthorId";

            SqlCommand sqlCmd = new SqlCommand( sql, connection );
            sqlCmd.Parameters.Add( "@btId", SqlDbType.Int );
            // The parameter gets no size, so SqlClient infers the NVarChar length from the string
            // value. A null questionAuthorId is stored as a plain null, not as DBNull.Value.
            sqlCmd.Parameters.Add( "@questionAuthorId", SqlDbType.NVarChar );
            sqlCmd.Parameters["@btId"].Value = btId;
            sqlCmd.Parameters["@questionAuthorId"].Value = questionAuthorId;

            SqlDataAdapter sqlDa = new SqlDataAdapter( sqlCmd );
            DataSet ds = new DataSet();

            sqlDa.Fill( ds, "McBoardSubscription" );

            return ds;
        }


        #region MailCarrier ResourceCalendar

        /// <summary>
        /// Lists calendars by ownerId into "McRsCalendar"; the by-id and by-user reads below use
        /// the same table name, so callers can read any of them the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsCalendarSelectByOwner ([NonCommandParameter] SqlConnection connection, Guid ownerId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, ownerId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McRsCalendar" );
            return ds;
        }

        /// <summary>
        /// Looks up one calendar by its own Guid; zero rows means no calendar has that id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsCalendarSelectById ([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, id);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McRsCalendar" );
            return ds;
        }

        /// <summary>
        /// Keyed by a user Guid rather than an owner Guid; the result shape is the same
        /// "McRsCalendar" table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsCalendarSelectByUser ([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McRsCalendar" );
            return ds;
        }

        /// <summary>
        /// Creates a calendar and parses the returned scalar as its Guid, so a null or non-Guid
        /// result throws as described for McBoardFileInsert. The SqlParameter sizes, 64 and 255,
        /// belong to name and desc.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsCalendarInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, Int32 resType)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, ownerId, name, desc, resType);
            if( tran != null)
                cmd.Transaction = tran;
            return new Guid( cmd.ExecuteScalar().ToString() );
        }
        /// <summary>
        /// Overload that also sends order after resType; choosing between the two overloads decides
        /// whether the order parameter reaches the procedure.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsCalendarInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid ownerId, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, Int32 resType, Int32 order)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, ownerId, name, desc, resType, order);
            if( tran != null)
                cmd.Transaction = tran;
            return new Guid( cmd.ExecuteScalar().ToString() );
        }

        /// <summary>
        /// Changes name and desc by id without touching the order; the overload below also sends
        /// order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsCalendarUpdate ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, id, name, desc);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// The extra order argument is appended last, matching its position in the method's
        /// parameter list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsCalendarUpdate ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid id, [SqlParameter(64)] string name, [SqlParameter(255)] string desc, Int32 order)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, id, name, desc, order);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Takes no transaction, so it cannot join a caller's transaction and fails if the
        /// connection has one pending.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsCalendarDelete (
            [NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, id);
            // CommandTimeout is in seconds: this allows 300 s, ten times the SqlCommand default of
            // 30 s, before the client gives up.
            cmd.CommandTimeout = 300;
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region MailCarrier Calendar

        /// <summary>
        /// The parameter is named appId, and a single entry is returned in the "McCalendar" table.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarSelectById ( [NonCommandParameter] SqlConnection connection, Guid appId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, appId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendar" );
            return ds;
        }

        /// <summary>
        /// Passes the calendar Guid and both DateTime bounds unchanged; nothing here checks that
        /// beginDate is not after endDate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarSelectByDate ([NonCommandParameter] SqlConnection connection, 
            Guid cId, DateTime beginDate, DateTime endDate)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, cId, beginDate, endDate);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendar" );
            return ds;
        }

        /// <summary>
        /// Same bounds as McCalendarSelectByDate, but keyed by user; the rows also land in
        /// "McCalendar".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarAlertSelectByUser ([NonCommandParameter] SqlConnection connection, 
            Guid userId, DateTime beginDate, DateTime endDate)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId, beginDate, endDate);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendar" );
            return ds;
        }

        /// <summary>
        /// The SqlString, SqlInt32 and SqlDateTime parameters can carry SQL NULL, for example
        /// SqlString.Null or SqlDateTime.Null. The plain string, int and DateTime parameters always
        /// carry a value, except that memo may be a null reference.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarInsert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            int enableActiveSync, Guid cId, Guid crId, Guid ciId,
            DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place,
            string memo, int flag, DateTime alert, int alertMinute, 
            [SqlParameter(64)] SqlString orgName, [SqlParameter(128)] SqlString orgEmail, SqlInt32 meetingStatus, SqlInt32 busyStatus, [SqlParameter(300)]SqlString uid,
            SqlDateTime exceptTime)
        {
            // All eighteen values are forwarded in declaration order, from enableActiveSync
            // through exceptTime.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, enableActiveSync, cId, crId, ciId, beginTime, endTime, subject, place, memo, flag, alert, alertMinute, orgName, orgEmail, meetingStatus, busyStatus, uid, exceptTime);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// memo is a SqlString here, so an update can send SQL NULL for it. The other fields are
        /// plain types and always carry a value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarUpdate ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid appId, DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place,
            SqlString memo, int flag, DateTime alert, int alertMinute, int busyStatus)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, appId, beginTime, endTime, subject, place, memo, flag, alert, alertMinute, busyStatus);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Narrower update that sends only the time span, subject, place and memo; flag, alert and
        /// busy status are not passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarUpdate2 ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid appId, DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place, SqlString memo)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, appId, beginTime, endTime, subject, place, memo);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Takes the same fields as McCalendarUpdate but without busyStatus, and memo is a plain
        /// string rather than a SqlString.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarUpdateException ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid appId, DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place,
            string memo, int flag, DateTime alert, int alertMinute)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, appId, beginTime, endTime, subject, place, memo, flag, alert, alertMinute);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Changes only the flag for appId. It takes no transaction, so it runs alone and cannot be
        /// rolled back with other writes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarUpdateFlag ([NonCommandParameter] SqlConnection connection, Guid appId, int flag)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, appId, flag);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// enableActiveSync is forwarded ahead of the entry id, matching the order used by
        /// McCalendarInsert.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarDelete ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            int enableActiveSync, Guid appId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, enableActiveSync, appId );
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Keyed by the recurrence Guid rather than an entry id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarDeleteExceptions ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid recurId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, recurId );
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }

        #endregion

        /// <summary>
        /// Matches by uid for one user; the 300 size on uid matches the uid parameters of the
        /// insert methods.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarSelectByUid ([NonCommandParameter] SqlConnection connection, 
            Guid userId, [SqlParameter(300)] string uid)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, userId, uid);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendar" );
            return ds;
        }

        /// <summary>
        /// Omits the user, so the search by uid alone can return rows from several calendars.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarSelectByUid2 ([NonCommandParameter] SqlConnection connection, [SqlParameter(300)] string uid)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, uid);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendar" );
            return ds;
        }

        /// <summary>
        /// Runs with no transaction and sends the calendar id, entry id and subject in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarUpdateCancel ([NonCommandParameter] SqlConnection connection, Guid calId, Guid appId, [SqlParameter(128)] string subject)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, calId, appId, subject);
            cmd.ExecuteNonQuery();
        }

        #region McCalendarRecur2

        /// <summary>
        /// Reads recurrence rows by recurId into a table named "McCalendarRecur2".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarRecur2SelectById ( [NonCommandParameter] SqlConnection connection, Guid recurId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, recurId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendarRecur2" );
            return ds;
        }

        /// <summary>
        /// Same result table as McCalendarRecur2SelectById, keyed by the calendar Guid instead, so
        /// zero or more rules may come back.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McCalendarRecur2SelectByCalendarId ( [NonCommandParameter] SqlConnection connection, Guid calendarId)
        {
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, calendarId);
            SqlDataAdapter da = new SqlDataAdapter( cmd );
            DataSet ds = new DataSet();
            da.Fill( ds, "McCalendarRecur2" );
            return ds;
        }

        /// <summary>
        /// Recurrence fields such as endType, occurrence, until, interval, weekOfMonth, dayOfWeek,
        /// monthOfYear and dayOfMonth are all plain values, so each must be supplied even when a
        /// given recurType does not use it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarRecur2Insert ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            int enableActiveSync, Guid cId, Guid recurId, int recurType,
            DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place,
            string memo, int flag, DateTime alert, int alertMinute, int endType, int occurrence, DateTime until,
            int interval, int weekOfMonth, int dayOfWeek, int monthOfYear, int dayOfMonth,
            [SqlParameter(64)] SqlString orgName, [SqlParameter(128)] SqlString orgEmail, SqlInt32 meetingStatus, SqlInt32 busyStatus, [SqlParameter(300)]SqlString uid)
        {
            // The twenty-five values are listed in exactly the method's parameter order; inserting
            // a new field means adding it at the same position in both places.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, enableActiveSync, cId, recurId, recurType,
                beginTime, endTime, subject, place, memo, flag, alert,alertMinute, endType, occurrence, until, interval,
                weekOfMonth, dayOfWeek, monthOfYear, dayOfMonth, orgName, orgEmail, meetingStatus, busyStatus, uid);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();
        }
        /// <summary>
        /// Mirrors McCalendarRecur2Insert without enableActiveSync and cId, and takes memo as a
        /// SqlString so it can be sent as SQL NULL.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarRecur2Update ([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran,
            Guid recurId, int recurType,
            DateTime beginTime, DateTime endTime, [SqlParameter(128)] string subject, [SqlParameter(64)] string place,
            SqlString memo, int flag, DateTime alert, int alertMinute, int endType, int occurrence, DateTime until,
            int interval, int weekOfMonth, int dayOfWeek, int monthOfYear, int dayOfMonth,
            [SqlParameter(64)] SqlString orgName, [SqlParameter(128)] SqlString orgEmail, SqlInt32 meetingStatus, SqlInt32 busyStatus, [SqlParameter(300)]SqlString uid)
        {
            // The order matches McCalendarRecur2Insert's call from recurId onward, so the two stay
            // easy to compare when either changes.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand( connection, null, recurId, recurType,
                beginTime, endTime, subject, place, memo, flag, alert,alertMinute, endType, occurrence, until, interval,
                weekOfMonth, dayOfWeek, monthOfYear, dayOfMonth, orgName, orgEmail, meetingStatus, busyStatus, uid);
            if( tran != null)
                cmd.Transaction = tran;
            cmd.ExecuteNonQuery();

        }
        #endregion
    }
}
