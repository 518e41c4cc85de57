// Stand-in for SQL Server, which cannot be had here: a small TDS 7.4 server on 127.0.0.1 that
// speaks what Mono's SqlClient sends (PRELOGIN without encryption, LOGIN7, SQL batches, RPC,
// transaction-manager requests, attention) and hands every request on to PostgreSQL through
// Npgsql. A stored procedure call runs the PostgreSQL function of the same name in schema dbo;
// T-SQL text runs as it is, but for the few rewrites in Rewrite(). It holds no table, procedure
// or answer of its own: those are the product's database (db/) and setup.sql.
//   usage: SqlServer <port> <Npgsql connection string>
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

// Runs setup.sql once against PostgreSQL, then gives each accepted connection its own background
// thread and TdsSession. A session reads one whole message at a time, dispatches it by packet
// type, collects the reply tokens in _out and sends them as one response. All of a session's SQL
// goes through its single PostgreSQL connection and its one open transaction, if any.
int port = int.Parse(args[0]);
string pgConnString = args[1];
using (var setup = new NpgsqlConnection(pgConnString))
{
	setup.Open();
	new NpgsqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "setup.sql")), setup).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SqlServer stand-in listening on 127.0.0.1:{port}");
while (true)
{
	TcpClient client = listener.AcceptTcpClient();
	new Thread(() => new TdsSession(client, pgConnString).Run()) { IsBackground = true }.Start();
}

/// <summary>A parameter of an RPC request: its TDS type info as sent, and its value.</summary>
record RpcParam(string Name, bool Output, byte[] TypeInfo, object? Value);

/// <summary>One client connection, served with one PostgreSQL connection.</summary>
class TdsSession(TcpClient client, string pgConnString)
{
	const byte TokColMetaData = 0x81, TokRow = 0xD1, TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
	const byte TokEnvChange = 0xE3, TokError = 0xAA, TokLoginAck = 0xAD, TokReturnStatus = 0x79, TokReturnValue = 0xAC;
	const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
	// Korean_Wansung_CI_AS: SqlClient sends non-Unicode text (varchar, text) in code page 949.
	static readonly byte[] Collation = { 0x12, 0x04, 0xD0, 0x00, 0x00 };
	static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(949)!;

	readonly NetworkStream _net = client.GetStream();
	NpgsqlConnection _pg = null!;
	NpgsqlTransaction? _tx;
	long _txId;
	int _packetSize = 4096;
	MemoryStream _out = new();

	public void Run()
	{
		try
		{
			using (client)
			{
				while (true)
				{
					var (type, status, data) = ReadMessage();
					// A reset-connection flag here only rolls back the open transaction; SQL
					// Server also resets the session's other state, such as SET options and
					// temporary tables.
					if ((status & 0x18) != 0 && _tx != null)
					{
						_tx.Rollback();
						_tx = null;
					}
					switch (type)
					{
						case 0x12: PreLogin(); break;
						case 0x10: Login(data); break;
						case 0x01: Request(() => Batch(data)); break;
						case 0x03: Request(() => Rpc(data)); break;
						case 0x0E: Request(() => TransactionManager(data)); break;
						// Attention is only answered with a DONE that carries the attention bit.
						// Each request runs to completion before the next message is read, so
						// nothing is cancelled, whereas SQL Server stops the running request.
						case 0x06: Done(TokDone, DoneAttn, 0, 0); break;
						default: throw new InvalidDataException($"packet type {type}");
					}
					Send(0x04);
				}
			}
		}
		catch (EndOfStreamException) { }
		catch (IOException) { }
		finally
		{
			_pg?.Dispose();
		}
	}

	// ---- packets ----

	(byte type, byte status, byte[] data) ReadMessage()
	{
		var data = new MemoryStream();
		byte[] header = new byte[8];
		byte type, status;
		do
		{
			ReadExactly(header);
			type = header[0];
			status = header[1];
			byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
			ReadExactly(body);
			data.Write(body);
		} while ((status & 0x01) == 0);
		return (type, status, data.ToArray());
	}

	void ReadExactly(byte[] buffer)
	{
		int read = 0;
		while (read < buffer.Length)
		{
			int n = _net.Read(buffer, read, buffer.Length - read);
			if (n == 0) throw new EndOfStreamException();
			read += n;
		}
	}

