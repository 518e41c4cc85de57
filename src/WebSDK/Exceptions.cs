using System;

namespace TORVINIA.MailCarrier.WebSDK
{
	/// <summary>The licence does not allow the call.</summary>
	public class InvalidLicenseException : Exception
	{
		public InvalidLicenseException(string message) : base(message) { }
	}

	/// <summary>An item could not be loaded.</summary>
	public class LoadFailException : Exception
	{
		public LoadFailException(string message) : base(message) { }
	}

	/// <summary>A folder name is empty or not allowed.</summary>
	public class InvalidNameException : Exception
	{
	}

	/// <summary>A folder name is reserved for a system folder.</summary>
	public class ReservedNameException : Exception
	{
	}
}
