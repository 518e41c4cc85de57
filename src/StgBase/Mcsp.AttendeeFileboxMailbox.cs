/*
 * Wraps stored procedure calls and a few inline queries for several kinds of records, exposed as
 * static members of the partial Mcsp class. These cover calendar recurrences and attendees, file
 * boxes with their folders, files, file data, guest subscriptions and logs, and mail boxes. Most
 * methods pass the caller's connection, a null placeholder and their data values to
 * SqlCommandGenerator.GenerateCommand, optionally attach the caller's transaction, and then run
 * the command one of four ways. ExecuteNonQuery handles changes, ExecuteScalar handles inserts
 * that return a new Guid, a SqlDataAdapter fills a DataSet for lookups, and a returned
 * SqlDataReader streams data. Nothing is kept between calls: the caller owns the connection and
 * any transaction. Methods that execute the command directly need an open connection, while the
 * adapter-based ones also accept a closed one because Fill opens and closes it itself.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace TORVINIA.MailCarrier.StgBase
{
	/// <summary>
	/// 此类为StoredProcedure的SqlCommand生成器
	/// 
	/// CodeSmith版本:3.2
	/// 模板文件:Sp.cst
	/// 创建时间:2006/3/29 下午 02:01:51
	/// </summary>
	public partial class Mcsp
	{
		#region McCalendarRecur2Delete
		/// <summary>
		/// McCalendarRecur2Delete的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="enableActiveSync">
		/// int类型
		/// 设置为 0 则直接删除该循环事件，将删除的事件建立对应的纪录,同步时再在手机端删除。否则直接删除。
		/// </param>
		/// <param name="recurId">
		/// uniqueidentifier类型
		/// 循环事件的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McCalendarRecur2Delete(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran, 
		Int32 enableActiveSync, 
		Guid recurId)
		{
            // The connection goes first and null fills the second slot. The data values follow in
            // the same order as this method's own parameters. The transaction is not handed to the
            // generator but attached afterwards, so passing a null tran simply leaves the command
            // outside any transaction.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, enableActiveSync, recurId);

			// When the connection has a pending local transaction, SqlCommand requires its
			// Transaction property to be set to that same transaction. Callers working inside one
			// must therefore pass it here, or execution throws InvalidOperationException.
			if(tran != null)
				cmd.Transaction = tran;

			// Needs an open connection. The affected-row count that ExecuteNonQuery returns is
			// discarded, so an id that matches nothing completes without any signal to the caller.
			cmd.ExecuteNonQuery();
		}
		#endregion

		#region McCalendarRecur2UpdateCancel
		/// <summary>
		/// McCalendarRecur2UpdateCancel的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="calId">
		/// uniqueidentifier类型
		/// 日历的唯一标识
		/// </param>
		/// <param name="appId">
		/// uniqueidentifier类型
		/// 循环事件的唯一标识
		/// </param>
		/// <param name="subject">
		/// varchar(128)类型
		/// 事件的标题，如果为 NUll 或 '' 则不修改
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McCalendarRecur2UpdateCancel(
		[NonCommandParameter]SqlConnection connection, 
		Guid calId, 
		Guid appId, 
		[SqlParameter(128)]String subject)
		{
            // The three values go over in signature order: calendar id, event id, subject. No
            // transaction parameter exists, so this can only run on a connection that has no
            // pending local transaction.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, calId, appId, subject);
			// Requires an open connection. Nothing is returned, so the caller cannot tell from
			// this call whether any row changed.
			cmd.ExecuteNonQuery();
		}
		#endregion

        /// <summary>
        /// Returns every ci_id in dbo.McCalendar whose cr_id equals recurAppId, in a table named
        /// McCalendar. Because this is a plain SELECT, a recurrence with no matches still yields
        /// the table, just with zero rows.
        /// </summary>
        public static DataSet GetExceptAppointmentFromRecurAppointment(SqlConnection connection, Guid recurAppId)
        {
            // The query text is built here and run directly rather than through the generator. The
            // id travels as a typed parameter, not as part of the SQL string.
            string queryCmdText = @"SELECT ci_id FROM dbo.McCalendar WHERE cr_id=@RecurId";
            SqlCommand cmd = new SqlCommand(queryCmdText, connection);
            // Declaring the parameter as UniqueIdentifier before assigning Value fixes its SQL
            // type instead of leaving the provider to infer it from the value.
            cmd.Parameters.Add("@RecurId", SqlDbType.UniqueIdentifier);
            cmd.Parameters["@RecurId"].Value = recurAppId;
            // Fill opens the connection if it is closed and closes it again afterwards, but leaves
            // an already-open connection open, so this method works in either state. No
            // transaction is set on the command, so a connection with a pending local transaction
            // rejects it.
            SqlDataAdapter oAdapter = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            oAdapter.Fill(ds, "McCalendar");
            return ds;
        }

        /// <summary>
        /// Looks up the row of one recurrence whose ci_excepttime equals exceptionTime and returns
        /// its ci_id, or Guid.Empty when there is not exactly one such row.
        /// </summary>
        public static Guid GetAppointmentFromRecurAppointment(SqlConnection connection, Guid recurAppId, DateTime exceptionTime)
        {
            string queryCmdText = @"SELECT ci_id FROM dbo.McCalendar WHERE cr_id=@RecurId AND ci_excepttime=@ExceptionTime";
            SqlCommand cmd = new SqlCommand(queryCmdText, connection);
            cmd.Parameters.Add("@RecurId", SqlDbType.UniqueIdentifier);
            cmd.Parameters["@RecurId"].Value = recurAppId;
            // The time is compared by exact equality in SQL, so a value that differs from the
            // stored one by any amount finds no row and the method returns Guid.Empty.
            cmd.Parameters.Add("@ExceptionTime", SqlDbType.DateTime);
            cmd.Parameters["@ExceptionTime"].Value = exceptionTime;
            SqlDataAdapter oAdapter = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            oAdapter.Fill(ds, "McCalendar");
            // Guid.Empty is the not-found result. Callers must test for it, since this method
            // never returns null.
            Guid rc = Guid.Empty;
            // Only exactly one row counts as a hit: zero rows and two or more rows both fall
            // through to Guid.Empty. For example, if two rows share the same cr_id and exception
            // time, the result is Guid.Empty, not either of their ids.
            if (ds.Tables[0].Rows.Count == 1)
            {
                // The unboxing cast assumes ci_id holds a non-null uniqueidentifier. A DBNull in
                // that column would throw InvalidCastException here instead of returning
                // Guid.Empty.
                rc = (Guid)ds.Tables[0].Rows[0][0];
            }
            return rc;
        }

		#region McCalendarAttendeeSelect
		/// <summary>
		/// McCalendarAttendeeSelect的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <returns>返回包含执行此命令结果的DataSet</returns>
		/// <param name="appId">
		/// uniqueidentifier类型
		/// 事件的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McCalendarAttendeeSelectById(
		[NonCommandParameter]SqlConnection connection, 
		Guid appId)
		{
            // Only the event id is sent. No transaction parameter is offered, so this lookup
            // cannot take part in one on the same connection.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, appId);

			// When a procedure returns more than one result set, Fill names the extra tables
			// McCalendarAttendee1, McCalendarAttendee2 and so on. Code reading the named table or
			// Tables[0] gets the first set; the same naming applies to every DataSet lookup below.
			SqlDataAdapter da = new SqlDataAdapter(cmd);
			DataSet ds = new DataSet();
			da.Fill(ds, "McCalendarAttendee");
			return ds;
		}
		#endregion

		#region McCalendarAttendeeInsert
		/// <summary>
		/// McCalendarAttendeeInsert的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
		/// <param name="cid">
		/// uniqueidentifier类型
		/// 事件的唯一标识
		/// </param>
		/// <param name="email">
		/// varchar(128)类型
		/// 与会者邮箱
		/// </param>
		/// <param name="name">
		/// varchar(64)类型
		/// 与会者名称
		/// </param>
		/// <param name="type">
		/// int类型
		/// 与会者类型
		/// </param>
		/// <param name="status">
		/// int类型
		/// 被邀请状态
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McCalendarAttendeeInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid cid, 
		[SqlParameter(128)]String email, 
		[SqlParameter(64)]String name, 
		Int32 type, 
		Int32 status)
		{
            // Five values go over in signature order: event id, email, name, type and status. The
            // transaction is again kept out of the generator call and attached separately.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, cid, email, name, type, status);
			
			// A transaction passed here must belong to this same connection and must still be
			// active. SqlCommand rejects one from another connection, or one already committed or
			// rolled back, when the command executes.
			if(tran != null)
				cmd.Transaction = tran;

			// Requires an open connection. Nothing in this method checks for an existing attendee
			// with the same email; any such rule sits in the procedure.
			cmd.ExecuteNonQuery();
		}
		#endregion

		#region McCalendarAttendeeUpdateStatus
		/// <summary>
		/// McCalendarAttendeeUpdateStatus的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="uid">
		/// varchar(300)类型
		/// 事件的唯一标识
		/// </param>
		/// <param name="email">
		/// varchar(128)类型
		/// 与会者邮箱
		/// </param>
		/// <param name="status">
		/// int类型
		/// 被邀请状态
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McCalendarAttendeeUpdateStatus(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		[SqlParameter(300)]String uid, 
		[SqlParameter(128)]String email, 
		Int32 status)
		{
            // Unlike the insert, the event is picked by a string uid together with the attendee
            // email, not by a Guid. The three values go over in that order, followed by the new
            // status.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, uid, email, status);
			
			if(tran != null)
				cmd.Transaction = tran;

			// No result is read back, so a uid and email pair that matches no attendee passes
			// silently.
			cmd.ExecuteNonQuery();
		}
		#endregion

		#region McCalendarAttendeeUpdateAppID
		/// <summary>
		/// McCalendarAttendeeUpdateAppID的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="appId">
		/// uniqueidentifier类型
		/// 事件的新的唯一标识
		/// </param>
		/// <param name="email">
		/// varchar(128)类型
		/// 与会者邮箱
		/// </param>
		/// <param name="attAppId">
		/// uniqueidentifier类型
		/// 日历事件的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McCalendarAttendeeUpdateAppID(
		[NonCommandParameter]SqlConnection connection, 
		Guid appId, 
		[SqlParameter(128)]String email, 
		Guid attAppId)
		{
            // The new event id comes first, then the email, then attAppId. Because no transaction
            // can be attached, this runs as its own statement and cannot be rolled back together
            // with other changes.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, appId, email, attAppId);

			cmd.ExecuteNonQuery();
		}
		#endregion

        #region McCalendarAttendeeUpdateAppID2
        /// <summary>
        /// McCalendarAttendeeUpdateAppID2的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="oldAttAppId">
        /// uniqueidentifier类型
        /// 旧的事件标识
        /// </param>
        /// <param name="newAttAppId">
        /// uniqueidentifier类型
        /// 新的事件标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McCalendarAttendeeUpdateAppID2(
        [NonCommandParameter]SqlConnection connection,
        Guid oldAttAppId,
        Guid newAttAppId)
        {
            // The old id is passed first and the new one second. Swapping the arguments would
            // reverse the direction of the update without raising any error here.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, oldAttAppId, newAttAppId);

            cmd.ExecuteNonQuery();
        }
        #endregion

        #region McRsFileboxSelectByOwner
        /// <summary>
        /// McRsFileboxSelectByOwner的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="ownerId">
        /// uniqueidentifier类型
        /// 文件柜主人的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsFileboxSelectByOwner(
        [NonCommandParameter]SqlConnection connection, 
        Guid ownerId)
        {
            // Fill manages the connection state itself, so a closed connection is accepted. The
            // rows land in a table named McRsFilebox, which the other file box lookups share.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsFilebox");
			return ds;
        }
        #endregion		// McRsFileboxSelectByOwner

        #region McRsFileboxSelectById
        /// <summary>
        /// McRsFileboxSelectById的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="id">
        /// uniqueidentifier类型
        /// 文件柜的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsFileboxSelectById(
        [NonCommandParameter]SqlConnection connection, 
        Guid id)
        {
            // Lookup by the file box's own id rather than its owner. The result has the same table
            // name, so code reading McRsFilebox handles either result.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsFilebox");
			return ds;
        }
        #endregion		// McRsFileboxSelectById

        #region McRsFileboxSelectByUser
        /// <summary>
        /// McRsFileboxSelectByUser的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="userId">
        /// uniqueidentifier类型
        /// 申请的用户的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsFileboxSelectByUser(
        [NonCommandParameter]SqlConnection connection, 
        Guid userId)
        {
            // Only the user id is sent. The way rows are chosen for that user is decided entirely
            // by the procedure.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsFilebox");
			return ds;
        }
		#endregion		// McRsFileboxSelectByUser

        #region McRsFileboxSelectBySubscribe
        /// <summary>
        /// McRsFileboxSelectBySubscribe的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="userId">
        /// uniqueidentifier类型
        /// 申请的用户的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsFileboxSelectBySubscribe(
        [NonCommandParameter]SqlConnection connection, 
        Guid userId)
        {
            // This has the same shape and table name as the by-user lookup, so the same reading
            // code can consume either result; only the procedure called differs.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsFilebox");
            return ds;
        }
		#endregion		// McRsFileboxSelectBySubscribe

		#region McRsFileboxInsert
		/// <summary>
        /// McRsFileboxInsert的SqlCommand生成器方法。
        /// </summary>
		/// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
		/// <param name="ownerId">文件柜主人的唯一标识</param>
		/// <param name="name">文件柜名称</param>
		/// <param name="desc">文件柜说明</param>
		/// <param name="resType">文件柜类型 0 个人文件柜 1 公共文件柜</param>
		/// <param name="maxSize">文件柜最大字节数</param>
		/// <param name="guestPermit">访客状态 0 允许访问 1 不允许访问</param>
		/// <param name="guestPwd">访客访问是否需要密码 NULL 不需要 其他 需要</param>
		/// <param name="guestAccess">是否允许访客访问 0 允许 1 不允许</param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McRsFileboxInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid ownerId, 
		[SqlParameter(64)]String name, 
		[SqlParameter(255)]String desc, 
		Int32 resType, 
		Int64 maxSize, 
		Int32 guestPermit, 
		[SqlParameter(64)]String guestPwd, 
		Int32 guestAccess)
		{
            // Eight values go over in signature order. This overload has no order argument, which
            // is its only difference from the overload below.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId, name, desc, resType, maxSize, guestPermit, guestPwd, guestAccess);
			
			if(tran != null)
				cmd.Transaction = tran;

            // ExecuteScalar yields the first column of the first row, which is turned into text
            // and parsed as a Guid. If the procedure returns no row, ToString on the null throws
            // NullReferenceException. A DBNull value gives an empty string, which the Guid
            // constructor rejects with FormatException.
            return new Guid(cmd.ExecuteScalar().ToString());
		}
        #endregion		// McRsFileboxInsert

        #region McRsFileboxInsert
        /// <summary>
        /// McRsFileboxInsert的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
        /// <param name="ownerId">文件柜主人的唯一标识</param>
        /// <param name="name">文件柜名称</param>
        /// <param name="desc">文件柜说明</param>
        /// <param name="resType">文件柜类型 0 个人文件柜 1 公共文件柜</param>
        /// <param name="maxSize">文件柜最大字节数</param>
        /// <param name="guestPermit">访客状态 0 允许访问 1 不允许访问</param>
        /// <param name="guestPwd">访客访问是否需要密码 NULL 不需要 其他 需要</param>
        /// <param name="guestAccess">是否允许访客访问 0 允许 1 不允许</param>
        /// <param name="order">顺序</param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsFileboxInsert(
        [NonCommandParameter]SqlConnection connection, 
        [NonCommandParameter]SqlTransaction tran,
        Guid ownerId, 
        [SqlParameter(64)]String name, 
        [SqlParameter(255)]String desc, 
        Int32 resType, 
        Int64 maxSize, 
        Int32 guestPermit, 
        [SqlParameter(64)]String guestPwd, 
        Int32 guestAccess, 
        Int32 order)
        {
            // Adds order as the last value, after guestAccess. The two overloads are told apart by
            // argument count, so callers pick one simply by whether they pass order.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId, name, desc, resType, maxSize, guestPermit, guestPwd, guestAccess, order);
			
            if(tran != null)
                cmd.Transaction = tran;

            // The new id is parsed from the scalar result exactly as in the shorter overload, with
            // the same exceptions when there is no row or a null value.
            return new Guid(cmd.ExecuteScalar().ToString());
        }
        #endregion		// McRsFileboxInsert

		#region McRsFileboxUpdate
		/// <summary>
		/// McRsFileboxUpdate的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件柜的唯一标识
		/// </param>
		/// <param name="name">
		/// varchar(64)类型
		/// 文件柜名称
		/// </param>
		/// <param name="desc">
		/// varchar(255)类型
		/// 文件柜说明
		/// </param>
		/// <param name="maxSize">
		/// bigint类型
		/// 文件柜最大字节数
		/// </param>
		/// <param name="guestPermit">
		/// tinyint类型
		/// 访客状态 0 允许访问 1 不允许访问
		/// </param>
		/// <param name="guestPwd">
		/// varchar(64)类型
		/// 访客访问是否需要密码 NULL 不需要 其他 需要
		/// </param>
		/// <param name="guestAccess">
		/// tinyint类型
		/// 是否允许访客访问 0 允许 1 不允许
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsFileboxUpdate(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid id, 
		[SqlParameter(64)]String name, 
		[SqlParameter(255)]String desc, 
		System.Data.SqlTypes.SqlInt64 maxSize, 
		Int32 guestPermit, 
		[SqlParameter(64)]String guestPwd, 
		Int32 guestAccess)
		{
            // maxSize is a SqlInt64 here, unlike the Int64 of the insert, so callers may pass
            // SqlInt64.Null. What the procedure does with that value is decided on the server.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc, maxSize, guestPermit, guestPwd, guestAccess);
			
			if(tran != null)
				cmd.Transaction = tran;

			cmd.ExecuteNonQuery();
		}
        #endregion		// McRsFileboxUpdate

        #region McRsFileboxUpdate
        /// <summary>
        /// McRsFileboxUpdate的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
        /// <param name="id">
        /// uniqueidentifier类型
        /// 文件柜的唯一标识
        /// </param>
        /// <param name="name">
        /// varchar(64)类型
        /// 文件柜名称
        /// </param>
        /// <param name="desc">
        /// varchar(255)类型
        /// 文件柜说明
        /// </param>
        /// <param name="maxSize">
        /// bigint类型
        /// 文件柜最大字节数
        /// </param>
        /// <param name="guestPermit">
        /// tinyint类型
        /// 访客状态 0 允许访问 1 不允许访问
        /// </param>
        /// <param name="guestPwd">
        /// varchar(64)类型
        /// 访客访问是否需要密码 NULL 不需要 其他 需要
        /// </param>
        /// <param name="guestAccess">
        /// tinyint类型
        /// 是否允许访客访问 0 允许 1 不允许
        /// </param>
        /// <param name="order">
        /// 顺序
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsFileboxUpdate(
        [NonCommandParameter]SqlConnection connection, 
        [NonCommandParameter]SqlTransaction tran,
        Guid id, 
        [SqlParameter(64)]String name, 
        [SqlParameter(255)]String desc, 
        System.Data.SqlTypes.SqlInt64 maxSize, 
        Int32 guestPermit, 
        [SqlParameter(64)]String guestPwd, 
        Int32 guestAccess, 
        Int32 order)
        {
            // Same as the update above, with order appended last. Both overloads take maxSize as
            // SqlInt64.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc, maxSize, guestPermit, guestPwd, guestAccess, order);
			
            if(tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }
        #endregion		// McRsFileboxUpdate

		#region McRsFileboxDelete
		/// <summary>
		/// McRsFileboxDelete的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件柜的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsFileboxDelete(
		[NonCommandParameter]SqlConnection connection, 
		Guid id)
		{
            // Only the file box id is sent. No transaction can be attached, so the delete commits
            // on its own.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			// Lets the command run for up to 300 seconds, instead of the default 30, before the
			// client gives up with a timeout exception.
			cmd.CommandTimeout = 300;

            cmd.ExecuteNonQuery();
		}
		#endregion		// McRsFileboxDelete

	    #region McFileboxFolderSelectById
	    /// <summary>
	    /// McFileboxFolderSelectById的SqlCommand生成器方法。
	    /// </summary>
	    /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
	    /// <returns>返回包含执行此命令结果的DataSet</returns>
	    /// <param name="id">
	    /// uniqueidentifier类型
	    /// YFolioFolder 的唯一标识
	    /// </param>
	    [SqlCommandMethod(CommandType.StoredProcedure)]
	    public static DataSet McFileboxFolderSelectById(
	    [NonCommandParameter]SqlConnection connection, 
	    Guid id)
	    {
	        // Any connection state works because Fill opens a closed connection and closes it
	        // afterwards. The table is named McFileboxFolder.
	        SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

	        SqlDataAdapter da = new SqlDataAdapter(cmd);
	        DataSet ds = new DataSet();
	        da.Fill(ds, "McFileboxFolder");
			return ds;
	    }
		#endregion		// McFileboxFolderSelectById

	    #region McFileboxFolderSelectByFbId
	    /// <summary>
	    /// McFileboxFolderSelectByFbId的SqlCommand生成器方法。
	    /// </summary>
	    /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
	    /// <returns>返回包含执行此命令结果的DataSet</returns>
	    /// <param name="fbId">
	    /// uniqueidentifier类型
	    /// 所属文件柜的唯一标识
	    /// </param>
	    [SqlCommandMethod(CommandType.StoredProcedure)]
	    public static DataSet McFileboxFolderSelectByFbId(
	    [NonCommandParameter]SqlConnection connection, 
	    Guid fbId)
	    {
	        // Lists folders by their file box id rather than by folder id. The result shares the
	        // McFileboxFolder table name with the by-id lookup.
	        SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, fbId);

	        SqlDataAdapter da = new SqlDataAdapter(cmd);
	        DataSet ds = new DataSet();
	        da.Fill(ds, "McFileboxFolder");
			return ds;
	    }
		#endregion		// McFileboxFolderSelectByFbId
		
		#region McFileboxFolderInsert
		/// <summary>
		/// McFileboxFolderInsert的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
		/// <param name="fileboxId">
		/// uniqueidentifier类型
		/// 所属文件柜的唯一标识
		/// </param>
		/// <param name="name">
		/// varchar类型
		/// (64)
		/// 文件夹名称
		/// </param>
		/// <param name="parentId">
		/// uniqueidentifier类型
		/// 父文件夹标识，为 '00000000-0000-0000-0000-000000000000' 是根目录文件夹
		/// </param>
		/// <returns>新建文件夹的唯一标识</returns>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McFileboxFolderInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid fileboxId, 
		[SqlParameter(64)]String name, 
		Guid parentId)
		{
            // Three values go over in order: file box id, folder name, parent id. parentId is a
            // plain Guid, so unlike the update below it cannot carry a SQL null.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, fileboxId, name, parentId);
			
			if(tran != null)
				cmd.Transaction = tran;

            // Returns the new folder's id, parsed from the scalar result. Like the other inserts,
            // it throws when the procedure yields no row or a null value.
            return new Guid(cmd.ExecuteScalar().ToString());
		}
		#endregion		// McFileboxFolderInsert
	
		#region McFileboxFolderUpdate
		/// <summary>
		/// McFileboxFolderUpdate的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件夹的唯一标识
		/// </param>
		/// <param name="name">
		/// varchar类型
		/// (64)
		/// 文件夹名称
		/// </param>
		/// <param name="parentId">
		/// uniqueidentifier类型
		/// 父文件夹标识，为 '00000000-0000-0000-0000-000000000000' 是根目录文件夹
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxFolderUpdate(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid id, 
		[SqlParameter(64)]System.Data.SqlTypes.SqlString name, 
		System.Data.SqlTypes.SqlGuid parentId)
		{
            // name and parentId are SqlString and SqlGuid, so either may be passed as its Null
            // value. The insert's String and Guid offer no SqlGuid null.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, parentId);
			
			if(tran != null)
				cmd.Transaction = tran;

			// Requires an open connection. A non-null tran must belong to it and still be active.
			cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxFolderUpdate
	
		#region McFileboxFolderDelete
		/// <summary>
		/// McFileboxFolderDelete的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件夹的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxFolderDelete(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid id)
		{
            // Only the folder id is sent. The transaction is attached next, and the longer timeout
            // after that.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
			
			if(tran != null)
				cmd.Transaction = tran;

			// Raises the limit to 300 seconds from the default 30. This assignment and the
			// transaction one both only configure the command before it runs, so their order does
			// not matter.
			cmd.CommandTimeout = 300;

			// If the command exceeds 300 seconds, the client throws a timeout exception. Any open
			// transaction is left for the caller to roll back.
			cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxFolderDelete
	
		#region McFileboxFileSelectByFdId
		/// <summary>
		/// McFileboxFileSelectByFdId的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <returns>返回包含执行此命令结果的DataSet</returns>
		/// <param name="fdId">
		/// uniqueidentifier类型
		/// 所属文件夹的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McFileboxFileSelectByFdId(
		[NonCommandParameter]SqlConnection connection, 
		Guid fdId)
		{
            // Lists the files by their containing folder id. The table is named McFileboxFile, as
            // in the by-id lookup below.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, fdId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McFileboxFile");
			return ds;
		}
		#endregion		// McFileboxFileSelectByFdId
	
		#region McFileboxFileSelectById
		/// <summary>
		/// McFileboxFileSelectById的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <returns>返回包含执行此命令结果的DataSet</returns>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McFileboxFileSelectById(
		[NonCommandParameter]SqlConnection connection, 
		Guid id)
		{
            // Fetches one file record by its own id into a table with the same name, so the
            // reading code is shared with the folder listing.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McFileboxFile");
			return ds;
		}
		#endregion		// McFileboxFileSelectById
	
		#region McFileboxFileInsert
		/// <summary>
		/// McFileboxFileInsert的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
		/// <param name="folderId">
		/// uniqueidentifier类型
		/// 文件夹的唯一标识
		/// </param>
		/// <param name="name">
		/// varchar类型
		/// (255)
		/// 文件名称
		/// </param>
		/// <param name="size">
		/// bigint类型
		/// 存储文件的总字节数
		/// </param>
		/// <param name="creator">
		/// varchar类型
		/// (64)
		/// 创建者
		/// </param>
		/// <param name="description">
		/// varchar类型
		/// (255)
		/// 说明
		/// </param>
		/// <returns>新建文件的唯一标识</returns>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McFileboxFileInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid fileGroupId, 
		Guid folderId, 
		[SqlParameter(255)]String name, 
		Int64 size, 
		[SqlParameter(64)]String creator, 
		[SqlParameter(255)]String description)
		{
            // Six values go over in signature order. fileGroupId comes first, before folderId, and
            // the existing parameter notes do not list it.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, fileGroupId, folderId, name, size, creator, description);
			
			if(tran != null)
				cmd.Transaction = tran;

			// The new file's id is parsed from the scalar result. It throws NullReferenceException
			// if the procedure returns no row.
			return new Guid(cmd.ExecuteScalar().ToString());
		}
		#endregion		// McFileboxFileInsert
	
		#region McFileboxFileUpdate
		/// <summary>
		/// McFileboxFileUpdate的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件的唯一标识
		/// </param>
		/// <param name="description">
		/// varchar类型
		/// (255)
		/// 说明
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxFileUpdate(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid id,
		[SqlParameter(255)]String description)
		{
            // Only the id and description are sent, so a file's name, size and folder cannot be
            // changed through this method.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, description);
			
			if(tran != null)
				cmd.Transaction = tran;

			cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxFileUpdate
	
		#region McFileboxFileDelete
		/// <summary>
		/// McFileboxFileDelete的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxFileDelete(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid id)
		{
            // Unlike the folder and file box deletes, this one keeps the default command timeout
            // of 30 seconds.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if(tran != null)
				cmd.Transaction = tran;

            // Requires an open connection. No result is read back, so deleting an unknown id is
            // silent.
            cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxFileDelete
	
		#region McFileDataInsert
		/// <summary>
		/// McFileDataInsert的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 存储文件的标识
		/// </param>
		/// <param name="pointer">
		/// varbinary类型
		/// (16)
		/// 输出参数 
		/// 指向存储文件的起始地址
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileDataInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran, 
		Guid id, 
		[SqlParameter(16)]out System.Data.SqlTypes.SqlBinary pointer)
		{
            // An out parameter cannot be read before it is assigned, so it is first set to
            // SqlBinary.Null. That value is what goes to the generator in the pointer's slot.
            pointer = System.Data.SqlTypes.SqlBinary.Null;

            // pointer is passed by value here, so the generator only sees the Null placeholder.
            // The real result comes back through the command's parameter collection, not through
            // this variable.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, pointer);
			
			if(tran != null)
				cmd.Transaction = tran;

			cmd.ExecuteNonQuery();

			// Output values are only filled in once execution finishes, so this read must come
			// after ExecuteNonQuery. The indexer throws IndexOutOfRangeException unless the
			// command has a parameter named @Pointer, and the unboxing cast needs its Value to be
			// a SqlBinary.
			pointer = (System.Data.SqlTypes.SqlBinary)cmd.Parameters["@Pointer"].Value;
		}
		#endregion		// McFileDataInsert
	
		#region McFileDataSelectById
		/// <summary>
		/// McFileDataSelectById的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="id">
		/// uniqueidentifier类型
		/// 文件的唯一标识
		/// </param>
		/// <returns>返回以顺序访问方式读取文件数据的SqlDataReader.</returns>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static SqlDataReader McFileDataSelectById(
		[NonCommandParameter]SqlConnection connection, 
		Guid id)
		{
            // Only the file id is sent, and no transaction can be attached.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

			// SequentialAccess streams large values instead of buffering whole rows. In exchange,
			// columns must be read in ascending order, and bytes already passed cannot be read
			// again. The reader is returned open: the caller must close it, and until then the
			// connection cannot run another command unless multiple active result sets are
			// enabled.
			return cmd.ExecuteReader(CommandBehavior.SequentialAccess);
		}
		#endregion		// McFileDataSelectById

		#region McFileboxGuestSubscribeInsert
		/// <summary>
		/// McFileboxGuestSubscribeInsert的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="userId">
		/// uniqueidentifier类型
		/// 申请的用户的唯一标识
		/// </param>
		/// <param name="fileboxId">
		/// uniqueidentifier类型
		/// 文件柜的唯一标识
		/// </param>
		/// <param name="fileboxName">
		/// varchar(128)类型
		/// 文件柜名称
		/// </param>
		/// <param name="guestPwd">
		/// varchar(64)类型
		/// 访客访问是否需要密码 NULL 不需要 其他 需要
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxGuestSubscribeInsert(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid userId, 
		Guid fileboxId, 
		[SqlParameter(128)]String fileboxName, 
		[SqlParameter(64)]String guestPwd)
		{
            // Four values go over in order: user id, file box id, file box name and guest
            // password. The name travels with the subscription itself, not just the file box id.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, fileboxId, fileboxName, guestPwd);
			
			if(tran != null)
				cmd.Transaction = tran;

			// Requires an open connection. Nothing in this method prevents the same user and file
			// box pair from being subscribed twice.
			cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxGuestSubscribeInsert

		#region McFileboxGuestSubscribeDelete
		/// <summary>
		/// McFileboxGuestSubscribeDelete的SqlCommand生成器方法。
		/// </summary>
		/// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
		/// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
		/// <param name="userId">
		/// uniqueidentifier类型
		/// 申请的用户的唯一标识
		/// </param>
		/// <param name="fileboxId">
		/// uniqueidentifier类型
		/// 文件柜的唯一标识
		/// </param>
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McFileboxGuestSubscribeDelete(
		[NonCommandParameter]SqlConnection connection, 
		[NonCommandParameter]SqlTransaction tran,
		Guid userId, 
		Guid fileboxId)
		{
            // Identifies the subscription by the pair of user id and file box id; neither alone is
            // sent.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId, fileboxId);
			
			if(tran != null)
				cmd.Transaction = tran;

			// A pair with no subscription completes silently, because the affected-row count is
			// discarded.
			cmd.ExecuteNonQuery();
		}
		#endregion		// McFileboxGuestSubscribeDelete

        #region McFileboxLogInsert
        /// <summary>
        /// McFileboxLogInsert的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
        /// <param name="ip">varchar类型,(64),请求IP</param>
        /// <param name="operation">int类型,操作代号</param>
        /// <param name="fileId">uniqueidentifier类型,文件或文件夹的唯一标识,无值时为“00000000-0000-0000-0000-000000000000”</param>
        /// <param name="description">操作描述</param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McFileboxLogInsert(
        [NonCommandParameter]SqlConnection connection,
        [NonCommandParameter]SqlTransaction tran,
        [SqlParameter(64)]string ip,
        Int32 operation,
        Guid fileId,
        [SqlParameter(200)]System.Data.SqlTypes.SqlString description)
        {
            // Four values go over in order: ip, operation, fileId and description. description is
            // a SqlString, so SqlString.Null can be passed when there is nothing to say.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ip, operation, fileId, description);
            // Lets the log row be written inside the caller's transaction, so it commits or rolls
            // back together with the change it records.
            if (tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }
        #endregion		// McFileboxLogInsert

        #region McFileboxLogSelectPage
        /// <summary>
        /// McFileboxLogSelectPage的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="page">int类型,页码</param>
        /// <param name="pageSize">int类型,每页的记录数</param>
        /// <param name="subQuery">varchar类型,(255),查询条件</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McFileboxLogSelectPage(
        [NonCommandParameter]SqlConnection connection,
        Int32 page,
        Int32 pageSize,
        [SqlParameter(255)]String subQuery)
        {
            // page and pageSize are passed as given, with subQuery last. How they pick rows is up
            // to the procedure; this code does no range checks on them.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, page, pageSize, subQuery);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            // Fill manages the connection state, and a result with no rows still comes back as a
            // table named McFileboxLog.
            da.Fill(ds, "McFileboxLog");
            return ds;
        }
        #endregion		// McFileboxLogSelectPage

        /// <summary>
        /// Returns every column of dbo.McFileboxLog for the rows matching a caller-written
        /// condition, as an open reader.
        /// </summary>
        public static SqlDataReader McFileboxLogSelectAll(SqlConnection connection, string subQuery)
        {
            // subQuery is appended after WHERE exactly as given, so it must be a complete SQL
            // condition. An empty string leaves nothing after WHERE, and the server rejects the
            // statement.
            string queryCmdText = "SELECT * FROM dbo.McFileboxLog WHERE " + subQuery;
            // No transaction is attached and no timeout is set, so the default 30 seconds applies.
            // A connection with a pending local transaction rejects this command.
            SqlCommand cmd = new SqlCommand(queryCmdText, connection);
            // Needs an open connection. The reader is returned open, closing it is the caller's
            // job, and the connection stays busy until then.
            return cmd.ExecuteReader();
        }

        #region McRsMailboxSelectByOwner
        /// <summary>
        /// McRsMailboxSelectByOwner的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="ownerId">
        /// uniqueidentifier类型
        /// 邮箱主人的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsMailboxSelectByOwner(
        [NonCommandParameter]SqlConnection connection,
        Guid ownerId)
        {
            // Mail box lookups follow the file box pattern. Rows land in a table named
            // McRsMailbox, and a closed connection is accepted.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsMailbox");
            return ds;
        }
        #endregion		// McRsMailboxSelectByOwner

        #region McRsMailboxSelectByUser
        /// <summary>
        /// McRsMailboxSelectByUser的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="userId">
        /// uniqueidentifier类型
        /// 用户的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsMailboxSelectByUser(
        [NonCommandParameter]SqlConnection connection,
        Guid userId)
        {
            // Only the user id is sent. The rows come back under the same McRsMailbox table name
            // as the lookup by owner.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsMailbox");
            return ds;
        }
        #endregion		// McRsMailboxSelectByUser

        #region McRsMailboxSelectSharedByUser
        /// <summary>
        /// McRsMailboxSelectSharedByUser的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="userId">
        /// uniqueidentifier类型
        /// 用户的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsMailboxSelectSharedByUser(
        [NonCommandParameter]SqlConnection connection,
        Guid userId)
        {
            // Shares both its signature and its table name with the by-user lookup, so only the
            // procedure called tells the two apart.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, userId);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsMailbox");
            return ds;
        }
        #endregion		// McRsMailboxSelectSharedByUser

        #region McRsMailboxSelectById
        /// <summary>
        /// McRsMailboxSelectById的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <returns>返回包含执行此命令结果的DataSet</returns>
        /// <param name="id">
        /// uniqueidentifier类型
        /// 邮箱的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McRsMailboxSelectById(
        [NonCommandParameter]SqlConnection connection,
        Guid id)
        {
            // Fetches by the mail box's own id into the McRsMailbox table, so the same reading
            // code works here as well.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet ds = new DataSet();
            da.Fill(ds, "McRsMailbox");
            return ds;
        }
        #endregion		// McRsMailboxSelectById

        #region McRsMailboxInsert
        /// <summary>
        /// McRsMailboxInsert的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到连接:connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。如果不用，则为Null。</param>
        /// <param name="ownerId">邮箱主人的唯一标识</param>
        /// <param name="name">邮箱名称</param>
        /// <param name="desc">邮箱说明</param>
        /// <param name="resType">邮箱类型</param>
        /// <param name="order">顺序</param>
        /// <returns>新建邮箱的唯一标识</returns>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid McRsMailboxInsert(
        [NonCommandParameter]SqlConnection connection,
        [NonCommandParameter]SqlTransaction tran,
        Guid ownerId,
        [SqlParameter(64)]String name,
        [SqlParameter(255)]String desc,
        Int32 resType,
        Int32 order)
        {
            // Five values go over in order, ending with order. Unlike the file box insert, there
            // is no overload without order.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, ownerId, name, desc, resType, order);

            if(tran != null)
                cmd.Transaction = tran;

            // Returns the new mail box id, parsed from the first column of the first row. It
            // throws on no row or a null value, as the other inserts do.
            return new Guid(cmd.ExecuteScalar().ToString());
        }
        #endregion		// McRsMailboxInsert

        #region McRsMailboxUpdate
        /// <summary>
        /// McRsMailboxUpdate的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
        /// <param name="id">邮箱的唯一标识</param>
        /// <param name="name">邮箱名称</param>
        /// <param name="desc">邮箱说明</param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsMailboxUpdate(
        [NonCommandParameter]SqlConnection connection,
        [NonCommandParameter]SqlTransaction tran,
        Guid id,
        [SqlParameter(64)]String name,
        [SqlParameter(255)]String desc)
        {
            // Only the name and description can change through this overload. The id selects the
            // mail box.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc);

            if(tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }
        #endregion		// McRsMailboxUpdate

        #region McRsMailboxUpdate
        /// <summary>
        /// McRsMailboxUpdate的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="tran">执行此命令用到SqlTransaction。Null则不用。</param>
        /// <param name="id">邮箱的唯一标识</param>
        /// <param name="name">邮箱名称</param>
        /// <param name="desc">邮箱说明</param>
        /// <param name="order">顺序</param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsMailboxUpdate(
        [NonCommandParameter]SqlConnection connection,
        [NonCommandParameter]SqlTransaction tran,
        Guid id,
        [SqlParameter(64)]String name,
        [SqlParameter(255)]String desc,
        Int32 order)
        {
            // Same as the overload above with order appended. The two are told apart by argument
            // count.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id, name, desc, order);

            if(tran != null)
                cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }
        #endregion		// McRsMailboxUpdate

        #region McRsMailboxDelete
        /// <summary>
        /// McRsMailboxDelete的SqlCommand生成器方法。
        /// </summary>
        /// <param name="connection">数据库连接,参数可能用到connection.ConnectionString</param>
        /// <param name="id">
        /// uniqueidentifier类型
        /// 邮箱的唯一标识
        /// </param>
        [SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McRsMailboxDelete(
        [NonCommandParameter]SqlConnection connection,
        Guid id)
        {
            // No transaction can be attached, so the delete runs on its own and cannot be rolled
            // back with other changes.
            SqlCommand cmd = SqlCommandGenerator.GenerateCommand(connection, null, id);

            // Lets the command run for up to 300 seconds, matching the file box and folder
            // deletes, instead of the default 30.
            cmd.CommandTimeout = 300;

            // Requires an open connection. If the time limit is exceeded, the client throws a
            // timeout exception.
            cmd.ExecuteNonQuery();
        }
        #endregion		// McRsMailboxDelete
	}
}