	void Send(byte type)
	{
		byte[] data = _out.ToArray();
		_out = new MemoryStream();
		int offset = 0, packetId = 1;
		do
		{
			int len = Math.Min(_packetSize - 8, data.Length - offset);
			bool last = offset + len == data.Length;
			_net.Write([type, (byte)(last ? 1 : 0), (byte)((len + 8) >> 8), (byte)(len + 8), 0, 0, (byte)packetId++, 0, .. data.AsSpan(offset, len)]);
			offset += len;
		} while (offset < data.Length);
	}

	// ---- login ----

	void PreLogin()
	{
		// VERSION, ENCRYPTION (not supported: the client then logs in in plain text), INSTOPT, MARS.
		byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
		byte[] tokens = { 0, 1, 2, 4 };
		int offset = tokens.Length * 5 + 1;
		for (int i = 0; i < tokens.Length; i++)
		{
			_out.WriteByte(tokens[i]);
			WriteUShortBE(offset);
			WriteUShortBE(options[i].Length);
			offset += options[i].Length;
		}
		_out.WriteByte(0xFF);
		foreach (byte[] option in options) _out.Write(option);
	}

	void Login(byte[] data)
	{
		// Only the requested packet size is read from LOGIN7. The user name, password and database
		// are ignored, so any login succeeds and the database is always reported as master. SQL
		// Server checks the credentials and opens the requested database.
		int requested = BitConverter.ToInt32(data, 8);
		_pg = new NpgsqlConnection(pgConnString);
		_pg.Open();
		EnvChange(1, B_VarChar("master"), B_VarChar("master"));
		EnvChange(7, B_VarByte(Collation), B_VarByte(Array.Empty<byte>()));
		var ack = new MemoryStream();
		ack.WriteByte(1);
		ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
		ack.Write(B_VarChar("Microsoft SQL Server"));
		ack.Write(new byte[] { 16, 0, 0, 0 });
		_out.WriteByte(TokLoginAck);
		WriteUShort((int)ack.Length);
		_out.Write(ack.ToArray());
		if (requested >= 512 && requested <= 32767)
		{
			EnvChange(4, B_VarChar(requested.ToString()), B_VarChar(_packetSize.ToString()));
			_packetSize = requested;
		}
		Done(TokDone, 0, 0, 0);
	}

	// ---- requests ----

	/// <summary>Runs one request; an error becomes an ERROR token, and inside a transaction only
	/// this request's work is undone, as SQL Server undoes only the failed statement.</summary>
	void Request(Action work)
	{
		long start = _out.Length;
		NpgsqlTransaction? tx = _tx;
		tx?.Save("tds_request");
		try
		{
			work();
			if (tx != null && tx == _tx) tx.Release("tds_request");
		}
		catch (Exception ex) when (ex is NpgsqlException || ex is NotSupportedException || ex is InvalidOperationException || ex is FormatException || ex is InvalidCastException)
		{
			_out.SetLength(start);
			if (tx != null && tx == _tx) tx.Rollback("tds_request");
			var pg = ex as PostgresException;
			// Only a PostgreSQL unique violation becomes SQL Server's duplicate-key number 2627.
			// Every other failure is sent as 50000 with class 16, where SQL Server sends the
			// number and class of the actual error.
			Error(pg?.SqlState == "23505" ? 2627 : 50000, pg != null ? pg.MessageText + (pg.Where != null ? " (" + pg.Where + ")" : "") : ex.Message);
		}
	}

	static int SkipAllHeaders(byte[] data) => BitConverter.ToInt32(data, 0);

	void Batch(byte[] data)
	{
		int pos = SkipAllHeaders(data);
		string sql = Encoding.Unicode.GetString(data, pos, data.Length - pos);
		RunText(sql, new List<RpcParam>(), TokDone);
	}

