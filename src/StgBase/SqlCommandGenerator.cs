using System;
using System.Data;
using System.Data.SqlClient;
namespace TORVINIA.MailCarrier.StgBase
{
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
