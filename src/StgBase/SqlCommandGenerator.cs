using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Reflection;
namespace TORVINIA.MailCarrier.StgBase
{
	/// <summary>
	/// Builds the SqlCommand of a [SqlCommandMethod] wrapper from the wrapper's own signature.
	/// </summary>
	public static class SqlCommandGenerator
	{
		/// <summary>
		/// Creates the command for method (or, where method is null, for the nearest calling frame that
		/// carries [SqlCommandMethod]): its name is the command text, and each parameter not marked
		/// [NonCommandParameter] becomes "@" + name with the next of values; ref and out parameters are
		/// InputOutput and Output, [SqlParameter(n)] gives the size, and null is sent as DBNull.
		/// </summary>
		public static SqlCommand GenerateCommand(SqlConnection connection, MethodBase method, params object[] values)
		{
			// The walk starts at 1, skipping this method. A caller that lacks the attribute, or
			// that was inlined, leaves no marked frame, so commandAttr is null and the next lines
			// throw.
			if (method == null)
			{
				foreach (StackFrame frame in new StackTrace(1, false).GetFrames())
				{
					method = frame.GetMethod();
					// Stops at the nearest marked frame, so a marked wrapper calling another
					// marked wrapper uses the inner one.
					if (method.IsDefined(typeof(SqlCommandMethodAttribute), false))
						break;
				}
			}
			SqlCommandMethodAttribute commandAttr = (SqlCommandMethodAttribute)Attribute.GetCustomAttribute(method, typeof(SqlCommandMethodAttribute));
			// An empty or null CommandText falls back to the method name.
			SqlCommand command = new SqlCommand(commandAttr.CommandText.Length > 0 ? commandAttr.CommandText : method.Name, connection);
			command.CommandType = commandAttr.CommandType;
			int i = 0;
			foreach (ParameterInfo paramInfo in method.GetParameters())
			{
				if (paramInfo.IsDefined(typeof(NonCommandParameterAttribute), false))
					continue;
				// values are consumed in declaration order. Too few throws
				// IndexOutOfRangeException, and extra values are ignored.
				object value = values[i++];
				// The SQL type is inferred from the value, and null is sent as DBNull.Value.
				SqlParameter param = new SqlParameter("@" + paramInfo.Name, value ?? DBNull.Value);
				// ref and out wrapper variables are not written back. Output values must be read
				// from the parameter after execution.
				if (paramInfo.ParameterType.IsByRef)
					param.Direction = paramInfo.IsOut ? ParameterDirection.Output : ParameterDirection.InputOutput;
				SqlParameterAttribute sizeAttr = (SqlParameterAttribute)Attribute.GetCustomAttribute(paramInfo, typeof(SqlParameterAttribute));
				// Without the attribute, the size is taken from the value.
				if (sizeAttr != null)
					param.Size = sizeAttr.Size;
				command.Parameters.Add(param);
			}
			return command;
		}
	}

	/// <summary>
	/// Gives the size of the SqlParameter that SqlCommandGenerator makes of a method parameter.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class SqlParameterAttribute : Attribute
	{
		private int _size;

		public SqlParameterAttribute(int size)
		{
			_size = size;
		}

		public int Size
		{
			get { return _size; }
		}
	}

	/// <summary>
	/// Indicates that a method parameter should not be added to the generated SqlCommand.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class NonCommandParameterAttribute : Attribute
	{
	}
    
	/// <summary>
	/// Indicates that a member is a SQL stored procedure or user-defined function.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class SqlCommandMethodAttribute : Attribute
	{
		private String _commandText;
		private CommandType _commandType;

		/// <summary>
		/// Initializes a new instance of the SqlCommandMethodAttribute class using the specified command type.
		/// </summary>
		/// <param name="commandType">A System.Data.CommandType value indicating the type of SqlCommand.</param>
		public SqlCommandMethodAttribute(CommandType commandType)
			: this(commandType, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the SqlCommandMethodAttribute class using the specified command type and text.
		/// </summary>
		/// <param name="commandType">A System.Data.CommandType value indicating the type of SqlCommand.</param>
		/// <param name="commandText">The text of the SqlCommand.</param>
		public SqlCommandMethodAttribute(CommandType commandType, String commandText)
		{
			_commandText = commandText;
			_commandType = commandType;
		}

		/// <summary>
		/// Gets or sets the text of the SqlCommand.
		/// </summary>
		/// <returns>
		/// The text of the SqlCommand. The default is an empty string ("").
		/// </returns>
		public String CommandText
		{
			// A null text reads as empty, which GenerateCommand treats the same as no text.
			get { return _commandText == null ? String.Empty : _commandText; }
			set { _commandText = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating how the SqlCommand.CommandText property is to be interpreted.
		/// </summary>
		/// <returns>
		/// One of the System.Data.CommandType values.
		/// </returns>
		public CommandType CommandType
		{
			get { return _commandType; }
			set { _commandType = value; }
		}
	}
}
