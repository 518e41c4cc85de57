namespace TORVINIA.MailCarrier.StgBase
{
	using System;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.SqlTypes;
	using System.Runtime.CompilerServices;
	using Microsoft.SqlServer.Server;

	/// <summary>
	///Mcsp 
	/// </summary>
	public partial class Mcsp
	{
		public const string SA_ACCOUNT = "sa";		
		public const string DEFAULT_SMTPS_ID = "635EC8F7-7E34-4AD2-8D0C-C2D2737C244B";
		public const string DEFAULT_SPAMOUT_CORPUS = "8484AECE-E369-4753-84BD-7ED8F4B18EED";		
		public const string SPAMOUT_HAMSPAM_COUNT = "--------hnjhsbfhfhsbfhv_hamspam----";

		public const string MAILBOX_INBOX = "mcInbox";
		public const string MAILBOX_SENT = "mcSent";
		public const string MAILBOX_TEMP = "mcTemp";
		public const string MAILBOX_TRASH = "mcTrash";
		public const string MAILBOX_SPAM = "mcSpam";

		#region 审批文档处理 

		/// <summary>
		/// Select one ApvDocument.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvDocumentSelectById([NonCommandParameter] SqlConnection connection, Guid id)
		{
			// SqlCommandGenerator builds the stored procedure call from this method's own
			// signature. NoInlining keeps the method as a real frame of its own, so renaming a
			// parameter or reordering the arguments here changes the call sent to SQL Server.
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet dataSetResults = new DataSet();
			// Fill names the first result set "ApvDocument". Any further result sets from the
			// procedure are added as "ApvDocument1", "ApvDocument2" and so on, so callers index
			// those by the generated names.
			dataAdapter.Fill(dataSetResults, "ApvDocument");
			return dataSetResults;
		}

		/// <summary>
		/// Select one page of the ApvDocument.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Input @DomainId parameter.</param>
		/// <param name="userId">Input @UserId parameter.</param>
		/// <param name="page">Input @Page parameter.</param>
		/// <param name="pageSize">Input @PageSize parameter.</param>
		/// <param name="subQuery">Input @SubQuery parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvDocumentSelectPage([NonCommandParameter] SqlConnection connection, Guid domainId, [SqlParameterAttribute(64)] SqlString userId, int page, int pageSize, [SqlParameterAttribute(1000)] SqlString subQuery)
		{
			// userId is limited to 64 characters and subQuery to 1000 characters by
			// SqlParameterAttribute. These sizes must stay in step with the procedure's parameter
			// declarations.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, domainId, userId, page, pageSize, subQuery);
			// The default command timeout is 30 seconds. Paging with a caller-supplied sub-query
			// can run far longer, so this one command is allowed 180 seconds before SqlException
			// reports a timeout.
			command.CommandTimeout = 180; //180 seconds!
			
			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvDocument");
			return dataSetResults;
		}
		
		/// <summary>
		/// 所有未取得处理人文档
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Input @DomainId parameter.</param>
		/// <param name="userId">Input @UserId parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvDocumentGetPersonCount([NonCommandParameter] SqlConnection connection, Guid domainId, [SqlParameterAttribute(64)] SqlString userId)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId, userId));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvDocument");
			return dataSetResults;
		}
		
		/// <summary>
		/// Inserts a new row in the ApvDocument table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="domainId">Input @DomainId parameter.</param>
		/// <param name="subject">Input @Subject parameter.</param>
		/// <param name="content">Input @Content parameter.</param>
		/// <param name="searchText">Input @SearchText parameter.</param>
		/// <param name="createDate">Input @CreateDate parameter.</param>
		/// <param name="status">Input @Status parameter.</param>
		/// <param name="keepDays">Input @KeepDays parameter.</param>
		/// <param name="code">Input @Code parameter.</param>
		/// <param name="securityLevel">Input @SecurityLevel parameter.</param>
		/// <param name="personXml">Input @PersonXml parameter.</param>
		/// <param name="referee">Input @Referee parameter.</param>
		/// <param name="userId">Input @UserId parameter.</param>
		/// <param name="userName">Input @UserName parameter.</param>
		/// <returns>The Id of the new row.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static Guid ApvDocumentInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid domainId, [SqlParameterAttribute(255)] string subject, SqlString content, SqlString searchText, DateTime createDate, int status, int keepDays, [SqlParameterAttribute(50)] string code, int securityLevel, SqlString personXml, SqlString referee, [SqlParameterAttribute(64)] string userId, [SqlParameterAttribute(64)] string userName)
		{
			// The argument order must match the parameter order in the signature. The connection
			// and tran parameters are marked NonCommandParameter and are left out, so the first
			// value passed is domainId.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, domainId, subject, content, searchText, createDate, status, keepDays, code, securityLevel, personXml, referee, userId, userName);
			// When the connection has a local transaction pending, ADO.NET refuses to run a
			// command whose Transaction is not set to it. Callers inside a transaction must
			// therefore pass it; a null tran is only valid when none is open on the connection.
			if (tran != null)
			{
				command.Transaction = tran;
			}
			// ExecuteScalar returns the first column of the first row, which the procedure is
			// expected to fill with the new Id. If no row comes back, ToString() on null throws
			// NullReferenceException. If the text is not a GUID, the Guid constructor throws
			// FormatException, so a failed insert surfaces as an exception rather than an empty
			// Id.
			return new Guid(command.ExecuteScalar().ToString());
		}

		/// <summary>
		/// Updates a row in the ApvDocument table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="subject">Input @Subject parameter.</param>
		/// <param name="content">Input @Content parameter.</param>
		/// <param name="searchText">Input @SearchText parameter.</param>
		/// <param name="status">Input @Status parameter.</param>
		/// <param name="keepDays">Input @KeepDays parameter.</param>
		/// <param name="code">Input @Code parameter.</param>
		/// <param name="securityLevel">Input @SecurityLevel parameter.</param>
		/// <param name="personXml">Input @PersonXml parameter.</param>
		/// <param name="referee">Input @Referee parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvDocumentUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(255)] string subject, SqlString content, SqlString searchText, int status, int keepDays, [SqlParameterAttribute(50)] string code, int securityLevel, SqlString personXml, SqlString referee)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, subject, content, searchText, status, keepDays, code, securityLevel, personXml, referee);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Deletes a row in the ApvDocument table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvDocumentDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// deletes a row in the ApvDocument  table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvDocumentDeleteForce([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			// This calls a different stored procedure from ApvDocumentDelete, because the name is
			// taken from this method, even though both pass only the id.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Updates a row in the ApvDocument table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="status">Input @Status parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvDocumentReset([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, int status)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, status);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// 更新状态
		/// </summary>
		public static void ApvDocumentUpdateStatus(SqlConnection conn, SqlTransaction tran, Guid id, int status)
		{
			// A plain UPDATE by primary key. If no row has this apd_id, nothing changes and no
			// error is raised.
			string strCmd = "UPDATE dbo.ApvDocument SET apd_status=@status WHERE apd_id=@id";
			SqlCommand cmd = new SqlCommand(strCmd, conn);
			cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@status", SqlDbType.Int);
			cmd.Parameters["@id"].Value = id;
			cmd.Parameters["@status"].Value = status;
			// The transaction is assigned even when it is null. With no transaction open on the
			// connection, null is accepted. With one pending, a null value makes ExecuteNonQuery
			// throw, so callers inside a transaction must pass it.
			cmd.Transaction = tran;
			
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 更新CreateDate字段,这个函数100%是被更糟的设计逼出来的
		/// </summary>
		public static void ApvDocumentCreateDateUpdate(SqlConnection conn, SqlTransaction tran, Guid id, DateTime createDate)
		{
			// Along with the new create date, apd_completestep is set back to 0. Changing only the
			// date through this method always restarts the completed-step count as well.
			string strCmd = "UPDATE dbo.ApvDocument SET apd_createdate=@createdate, apd_completestep=0 WHERE apd_id=@id";
			SqlCommand cmd = new SqlCommand(strCmd, conn);
			cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@createdate", SqlDbType.DateTime);
			cmd.Parameters["@id"].Value = id;
			cmd.Parameters["@createdate"].Value = createDate;
			cmd.Transaction = tran;
			
			cmd.ExecuteNonQuery();
		}

		#endregion

		#region 审批人单据处理

		/// <summary>
		/// Select  ApvPerson by id.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvPersonSelectById([NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvPerson");
			return dataSetResults;
		}

		/// <summary>
		/// Select  ApvPerson by apdId.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="apdId">Input @ApdId parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvPersonSelectByApdId([NonCommandParameter] SqlConnection connection, Guid apdId)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, apdId));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvPerson");
			return dataSetResults;
		}

		/// <summary>
		/// 列出指定ApvDocument为处理人 && 第0步(发文件的人)的SQL
		/// Select a ApvDisplayPersonCount by documentId.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="documentId">Input @DocumentId parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvPersonGetStep0ById([NonCommandParameter] SqlConnection connection, Guid documentId)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, documentId));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvDisplayPersonCount");
			return dataSetResults;
		}

		/// <summary>
		/// 插入
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static Guid ApvPersonInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid apdId, [SqlParameterAttribute(64)] string userId, [SqlParameterAttribute(64)] string name, SqlDateTime decisionDate, int step, int rights, [SqlParameterAttribute(64)] string department = null, string reject = "")
		{
			// department defaults to null and reject defaults to an empty string. Callers that
			// leave them out send those values to the procedure.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, apdId, userId, name, decisionDate, step, rights, department, reject);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			// The new ApvPerson Id is read from the first column of the first returned row. A null
			// or non-GUID result throws, just as in ApvDocumentInsert.
			return new Guid(command.ExecuteScalar().ToString());
		}
       

		/// <summary>
		/// Deletes a row in the ApvPerson  table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
	
		/// <summary>
		/// Resets column values to a fixed date in the row in the ApvPerson  table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonReset([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
				
		/// <summary>
		/// Updates the status of the ApvPerson.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="status">Input @Status parameter.</param>
		/// <param name="reject">Input @Reject parameter.</param>
		/// <param name="decisionDate">Input @DecisionDate parameter.</param>
		/// <param name="completeStep">Output @CompleteStep parameter.</param>
		/// <param name="maxStep">Output @MaxStep parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonStatusUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, int status, SqlString reject, DateTime decisionDate, out int completeStep, out int maxStep)
		{
			// Initialize Out parameters
			completeStep = -1;
			// An out parameter must be assigned before it can be read. The -1 values are also
			// passed below as the initial values of @CompleteStep and @MaxStep.
			maxStep = -1;

			// completeStep and maxStep are passed here only so that the matching output parameters
			// exist on the command. Their -1 values are placeholders that the procedure
			// overwrites.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, status, reject, decisionDate, completeStep, maxStep);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
			
			// Set Out parameters
			completeStep = McspUtil.IsNull(command.Parameters["@CompleteStep"].Value, -1);
			maxStep = McspUtil.IsNull(command.Parameters["@MaxStep"].Value, -1);
		}

		/// <summary>
		/// 更新副本审批人的审批状态
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonStatusUpdate2([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, int status, SqlString reject, DateTime decisionDate, out int completeStep, out int maxStep)
		{
			// Initialize Out parameters
			completeStep = -1;
			maxStep = -1;

			// This has the same signature shape as ApvPersonStatusUpdate, so it passes the same
			// parameters and reads the same two outputs. Only the procedure derived from this
			// method's name differs.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, status, reject, decisionDate, completeStep, maxStep);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
			
			// Set Out parameters
			completeStep = McspUtil.IsNull(command.Parameters["@CompleteStep"].Value, -1);
			maxStep = McspUtil.IsNull(command.Parameters["@MaxStep"].Value, -1);
		}
		
		/// <summary>
		/// Updates the openDate of the ApvPerson.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="openDate">Input @OpenDate parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonOpenDateUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, DateTime openDate)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, openDate);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Updates the readDate of the ApvPerson.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="readDate">Input @ReadDate parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonReadDateUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, DateTime readDate)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, readDate);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}

		/// <summary>
		/// Updates the ParentId of the ApvPerson.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="parentId">Input @ParentId parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonParentUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, SqlGuid parentId)
		{
			// parentId is a SqlGuid, so SqlGuid.Null can be passed to clear the parent.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, parentId);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Deletes the ApvPerson of the given document id.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvPersonDeleteAllByApdId([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Select the ApvAbsentPerson by documentId.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="documentId">Input @DocumentId parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvAbsentPersonSelectByApdId([NonCommandParameter] SqlConnection connection, Guid documentId)
		{
			// A row is listed only when bit 0x4 of the user's du_etcflag is set and the approver's
			// app_rights is 2 or 3. Rows are ordered by step and then by rights, so callers get
			// the approvers in step order.
			SqlCommand command = new SqlCommand("SELECT m.du_userId, a.app_name, a.app_id, a.app_step, a.app_rights FROM McDomainUser m, ApvPerson a WHERE m.du_userId=a.app_userId AND a.apd_id=@DocumentId AND 0x4=0x4&m.du_etcflag AND (a.app_rights=2 OR a.app_rights=3) ORDER BY a.app_step, a.app_rights", connection);
			command.Parameters.Add("@DocumentId", SqlDbType.UniqueIdentifier);
			
			command.Parameters["@DocumentId"].Value = documentId;
			
			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvAbsentPerson");
			return dataSetResults;
		}
		
		/// <summary>
		/// 更新批注
		/// </summary>
		public static void ApvPersonUpdateComment(SqlConnection conn, SqlTransaction tran, Guid id, string comment)
		{
			// The comment is written into app_reject, the column that ApvPersonStatusUpdate fills
			// from its reject argument, so each call replaces the text stored there.
			string strCmd = "UPDATE dbo.ApvPerson SET app_reject=@comment WHERE app_id=@id";
			SqlCommand cmd = new SqlCommand(strCmd, conn);
			cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
			// The parameter is typed as SqlDbType.Text, so the value is sent as the legacy text
			// type whatever the column's declared type.
			cmd.Parameters.Add("@comment", SqlDbType.Text);
			cmd.Parameters["@id"].Value = id;
			cmd.Parameters["@comment"].Value = comment;
			cmd.Transaction = tran;
			
			cmd.ExecuteNonQuery();
		}

		/// <summary>
		/// 更新状态
		/// </summary>
		public static void ApvPersonUpdateStatus(SqlConnection conn, SqlTransaction tran, Guid id, int status)
		{
			// Only app_status is set here. Unlike ApvPersonStatusUpdate, no decision date is
			// written and no step outputs are returned.
			string strCmd = "UPDATE dbo.ApvPerson SET app_status=@status WHERE app_id=@id";
			SqlCommand cmd = new SqlCommand(strCmd, conn);
			cmd.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
			cmd.Parameters.Add("@status", SqlDbType.Int);
			cmd.Parameters["@id"].Value = id;
			cmd.Parameters["@status"].Value = status;
			cmd.Transaction = tran;
			
			cmd.ExecuteNonQuery();
		}
		#endregion		

		#region 审批文档模版处理

		/// <summary>
		/// Inserts a new row in the ApvTemplate table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="domainId">Input @DomainId parameter.</param>
		/// <param name="name">Input @Name parameter.</param>
		/// <param name="content">Input @Content parameter.</param>
		/// <param name="remark">Input @Remark parameter.</param>
		/// <param name="category">Input @Category parameter.</param>
		/// <param name="code">Input @Code parameter.</param>
		/// <param name="keepDays">Input @KeepDays parameter.</param>
		/// <param name="referee">Input @Referee parameter.</param>
		/// <param name="apvLine">Input @ApvLine parameter.</param>
		/// <param name="apvLineFlag">Input @ApvLineFlag parameter.</param>
		/// <param name="apvFlag">Input @ApvFlag parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvTemplateInsert([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid domainId, [SqlParameterAttribute(255)] string name, SqlString content, SqlString remark, [SqlParameterAttribute(50)] string code, int keepDays, SqlString referee, SqlString category, SqlString apvLine, int apvLineFlag, int apvFlag)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, domainId, name, content, remark, code, keepDays, referee, category, apvLine, apvLineFlag, apvFlag);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Updates a row in the ApvTemplate table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="name">Input @Name parameter.</param>
		/// <param name="content">Input @Content parameter.</param>
		/// <param name="remark">Input @Remark parameter.</param>
		/// <param name="category">Input @Category parameter.</param>
		/// <param name="code">Input @Code parameter.</param>
		/// <param name="keepDays">Input @KeepDays parameter.</param>
		/// <param name="referee">Input @Referee parameter.</param>
		/// <param name="apvLine">Input @ApvLine parameter.</param>
		/// <param name="apvLineFlag">Input @ApvLineFlag parameter.</param>
		/// <param name="apvFlag">Input @ApvFlag parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvTemplateUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(255)] string name, SqlString content, SqlString remark, [SqlParameterAttribute(50)] string code, int keepDays, SqlString referee, SqlString category, SqlString apvLine, int apvLineFlag, int apvFlag)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, name, content, remark, code, keepDays, referee, category, apvLine, apvLineFlag, apvFlag);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// Deletes a row in the ApvTemplate table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvTemplateDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}
			
		/// <summary>
		/// Select one ApvTemplate.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvTemplateSelectById([NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvTemplate");
			return dataSetResults;
		}
		
		/// <summary>
		/// Select all ApvTemplate.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Domain Id.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvTemplateSelectAll([NonCommandParameter] SqlConnection connection, Guid domainId)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, domainId));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvTemplate");
			return dataSetResults;
		}

		/// <summary>
		/// Select all Category from ApvTemplate(distinct).
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Domain Id.</param>
		public static DataSet ApvTemplateCategorySelectAll([NonCommandParameter] SqlConnection connection, Guid domainId)
		{
			// In SQL Server, apt_category <> '' is already false for NULL, so the IS NOT NULL test
			// excludes nothing more. Together they keep empty and missing categories out of the
			// distinct list.
			SqlCommand command = new SqlCommand("SELECT DISTINCT apt_category FROM ApvTemplate WHERE dm_id=@DomainId AND apt_category <> '' AND apt_category IS NOT NULL", connection);
			command.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);

			command.Parameters["@DomainId"].Value = domainId;

			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvTemplateCategory");
			return dataSetResults;
		}

		/// <summary>
		/// 7.3.1新加的功能,返回公共模版分类
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Domain Id.</param>
		public static DataSet ApvTemplateCategorySelectAllVer731([NonCommandParameter] SqlConnection connection, Guid domainId)
		{
			// Templates whose apt_flag has bit 0x1 set are left out. ISNULL turns a NULL flag into
			// 0, so a template with no flag still counts and its category is returned.
			SqlCommand command = new SqlCommand("SELECT DISTINCT apt_category FROM ApvTemplate WHERE dm_id=@DomainId AND apt_category <> '' AND apt_category IS NOT NULL AND ((ISNULL(apt_flag, 0) & 0x00000001) = 0)", connection);
			command.Parameters.Add("@DomainId", SqlDbType.UniqueIdentifier);

			command.Parameters["@DomainId"].Value = domainId;

			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvTemplateCategory");
			return dataSetResults;
		}

		/// <summary>
		/// 查询指定模版编码是否已经被使用过
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainId">Domain Id.</param>
		/// <param name="templateId">Template Id.</param>
		/// <param name="code">Template code.</param>
		public static bool ApvTemplateExistSameCode(SqlConnection connection, Guid domainId, Guid templateId, string code)
		{
			bool bExistSameCode = false;

			// Guid.Empty marks a template that has not been saved yet, so any row with the same
			// code in the domain is a clash.
			if (templateId == Guid.Empty)
			{
				//新加
				SqlCommand command = new SqlCommand("SELECT * FROM ApvTemplate WHERE apt_code=@code AND dm_id=@dmid", connection);
				// No size is given for the NVarChar parameter, so ADO.NET sizes it from the value
				// on each call. The comparison is done by SQL Server under the column's collation,
				// which decides whether case matters.
				command.Parameters.Add("@code", SqlDbType.NVarChar);
				command.Parameters["@code"].Value = code;
				command.Parameters.Add("@dmid", SqlDbType.UniqueIdentifier);
				command.Parameters["@dmid"].Value = domainId;

				SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
				DataSet dataSetResults = new DataSet();
				dataAdapter.Fill(dataSetResults, "ApvTemplate");

				// Every matching row is fetched only to be counted. Any row count above zero means
				// the code is already taken.
				bExistSameCode = (dataSetResults.Tables[0].Rows.Count > 0);
			}
			else
			{
				//修改
				SqlCommand command = new SqlCommand("SELECT * FROM ApvTemplate WHERE apt_id<>@id AND apt_code=@code AND dm_id=@dmid", connection);
				command.Parameters.Add("@id", SqlDbType.UniqueIdentifier);
				command.Parameters["@id"].Value = templateId;
				command.Parameters.Add("@code", SqlDbType.NVarChar);
				command.Parameters["@code"].Value = code;
				command.Parameters.Add("@dmid", SqlDbType.UniqueIdentifier);
				command.Parameters["@dmid"].Value = domainId;

				SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
				DataSet dataSetResults = new DataSet();
				dataAdapter.Fill(dataSetResults, "ApvTemplate");

				bExistSameCode = (dataSetResults.Tables[0].Rows.Count > 0);
			}

			return bExistSameCode;
		}

		#endregion

		#region 审批签名处理

		/// <summary>
		/// Updates a row in the ApvSignature table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		/// <param name="pointer">Input/Output @Pointer parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvSignatureUpdate([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id, [SqlParameterAttribute(16)] ref SqlBinary pointer)
		{
			// The Pointer parameter is limited to 16 bytes by SqlParameterAttribute(16). Its value
			// goes in as input and is read back after execution.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id, pointer);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
			
			// Pointer is passed by ref. After the procedure runs, its output value replaces the
			// caller's value, so the caller sees what the procedure returned.
			pointer = (SqlBinary)command.Parameters["@Pointer"].Value;
		}
		
		/// <summary>
		/// Select  ApvSignature by id.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainUserId">Input @DomainUserId parameter.</param>
		public static SqlDataReader ApvSignatureSelectImageById(SqlConnection connection, Guid domainUserId)
		{
			SqlCommand command = new SqlCommand("SELECT aps_image FROM dbo.ApvSignature where du_id=@DomainUserId", connection);
			command.Parameters.Add("@DomainUserId", SqlDbType.UniqueIdentifier);

			command.Parameters["@DomainUserId"].Value = domainUserId;

			// The reader is returned still open, and the connection stays busy until the caller
			// closes it. Without MARS, no other command can run on this connection in the
			// meantime.
			return command.ExecuteReader();
		}

		/// <summary>
		/// Select  ApvSignature by id.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="domainUserId">Input @DomainUserId parameter.</param>
		public static DataSet ApvSignatureSelectById(SqlConnection connection, Guid domainUserId)
		{
			SqlCommand command = new SqlCommand("SELECT * FROM dbo.ApvSignature where du_id=@DomainUserId", connection);
			command.Parameters.Add("@DomainUserId", SqlDbType.UniqueIdentifier);

			command.Parameters["@DomainUserId"].Value = domainUserId;

			SqlDataAdapter dataAdapter = new SqlDataAdapter(command);
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvSignature");
			return dataSetResults;
		}

		/// <summary>
		/// Deletes a row in the ApvSignature table.
		/// </summary>
		/// <param name="connection">An open SqlConnection object.</param>
		/// <param name="tran">An in-progress SqlTransaction object.</param>
		/// <param name="id">Input @Id parameter.</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static void ApvSignatureDelete([NonCommandParameter] SqlConnection connection, [NonCommandParameter] SqlTransaction tran, Guid id)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(connection, null, id);
			if (tran != null)
			{
				command.Transaction = tran;
			}
			command.ExecuteNonQuery();
		}

		#endregion

		#region 审批文件处理

		/// <summary>
		/// 获取指定审批文档的附件信息
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethodAttribute(CommandType.StoredProcedure)]
		public static DataSet ApvFileSelectById([NonCommandParameter] SqlConnection connection, Guid id)
		{
			SqlDataAdapter dataAdapter = new SqlDataAdapter(SqlCommandGenerator.GenerateCommand(connection, null, id));
			DataSet dataSetResults = new DataSet();
			dataAdapter.Fill(dataSetResults, "ApvFile");
			return dataSetResults;
		}
		#endregion
	}
}
