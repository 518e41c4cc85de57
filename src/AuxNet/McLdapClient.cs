using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Novell.Directory.Ldap;

namespace TORVINIA.MailCarrier.AuxNet
{
	/// <summary>
	/// Publishes MailCarrier's domains, users and contacts to an LDAP directory, handing the
	/// protocol on to Novell.Directory.Ldap. The entries go under the base DN, which is the root DN
	/// given to SimpleBind less its first RDN ("cn=admin,dc=example,dc=com" gives
	/// "dc=example,dc=com"); that entry itself must exist. Below it:
	///
	///   o=domain name                     organization: one per domain
	///     ou=Users                        organizationalUnit
	///       uid=user id                   inetOrgPerson: the user (cn, sn, displayName, mail, userPassword)
	///         uid=contact id              inetOrgPerson: a private contact of the user
	///     ou=AddressBooks                 organizationalUnit
	///       ou=address book id            organizationalUnit: a shared address book
	///         uid=contact id              inetOrgPerson: a contact of it
	///
	/// AddUser and AddPublicContact make the containers above the new entry where they are missing;
	/// a private contact needs its user's entry. The Delete calls remove an entry with everything
	/// below it. Connect and SimpleBind throw on failure; the other calls return false. Either way
	/// LastErrorCode / LastErrorText keep the LDAP result code and message of the failure (91,
	/// connect error, where the server cannot be reached).
	/// </summary>
	public class McLdapClient
	{
		private LdapConnection _conn = new LdapConnection();
		private string _baseDn = "";
		private int _lastErrorCode;
		private string _lastErrorText = "";

		public McLdapClient()
		{
		}

		public int LastErrorCode
		{
			get { return _lastErrorCode; }
		}

		public string LastErrorText
		{
			get { return _lastErrorText; }
		}

		/// <summary>
		/// Opens the connection; gives up after timeoutSec seconds.
		/// </summary>
		public void Connect(string host, uint port, int timeoutSec)
		{
			Exception error = null;
			Thread connecting = new Thread(delegate()
			{
				try
				{
					_conn.Connect(host, (int)port);
				}
				catch (Exception e)
				{
					error = e;
				}
			});
			connecting.IsBackground = true;
			connecting.Start();
			if (!connecting.Join(timeoutSec * 1000))
				error = new TimeoutException("No connection to " + host + ":" + port + " within " + timeoutSec + " s");

			if (error != null)
			{
				SetError(error);
				throw error;
			}
		}

		public void SimpleBind(string rootDn, string password)
		{
			try
			{
				_conn.Bind(LdapConnection.Ldap_V3, rootDn, password);
			}
			catch (Exception e)
			{
				SetError(e);
				throw;
			}

			string[] rdns = LdapDN.explodeDN(rootDn, false);
			_baseDn = (rdns.Length > 1) ? String.Join(",", rdns, 1, rdns.Length - 1) : "";
		}

		/// <summary>
		/// Disconnecting a connection bound with a password makes Mono's Novell.Directory.Ldap send
		/// an unbind and close the stream before it aborts its reader thread, which the closed
		/// stream may already be ending: that race crashes the process now and then. An anonymous
		/// bind first leaves nothing to unbind, so the reader is aborted while it still waits.
		/// </summary>
		public void Close()
		{
			try
			{
				_conn.Bind(LdapConnection.Ldap_V3, "", "");
			}
			catch (LdapException)
			{
			}
			_conn.Disconnect();
		}

