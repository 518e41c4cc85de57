using System;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// One recipient handed to AuxMailMaker.To. Note the argument order: address first, then the
	/// display name ("" or null for none).
	/// </summary>
	public class AuxRcpt
	{
		private string _address;
		private string _name;

		public AuxRcpt(string address, string name)
		{
			_address = (address != null) ? address.Trim() : "";
			_name = (name != null) ? name.Trim() : "";
		}

		internal string Address
		{
			get { return _address; }
		}

		internal string Name
		{
			get { return _name; }
		}
	}
}
