using System;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// One address of a parsed To or Cc header (AuxMailParser.To, AuxMailParser.Cc). Name and
	/// Address are never null: "" where the header gives none.
	/// </summary>
	public class AuxRecipient
	{
		private string _name;
		private string _address;

		internal AuxRecipient(string name, string address)
		{
			_name = (name != null) ? name : "";
			_address = (address != null) ? address : "";
		}

		public string Name
		{
			get { return _name; }
		}

		public string Address
		{
			get { return _address; }
		}
	}
}