	void Rpc(byte[] data)
	{
		int pos = SkipAllHeaders(data);
		int nameLen = BitConverter.ToUInt16(data, pos);
		pos += 2;
		string name;
		if (nameLen == 0xFFFF)
		{
			int procId = BitConverter.ToUInt16(data, pos);
			pos += 2;
			// Of the well-known procedure ids, only sp_executesql is served here; SQL Server also
			// accepts the others, such as sp_prepare and sp_execute.
			name = procId == 10 ? "sp_executesql" : throw new NotSupportedException($"procedure id {procId}");
		}
		else
		{
			name = Encoding.Unicode.GetString(data, pos, nameLen * 2);
			pos += nameLen * 2;
		}
		pos += 2; // option flags
		var parameters = new List<RpcParam>();
		while (pos < data.Length && data[pos] != 0xFF && data[pos] != 0x80 && data[pos] != 0xFE)
		{
			int len = data[pos++];
			string paramName = Encoding.Unicode.GetString(data, pos, len * 2);
			pos += len * 2;
			bool output = (data[pos++] & 0x01) != 0;
			int typeStart = pos;
			pos = ReadTypeInfo(data, pos);
			byte[] typeInfo = data[typeStart..pos];
			object? value = ReadValue(data, ref pos, typeInfo);
			parameters.Add(new RpcParam(paramName, output, typeInfo, value));
		}
		if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
			RunText((string)parameters[0].Value!, parameters.Skip(2).ToList(), TokDoneProc);
		else
			RunProcedure(Regex.Replace(name, @"^(\[?dbo\]?\.)", "", RegexOptions.IgnoreCase).Trim('[', ']'), parameters);
	}

	void TransactionManager(byte[] data)
	{
		int pos = SkipAllHeaders(data);
		int request = BitConverter.ToUInt16(data, pos);
		byte[] descriptor = BitConverter.GetBytes(_txId);
		switch (request)
		{
			case 5: // begin
				// The isolation level in the begin request is not read, so the transaction starts
				// at PostgreSQL's default level, where SQL Server uses the level the client asked
				// for.
				_tx = _pg.BeginTransaction();
				descriptor = BitConverter.GetBytes(++_txId);
				EnvChange(8, B_VarByte(descriptor), B_VarByte(Array.Empty<byte>()));
				break;
			case 7: // commit
			case 8: // rollback
				NpgsqlTransaction? tx = _tx;
				_tx = null;
				if (request == 7) tx?.Commit(); else tx?.Rollback();
				EnvChange(request == 7 ? (byte)9 : (byte)10, B_VarByte(Array.Empty<byte>()), B_VarByte(descriptor));
				break;
			default:
				// Save, promote and distributed-transaction requests, which SQL Server accepts,
				// end here as an error token.
				throw new NotSupportedException($"transaction request {request}");
		}
		Done(TokDone, 0, 0, 0);
	}

	// ---- PostgreSQL ----

