using System;

namespace TORVINIA.MailCarrier.WebSDK.Mail {
	/// <summary>
	/// A recipient of a message: display name and mail address.
	/// </summary>
	public class Recipient {
		private string _name;
		private string _address;

		public Recipient(string name, string address) {
			_name = name;
			_address = address;
		}

		public string Name {
			get { return _name; }
		}

		public string Address {
			get { return _address; }
		}
	}
}
