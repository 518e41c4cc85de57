using System;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// A domain user as McLdapClient.AddUser / ModifyUser publish it: the user id (the entry's uid),
	/// the password (userPassword, stored as given) and the display name (cn, sn, displayName).
	/// </summary>
	public class McLdapUser
	{
		private string _userId;
		private string _password;
		private string _userName;

		public McLdapUser(string userId, string password, string userName)
		{
			_userId = (userId != null) ? userId : "";
			_password = (password != null) ? password : "";
			_userName = (userName != null) ? userName : "";
		}

		internal string UserId
		{
			get { return _userId; }
		}

		internal string Password
		{
			get { return _password; }
		}

		internal string UserName
		{
			get { return _userName; }
		}
	}
}
