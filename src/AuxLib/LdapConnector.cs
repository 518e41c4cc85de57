/*
 * Mirrors mail-server data held in SQL Server into an LDAP directory: domains, domain users,
 * shared address books and their contacts. The constructor first reads the domain's name and
 * publish flags from the database, then loads the LDAP host, port, root DN and password from
 * global configuration. Each public operation opens its own McLdapClient, connects to that host
 * and port, binds with the root DN and password, makes one directory call and closes the client.
 * Failures return false and copy the client's error code and text into fields read through
 * LastErrorCode and LastErrorText. Contact operations look up the contact's owner first and
 * overwrite the instance's domain id, name and sync flag with that owner's values.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.AuxNet;


namespace TORVINIA.MailCarrier.AuxLib
{
	public class LdapConnector
	{
		/// <summary>
		/// Each operation opens a new SqlConnection from this string, so no database connection is
		/// held between calls.
		/// </summary>
		private string _connString;
		/// <summary>
		/// Set from dm_name by CheckLdapConnectable and overwritten by the contact methods; stays
		/// empty when the domain id is Guid.Empty or has no row.
		/// </summary>
		private string _domainName = "";
		private Guid _domainId;
		private string _host = "";
		/// <summary>
		/// Stays 0 when the LdapPort text does not parse, because uint.TryParse writes 0 on
		/// failure.
		/// </summary>
		private uint _port;
		private string _rootDn = "";
		private string _password = "";
		private bool _syncPrivate;
		private bool _syncShare;
		/// <summary>
		/// Written only on failure paths and never cleared, so after a later success it still holds
		/// the previous error.
		/// </summary>
		private int _ldapLastErrorCode;
		private string _ldapLastErrorText = "";

		/// <summary>
		/// Domain data is read before the LDAP settings, and both steps share one SqlConnection
		/// that is disposed when the constructor ends.
		/// </summary>
		public LdapConnector(string connString, Guid domainId)
		{
			_connString = connString;
			_domainId = domainId;

			using (SqlConnection conn = new SqlConnection(_connString))
			{
				CheckLdapConnectable(conn);
				GetLdapInfo(conn);
			}
		}

		/// <summary>
		/// Comes from the domain's PublishPrivateContacts flag, but the contact methods can
		/// overwrite it with another domain's flag.
		/// </summary>
		public bool SyncPrivate
		{
			get { return _syncPrivate; }
		}

		public bool SyncShare
		{
			get { return _syncShare; }
		}

		/// <summary>
		/// domain 刪除時呼叫
		/// </summary>
		public bool DeleteDomain()
		{
			// An empty host means no LDAP host is configured; every public operation returns false
			// here, with DeleteUser(Guid) reaching this check through the overload it calls.
			if (_host == "")
				return false;

			bool rval = false;
			using (SqlConnection conn = new SqlConnection(_connString))
			{
				// The domain name is read again from the database instead of using _domainName,
				// and no sync flag is checked here; when no row exists the method returns false
				// without touching the error fields.
				DataSet ds = Mcsp.McDomainSelectById(conn, _domainId);
				if (ds.Tables[0].Rows.Count > 0)
				{
					string domainName = (string)ds.Tables[0].Rows[0]["dm_name"];
					McLdapClient client = new McLdapClient();
					try
					{
						client.Connect(_host, _port, 5);
						client.SimpleBind(_rootDn, _password);

						if (client.DeleteDomain(domainName))
						{
							rval = true;
						}
						else
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
						client.Close();
					}
					catch (Exception)
					{
						// Any exception from connect, bind or delete is swallowed; the caller sees
						// false and reads the client's last error through LastErrorCode and
						// LastErrorText.
						_ldapLastErrorCode = client.LastErrorCode;
						_ldapLastErrorText = client.LastErrorText;
					}
				}
			}

			return rval;
		}

		/// <summary>
		/// domain user 建立時呼叫
		///
		/// 參數來自 domain user 的 du_userId, du_password, du_name 欄位
		/// </summary>
		public bool CreateUser(string userId, string password, string userName)
		{
			if (_host == "")
				return false;

			bool rval = false;
			// Either publish flag enables user sync; with both off the method returns false
			// without setting the error fields, so false does not always mean a directory error.
			if (_syncPrivate || _syncShare)
			{
				McLdapClient client = new McLdapClient();
				try
				{
					client.Connect(_host, _port, 5);
					client.SimpleBind(_rootDn, _password);

					McLdapUser user = new McLdapUser(userId, password, userName);
					// The user is added under _domainName, which is empty when the constructor
					// found no domain row.
					if (client.AddUser(_domainName, user))
					{
						rval = true;
					}
					else
					{
						_ldapLastErrorCode = client.LastErrorCode;
						_ldapLastErrorText = client.LastErrorText;
					}
					client.Close();
				}
				catch (Exception)
				{
					_ldapLastErrorCode = client.LastErrorCode;
					_ldapLastErrorText = client.LastErrorText;
				}
			}

			return rval;
		}

		/// <summary>
		/// domain user 刪除時呼叫
		///
		/// 參數來自 domain user 的 du_userId 欄位
		/// </summary>
		public bool DeleteUser(string userId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			if (_syncPrivate || _syncShare)
			{
				McLdapClient client = new McLdapClient();
				try
				{
					client.Connect(_host, _port, 5);
					client.SimpleBind(_rootDn, _password);

					if (client.DeleteUser(_domainName, userId))
					{
						rval = true;
					}
					else
					{
						_ldapLastErrorCode = client.LastErrorCode;
						_ldapLastErrorText = client.LastErrorText;
					}
					client.Close();
				}
				catch (Exception)
				{
					_ldapLastErrorCode = client.LastErrorCode;
					_ldapLastErrorText = client.LastErrorText;
				}
			}

			return rval;
		}

		/// <summary>
		/// domain user 刪除時呼叫
		/// </summary>
		public bool DeleteUser(Guid duId)
		{
			bool rval = false;
			using (SqlConnection conn = new SqlConnection(_connString))
			{
				// If no user row matches duId, the result is false and the directory is not
				// contacted.
				DataSet ds = Mcsp.McDomainUserSelectById(conn, duId);
				if (ds.Tables[0].Rows.Count > 0)
				{
					string userId = (string)ds.Tables[0].Rows[0]["du_userId"];
					rval = DeleteUser(userId);
				}
			}

			return rval;
		}

		/// <summary>
		/// domain user 修改時呼叫
		///
		/// 參數來自 domain user 的 du_userId, du_password, du_name 欄位
		/// </summary>
		public bool ModifyUser(string userId, string password, string userName)
		{
			if (_host == "")
				return false;

			bool rval = false;
			if (_syncPrivate || _syncShare)
			{
				McLdapClient client = new McLdapClient();
				try
				{
					client.Connect(_host, _port, 5);
					client.SimpleBind(_rootDn, _password);

					McLdapUser user = new McLdapUser(userId, password, userName);
					// Same flow as CreateUser, calling ModifyUser on the same kind of user object.
					if (client.ModifyUser(_domainName, user))
					{
						rval = true;
					}
					else
					{
						_ldapLastErrorCode = client.LastErrorCode;
						_ldapLastErrorText = client.LastErrorText;
					}

					client.Close();
				}
				catch (Exception)
				{
					_ldapLastErrorCode = client.LastErrorCode;
					_ldapLastErrorText = client.LastErrorText;
				}
			}

			return rval;
		}

		/// <summary>
		/// 設定 addressbook 為 share 屬性時呼叫
		///
		/// 參數來自 addressbook 的 ab_id 欄位
		/// </summary>
		public bool CreateShareAddressBook(Guid abId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			if (_syncPrivate || _syncShare)
			{
				McLdapClient client = new McLdapClient();
				try
				{
					client.Connect(_host, _port, 5);
					client.SimpleBind(_rootDn, _password);

					using (SqlConnection conn = new SqlConnection(_connString))
					{
						// Contacts are added one at a time and the result of AddPublicContact is
						// ignored, so the method returns true once the loop finishes without an
						// exception; an exception partway leaves the earlier contacts already
						// added.
						foreach (DataRow row in Mcsp.McspLdapGetAddrBookContacts(conn, abId).Tables[0].Rows)
						{
							McLdapContact c = new McLdapContact();
							SetContactData(row, c);
							client.AddPublicContact(_domainName, abId, c);
						}
					}
					client.Close();
					rval = true;
				}
				catch (Exception)
				{
					_ldapLastErrorCode = client.LastErrorCode;
					_ldapLastErrorText = client.LastErrorText;
				}
			}

			return rval;
		}

		/// <summary>
		/// 刪除 share addressbook 時呼叫
		///
		/// 參數來自 addressbook 的 ab_id 欄位
		/// </summary>
		public bool DeleteShareAddressBook(Guid abId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			if (_syncPrivate || _syncShare)
			{
				McLdapClient client = new McLdapClient();
				try
				{
					client.Connect(_host, _port, 5);
					client.SimpleBind(_rootDn, _password);

					// Removes the address book by its id under the current domain name; no
					// per-contact deletes are sent.
					if (client.DeletePublicAddressBook(_domainName, abId))
					{
						rval = true;
					}
					else
					{
						_ldapLastErrorCode = client.LastErrorCode;
						_ldapLastErrorText = client.LastErrorText;
					}
					client.Close();
				}
				catch (Exception)
				{
					_ldapLastErrorCode = client.LastErrorCode;
					_ldapLastErrorText = client.LastErrorText;
				}
			}

			return rval;
		}

		/// <summary>
		/// contact 建立時呼叫
		///
		/// 參數來自 contact 的 ct_id 欄位
		/// </summary>
		public bool CreateContact(Guid contactId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			using (SqlConnection conn = new SqlConnection(_connString))
			{
				string userId = "";
				// The ref arguments replace _domainId, _domainName and _syncPrivate with the
				// owner's values, which later calls on this instance then use.
				if (GetPrivateOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncPrivate, ref userId))
				{
					if (_syncPrivate)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							McLdapContact c = new McLdapContact();
							// GetContactDataRow throws when the contact row is missing; the catch
							// below turns that into a false result.
							SetContactData(GetContactDataRow(conn, contactId), c);
							// The result of AddPrivateContact is ignored; rval becomes true unless
							// something throws.
							client.AddPrivateContact(_domainName, userId, c);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}

					// A contact with a private owner returns here, so it is never also treated as
					// a shared-address-book contact.
					return rval;
				}

				Guid addrbookId = Guid.Empty;
				// Reached only when no private owner row exists; if neither lookup finds a row the
				// method returns false.
				if (GetShareOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncShare, ref addrbookId))
				{
					if (_syncShare)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							McLdapContact c = new McLdapContact();
							SetContactData(GetContactDataRow(conn, contactId), c);
							client.AddPublicContact(_domainName, addrbookId, c);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}
				}
			}

			return rval;
		}

		/// <summary>
		/// contact 刪除時呼叫
		///
		/// 參數來自 contact 的 ct_id 欄位
		/// </summary>
		public bool DeleteContact(Guid contactId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			using (SqlConnection conn = new SqlConnection(_connString))
			{
				string userId = "";
				if (GetPrivateOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncPrivate, ref userId))
				{
					if (_syncPrivate)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							// Deletion needs only the ids, so the contact row itself is not read.
							client.DeletePrivateContact(_domainName, userId, contactId);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}

					return rval;
				}

				Guid addrbookId = Guid.Empty;
				if (GetShareOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncShare, ref addrbookId))
				{
					if (_syncShare)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							// Uses the address book id returned by the share-owner lookup.
							client.DeletePublicContact(_domainName, addrbookId, contactId);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}
				}
			}

			return rval;
		}

		/// <summary>
		/// contact 修改時呼叫
		///
		/// 參數來自 contact 的 ct_id 欄位
		/// </summary>
		public bool ModifyContact(Guid contactId)
		{
			if (_host == "")
				return false;

			bool rval = false;
			using (SqlConnection conn = new SqlConnection(_connString))
			{
				string userId = "";
				if (GetPrivateOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncPrivate, ref userId))
				{
					if (_syncPrivate)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							McLdapContact c = new McLdapContact();
							SetContactData(GetContactDataRow(conn, contactId), c);
							client.ModifyPrivateContact(_domainName, userId, c);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}

					return rval;
				}

				Guid addrbookId = Guid.Empty;
				if (GetShareOwnerFromContact(conn, contactId, ref _domainId, ref _domainName, ref _syncShare, ref addrbookId))
				{
					if (_syncShare)
					{
						McLdapClient client = new McLdapClient();
						try
						{
							client.Connect(_host, _port, 5);
							client.SimpleBind(_rootDn, _password);

							McLdapContact c = new McLdapContact();
							SetContactData(GetContactDataRow(conn, contactId), c);
							// The contact is rebuilt from the current database row and sent as a
							// whole, the same way CreateContact builds it.
							client.ModifyPublicContact(_domainName, addrbookId, c);

							client.Close();
							rval = true;
						}
						catch (Exception)
						{
							_ldapLastErrorCode = client.LastErrorCode;
							_ldapLastErrorText = client.LastErrorText;
						}
					}
				}
			}

			return rval;
		}

		/// <summary>
		/// Keeps its value until the next failure overwrites it; a successful call does not reset
		/// it.
		/// </summary>
		public int LastErrorCode
		{
			get { return _ldapLastErrorCode; }
		}

		public string LastErrorText
		{
			get { return _ldapLastErrorText; }
		}

		private bool GetPrivateOwnerFromContact(SqlConnection conn, Guid contactId, ref Guid domainId, ref string domainName, ref bool sync, ref string userId)
		{
			bool rval = false;
			DataSet ds = Mcsp.McspLdapGetPrivateOwnerFromContact(conn, contactId);
			if (ds.Tables[0].Rows.Count > 0)
			{
				DataRow row = ds.Tables[0].Rows[0];
				domainId = (Guid)row["dm_id"];
				domainName = (string)row["dm_name"];
				// McspUtil.IsNull is given 0 as the fallback for dm_flag; the flag enum is then
				// tested bit by bit.
				Mcsp.DomainFlag fDomain = (Mcsp.DomainFlag)McspUtil.IsNull(row["dm_flag"], 0);
				// Only the PublishPrivateContacts bit matters; for example a flag with both
				// publish bits set gives true here and true in the share lookup.
				sync = (((int)fDomain & (int)Mcsp.DomainFlag.PublishPrivateContacts) > 0);
				userId = (string) row["du_userid"];
				rval = true;
			}

			return rval;
		}

		private bool GetShareOwnerFromContact(SqlConnection conn, Guid contactId, ref Guid domainId, ref string domainName, ref bool sync, ref Guid addrbookId)
		{
			bool rval = false;
			DataSet ds = Mcsp.McspLdapGetShareOwnerFromContact(conn, contactId);
			if (ds.Tables[0].Rows.Count > 0)
			{
				DataRow row = ds.Tables[0].Rows[0];
				domainId = (Guid)row["dm_id"];
				domainName = (string)row["dm_name"];
				Mcsp.DomainFlag flag = (Mcsp.DomainFlag)McspUtil.IsNull(row["dm_flag"], 0);
				sync = (((int)flag & (int)Mcsp.DomainFlag.PublishShareContacts) > 0);
				// ab_id names the shared address book that holds the contact and is later passed
				// to the public-contact calls.
				addrbookId = (Guid) row["ab_id"];
				rval = true;
			}

			return rval;
		}

		private DataRow GetContactDataRow(SqlConnection conn, Guid contactId)
		{
			DataSet ds = Mcsp.McAddressBookContactSelectById(conn, contactId);
			// Row 0 is read without a count check, so an empty result throws
			// IndexOutOfRangeException to the caller.
			return ds.Tables[0].Rows[0];
		}

		private void GetLdapInfo(SqlConnection conn)
		{
			try
			{
				// The connection is opened here for the configuration reads and closed in the
				// finally block, even if a read throws, in which case the exception leaves the
				// constructor.
				conn.Open();
				Mcsp.McGlobalConfigGetValue(conn, "LdapHost", out _host);
				string port;
				Mcsp.McGlobalConfigGetValue(conn, "LdapPort", out port);
				Mcsp.McGlobalConfigGetValue(conn, "LdapRootDn", out _rootDn);
				Mcsp.McGlobalConfigGetValue(conn, "LdapPassword", out _password);
				// The port is kept as text and parsed only after all four values are read.
				uint.TryParse(port, out _port);
			}
			finally
			{
				conn.Close();
			}
		}

		private void CheckLdapConnectable(SqlConnection conn)
		{
			// With Guid.Empty the name stays empty and both flags stay false, so user and
			// address-book operations return false until a contact method fills these fields from
			// an owner lookup.
			if (_domainId != Guid.Empty)
			{
				DataSet ds = Mcsp.McDomainSelectById(conn, _domainId);
				if (ds.Tables[0].Rows.Count > 0)
				{
					DataRow row = ds.Tables[0].Rows[0];
					_domainName = (string)row["dm_name"];
					Mcsp.DomainFlag flag = (Mcsp.DomainFlag)McspUtil.IsNull(row["dm_flag"], 0);
					_syncPrivate = (((int)flag & (int)Mcsp.DomainFlag.PublishPrivateContacts) > 0);
					// Both flags come from the same dm_flag value, one bit each.
					_syncShare = (((int)flag & (int)Mcsp.DomainFlag.PublishShareContacts) > 0);
				}
			}
		}

		private void SetContactData(DataRow row, McLdapContact c)
		{
			// Each column is cast directly to Guid or string, so a DBNull value in any of them
			// throws InvalidCastException.
			c.ID = (Guid)row["ct_id"];
			c.DisplayName = (string)row["ct_display"];
			c.SurName = (string)row["ct_lastname"];
			if (c.SurName.Length == 0) c.SurName = c.DisplayName; // 省略 lastname 時用 display 替代
			c.GivenName = (string)row["ct_firstname"];
			// Columns and contact fields are paired as shown: state goes to StateProvince, street to
			// StreetAddress and city to PostalAddress. Keep these pairings in mind before
			// reordering.
			c.PostalCode = (string)row["ct_job_zipcode"];
			c.StateProvince = (string)row["ct_job_state"];
			c.StreetAddress = (string)row["ct_job_street"];
			c.PostalAddress = (string)row["ct_job_city"];
			c.Company = (string)row["ct_job_company"];
			c.Title = (string)row["ct_job_title"];
			// Department maps to OU, the mobile number comes from the home column while phone and
			// fax come from the job columns.
			c.OU = (string)row["ct_job_department"];
			c.TelephoneNumber = (string)row["ct_job_phone"];
			c.HomePhone = (string)row["ct_home_phone"];
			c.Mail = (string)row["ct_email"];
			c.Mobile = (string)row["ct_home_mobile"];
			c.Fax = (string)row["ct_job_fax"];
		}
	}
}
