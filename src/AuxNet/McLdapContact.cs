using System;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// A contact as McLdapClient publishes it, one inetOrgPerson entry named uid=ID. Each property
	/// is the attribute of the same meaning: DisplayName cn and displayName, SurName sn, GivenName
	/// givenName, PostalCode postalCode, StateProvince st, StreetAddress street, PostalAddress
	/// postalAddress, Company o, Title title, OU ou, TelephoneNumber telephoneNumber, HomePhone
	/// homePhone, Mail mail, Mobile mobile, Fax facsimileTelephoneNumber. An empty value leaves the
	/// attribute out.
	/// </summary>
	public class McLdapContact
	{
		private Guid _id;
		private string _displayName = "";
		private string _surName = "";
		private string _givenName = "";
		private string _postalCode = "";
		private string _stateProvince = "";
		private string _streetAddress = "";
		private string _postalAddress = "";
		private string _company = "";
		private string _title = "";
		private string _ou = "";
		private string _telephoneNumber = "";
		private string _homePhone = "";
		private string _mail = "";
		private string _mobile = "";
		private string _fax = "";

		public McLdapContact()
		{
		}

		public Guid ID
		{
			internal get { return _id; }
			set { _id = value; }
		}

		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}

		public string SurName
		{
			get { return _surName; }
			set { _surName = value; }
		}

		public string GivenName
		{
			internal get { return _givenName; }
			set { _givenName = value; }
		}

		public string PostalCode
		{
			internal get { return _postalCode; }
			set { _postalCode = value; }
		}

		public string StateProvince
		{
			internal get { return _stateProvince; }
			set { _stateProvince = value; }
		}

		public string StreetAddress
		{
			internal get { return _streetAddress; }
			set { _streetAddress = value; }
		}

		public string PostalAddress
		{
			internal get { return _postalAddress; }
			set { _postalAddress = value; }
		}

		public string Company
		{
			internal get { return _company; }
			set { _company = value; }
		}

		public string Title
		{
			internal get { return _title; }
			set { _title = value; }
		}

		public string OU
		{
			internal get { return _ou; }
			set { _ou = value; }
		}

		public string TelephoneNumber
		{
			internal get { return _telephoneNumber; }
			set { _telephoneNumber = value; }
		}

		public string HomePhone
		{
			internal get { return _homePhone; }
			set { _homePhone = value; }
		}

		public string Mail
		{
			internal get { return _mail; }
			set { _mail = value; }
		}

		public string Mobile
		{
			internal get { return _mobile; }
			set { _mobile = value; }
		}

		public string Fax
		{
			internal get { return _fax; }
			set { _fax = value; }
		}
	}
}
