/*
 * Wraps database calls for files, auto-complete person entries, user folders, access groups and
 * their members, resource access grants, device sync records and auto-responses as static methods
 * that share no state. Most methods build a stored-procedure command by handing their own
 * reflected MethodBase and an argument array to SqlCommandGenerator.GenerateCommand; a few write
 * inline parameterized SQL instead. Readers fill a fresh DataSet under a fixed table name through
 * SqlDataAdapter. Writers optionally enlist the caller's transaction, then run ExecuteNonQuery, or
 * ExecuteScalar parsed into a Guid. The caller owns the connection and any transaction; none is
 * committed, rolled back or disposed here.
 */
namespace TORVINIA.MailCarrier.StgBase
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Data.SqlTypes;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public partial class Mcsp
    {
        /// <summary>
        /// Reads the file rows for one apdId into a new DataSet with a table named ApvFile.
        /// NoInlining matters because MethodBase.GetCurrentMethod inside an inlined body could
        /// report the calling method instead, and that MethodBase is what GenerateCommand receives.
        /// The connection argument is marked NonCommandParameter and is left out of the value
        /// array, which holds only apdId.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet ApvFileSelectByApdId([NonCommandParameter] SqlConnection connection, Guid apdId)
        {
            // SqlDataAdapter.Fill opens a closed connection and closes it again afterwards, but
            // leaves an already open one open, so callers may pass either.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { apdId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "ApvFile");
            return dataSet;
        }
        
        /// <summary>
        /// Deletes one file row by id through the generated procedure command.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void ApvFileDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id });
            // A null tran runs the command with no transaction; ADO.NET throws
            // InvalidOperationException if the connection has a pending local transaction, so
            // callers inside one must pass it. The same check appears in every writer that takes
            // tran.
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Inserts a file row and returns the new id from the first column of the procedure's first
        /// result row. The value array follows the declared order apdId, fileGroupId, name, size,
        /// owner and skips both NonCommandParameter arguments. owner is a SqlString, so callers can
        /// send SqlString.Null.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static Guid ApvFileInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid apdId, Guid fileGroupId, [SqlParameterAttribute(0xff)] string name, long size, SqlString owner)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { apdId, fileGroupId, name, size, owner });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            // ExecuteScalar returns null when no row comes back, and ToString then throws
            // NullReferenceException. A DBNull result becomes an empty string, which makes the
            // Guid constructor throw FormatException. A Guid result round-trips through its
            // hyphenated 36-character text form.
            return new Guid(command.ExecuteScalar().ToString());
        }
        
        /// <summary>
        /// Variant of ApvFileInsert in which the caller supplies fileId, so no id is read back and
        /// the command runs as a non-query; there is no owner argument.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApvFileInsertInline([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid apdId, Guid fileGroupId, Guid fileId, [SqlParameterAttribute(0xff)] string name, long size)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { apdId, fileGroupId, fileId, name, size });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Asks the procedure for the last number used for a document code in a given year and
        /// hands it back through lastNumber. There is no transaction parameter, so the call always
        /// runs outside any caller transaction.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApvDocumentCodeGetLastNumber([NonCommandParameter] SqlConnection connection, int year, [SqlParameterAttribute(20)] string code, [SqlParameterAttribute(10)] out string lastNumber)
        {
            // An out parameter must be assigned before it can be read, and its value goes into the
            // array below, so "001" is what the command receives as the parameter's starting
            // value.
            lastNumber = "001";
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { year, code, lastNumber });
            command.ExecuteNonQuery();
            // The result is read from the command's @LastNumber parameter after execution. The
            // direct cast throws InvalidCastException if the procedure leaves that value as
            // DBNull.
            lastNumber = (string) command.Parameters["@LastNumber"].Value;
        }
        
        /// <summary>
        /// Stores an auto-complete person entry for userId, with personXml passed as a SqlString,
        /// and returns the new id. Guid parsing fails on a null or DBNull scalar exactly as in
        /// ApvFileInsert.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static Guid ApvAutoCmplPersonStepInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, SqlString personXml, [SqlParameterAttribute(20)] string code, DateTime createTime)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId, personXml, code, createTime });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            return new Guid(command.ExecuteScalar().ToString());
        }
        
        /// <summary>
        /// Same shape as ApvAutoCmplPersonStepInsert, except that a name argument declared with
        /// SqlParameterAttribute(0xff) replaces code, which is declared with 20. Each variant
        /// passes its own MethodBase, so the two give separate commands.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid ApvAutoCmplPersonStepInsert2([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, SqlString personXml, [SqlParameterAttribute(0xff)] string name, DateTime createTime)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId, personXml, name, createTime });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            return new Guid(command.ExecuteScalar().ToString());
        }
        
        /// <summary>
        /// Loads every auto-complete entry of one user into a table named ApvAutoCmplPersonStep,
        /// the same name ApvAutoCmplPersonStepSelectById uses, so code that reads by table name
        /// works with either.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet ApvAutoCmplPersonStepSelectByUserId([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "ApvAutoCmplPersonStep");
            return dataSet;
        }
        
        /// <summary>
        /// Looks up one entry by id. An unknown id shows up as a table with no rows rather than as
        /// an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet ApvAutoCmplPersonStepSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "ApvAutoCmplPersonStep");
            return dataSet;
        }
        
        /// <summary>
        /// Removes every auto-complete entry that belongs to users of one domain. It has no
        /// SqlCommandMethod attribute and builds inline SQL, so it does not go through
        /// GenerateCommand. The T-SQL DELETE ... FROM form joins McDomainUser on du_id and deletes
        /// only ApvAutoCmplPersonStep rows whose user has dm_id equal to dmId; McDomainUser rows
        /// are left in place.
        /// </summary>
        public static void ApvAutoCmplPersonStepDeleteByDomain(SqlConnection connection, SqlTransaction tran, Guid dmId)
        {
            SqlCommand command = new SqlCommand("DELETE dbo.ApvAutoCmplPersonStep FROM dbo.McDomainUser u, dbo.ApvAutoCmplPersonStep ac WHERE u.du_id=ac.du_id AND u.dm_id=@Id", connection);
            // The domain id is bound as a typed UniqueIdentifier parameter instead of being
            // written into the statement text.
            command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
            command.Parameters["@Id"].Value = dmId;
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Creates a folder for domainUserId under parentId and returns the new folder id from the
        /// scalar result. parentId is a plain Guid and so always carries a value, unlike the
        /// SqlGuid parentId of ApvUserFolderUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static Guid ApvUserFolderInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid domainUserId, [SqlParameterAttribute(0x40)] string name, Guid parentId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { domainUserId, name, parentId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            return new Guid(command.ExecuteScalar().ToString());
        }
        
        /// <summary>
        /// name and parentId are SqlString and SqlGuid, so a caller can pass SqlString.Null or
        /// SqlGuid.Null for either one, which a plain Guid cannot hold.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void ApvUserFolderUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(0x40)] SqlString name, SqlGuid parentId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id, name, parentId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApvUserFolderDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            // Only this command in the file lifts the timeout, from the SqlCommand default of 30
            // seconds to 300. It has to be set before ExecuteNonQuery, and a delete still running
            // after 300 seconds is cancelled with a SqlException.
            command.CommandTimeout = 300;
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Loads all folders of one domain user into a table named ApvUserFolder, the table name
        /// ApvUserFolderSelectById also uses.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet ApvUserFolderSelectByUserId([NonCommandParameter] SqlConnection connection, Guid domainUserId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { domainUserId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "ApvUserFolder");
            return dataSet;
        }
        
        /// <summary>
        /// Reads one folder by auf_id with inline SQL rather than a generated procedure call and
        /// returns every column of dbo.ApvUserFolder. Adding a column to that table therefore
        /// changes the schema of the returned DataSet.
        /// </summary>
        public static DataSet ApvUserFolderSelectById(SqlConnection connection, Guid id)
        {
            SqlCommand selectCommand = new SqlCommand("SELECT * FROM dbo.ApvUserFolder WHERE auf_id=@Id", connection);
            selectCommand.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);
            selectCommand.Parameters["@Id"].Value = id;
            SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "ApvUserFolder");
            return dataSet;
        }
        
        /// <summary>
        /// Gets the access flag a user holds on a resource through an output parameter. accessFlag
        /// is zeroed first because an out parameter must be assigned before its value can go into
        /// the array.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McspGetAccessFlag([NonCommandParameter] SqlConnection connection, Guid userId, Guid resId, out int accessFlag)
        {
            accessFlag = 0;
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId, resId, accessFlag });
            command.ExecuteNonQuery();
            // After execution the @AccessFlag value goes through McspUtil.IsNull with 0, unlike
            // the direct cast in ApvDocumentCodeGetLastNumber.
            accessFlag = McspUtil.IsNull(command.Parameters["@AccessFlag"].Value, 0);
        }
        
        /// <summary>
        /// Lists the users with access to resId into a table named AccessUser.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McspGetAccessUser([NonCommandParameter] SqlConnection connection, Guid resId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { resId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "AccessUser");
            return dataSet;
        }
        
        /// <summary>
        /// The three McAccessGroup selects filter by domain, by group id and by user, and all of
        /// them load into a table named McAccessGroup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAccessGroupSelectByDomain([NonCommandParameter] SqlConnection connection, Guid domainId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { domainId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAccessGroup");
            return dataSet;
        }
        
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McAccessGroupSelectById([NonCommandParameter] SqlConnection connection, Guid id)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAccessGroup");
            return dataSet;
        }
        
        /// <summary>
        /// A user who belongs to no group gets a table with zero rows, not an exception.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McAccessGroupSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAccessGroup");
            return dataSet;
        }
        
        /// <summary>
        /// Reports whether userId belongs to a group named groupName by joining McAccessGroup with
        /// McAccessGroupUser on ag_id. Only groups the user is a member of are matched, so a group
        /// with that name which the user is not in gives false.
        /// </summary>
        public static bool McAccessGroupExist(SqlConnection connection, Guid userId, string groupName)
        {
            SqlCommand selectCommand = new SqlCommand("SELECT ag_id=a.ag_id FROM dbo.McAccessGroup a, dbo.McAccessGroupUser b WHERE a.ag_id=b.ag_id AND b.du_id=@UserId AND ag_name=@GroupName", connection);
            selectCommand.Parameters.Add("@UserId", SqlDbType.UniqueIdentifier);
            // NVarChar is added without a size, so ADO.NET takes the size from the value when the
            // command runs.
            selectCommand.Parameters.Add("@GroupName", SqlDbType.NVarChar);
            selectCommand.Parameters["@UserId"].Value = userId;
            selectCommand.Parameters["@GroupName"].Value = groupName;
            SqlDataAdapter adapter = new SqlDataAdapter(selectCommand);
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAccessGroup");
            // Tables[0] is the McAccessGroup table just filled, the only table in this new
            // DataSet. The row count is compared with zero, so two matching rows still give true.
            return (dataSet.Tables[0].Rows.Count > 0);
        }
        
        /// <summary>
        /// Creates a group in domainId and returns its new id from the scalar result, with the same
        /// failures on a null or DBNull result as ApvFileInsert.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static Guid McAccessGroupInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid domainId, [SqlParameterAttribute(0x40)] string name, [SqlParameterAttribute(0xff)] string desc)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { domainId, name, desc });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            return new Guid(command.ExecuteScalar().ToString());
        }
        
        /// <summary>
        /// Unlike McAccessGroupInsert, the caller passes agId, so nothing is read back and the
        /// command runs as a non-query.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAccessGroupInsertByOrgz([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid domainId, Guid agId, [SqlParameterAttribute(0x40)] string name, [SqlParameterAttribute(0xff)] string desc)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { domainId, agId, name, desc });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McAccessGroupDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// name is a plain string while desc is a SqlString, so only the description can be sent as
        /// SqlString.Null.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McAccessGroupUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(0x40)] string name, [SqlParameterAttribute(0xff)] SqlString desc)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id, name, desc });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Adds a user to a group. The insert and McAccessGroupUserDelete take the same pair,
        /// groupId then userId, in the same order.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAccessGroupUserInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupId, Guid userId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { groupId, userId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McAccessGroupUserDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupId, Guid userId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { groupId, userId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Although it lists the members of a group, it fills a table named McDomainUser, and
        /// callers must look it up under that name. domainId is passed along with groupId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McAccessGroupUserSelectByGroup([NonCommandParameter] SqlConnection connection, Guid groupId, Guid domainId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { groupId, domainId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McDomainUser");
            return dataSet;
        }
        
        /// <summary>
        /// Grants a group an accessFlag on a resource. McResourceDomainUserInsert does the same for
        /// a single user, and each has a delete that takes the same two ids without the flag.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McResourceAccessGroupInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupId, Guid resourceId, int accessFlag)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { groupId, resourceId, accessFlag });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McResourceAccessGroupDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid groupId, Guid resourceId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { groupId, resourceId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Per-user counterpart of McResourceAccessGroupInsert, taking userId in place of groupId.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McResourceDomainUserInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, Guid resourceId, int accessFlag)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId, resourceId, accessFlag });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void McResourceDomainUserDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid userId, Guid resourceId)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId, resourceId });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Grants are read back per resource: group grants into McResourceAccessGroup here, user
        /// grants into McResourceDomainUser below.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McResourceAccessGroupSelectByResource([NonCommandParameter] SqlConnection connection, Guid resourceId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { resourceId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McResourceAccessGroup");
            return dataSet;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static DataSet McResourceDomainUserSelectByResource([NonCommandParameter] SqlConnection connection, Guid resourceId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { resourceId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McResourceDomainUser");
            return dataSet;
        }
        
        /// <summary>
        /// Records a sync entry for a folder on a server. Though it carries the SqlCommandMethod
        /// attribute, it writes an inline INSERT instead of calling GenerateCommand, and it takes
        /// no transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void AsSyncInsert([NonCommandParameter] SqlConnection connection, Guid folderId, Guid serverId, int command, int type)
        {
            // as_applytime comes from GETUTCDATE on the server, so the time is UTC by the database
            // clock, not the caller's.
            SqlCommand insertCommand = new SqlCommand("INSERT INTO dbo.AsSync(as_folderid, as_serverid, as_command, as_type, as_applytime) VALUES (@FolderId, @ServerId, @Command, @Type, GETUTCDATE())", connection);
            insertCommand.Parameters.Add("@FolderId", SqlDbType.UniqueIdentifier);
            insertCommand.Parameters.Add("@ServerId", SqlDbType.UniqueIdentifier);
            insertCommand.Parameters.Add("@Command", SqlDbType.Int);
            insertCommand.Parameters.Add("@Type", SqlDbType.Int);
            insertCommand.Parameters["@FolderId"].Value = folderId;
            insertCommand.Parameters["@ServerId"].Value = serverId;
            insertCommand.Parameters["@Command"].Value = command;
            insertCommand.Parameters["@Type"].Value = type;
            insertCommand.ExecuteNonQuery();
        }
        
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet AsSyncKeyCacheSelectDevice([NonCommandParameter] SqlConnection connection)
        {
            // The procedure takes no arguments, so an empty value array is passed.
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[0]));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "AsSyncKeyCache");
            return dataSet;
        }
        
        /// <summary>
        /// Loads the cached key entries of one user into a table named AsSyncKeyCache, the same
        /// name the unfiltered select uses.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet AsSyncKeyCacheSelectDeviceByUser([NonCommandParameter] SqlConnection connection, Guid duid)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { duid }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "AsSyncKeyCache");
            return dataSet;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void AsSyncKeyCacheDelete([NonCommandParameter] SqlConnection connection, Guid duid, [SqlParameterAttribute(100)] string deviceId)
        {
            // The generated command runs at once with no transaction. On a connection with a
            // pending local transaction, ADO.NET throws InvalidOperationException.
            SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { duid, deviceId }).ExecuteNonQuery();
        }
        
        /// <summary>
        /// Reads the stored details for one device id into a table named AsDeviceInfo.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet AsDeviceInfoSelect([NonCommandParameter] SqlConnection connection, [SqlParameterAttribute(100)] string deviceId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { deviceId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "AsDeviceInfo");
            return dataSet;
        }
        
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void AsDeviceInfoSetRemoteWipe([NonCommandParameter] SqlConnection connection, [SqlParameterAttribute(100)] string deviceId, int remoteWipe)
        {
            // remoteWipe is sent for deviceId as given, outside any transaction.
            SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { deviceId, remoteWipe }).ExecuteNonQuery();
        }
        
        /// <summary>
        /// Stores device details. Each string argument has its own SqlParameterAttribute value
        /// (100, 100, 20, 100, 50, 50, 50), and the seven values follow declaration order after the
        /// two NonCommandParameter arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining), SqlCommandMethod(CommandType.StoredProcedure)]
        public static void AsDeviceInfoInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, [SqlParameterAttribute(100)] string deviceId, [SqlParameterAttribute(100)] string deviceModel, [SqlParameterAttribute(20)] string deviceIMEI, [SqlParameterAttribute(100)] string deviceName, [SqlParameterAttribute(50)] string deviceOS, [SqlParameterAttribute(50)] string deviceOSLang, [SqlParameterAttribute(50)] string phoneNumber)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { deviceId, deviceModel, deviceIMEI, deviceName, deviceOS, deviceOSLang, phoneNumber });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
        
        /// <summary>
        /// Loads one user's auto-response settings into a table named McAutoResponse.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static DataSet McAutoResponseSelectByUser([NonCommandParameter] SqlConnection connection, Guid userId)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { userId }));
            DataSet dataSet = new DataSet();
            adapter.Fill(dataSet, "McAutoResponse");
            return dataSet;
        }
        
        /// <summary>
        /// Saves an auto-response under a caller-supplied id, so nothing is read back. The nine
        /// values follow declaration order from id to applyWeek, and msg is the only string
        /// argument without a SqlParameterAttribute.
        /// </summary>
        [SqlCommandMethod(CommandType.StoredProcedure), MethodImpl(MethodImplOptions.NoInlining)]
        public static void McAutoResponseInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(0xff)] string subject, string msg, int applyType, DateTime applyStartDate, DateTime applyEndDate, DateTime applyStartWeek, DateTime applyEndWeek, int applyWeek)
        {
            SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, (MethodBase) MethodBase.GetCurrentMethod(), new object[] { id, subject, msg, applyType, applyStartDate, applyEndDate, applyStartWeek, applyEndWeek, applyWeek });
            if (tran != null)
            {
                command.Transaction = tran;
            }
            command.ExecuteNonQuery();
        }
    }
}