	/// <summary>Calls dbo.name with the parameters by name. OUT/INOUT arguments come back as the
	/// output parameters; a function returning refcursors gives one result set per cursor.</summary>
	void RunProcedure(string name, List<RpcParam> parameters)
	{
		var lookup = new NpgsqlCommand(
			"SELECT p.proname, p.proargnames, p.proargmodes::text[], ARRAY(SELECT format_type(t, NULL) FROM unnest(coalesce(p.proallargtypes, p.proargtypes::oid[])) WITH ORDINALITY u(t, i) ORDER BY i), " +
			"p.prorettype = 'refcursor'::regtype FROM pg_proc p JOIN pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname = 'dbo' AND p.proname = lower($1) ORDER BY p.pronargs", _pg, _tx);
		lookup.Parameters.Add(new NpgsqlParameter { Value = name });
		var inputs = parameters.Select(p => p.Name.TrimStart('@').ToLowerInvariant()).ToList();
		string? proname = null;
		string[] argNames = [], argModes = [], argTypes = [];
		bool cursors = false;
		using (var reader = lookup.ExecuteReader())
		{
			while (reader.Read())
			{
				string[] names = reader.IsDBNull(1) ? [] : reader.GetFieldValue<string[]>(1);
				string[] types = reader.GetFieldValue<string[]>(3);
				string[] modes = reader.IsDBNull(2) ? Enumerable.Repeat("i", types.Length).ToArray() : reader.GetFieldValue<string[]>(2);
				var argNamesLower = names.Where((n, i) => modes[i] != "t").Select(n => n.ToLowerInvariant()).ToList();
				if (inputs.All(argNamesLower.Contains))
				{
					(proname, argNames, argModes, argTypes, cursors) = (reader.GetString(0), names, modes, types, reader.GetBoolean(4));
					break;
				}
			}
		}
		if (proname == null)
			throw new InvalidOperationException($"Could not find stored procedure '{name}' for the parameters {string.Join(", ", inputs)}.");
		var cmd = new NpgsqlCommand { Connection = _pg, Transaction = _tx };
		var args = new List<string>();
		foreach (RpcParam p in parameters)
		{
			int i = Array.FindIndex(argNames, n => n.Equals(p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
			if (argModes[i] == "o") continue;
			cmd.Parameters.Add(ToNpgsql(p.Value, p.TypeInfo));
			args.Add($"\"{argNames[i]}\" => ${cmd.Parameters.Count}::{argTypes[i]}");
		}
		cmd.CommandText = $"SELECT * FROM dbo.\"{proname}\"({string.Join(", ", args)})";
		bool hasOut = argModes.Any(m => m is "o" or "b");
		// Cursors give one result set each: those the function returns, or an OUT refcursor beside
		// the output values (a result set and output parameters from one procedure).
		using NpgsqlTransaction? own = _tx == null && (cursors || argTypes.Contains("refcursor")) ? _pg.BeginTransaction() : null;
		cmd.Transaction = _tx ?? own;
		var cursorNames = new List<string>();
		var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
		using (var reader = cmd.ExecuteReader())
		{
			if (cursors)
				while (reader.Read()) cursorNames.Add(reader.GetString(0));
			else if (hasOut && reader.Read())
				for (int i = 0; i < reader.FieldCount; i++)
					if (reader.GetDataTypeName(i) == "refcursor") cursorNames.Add(reader.GetString(i));
					else values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
			else if (!hasOut && reader.FieldCount > 0 && !(reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void"))
				SendResultSet(reader, TokDoneInProc);
		}
		foreach (string cursor in cursorNames)
		{
			using var fetch = new NpgsqlCommand($"FETCH ALL FROM \"{cursor.Replace("\"", "\"\"")}\"", _pg, cmd.Transaction);
			using var reader = fetch.ExecuteReader();
			SendResultSet(reader, TokDoneInProc);
		}
		own?.Commit();
		ReturnValues(parameters, values);
	}

	void ReturnValues(List<RpcParam> parameters, Dictionary<string, object?> values)
	{
		_out.WriteByte(TokReturnStatus);
		// The return status is always 0, where SQL Server sends the value of the procedure's
		// RETURN statement.
		WriteInt(0);
		for (int i = 0; i < parameters.Count; i++)
		{
			RpcParam p = parameters[i];
			if (!p.Output) continue;
			_out.WriteByte(TokReturnValue);
			WriteUShort(i);
			_out.Write(B_VarChar(p.Name));
			_out.WriteByte(1);
			WriteInt(0);
			WriteUShort(0);
			_out.Write(p.TypeInfo);
			WriteValue(p.TypeInfo, values.TryGetValue(p.Name.TrimStart('@'), out object? v) ? v : p.Value);
		}
		Done(TokDoneProc, 0, 0, 0);
	}

	/// <summary>Runs T-SQL text, with its @parameters, and sends each result set.</summary>
	void RunText(string sql, List<RpcParam> parameters, byte doneToken)
	{
		var cmd = new NpgsqlCommand(Rewrite(sql), _pg, _tx);
		foreach (RpcParam p in parameters)
		{
			NpgsqlParameter np = ToNpgsql(p.Value, p.TypeInfo);
			np.ParameterName = p.Name;
			cmd.Parameters.Add(np);
		}
		using var reader = cmd.ExecuteReader();
		bool inProc = doneToken == TokDoneProc;
		do
		{
			if (reader.FieldCount > 0)
				SendResultSet(reader, inProc ? TokDoneInProc : TokDone, inProc ? (ushort)0 : DoneMore);
		} while (reader.NextResult());
		int affected = reader.RecordsAffected;
		Done(inProc ? TokDoneInProc : TokDone, affected >= 0 ? DoneCount : (ushort)0, 0xC3, Math.Max(affected, 0));
		if (inProc)
			ReturnValues(new List<RpcParam>(), new Dictionary<string, object?>());
	}

	/// <summary>The T-SQL forms that PostgreSQL cannot take, rewritten only as far as this
	/// project's statements need.</summary>
	static string Rewrite(string sql)
	{
		// UPDATETEXT table.column @Pointer @Offset 0 @Bytes (Contact.StoreBinaryData): a call of
		// setup.sql's updatetext, which finds the row by the text pointer, the 16 bytes of the
		// row's uuid primary key that the product's functions hand out.
		Match updateText = Regex.Match(sql, @"^\s*UPDATETEXT\s+([\w.]+)\.(\w+)\s+(\S+)\s+(\S+)\s+(\S+)\s+(\S+)\s*;?\s*$", RegexOptions.IgnoreCase);
		if (updateText.Success)
			return updateText.Result("SELECT FROM updatetext('$1', '$2', $3, $4, $5, $6)");
		// IF EXISTS(q) BEGIN <one statement a line> END, or IF EXISTS(q) <statement> ELSE <statement>
		// (PermitSendEx.SaveConfig, PsConfirmListConfirm/Reject/Cancel, Mcsp.WpuApvNotifyListInsert): q, with
		// one level of parentheses inside, is taken once, before a
		// statement of the block changes it, into the transaction's setting tds.if (a SELECT of no
		// columns sends no result set); each UPDATE/DELETE gets it as the first term of its first
		// WHERE (its own), each INSERT ... VALUES (v) becomes INSERT ... SELECT v WHERE it (NOT it
		// after ELSE).
		Match ifExists = Regex.Match(sql, @"^\s*IF\s+EXISTS\s*(\((?:[^()]|\([^()]*\))*\))\s*(?:BEGIN\s+(.*)\s+END|(.*?)\s+ELSE\s+(.*?))\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (ifExists.Success)
		{
			static string Guard(string statement, string cond) => Regex.IsMatch(statement, @"^\s*INSERT\b", RegexOptions.IgnoreCase)
				? Regex.Replace(statement, @"\bVALUES\s*\((.*)\)\s*$", $"SELECT $1 WHERE {cond}", RegexOptions.IgnoreCase | RegexOptions.Singleline)
				: Regex.Replace(statement, @"\bWHERE\s+(.*?)\s*$", $"WHERE {cond} AND ($1)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			const string cond = "current_setting('tds.if')::boolean";
			var statements = ifExists.Groups[2].Success
				? ifExists.Groups[2].Value.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s => Guard(s, cond))
				: new[] { Guard(ifExists.Groups[3].Value, cond), Guard(ifExists.Groups[4].Value, "NOT " + cond) };
			sql = $"SELECT FROM set_config('tds.if', (EXISTS{ifExists.Groups[1].Value})::text, true);\n" + string.Join(";\n", statements);
		}
		// SELECT TOP n ... -> SELECT ... LIMIT n
		Match top = Regex.Match(sql, @"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase);
		if (top.Success)
			sql = top.Groups[1].Value + sql[top.Length..].TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
		// SELECT a=x, b, c=y.z FROM ... -> SELECT x AS a, b, y.z AS c FROM ... (the first select list)
		Match list = Regex.Match(sql, @"\bSELECT\s+(.*?)\s+FROM\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		if (list.Success)
		{
			string items = string.Join(",", Regex.Split(list.Groups[1].Value, @",(?![^()]*\))").Select(item => Regex.Replace(item, @"^(\s*)(\w+)\s*=(?!=)\s*(.+?)\s*$", "$1$3 AS $2", RegexOptions.Singleline)));
			sql = sql[..list.Groups[1].Index] + items + sql[(list.Groups[1].Index + list.Groups[1].Length)..];
		}
		// 0x80 (an int in hex) -> 128
		sql = Regex.Replace(sql, @"\b0x([0-9A-Fa-f]{1,8})\b", m => Convert.ToInt64(m.Groups[1].Value, 16).ToString());
		// exec proc @a, @b -> SELECT * FROM proc(@a, @b)
		sql = Regex.Replace(sql, @"^\s*exec(?:ute)?\s+([\w.]+)\s*(.*?)\s*;?\s*$", "SELECT * FROM $1($2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		// T-SQL's COUNT is an int.
		sql = Regex.Replace(sql, @"\bCOUNT\s*\(([^()]*)\)", "CAST(COUNT($1) AS int)", RegexOptions.IgnoreCase);
		// LIKE without case, as the collation announced at login (Korean_Wansung_CI_AS); string literals stay.
		sql = Regex.Replace(sql, @"'(?:[^']|'')*'|\bLIKE\b", m => m.Value.StartsWith('\'') ? m.Value : "ILIKE", RegexOptions.IgnoreCase);
		return sql;
	}

	// ---- result sets ----

	void SendResultSet(NpgsqlDataReader reader, byte doneToken, ushort doneStatus = 0)
	{
		int count = reader.FieldCount;
		var typeInfos = new byte[count][];
		_out.WriteByte(TokColMetaData);
		WriteUShort(count);
		for (int i = 0; i < count; i++)
		{
			typeInfos[i] = TypeInfoFor(reader.GetFieldType(i));
			WriteInt(0);
			WriteUShort(0x01 | 0x08); // nullable, updateable unknown
			_out.Write(typeInfos[i]);
			_out.Write(B_VarChar(reader.GetName(i)));
		}
		long rows = 0;
		while (reader.Read())
		{
			_out.WriteByte(TokRow);
			for (int i = 0; i < count; i++)
				WriteValue(typeInfos[i], reader.IsDBNull(i) ? null : reader.GetValue(i));
			rows++;
		}
		Done(doneToken, (ushort)(doneStatus | DoneCount), 0xC1, rows);
	}

	static byte[] TypeInfoFor(Type type)
	{
		if (type == typeof(int)) return new byte[] { 0x26, 4 };
		if (type == typeof(long)) return new byte[] { 0x26, 8 };
		if (type == typeof(short)) return new byte[] { 0x26, 2 };
		if (type == typeof(byte)) return new byte[] { 0x26, 1 };
		if (type == typeof(bool)) return new byte[] { 0x68, 1 };
		if (type == typeof(Guid)) return new byte[] { 0x24, 16 };
		if (type == typeof(double)) return new byte[] { 0x6D, 8 };
		if (type == typeof(float)) return new byte[] { 0x6D, 4 };
		if (type == typeof(DateTime) || type == typeof(DateOnly)) return new byte[] { 0x6F, 8 };
		if (type == typeof(decimal)) return new byte[] { 0x6A, 17, 38, 10 };
		if (type == typeof(byte[])) return new byte[] { 0xA5, 0xFF, 0xFF };
		return [0xE7, 0xFF, 0xFF, .. Collation];
	}

	// ---- TDS types ----

	static int ReadTypeInfo(byte[] d, int pos)
	{
		byte type = d[pos++];
		switch (type)
		{
			case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: return pos + 1;
			case 0x6A: case 0x6C: return pos + 3;
			case 0x28: return pos;
			case 0x29: case 0x2A: case 0x2B: return pos + 1;
			case 0xA5: case 0xAD: return pos + 2;
			case 0xA7: case 0xAF: case 0xE7: case 0xEF: return pos + 7;
			case 0x22: return pos + 4;
			case 0x23: case 0x63: return pos + 9;
			case 0xF1: return pos + 1;
			default:
				if (FixedLength(type) >= 0) return pos;
				throw new NotSupportedException($"TDS type 0x{type:X2}");
		}
	}

	static int FixedLength(byte type) => type switch
	{
		0x1F => 0, 0x30 => 1, 0x32 => 1, 0x34 => 2, 0x38 => 4, 0x3A => 4, 0x3B => 4,
		0x3C => 8, 0x3D => 8, 0x3E => 8, 0x7A => 4, 0x7F => 8, _ => -1
	};

	static bool IsPlp(byte[] typeInfo) => typeInfo[0] == 0xF1 || (typeInfo.Length >= 3 && (typeInfo[0] is 0xA5 or 0xA7 or 0xE7 or 0xAD or 0xAF or 0xEF) && typeInfo[1] == 0xFF && typeInfo[2] == 0xFF);

	static object? ReadValue(byte[] d, ref int pos, byte[] typeInfo)
	{
		byte type = typeInfo[0];
		byte[]? raw;
		int fixedLen = FixedLength(type);
		if (fixedLen >= 0)
		{
			raw = d[pos..(pos + fixedLen)];
			pos += fixedLen;
		}
		else if (IsPlp(typeInfo))
		{
			ulong total = BitConverter.ToUInt64(d, pos);
			pos += 8;
			if (total == ulong.MaxValue) return null;
			var buffer = new MemoryStream();
			for (int chunk; (chunk = BitConverter.ToInt32(d, pos)) != 0; pos += chunk)
			{
				pos += 4;
				buffer.Write(d, pos, chunk);
			}
			pos += 4;
			raw = buffer.ToArray();
		}
		else if (type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
		{
			int len = BitConverter.ToUInt16(d, pos);
			pos += 2;
			if (len == 0xFFFF) return null;
			raw = d[pos..(pos + len)];
			pos += len;
		}
		else if (type is 0x22 or 0x23 or 0x63)
		{
			int len = BitConverter.ToInt32(d, pos);
			pos += 4;
			if (len == -1) return null;
			raw = d[pos..(pos + len)];
			pos += len;
		}
		else
		{
			int len = d[pos++];
			if (len == 0) return null;
			raw = d[pos..(pos + len)];
			pos += len;
		}
		return Decode(typeInfo, raw);
	}

	static readonly DateTime Epoch1900 = new(1900, 1, 1);

	static object? Decode(byte[] typeInfo, byte[] v)
	{
		switch (typeInfo[0])
		{
			case 0x1F: return null;
			case 0x30: case 0x32: case 0x34: case 0x38: case 0x7F: case 0x26:
				return v.Length switch { 1 => (short)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
			case 0x68: return v[0] != 0;
			case 0x24: return new Guid(v);
			case 0x3B: case 0x3E: case 0x6D: return v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
			case 0x3A: case 0x3D: case 0x6F:
				if (v.Length == 4) return Epoch1900.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2));
				return Epoch1900.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
			case 0x3C: case 0x7A: case 0x6E:
				long money = v.Length == 4 ? BitConverter.ToInt32(v) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4);
				return money / 10000m;
			case 0x6A: case 0x6C:
				var magnitude = new System.Numerics.BigInteger(v.AsSpan(1), isUnsigned: true);
				decimal value = (decimal)magnitude / (decimal)Math.Pow(10, typeInfo[3]);
				return v[0] == 1 ? value : -value;
			case 0x28: return new DateTime(1, 1, 1).AddDays(v[0] | v[1] << 8 | v[2] << 16);
			case 0x2A:
			{
				int timeLen = v.Length - 3;
				long time = 0;
				for (int i = timeLen - 1; i >= 0; i--) time = time << 8 | v[i];
				int days = v[timeLen] | v[timeLen + 1] << 8 | v[timeLen + 2] << 16;
				return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - typeInfo[1]));
			}
			case 0xA5: case 0xAD: case 0x22: return v;
			case 0xE7: case 0xEF: case 0x63: case 0xF1: return Encoding.Unicode.GetString(v);
			default: return Ansi.GetString(v);
		}
	}

	static NpgsqlParameter ToNpgsql(object? value, byte[] typeInfo)
	{
		NpgsqlDbType type = typeInfo[0] switch
		{
			0x30 or 0x34 => NpgsqlDbType.Smallint,
			0x38 => NpgsqlDbType.Integer,
			0x7F => NpgsqlDbType.Bigint,
			0x26 => typeInfo[1] switch { 1 or 2 => NpgsqlDbType.Smallint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Bigint },
			0x32 or 0x68 => NpgsqlDbType.Boolean,
			0x24 => NpgsqlDbType.Uuid,
			0x3B => NpgsqlDbType.Real,
			0x3E => NpgsqlDbType.Double,
			0x6D => typeInfo[1] == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double,
			0x3A or 0x3D or 0x6F or 0x2A => NpgsqlDbType.Timestamp,
			0x28 => NpgsqlDbType.Date,
			0x3C or 0x7A or 0x6E or 0x6A or 0x6C => NpgsqlDbType.Numeric,
			0xA5 or 0xAD or 0x22 => NpgsqlDbType.Bytea,
			_ => NpgsqlDbType.Text,
		};
		return new NpgsqlParameter { NpgsqlDbType = type, Value = value ?? DBNull.Value };
	}

	void WriteValue(byte[] typeInfo, object? value)
	{
		byte type = typeInfo[0];
		if (IsPlp(typeInfo))
		{
			if (value == null) { WriteLong(-1); return; }
			byte[] bytes = type == 0xA5 || type == 0xAD ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!);
			WriteLong(bytes.Length);
			if (bytes.Length > 0) { WriteInt(bytes.Length); _out.Write(bytes); }
			WriteInt(0);
			return;
		}
		if (type is 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF)
		{
			if (value == null) { WriteUShort(0xFFFF); return; }
			byte[] bytes = value as byte[] ?? (type is 0xA7 or 0xAF ? Ansi : Encoding.Unicode).GetBytes(Convert.ToString(value)!);
			WriteUShort(bytes.Length);
			_out.Write(bytes);
			return;
		}
		if (value == null) { _out.WriteByte(0); return; }
		byte[] data;
		switch (type)
		{
			case 0x26:
				long n = Convert.ToInt64(value);
				data = typeInfo[1] switch { 1 => new[] { (byte)n }, 2 => BitConverter.GetBytes((short)n), 4 => BitConverter.GetBytes((int)n), _ => BitConverter.GetBytes(n) };
				break;
			case 0x68: data = new[] { Convert.ToBoolean(value) ? (byte)1 : (byte)0 }; break;
			case 0x24: data = (value is Guid g ? g : Guid.Parse(value.ToString()!)).ToByteArray(); break;
			case 0x6D: data = typeInfo[1] == 4 ? BitConverter.GetBytes(Convert.ToSingle(value)) : BitConverter.GetBytes(Convert.ToDouble(value)); break;
			case 0x6F:
			{
				DateTime t = value is DateOnly day ? day.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(value);
				int days = (int)(t.Date - Epoch1900).TotalDays;
				uint ticks = (uint)Math.Round((t - t.Date).TotalMilliseconds * 3 / 10);
				data = [.. BitConverter.GetBytes(days), .. BitConverter.GetBytes(ticks)];
				break;
			}
			case 0x6A: case 0x6C:
			{
				decimal d = Math.Round(Convert.ToDecimal(value), typeInfo[3]);
				var scaled = new System.Numerics.BigInteger(Math.Abs(d) * (decimal)Math.Pow(10, typeInfo[3]));
				byte[] magnitude = new byte[16];
				scaled.TryWriteBytes(magnitude, out _, isUnsigned: true);
				data = [d < 0 ? (byte)0 : (byte)1, .. magnitude];
				break;
			}
			default: throw new NotSupportedException($"TDS type 0x{type:X2} for a value");
		}
		_out.WriteByte((byte)data.Length);
		_out.Write(data);
	}

	// ---- tokens ----

	void Done(byte token, ushort status, ushort curCmd, long count)
	{
		_out.WriteByte(token);
		WriteUShort(status);
		WriteUShort(curCmd);
		WriteLong(count);
	}

	void Error(int number, string message)
	{
		var body = new MemoryStream();
		body.Write(BitConverter.GetBytes(number));
		body.WriteByte(1);
		body.WriteByte(16);
		body.Write(BitConverter.GetBytes((ushort)message.Length));
		body.Write(Encoding.Unicode.GetBytes(message));
		body.Write(B_VarChar("SqlServer"));
		body.Write(B_VarChar(""));
		// The line number is always 1 and the procedure name is empty, where SQL Server names the
		// failing procedure and line.
		body.Write(BitConverter.GetBytes(1));
		_out.WriteByte(TokError);
		WriteUShort((int)body.Length);
		_out.Write(body.ToArray());
		Done(TokDone, DoneError, 0, 0);
	}

	void EnvChange(byte type, byte[] newValue, byte[] oldValue)
	{
		_out.WriteByte(TokEnvChange);
		WriteUShort(1 + newValue.Length + oldValue.Length);
		_out.WriteByte(type);
		_out.Write(newValue);
		_out.Write(oldValue);
	}

	static byte[] B_VarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
	static byte[] B_VarByte(byte[] b) => [(byte)b.Length, .. b];
	void WriteUShort(int v) => _out.Write(BitConverter.GetBytes((ushort)v));
	void WriteUShortBE(int v) { _out.WriteByte((byte)(v >> 8)); _out.WriteByte((byte)v); }
	void WriteInt(int v) => _out.Write(BitConverter.GetBytes(v));
	void WriteLong(long v) => _out.Write(BitConverter.GetBytes(v));
}
