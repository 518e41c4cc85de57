namespace TORVINIA.MailCarrier.StgBase
{
	
	using System;
	using System.Data;
	using System.Data.SqlTypes;
	using System.Data.SqlClient;
	using System.Runtime.CompilerServices;
	using TORVINIA.MailCarrier.WebSDK;
	
	
	public partial class Mcsp
	{
		
		#region McRsOrganizationSelectById
		
		/// <summary>
		/// McRsOrganizationSelectById은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : WEB-MAIL2 계정그룹정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McRsOrganizationSelectById(
			[NonCommandParameter] SqlConnection connection,
			Guid id
		)
		{
			// SqlCommandGenerator builds the stored-procedure call from this method's own
			// signature, which is why the method carries NoInlining and the SqlCommandMethod
			// attribute. The values in the object array must follow the order of the
			// non-NonCommandParameter parameters. The null argument is passed as the generator's
			// second parameter.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			// SqlDataAdapter opens the connection if it is closed and closes it again after Fill,
			// so callers may pass either an open or a closed connection. The result table is named
			// after the underlying table, and callers look it up by that name.
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McRsOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McRsOrganizationInsert
		
		/// <summary>
		/// McRsOrganizationInsert은(는) 값을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : WEB-MAIL2 계정그룹정보 추가
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McRsOrganizationInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid ownerId, 
			[SqlParameter(64)] string name,  
			[SqlParameter(255)] string desc 
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { ownerId, name, desc }
			);
			
			// The transaction is attached only when one is given. If the connection already has a
			// transaction open, SqlClient requires every command on it to carry that transaction,
			// so passing null in that case makes execution fail.
			if (tran != null)
			{
				command.Transaction = tran;
			}
			
			// Only the command-bound parameters go to the procedure, and the new id comes back as
			// the first column of the first row. If the procedure returns no row, ExecuteScalar
			// yields null and ToString throws; text that is not a GUID makes the Guid constructor
			// throw.
			return new Guid(command.ExecuteScalar().ToString());
		}
		
		#endregion
		
		#region McRsOrganizationUpdate
		
		/// <summary>
		/// McRsOrganizationUpdate은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : 계정그룹정보 수정
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsOrganizationUpdate(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] string name,  
			[SqlParameter(255)] string desc 
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, name, desc }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}
		
		#endregion
		
		#region McRsOrganizationDelete
		
		/// <summary>
		/// McRsOrganizationDelete은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : 계정그룹정보 삭제
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McRsOrganizationDelete(
			[NonCommandParameter] SqlConnection connection, 
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			// The timeout is 300 seconds, which is five minutes, instead of the 30-second default,
			// leaving time for a delete that may touch many rows. This method accepts no
			// transaction, so it cannot run on a connection that has one open.
			command.CommandTimeout = 300; //5분.
			command.ExecuteNonQuery();
		}
		
		#endregion
		
		#region McOrganizationSelectById
		
		/// <summary>
		/// McOrganizationSelectById은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectById(
			[NonCommandParameter] SqlConnection connection,
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		/// <summary>
		/// This overload does the same select as the one above, but can also join a caller's
		/// transaction. That lets it read rows that transaction has written but not yet committed.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectById(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrganizationSelectByOrId
		
		/// <summary>
		/// McOrganizationSelectByOrId은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectByOrId(
			[NonCommandParameter] SqlConnection connection,
			Guid orId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
			#region McOrganizationSelectByExternal
		
		/// <summary>
		/// McOrganizationSelectByExternal은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectByExternal(
			[NonCommandParameter] SqlConnection connection,
			Guid orId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrganizationSelectChildInfo
		
		/// <summary>
		/// McOrganizationSelectChildInfo은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectChildInfo(
			[NonCommandParameter] SqlConnection connection,
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion

		#region McOrganizationInsert
		
		/// <summary>
		/// McOrganizationInsert은(는) 값을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 추가
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McOrganizationInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid orId, 
			[SqlParameter(64)] string name, 
			int nodeType,
			Guid memberId,
			Guid parentId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId, name, nodeType, memberId, parentId }
			);
			
			if (tran != null)
			{
				command.Transaction = tran;
			}
			
			// An empty scalar result maps to Guid.Empty, which callers can treat as "nothing
			// inserted". A null result, meaning no row came back at all, still throws at ToString,
			// and DBNull turns into an empty string and so also gives Guid.Empty.
			object result = command.ExecuteScalar();
			return (result.ToString() != string.Empty) ? new Guid(result.ToString()) : Guid.Empty;
		}
		
		#endregion
		
		#region McOrganizationInsert4External
		
		/// <summary>
		/// McOrganizationInsert4External은(는) 값을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  조직도 가져오기에서 사용할 OOO정보 추가
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McOrganizationInsert4External(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid orId, 
			[SqlParameter(64)] string name, 
			[SqlParameter(128)] string mailAddr,
			Guid parentId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId, name, mailAddr, parentId }
			);
			
			if (tran != null)
			{
				command.Transaction = tran;
			}
			
			// This follows the same rule as McOrganizationInsert: empty output gives Guid.Empty, a
			// missing row throws, and any other text must parse as a GUID.
			object result = command.ExecuteScalar();
			return (result.ToString() != string.Empty) ? new Guid(result.ToString()) : Guid.Empty;
		}
		
		#endregion
		
		#region McOrganizationDelete
		
		/// <summary>
		/// McOrganizationDelete은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 삭제
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrganizationDelete(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}
		
		#endregion
		
		#region McOrganizationUpdate
		
		/// <summary>
		/// McOrganizationUpdate은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  조직도 OOO수정
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrganizationUpdate(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] SqlString name, 
			SqlGuid parentId
		)
		{
			// SqlString and SqlGuid let a caller pass SqlString.Null or SqlGuid.Null, which is
			// sent to the procedure as a database NULL. What the procedure then does with a NULL
			// name or parent is decided on the database side.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, name, parentId }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}

		#endregion

		#region McOrganizationSelectByOrId2
		
		/// <summary>
		/// McOrganizationSelectByOrId2은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		public static DataSet McOrganizationSelectByOrId2(
			SqlConnection connection,
			Guid orId
		)
		{
			string sql = null;
			
			// Three schema ranges choose the column list: below 725 there is no orz_vieworder,
			// from 725 to 730 orz_vieworder is added, and from 731 orz_extmailaddr is added too.
			// Callers reading by column name must expect whichever set the running schema version
			// supplies. A new column belongs in a new branch, because adding it to an older branch
			// would make the query fail against a database still on that schema.
			if (GlobalConfig.SchemaVersion < 725)
			{
				// Both joins are LEFT OUTER, so nodes with no title or no matching domain user are
				// still returned, carrying nulls in ort_name, ort_vieworder or du_userId. Changing
				// either join to an inner join would drop those nodes from the chart.
				sql = @"SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, ort_name, ort_vieworder, du_userId  
                 FROM (SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, ort_name, ort_vieworder FROM dbo.McOrganization a LEFT OUTER JOIN dbo.McOrgzTitle b  
                    ON a.ort_id=b.ort_id WHERE a.or_id=@OrId) c LEFT OUTER JOIN McDomainUser d  
                ON c.orz_member_id=d.du_id";
			}
			else if (GlobalConfig.SchemaVersion < 731)
			{
				sql = @"SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, orz_vieworder, ort_name, ort_vieworder, du_userId  
                 FROM (SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, orz_vieworder, ort_name, ort_vieworder FROM dbo.McOrganization a LEFT OUTER JOIN dbo.McOrgzTitle b  
                    ON a.ort_id=b.ort_id WHERE a.or_id=@OrId) c LEFT OUTER JOIN McDomainUser d  
                ON c.orz_member_id=d.du_id";
			}
			else
			{
				sql = @"SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, orz_vieworder, orz_extmailaddr, ort_name, ort_vieworder, du_userId
                 FROM (SELECT orz_id, orz_name, orz_type, orz_member_id, orz_parent, orz_vieworder, orz_extmailaddr, ort_name, ort_vieworder FROM dbo.McOrganization a LEFT OUTER JOIN dbo.McOrgzTitle b  
                    ON a.ort_id=b.ort_id WHERE a.or_id=@OrId) c LEFT OUTER JOIN McDomainUser d  
                ON c.orz_member_id=d.du_id";
			}

			SqlCommand command = new SqlCommand(sql, connection);
			command.Parameters.Add("@OrId", SqlDbType.UniqueIdentifier);
			command.Parameters["@OrId"].Value = orId;

			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrganizationSelect4AutoCmpl
		
		/// <summary>
		/// McOrganizationSelect4AutoCmplOld은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 자동완성용 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		public static DataSet McOrganizationSelect4AutoCmplOld(
			SqlConnection connection,
			Guid orId
		)
		{
			// The inner comma join keeps only organisation nodes that have a matching domain user.
			// Nodes with no member therefore never appear, while a node with no title still
			// appears with a null ort_name.
			string sql = @"SELECT du_userId, orz_name, ort_name 
                                 FROM (SELECT du_userId, orz_id, orz_name, ort_id FROM dbo.McDomainUser u, dbo.McOrganization o WHERE u.du_id = o.orz_member_id AND o.or_id=@OrId) AS orz 
                                 LEFT OUTER JOIN dbo.McOrgzTitle b ON orz.ort_id=b.ort_id";

			SqlCommand command = new SqlCommand(sql, connection);
			command.Parameters.Add("@OrId", SqlDbType.UniqueIdentifier);
			command.Parameters["@OrId"].Value = orId;

			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelect4AutoCmpl(
			[NonCommandParameter] SqlConnection connection,
			Guid orId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelect4AutoCmpl2(
			[NonCommandParameter] SqlConnection connection,
			Guid orId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}

		#endregion
		
		#region McOrganizationSelectById2
		
		/// <summary>
		/// McOrganizationSelectById2은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectById2(
			[NonCommandParameter] SqlConnection connection,
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrganizationSelectByParent
		
		/// <summary>
		/// McOrganizationSelectByParent은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OnG정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrganizationSelectByParent(
			[NonCommandParameter] SqlConnection connection,
			Guid parentId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { parentId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrganizationUpdate2
		
		/// <summary>
		/// McOrganizationUpdate2은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  조직도 OOO수정
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrganizationUpdate2(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] string name, 
			Guid ortId
		)
		{
			// SqlInt32.Null is handed to the overload below for the view-order slot, so both
			// overloads call the same four-parameter procedure. This overload sends a NULL view
			// order, and what that does to the stored value is decided by the procedure.
			McOrganizationUpdate2(connection, tran, id, name, ortId, SqlInt32.Null);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrganizationUpdate2(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] string name, 
			Guid ortId,
			SqlInt32 viewOrder
		)
		{
			// Passing SqlInt32.Null here behaves exactly like the three-argument overload above.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, name, ortId, viewOrder }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}
		
		/// <summary>
		/// This is the stored-procedure form of McOrganizationUpdate3. It changes name, mail
		/// address and title, and not the view order. The SQL-text overload further down shares the
		/// name but changes name and view order instead.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrganizationUpdate3(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] string name, 
			[SqlParameter(128)] string mailAddr,
			Guid ortId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, name, mailAddr, ortId }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// McOrganizationUpdateReferer은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  조직도 수정시 Referer 를 업데이트
		/// 
		///   DateTime : 2004/10/04
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		public static void McOrganizationUpdateReferer(
			SqlConnection connection,
			Guid id,
			string referer
		)
		{
			// The text goes through a parameter, never concatenated into the SQL, so quotes inside
			// referer cannot alter the statement. The parameter is capped at 500 characters, and
			// SqlClient truncates longer values to that size rather than raising an error.
			string sql = "UPDATE dbo.McOrganization SET orz_referer=@referer WHERE orz_id = @orzId";

			SqlCommand command = new SqlCommand(sql, connection);
			command.Parameters.Add("@orzId", SqlDbType.UniqueIdentifier);
			command.Parameters.Add("@referer", SqlDbType.NVarChar, 500);

			command.Parameters["@orzId"].Value = id;
			command.Parameters["@referer"].Value = referer;

			command.ExecuteNonQuery();
		}

		/// <summary>
		/// This runs plain parameterised SQL rather than a stored procedure. A null tran is
		/// allowed, because the assignment below simply leaves the command outside any transaction.
		/// </summary>
		public static void McOrganizationUpdate3(
			SqlConnection connection,
			SqlTransaction tran,

			Guid id,
			string name, 
			int viewOrder
		)
		{
			string sql = "UPDATE dbo.McOrganization SET orz_name=@Name, orz_vieworder=@OrzViewOrder WHERE orz_id=@Id";
			
			SqlCommand command = new SqlCommand(sql, connection);
			// No size is given for @Name, so SqlClient infers it from the value's length.
			// Different name lengths can therefore produce different cached plans.
			command.Parameters.Add("@Name", SqlDbType.NVarChar);
			command.Parameters.Add("@OrzViewOrder", SqlDbType.Int);
			command.Parameters.Add("@Id", SqlDbType.UniqueIdentifier);

			command.Parameters["@Name"].Value = name;
			command.Parameters["@OrzViewOrder"].Value = viewOrder;
			command.Parameters["@Id"].Value = id;
			command.Transaction = tran;

			command.ExecuteNonQuery();
		}

		#endregion
		
		
		#region McOrganizationSelectByDuId
		
		/// <summary>
		/// McOrganizationSelectByDuId은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  OOO정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		public static DataSet McOrganizationSelectByDuId(
			[NonCommandParameter] SqlConnection connection,
			Guid duId
		)
		{
			// The outer join on orz_parent returns one row per chart position the user holds, each
			// with the name of its parent part. A position whose parent row does not exist is
			// dropped. Rows are sorted by title order, highest first, and untitled positions sort
			// last, because SQL Server treats NULL as the lowest value in DESC order.
			string sql = @"SELECT a.orz_name as orz_partname, b.orz_name, b.ort_name, b.du_userId
                FROM dbo.McOrganization a, (
                    SELECT orz_name, orz_parent, ort_name, ort_vieworder, u.du_userId
                    FROM dbo.McOrganization a LEFT OUTER JOIN dbo.McOrgzTitle b ON a.ort_id=b.ort_id
                        JOIN McDomainUser u ON a.orz_member_id=u.du_id
                    WHERE orz_member_id=@DuId) b
                WHERE a.orz_id=b.orz_parent
                ORDER BY b.ort_vieworder DESC";

			// This statement declares no @OrId parameter, so @DuId is the only value to bind. The
			// NonCommandParameter attribute on connection has no effect here, since no generator
			// reads this method's signature.
			SqlCommand command = new SqlCommand(sql, connection);
			command.Parameters.Add("@DuId", SqlDbType.UniqueIdentifier);
			command.Parameters["@DuId"].Value = duId;

			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrganization");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrgzTitleSelectByOrId
		
		/// <summary>
		/// McOrgzTitleSelectByOrId은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  직함정보 조회
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McOrgzTitleSelectByOrId(
			[NonCommandParameter] SqlConnection connection,
			Guid orId
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McOrgzTitle");
			
			return dataSet;
		}
		
		#endregion
		
		#region McOrgzTitleInsert
		
		/// <summary>
		/// McOrgzTitleInsert은(는) 값을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  직함정보 추가
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static Guid McOrgzTitleInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid orId, 
			[SqlParameter(64)] string name,  
			int viewOrder
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { orId, name, viewOrder }
			);
			
			if (tran != null)
			{
				command.Transaction = tran;
			}
			
			// Empty output gives Guid.Empty, and any other output must parse as a GUID, or the
			// constructor throws.
			object result = command.ExecuteScalar();
			return (result.ToString() != string.Empty) ? new Guid(result.ToString()) : Guid.Empty;
		}
		
		#endregion
		
		#region McOrgzTitleDelete
		
		/// <summary>
		/// McOrgzTitleDelete은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  직함정보 삭제
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrgzTitleDelete(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}
		
		#endregion
		
		#region McOrgzTitleUpdate
		
		/// <summary>
		/// McOrgzTitleUpdate은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source :  직함정보 수정
		/// 
		///   DateTime : 2003/09/05 15:25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McOrgzTitleUpdate(
			[NonCommandParameter] SqlConnection connection,
			[NonCommandParameter] SqlTransaction tran,
			
			Guid id, 
			[SqlParameter(64)] string name, 
			int viewOrder
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, name, viewOrder }
			);

			if (tran != null)
			{
				command.Transaction = tran;
			}

			command.ExecuteNonQuery();
		}
		
		#endregion
		

		#region McspServerSelectAll
		
		/// <summary>
		/// McspServerSelectAll은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2011-01-25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McspServerSelectAll(
			[NonCommandParameter] SqlConnection connection
		)
		{
			// The empty array means the procedure takes no arguments.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] {  }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServer");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerEventLogSelectPage
		
		/// <summary>
		/// McServerEventLogSelectPage은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///  Source : 서버이벤트로그 테이블에서 지정한 페이지 부분을 반환.
		///   DateTime : 2009-02-07
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerEventLogSelectPage(
			[NonCommandParameter] SqlConnection connection,
			int page,  
			int pageSize,  
			[SqlParameter(255)] string subQuery 
		)
		{
			// page and pageSize pass straight through, and how they map to rows is decided by the
			// procedure. subQuery is limited to 255 characters by its SqlParameter size.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { page, pageSize, subQuery }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerEventLog");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerRealtimeLogSelect
		
		/// <summary>
		/// McServerRealtimeLogSelect은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2009-02-12
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerRealtimeLogSelect(
			[NonCommandParameter] SqlConnection connection,
			SqlGuid serverId,  
			int srId
		)
		{
			// serverId is a SqlGuid, so SqlGuid.Null can be sent to the procedure as a database
			// NULL.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { serverId, srId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerRealtimeLog");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerRealtimeLogSelectTop
		
		/// <summary>
		/// McServerRealtimeLogSelectTop은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///  Source : 서버의 실시간 로그 테이블에서 최근 N 건을 반환
		///   DateTime : 2009-02-07
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerRealtimeLogSelectTop(
			[NonCommandParameter] SqlConnection connection,
			SqlGuid serverId 
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { serverId }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerRealtimeLog");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerUserLockSelectSmtp
		
		/// <summary>
		/// McServerUserLockSelectSmtp은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2011-01-25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerUserLockSelectSmtp(
			[NonCommandParameter] SqlConnection connection
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] {  }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerUserLock");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerUserLockSelectPop3
		
		/// <summary>
		/// McServerUserLockSelectPop3은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2011-01-25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerUserLockSelectPop3(
			[NonCommandParameter] SqlConnection connection
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] {  }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerUserLock");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerUserLockSelectImap
		
		/// <summary>
		/// McServerUserLockSelectImap은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2011-01-25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McServerUserLockSelectImap(
			[NonCommandParameter] SqlConnection connection
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] {  }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McServerUserLock");
			
			return dataSet;
		}
		
		#endregion
		
		#region McServerCmdQueueInsert
		
		/// <summary>
		/// McServerCmdQueueInsert은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		/// 
		///   DateTime : 2011-01-25
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McServerCmdQueueInsert(
			[NonCommandParameter] SqlConnection connection, 
			[NonCommandParameter] SqlTransaction tran,
			
			Guid serverId, 
			[SqlParameter(32)] string cmd,  
			[SqlParameter(200)] string cmdParam 
		)
		{
			// cmd is sized at 32 characters and cmdParam at 200, so longer text must be shortened
			// by the caller before queuing.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { serverId, cmd, cmdParam }
			);
			
			if (tran != null)
			{
				command.Transaction = tran;
			}
			
			command.ExecuteNonQuery();
		}
		
		#endregion
		
		#region McSmtpRSelectAll
		
		/// <summary>
		/// McSmtpRSelectAll은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : SMTP 릴레이 정보 전체를 조회.
		/// 
		///   DateTime : 2003/05/26 20:47
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McSmtpRSelectAll(
			[NonCommandParameter] SqlConnection connection
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McSmtpR");
			
			return dataSet;
		}
		
		#endregion
		
		#region McSmtpRSelectById
		
		/// <summary>
		/// McSmtpRSelectById은(는) DataSet을(를) 반환합니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : 주어진 ID 의 SMTP 릴레이 정보를 조회.
		/// 
		///   DateTime : 2003/05/26 20:47
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static DataSet McSmtpRSelectById(
			[NonCommandParameter] SqlConnection connection,
			Guid id
		)
		{
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id }
			);
			
			SqlDataAdapter adapter = new SqlDataAdapter(command);
			DataSet dataSet = new DataSet();
			adapter.Fill(dataSet, "McSmtpR");
			
			return dataSet;
		}
		
		#endregion
		
		#region McSmtpRUpdate
		
		/// <summary>
		/// McSmtpRUpdate은(는) 값을 반환하지 않습니다.
		/// </summary>
		/// <remarks>
		/// 
		///  Source : SMTP 릴레이 정보를 갱신.
		/// 
		///   DateTime : 2003/05/26 20:47
		/// 
		///  함수를 사용하기 위해서는 다음과 같은 Using 함수가 필요 합니다.
		/// using System;
		/// using System.Data;
		/// using System.Data.SqlClient;
		/// 
		/// </remarks>
		[MethodImpl(MethodImplOptions.NoInlining)]
		[SqlCommandMethod(CommandType.StoredProcedure)]
		public static void McSmtpRUpdate(
			[NonCommandParameter] SqlConnection connection, 
			Guid id, 
			
			[SqlParameter(15)] string ip, 
			int port,
			int reqFlag,
			
			[SqlParameter(15)] string dnsIp1,  
			[SqlParameter(15)] string dnsIp2,  
			
			int listenType,
			string listenAllowIps,
			string listenDenyIps,
			
			int relayType,
			string relayAllowIps,
			string relayDenyIps,
			
			int authType,
			
			int etcFlag
		)
		{
			// The fourteen values must stay in exactly this order, the order of the method's
			// parameters. ip, dnsIp1 and dnsIp2 are sized at 15 characters, which fits a dotted
			// IPv4 address of at most 255.255.255.255. No transaction is taken, so this method
			// cannot run on a connection that has one open.
			SqlCommand command = SqlCommandGenerator.GenerateCommand(
				connection,
				null,
				new object[] { id, ip, port, reqFlag, dnsIp1, dnsIp2, listenType, listenAllowIps, listenDenyIps, relayType, relayAllowIps, relayDenyIps, authType, etcFlag }
			);
			
			command.ExecuteNonQuery();
		}
		
		#endregion
	}
	
}