		public bool DeleteDomain(string domainName)
		{
			try
			{
				DeleteTree(DomainDn(domainName));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		public bool AddUser(string domainName, McLdapUser user)
		{
			try
			{
				AddDomain(domainName);
				AddContainer(UsersDn(domainName), "Users");

				LdapAttributeSet attrs = new LdapAttributeSet();
				attrs.Add(new LdapAttribute("objectClass", new string[] { "top", "person", "organizationalPerson", "inetOrgPerson" }));
				attrs.Add(new LdapAttribute("uid", user.UserId));
				attrs.Add(new LdapAttribute("mail", user.UserId + "@" + domainName));
				foreach (LdapAttribute attr in UserAttributes(user))
				{
					if (attr.size() > 0)
						attrs.Add(attr);
				}
				_conn.Add(new LdapEntry(UserDn(domainName, user.UserId), attrs));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		/// <summary>
		/// Replaces the name and password of the user's entry.
		/// </summary>
		public bool ModifyUser(string domainName, McLdapUser user)
		{
			try
			{
				_conn.Modify(UserDn(domainName, user.UserId), Replace(UserAttributes(user)));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		/// <summary>
		/// Removes the user's entry with the user's private contacts.
		/// </summary>
		public bool DeleteUser(string domainName, string userId)
		{
			try
			{
				DeleteTree(UserDn(domainName, userId));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		public bool DeletePublicAddressBook(string domainName, Guid addrBookId)
		{
			try
			{
				DeleteTree(AddressBookDn(domainName, addrBookId));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		public bool AddPublicContact(string domainName, Guid addrBookId, McLdapContact c)
		{
			try
			{
				AddDomain(domainName);
				AddContainer("ou=AddressBooks," + DomainDn(domainName), "AddressBooks");
				AddContainer(AddressBookDn(domainName, addrBookId), addrBookId.ToString());
				AddContact(AddressBookDn(domainName, addrBookId), c);
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		public bool ModifyPublicContact(string domainName, Guid addrBookId, McLdapContact c)
		{
			return ModifyContact(AddressBookDn(domainName, addrBookId), c);
		}

		public bool DeletePublicContact(string domainName, Guid addrBookId, Guid contactId)
		{
			return DeleteContact(AddressBookDn(domainName, addrBookId), contactId);
		}

		public bool AddPrivateContact(string domainName, string userId, McLdapContact c)
		{
			try
			{
				AddContact(UserDn(domainName, userId), c);
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		public bool ModifyPrivateContact(string domainName, string userId, McLdapContact c)
		{
			return ModifyContact(UserDn(domainName, userId), c);
		}

		public bool DeletePrivateContact(string domainName, string userId, Guid contactId)
		{
			return DeleteContact(UserDn(domainName, userId), contactId);
		}

		private string DomainDn(string domainName)
		{
			return LdapDN.escapeRDN("o=" + domainName) + ((_baseDn.Length > 0) ? "," + _baseDn : "");
		}

		private string UsersDn(string domainName)
		{
			return "ou=Users," + DomainDn(domainName);
		}

		private string UserDn(string domainName, string userId)
		{
			return LdapDN.escapeRDN("uid=" + userId) + "," + UsersDn(domainName);
		}

		private string AddressBookDn(string domainName, Guid addrBookId)
		{
			return "ou=" + addrBookId.ToString() + ",ou=AddressBooks," + DomainDn(domainName);
		}

		private void AddDomain(string domainName)
		{
			LdapAttributeSet attrs = new LdapAttributeSet();
			attrs.Add(new LdapAttribute("objectClass", new string[] { "top", "organization" }));
			attrs.Add(new LdapAttribute("o", domainName));
			AddIfMissing(new LdapEntry(DomainDn(domainName), attrs));
		}

		private void AddContainer(string dn, string name)
		{
			LdapAttributeSet attrs = new LdapAttributeSet();
			attrs.Add(new LdapAttribute("objectClass", new string[] { "top", "organizationalUnit" }));
			attrs.Add(new LdapAttribute("ou", name));
			AddIfMissing(new LdapEntry(dn, attrs));
		}

		private void AddIfMissing(LdapEntry entry)
		{
			try
			{
				_conn.Add(entry);
			}
			catch (LdapException e)
			{
				if (e.ResultCode != LdapException.ENTRY_ALREADY_EXISTS)
					throw;
			}
		}

		private void AddContact(string parentDn, McLdapContact c)
		{
			LdapAttributeSet attrs = new LdapAttributeSet();
			attrs.Add(new LdapAttribute("objectClass", new string[] { "top", "person", "organizationalPerson", "inetOrgPerson" }));
			attrs.Add(new LdapAttribute("uid", c.ID.ToString()));
			foreach (LdapAttribute attr in ContactAttributes(c))
			{
				if (attr.size() > 0)
					attrs.Add(attr);
			}
			_conn.Add(new LdapEntry("uid=" + c.ID.ToString() + "," + parentDn, attrs));
		}

		private bool ModifyContact(string parentDn, McLdapContact c)
		{
			try
			{
				_conn.Modify("uid=" + c.ID.ToString() + "," + parentDn, Replace(ContactAttributes(c)));
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		private bool DeleteContact(string parentDn, Guid contactId)
		{
			try
			{
				_conn.Delete("uid=" + contactId.ToString() + "," + parentDn);
				return true;
			}
			catch (Exception e)
			{
				SetError(e);
				return false;
			}
		}

		/// <summary>
		/// Deletes the entry and everything below it, the deepest entries first.
		/// </summary>
		private void DeleteTree(string dn)
		{
			ArrayList children = new ArrayList();
			LdapSearchResults results = _conn.Search(dn, LdapConnection.SCOPE_ONE, "(objectClass=*)", new string[] { LdapConnection.NO_ATTRS }, false);
			while (results.hasMore())
				children.Add(results.next().DN);

			foreach (string child in children)
				DeleteTree(child);
			_conn.Delete(dn);
		}

		private LdapAttribute[] UserAttributes(McLdapUser user)
		{
			string name = (user.UserName.Length > 0) ? user.UserName : user.UserId;
			return new LdapAttribute[] {
				Attribute("cn", name),
				Attribute("sn", name),
				Attribute("displayName", user.UserName),
				Attribute("userPassword", user.Password)
			};
		}

		/// <summary>
		/// The contact's attributes; an empty value gives an attribute without values. cn and sn,
		/// which inetOrgPerson requires, stand in for each other where one is empty.
		/// </summary>
		private LdapAttribute[] ContactAttributes(McLdapContact c)
		{
			string cn = IsEmpty(c.DisplayName) ? c.SurName : c.DisplayName;
			string sn = IsEmpty(c.SurName) ? cn : c.SurName;
			return new LdapAttribute[] {
				Attribute("cn", cn),
				Attribute("sn", sn),
				Attribute("displayName", c.DisplayName),
				Attribute("givenName", c.GivenName),
				Attribute("postalCode", c.PostalCode),
				Attribute("st", c.StateProvince),
				Attribute("street", c.StreetAddress),
				Attribute("postalAddress", PostalAddressValue(c.PostalAddress)),
				Attribute("o", c.Company),
				Attribute("title", c.Title),
				Attribute("ou", c.OU),
				Attribute("telephoneNumber", c.TelephoneNumber),
				Attribute("homePhone", c.HomePhone),
				Attribute("mail", c.Mail),
				Attribute("mobile", c.Mobile),
				Attribute("facsimileTelephoneNumber", c.Fax)
			};
		}

		private static LdapAttribute Attribute(string name, string value)
		{
			return IsEmpty(value) ? new LdapAttribute(name) : new LdapAttribute(name, value);
		}

		private static bool IsEmpty(string value)
		{
			return (value == null) || (value.Length == 0);
		}

		/// <summary>
		/// A replace of every attribute; one without values removes the attribute.
		/// </summary>
		private static LdapModification[] Replace(LdapAttribute[] attrs)
		{
			LdapModification[] mods = new LdapModification[attrs.Length];
			for (int i = 0; i < attrs.Length; i++)
				mods[i] = new LdapModification(LdapModification.REPLACE, attrs[i]);
			return mods;
		}

		/// <summary>
		/// The postal address syntax (RFC 4517) separates lines with '$' and escapes '\' and '$'.
		/// </summary>
		private static string PostalAddressValue(string value)
		{
			if (IsEmpty(value))
				return value;
			return value.Replace("\\", "\\5C").Replace("$", "\\24").Replace("\r\n", "$").Replace("\n", "$");
		}

		private void SetError(Exception e)
		{
			LdapException ldapError = e as LdapException;
			if (ldapError != null)
			{
				_lastErrorCode = ldapError.ResultCode;
				_lastErrorText = ldapError.Message;
				if (!IsEmpty(ldapError.LdapErrorMessage))
					_lastErrorText += ": " + ldapError.LdapErrorMessage;
				else if (ldapError.Cause != null)
					_lastErrorText += ": " + ldapError.Cause.Message;
			}
			else
			{
				_lastErrorCode = (e is SocketException || e is IOException || e is TimeoutException) ? LdapException.CONNECT_ERROR : LdapException.LOCAL_ERROR;
				_lastErrorText = e.Message;
			}
		}
	}
}
