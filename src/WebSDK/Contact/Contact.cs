using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.IO;
using TORVINIA.MailCarrier.AuxLib;
using TORVINIA.MailCarrier.AuxNet;
using TORVINIA.MailCarrier.WebSDK.Resource;
using TORVINIA.MailCarrier.StgBase;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
	/// <summary>
	/// 연락처 정보의 래퍼(wrapper) 클래스.
	/// </summary>
	public class Contact
	{
		/// <summary>
		/// <see cref="Contact.Contact"/>의 형식.
		/// </summary>
		public enum ContactType
		{
			/// <summary>
			/// 주소록 갯수 제한 없이 어떤 폴더에라도 추가할 수 있는 연락처이다.
			/// </summary>
			Contact = 1,
			/// <summary>
			/// 주소록 갯수 제한 없이 어떤 폴더에라도 추가할 수 있는 연락처 그룹이다. 연락처 그룹은
			/// 이름(<see cref="Contact.DisplayName"/>)과 이메일(<see cref="Contact.Email"/>)만
			/// 추가할 수 있다.
			/// </summary>
			ContactGroup = 2
		};

		/// <summary>
		/// Every string field starts as "" rather than null so the != "" tests in Merge and
		/// ExportToVCard and the IndexOf calls in ExportContacts.WriteField do not throw on a fresh
		/// object. _memo is the exception and starts as null.
		/// </summary>
		Guid _id = Guid.Empty;
		ContactType _type = ContactType.Contact;
		string _firstName = "";
		string _lastName = "";
		string _middleName = "";
		string _displayName = "";
		string _title = "";
		string _email = "";
		string _email2 = "";
		string _email3 = "";

		string _homeStreet = "";
		string _homeCity = "";
		string _homeZipcode = "";
		string _homeState = "";
		string _homeCountry = "";
		string _homePhone = "";
		string _homeFax = "";
		string _homeMobile = "";
		string _homeWebpage = "";

		string _jobStreet = "";
		string _jobCity = "";
		string _jobZipcode = "";
		string _jobState = "";
		string _jobCountry = "";
		string _jobPhone = "";
		string _jobFax = "";
		string _jobCompany = "";
		string _jobWebpage = "";
		string _jobDepartment = "";
		string _jobOffice = "";

		DateTime? _birthday = null;
		/// <summary>
		/// A null memo is sent to the database as SqlString.Null by Update(string). Merge and Reset
		/// treat it as "" instead, so null and "" are not interchangeable here.
		/// </summary>
		string _memo = null;
		bool _existImage = false;

		/// <summary>
		/// 기본 생성자. CURD 및 다양한 작주를 위해서는 이 생성자를 사용해서 생성자 객체를 생성해야 한다.
		/// </summary>
		public Contact()
		{
		}

		/// <summary>
		/// 연락처 ID 값을 전달하는 생성자. 단순 정보 획득 목적일 때는 이 생성자를 사용해서 생성자 객체를 생성해야 한다.
		/// </summary>
		/// <param name="contactId">연락처 ID. 웹하드의 파일 ID로 간주되므로 이 메서드로 획득하는 파일 목록에 포함된 연락처 ID 값을 이용하는 것이 좋다.</param>
		public Contact(Guid contactId)
		{
			// Only the ID is set. Every other field keeps its default until Load is called.
			_id = contactId;
		}

		//				
		//		Methods
		//

		//
		// 연락처 ID에 해당하는 모든 정보를 획득한다.
		//

		/// <summary>
		/// 속에 포함된 <see cref="Contact.ID"/>에 해당하는 연락처 정보를 획득한다. 이 메서드는 2가지 용도로 사용된다.<br></br>
		/// 1. 연락처 ID를 획득한 직후 해당 연락처 정보를 획득하고자 할 때<br></br>
		/// 2. 연락처 형식(<see cref="Contact.Type"/>이 <see cref="ContactType.ContactGroup"/>인 경우에, <see cref="Contact.GroupItems"/> 프로퍼티 값을 획득할 때<br></br>
		/// </summary>
		public void Load()
		{
			// Only an exact single-row result counts as found. Zero rows and duplicate rows both
			// throw LoadFailException and leave the fields unchanged.
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				DataSet ds = Mcsp.McAddressBookContactSelectById(conn, _id);
				if(ds.Tables[0].Rows.Count == 1)
				{
					DataRow row = ds.Tables[0].Rows[0];

					// The direct (string) casts assume these columns are never DBNull. Only
					// email2, email3, birthday and memo are null-checked, so a NULL in any other
					// column throws InvalidCastException.
					_type = (ContactType)row["ct_type"];
					_firstName = (string)row["ct_firstname"];
					_lastName = (string)row["ct_lastname"];
					_middleName = (string)row["ct_middlename"];
					_displayName = (string)row["ct_display"];
					_title = (string)row["ct_title"];
					_email = (string)row["ct_email"];
					_email2 = McspUtil.IsNull(row["ct_email2"], "");
					_email3 = McspUtil.IsNull(row["ct_email3"], "");

					_homeStreet = (string)row["ct_home_street"];
					_homeCity = (string)row["ct_home_city"];
					_homeZipcode = (string)row["ct_home_zipcode"];
					_homeState = (string)row["ct_home_state"];
					_homeCountry = (string)row["ct_home_country"];
					_homePhone = (string)row["ct_home_phone"];
					_homeFax = (string)row["ct_home_fax"];
					_homeMobile = (string)row["ct_home_mobile"];
					_homeWebpage = (string)row["ct_home_webpage"];

					_jobStreet = (string)row["ct_job_street"];
					_jobCity = (string)row["ct_job_city"];
					_jobZipcode = (string)row["ct_job_zipcode"];
					_jobState = (string)row["ct_job_state"];
					_jobCountry = (string)row["ct_job_country"];
					_jobWebpage = (string)row["ct_job_webpage"];
					_jobPhone = (string)row["ct_job_phone"];
					_jobFax = (string)row["ct_job_fax"];
					_jobCompany = (string)row["ct_job_company"];
					_jobDepartment = (string)row["ct_job_department"];
					_jobOffice = (string)row["ct_job_office"];

					// When the column is NULL, _birthday keeps its previous value and is not
					// cleared. Reloading an object that already had a birthday keeps the old date.
					if(!McspUtil.IsNull(row["ct_birthday"]))
						_birthday = (DateTime)row["ct_birthday"];

					_memo = McspUtil.IsNull(row["ct_memo"]) ? null : (string)row["ct_memo"];
					// A picture counts as present only when its length is above 1 byte. This
					// matches the ms.Length > 1 test in GetImage, so a stored one-byte value is
					// treated as no image.
					_existImage = ((int)row["imglen"] > 1) ? true : false;
				}
				else throw new LoadFailException(Common.Exception_LoadFail_Contact);
			}
		}

		//
		// 연락처를 폴더간에 이동시킨다.
		// 폴더간 이동시 LDAP 서버의 owner 갱신을 처리하기 위해 이동전 폴더 ID와 이동 후 폴더
		// ID를 비교한다. 그래서 LDAP 서버의 처리는 DB 서버 처리 전/후 2번에 걸쳐 수행된다.
		//

		/// <summary>
		/// 연락처를 주소록의 주소록 상의 한 폴더에서 동일 주소록의 다른 폴더로 이동시킨다.
		/// </summary>
		/// <param name="folderId">대상 폴더 ID. 동일 주소록에 속하는 폴더 중 '일반'으로 생성된 폴더의 ID를 획득하는 것이 좋다.</param>
		public void Move(Guid folderId)
		{
			// The LDAP entry is removed before the database move and re-created after it, so LDAP
			// rebuilds the entry from the contact's new location. That happens only when the
			// target folder belongs to a different address book than the current owner.
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();

				Guid ldapOwnerAddrbookId = Guid.Empty;
				Guid moveFolderAddrbookId = Guid.Empty;

				Mcsp.McspLdapGetAddressBookId(conn, folderId, out moveFolderAddrbookId);

				// The owner is looked up as a private address book first and as a shared one
				// second. If neither returns a row, ldapOwnerAddrbookId stays Guid.Empty and is
				// then compared with the target's address book ID.
				DataSet ds = Mcsp.McspLdapGetPrivateOwnerFromContact(conn, _id);
				if(ds.Tables[0].Rows.Count > 0)
					ldapOwnerAddrbookId = (Guid)ds.Tables[0].Rows[0]["ab_id"];
				else
				{
					ds = Mcsp.McspLdapGetShareOwnerFromContact(conn, _id);
					if(ds.Tables[0].Rows.Count > 0)
						ldapOwnerAddrbookId = (Guid)ds.Tables[0].Rows[0]["ab_id"];
				}

				if(ldapOwnerAddrbookId != moveFolderAddrbookId)
				{
					LdapConnector ldap = new LdapConnector(GlobalConfig.ConnString, Guid.Empty);
					ldap.DeleteContact(_id);
				}

				// If this call throws after DeleteContact has run, the exception skips
				// CreateContact, and the contact is left without an LDAP entry.
				Mcsp.McAddressBookContactMove(conn, null, _id, folderId);

				if(ldapOwnerAddrbookId != moveFolderAddrbookId)
				{
					LdapConnector ldap = new LdapConnector(GlobalConfig.ConnString, Guid.Empty);
					ldap.CreateContact(_id);
				}
			}
			finally
			{
				conn.Close();
			}
		}

		//
		// 현재 연락처를 삭제한다.
		//

		/// <summary>
		/// 현재 연락처를 삭제한다. 연락처가 공유된 주소록에 속해 있다면 공유 해지(sharing-out) 이후에 수행되어야만 한다.
		/// </summary>
		public void Remove()
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			// The LDAP entry is deleted before the database row. If the database delete then
			// fails, the contact stays in the database with no LDAP entry.
			LdapConnector ldap = new LdapConnector(GlobalConfig.ConnString, Guid.Empty);
			ldap.DeleteContact(_id);

			try
			{
				conn.Open();
				Mcsp.McAddressBookContactDelete(conn, null, _id);
			}
			finally
			{
				conn.Close();
			}
		}

		//
		// 현재 연락처의 이미지를 획득한다.
		//

		/// <summary>
		/// 현재 연락처의 이미지가 있다면 그 이미지를 획득한다.
		/// </summary>
		/// <returns>이미지가 있다면 <see cref="System.Byte"/> 배열 타입으로 이미지 바이너리 데이터를, 그렇지 않다면 <see langword="null"/>을 반환한다.</returns>
		public byte[] GetImage()
		{
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();
				// Column 0 is read in chunks of 16384 bytes with increasing offsets until GetBytes
				// returns 0. For example, a 40000-byte picture is read as 16384 + 16384 + 7232
				// bytes.
				SqlDataReader dr = Mcsp.McAddressBookContactSelectPictureById(conn, _id);
				if(dr.Read())
				{
					using(MemoryStream ms = new MemoryStream())
					{
						const int dataSize = 16384;
						byte[] byteData = new byte[dataSize];
						long offset = 0;

						long size;
						while((size = dr.GetBytes(0, offset, byteData, 0, dataSize)) > 0)
						{
							ms.Write(byteData, 0, (int)size);
							offset += size;
						}

						// Empty and one-byte values fall through and return null, the same
						// threshold Load uses for ExistImage.
						if(ms.Length > 1)
						{
							dr.Close();

							byte[] buf = new byte[ms.Length];
							ms.Seek(0, SeekOrigin.Begin);
							ms.Read(buf, 0, (int)ms.Length);
							return buf;
						}
					}
				}

				dr.Close();
			}
			finally
			{
				conn.Close();
			}

			return null;
		}

		//		
		//		Update contact
		//

		//
		//	Method for ContactType.Contact
		//

		/// <summary>
		/// 현재 연락처를 수정한다. 속성<see cref="Contact.Type"/>이 <see cref="ContactType.Contact"/>인 연락처에만 적용할 수 있다.
		/// </summary>
		/// <param name="imageFile">변경될 이미지 파일의 경로를 지정한다. 이미지도 함께 수정해야 한다면 <see cref="Contact.GetImage"/>를 이용하여
		/// 이미지 바이너리 정보를 획득하고, 그 파일을 지정하는 것이 좋다.</param>
		public void Update(string imageFile)
		{
			// Group-type contacts must use the other Update overload, which writes only the
			// display name and memo.
			if(_type != ContactType.Contact)
				throw new System.ArgumentException("연락처 형식이 ContactType.Contact이어야 합니다.");

			bool success = false;
			SqlBinary pointer = new SqlBinary();
			SqlTransaction tran = null;
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();
				tran = conn.BeginTransaction();

				FileStream fileStream = null;
				// Pass "" to leave the picture untouched; null also skips it because null != "" is
				// false only for "". Any other value must be a readable file path, and the stream
				// opened here is handed to StoreBinaryData, which closes it.
				if(imageFile != "")
					fileStream = new FileStream(imageFile, FileMode.Open);

				// Email2, email3 and birthday go out as SQL NULL when absent, so clearing them in
				// the database is possible. Job office is not taken from its field; it is always
				// written as "".
				SqlString strMemo = (_memo == null) ? SqlString.Null : _memo;
				// The parameter order is fixed by the stored procedure: _title is passed both in
				// the title slot and in the later slot next to department. Reordering any argument
				// silently swaps columns.
				Mcsp.McAddressBookContactUpdate(
					conn,
					tran,
					_id,
					_firstName,
					_lastName,
					_middleName,
					_displayName,
					_title,
					"",
					_email,
					_homeStreet,
					_homeCity,
					_homeZipcode,
					_homeState,
					_homeCountry,
					_homePhone,
					_homeFax,
					_homeMobile,
					_homeWebpage,
					_jobStreet,
					_jobCity,
					_jobZipcode,
					_jobState,
					_jobCountry,
					_jobWebpage,
					_jobPhone,
					_jobFax,
					"",
					_jobCompany,
					_title,
					_jobDepartment,
					"",
					strMemo,
					McspUtil.GetSqlString(_email2),
					McspUtil.GetSqlString(_email3),
					_birthday.HasValue ? _birthday.GetValueOrDefault() : SqlDateTime.Null,
					ref pointer);

				// pointer is filled by the update through ref and is the text pointer to
				// ct_picture. It must come from the same transaction before the picture chunks are
				// written.
				if(fileStream != null)
					StoreBinaryData(conn, tran, (byte[])pointer, fileStream);

				tran.Commit();
				success = true;
			}
			catch(SqlException)
			{
				if(tran != null) tran.Rollback();
				throw;
			}
			finally
			{
				conn.Close();
			}

			// LDAP is modified only after a committed database update, so a rolled-back change
			// never reaches LDAP.
			if(success)
			{
				LdapConnector ldap = new LdapConnector(GlobalConfig.ConnString, Guid.Empty);
				ldap.ModifyContact(_id);
			}
		}

		//
		//	Method for ContactType.ContactGroup
		//

		/// <summary>
		/// 현재 연락처를 수정한다. 속성<see cref="Contact.Type"/>이 <see cref="ContactType.ContactGroup"/>인 연락처에만 적용할 수 있다.
		/// </summary>
		/// <param name="addedGroupItems">연락처에 추가될 항목. 갯수가 0이라면 <see cref="System.Array.Empty"/> 값으로 지정해야 한다.</param>
		/// <param name="removedGroupItems">연락처에서 삭제될 항목. 갯수가 0이라면 <see cref="System.Array.Empty"/> 값으로 지정해야 한다.</param>
		public void Update(ContactGroupItem[] addedGroupItems, ContactGroupItem[] removedGroupItems)
		{
			if(_type != ContactType.ContactGroup)
				throw new System.ArgumentException("연락처 형식이 ContactType.ContactGroup이어야 합니다.");

			SqlBinary pointer = new SqlBinary();
			SqlTransaction tran = null;
			SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);

			try
			{
				conn.Open();
				tran = conn.BeginTransaction();

				// A group stores only its display name and memo. Every other column is overwritten
				// with "" or NULL on each group update.
				Mcsp.McAddressBookContactUpdate(
					conn,
					tran,
					_id,
					"",
					"",
					"",
					_displayName,
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					"",
					_memo,
					SqlString.Null,
					SqlString.Null,
					SqlDateTime.Null,
					ref pointer);

				// Removals run before additions, so an item listed in both arrays ends up present.
				// Both arrays must be non-null; pass an empty array when there is nothing to
				// change.
				foreach(ContactGroupItem item in removedGroupItems)
					Mcsp.McAddressBookContactGroupDelete(conn, tran, _id, item.ID);

				foreach(ContactGroupItem item in addedGroupItems)
					Mcsp.McAddressBookContactGroupInsert(conn, tran, _id, item.ID);

				tran.Commit();
			}
			catch(SqlException)
			{
				if(tran != null) tran.Rollback();
				throw;
			}
			finally
			{
				conn.Close();
			}
		}

		//
		//		Utility method
		//

		/// <summary>
		/// vCard(.vcf) 파일로부터 연락처 정보를 획득한다.
		/// </summary>
		/// <param name="vCardFile">vCard 파일의 절대 경로를 지정한다.</param>
		/// <returns>획득에 성공했다면 <see langword="true"/>, 그렇지 않다면 <see langword="false"/></returns>
		public bool ImportFromVCard(string vCardFile)
		{
			bool ret = false;
			AuxVCardNet vcardHandler = new AuxVCardNet();

			if(vcardHandler.Load(vCardFile))
			{
				char[] pivot = new char[] { ';' };
				string[] names;

				// The vCard N value is split in the order family;given;additional. Missing parts
				// leave the current field values unchanged, not cleared.
				names = vcardHandler.Name.Split(pivot);
				if(names.Length >= 1) _lastName = names[0];
				if(names.Length >= 2) _firstName = names[1];
				if(names.Length >= 3) _middleName = names[2];

				_displayName = vcardHandler.FormattedName;

				// The ADR value is split with items 0 and 1 skipped, so index 2 is the street. For
				// example ";;1 Main St;CA;Springfield;12345;US" gives street "1 Main St", state
				// "CA", city "Springfield", zip "12345", country "US". This state-before-city
				// order is the same one ExportToVCard writes.
				string[] addrHome = vcardHandler.AddressHome.Split(pivot);
				if(addrHome.Length >= 3) _homeStreet = addrHome[2];
				if(addrHome.Length >= 4) _homeState = addrHome[3];
				if(addrHome.Length >= 5) _homeCity = addrHome[4];
				if(addrHome.Length >= 6) _homeZipcode = addrHome[5];
				if(addrHome.Length >= 7) _homeCountry = addrHome[6];

				string[] addrWork = vcardHandler.AddressWork.Split(pivot);
				if(addrWork.Length >= 3) _jobStreet = addrWork[2];
				if(addrWork.Length >= 4) _jobState = addrWork[3];
				if(addrWork.Length >= 5) _jobCity = addrWork[4];
				if(addrWork.Length >= 6) _jobZipcode = addrWork[5];
				if(addrWork.Length >= 7) _jobCountry = addrWork[6];

				string[] org = vcardHandler.Organization.Split(pivot);
				if(org.Length >= 1) _jobCompany = org[0];
				if(org.Length >= 2) _jobDepartment = org[1];

				_title = vcardHandler.Title;
				_memo = vcardHandler.Note;

				_jobPhone = vcardHandler.TelWork;
				_homePhone = vcardHandler.TelHome;
				_homeMobile = vcardHandler.TelCell;
				_jobFax = vcardHandler.FaxWork;
				_homeFax = vcardHandler.FaxHome;

				_homeWebpage = vcardHandler.UrlHome;
				_jobWebpage = vcardHandler.UrlWork;

				_email = vcardHandler.Email;
				_email2 = vcardHandler.Email2;
				_email3 = vcardHandler.Email3;

				// A year of 1900 or earlier, including an unset DateTime with year 1, is treated
				// as no birthday.
				if(vcardHandler.BirthDay.Year > 1900)
					_birthday = vcardHandler.BirthDay;
				else _birthday = null;

				ret = true;
			}

			return ret;
		}

		/// <summary>
		/// 현재 연락처 정보를 vCard(.vcf) 파일 포맷으로 저장한다.
		/// </summary>
		/// <param name="vCardFile">vCard 파일의 절대 경로를 지정한다.</param>
		public void ExportToVCard(string vCardFile)
		{
			AuxVCardNet vcardHandler = new AuxVCardNet();

			// The middle name is written only when it is non-empty. If the last name is empty,
			// Name is not set even when a first name exists.
			if(_middleName != "")
				vcardHandler.Name = string.Format("{0};{1};{2}", _lastName, _firstName, _middleName);
			else if(_lastName != "")
				vcardHandler.Name = string.Format("{0};{1}", _lastName, _firstName);

			vcardHandler.FormattedName = _displayName;

			if(_homeStreet != "" || _homeState != "" || _homeCity != "" || _homeZipcode != "" || _homeCountry != "")
			{
				// The two leading semicolons keep the street at index 2, so ImportFromVCard reads
				// the same layout back.
				vcardHandler.AddressHome = 
					string.Format(";;{0};{1};{2};{3};{4}",
					_homeStreet, _homeState, _homeCity, _homeZipcode, _homeCountry);
			}

			if(_jobStreet != "" || _jobState != "" || _jobCity != "" || _jobZipcode != "" || _jobCountry != "")
			{
				vcardHandler.AddressWork = 
					string.Format(";;{0};{1};{2};{3};{4}",
					_jobStreet, _jobState, _jobCity, _jobZipcode, _jobCountry);
			}

			if(_jobCompany != "")
			{
				if(_jobDepartment != "")
					vcardHandler.Organization = string.Format("{0};{1}", _jobCompany, _jobDepartment);
				else vcardHandler.Organization = _jobCompany;
			}

			vcardHandler.Title = _title;
			vcardHandler.TelWork = _jobPhone;
			vcardHandler.TelHome = _homePhone;
			vcardHandler.TelCell = _homeMobile;
			vcardHandler.FaxWork = _jobFax;
			vcardHandler.FaxHome = _homeFax;

			vcardHandler.UrlHome = _homeWebpage;
			vcardHandler.UrlWork = _jobWebpage;

			vcardHandler.Email = _email;
			vcardHandler.Email2 = _email2;
			vcardHandler.Email3 = _email3;

			if(_birthday.HasValue)
				vcardHandler.BirthDay = _birthday.Value;

			vcardHandler.Save(vCardFile);
		}

		/// <summary>
		/// 현재 연락처, <paramref name="contact"/> 연락처 정보를 병합한다. 중복 데이터가 있다면 <paramref name="contact"/> 데이터로
		/// 덮어쓴다.
		/// </summary>
		/// <param name="contact">현재 연락처와 병합할 연락처 객체.</param>
		public void Merge(Contact contact)
		{
			// Only non-empty values from contact overwrite this one. Birthday and picture are not
			// merged, and a null Memo on contact passes the != "" test and overwrites the local
			// memo with null.
			if(contact.LastName != "")
				LastName = contact.LastName;
			if(contact.FirstName != "")
				FirstName = contact.FirstName;
			if(contact.MiddleName != "")
				MiddleName = contact.MiddleName;
			if(contact.DisplayName != "")
				DisplayName = contact.DisplayName;
			if(contact.Title != "")
				Title = contact.Title;
			if(contact.Email != "")
				Email = contact.Email;
			if(contact.Email2 != "")
				Email2 = contact.Email2;
			if(contact.Email3 != "")
				Email3 = contact.Email3;

			if(contact.HomeStreet != "")
				HomeStreet = contact.HomeStreet;
			if(contact.HomeCity != "")
				HomeCity = contact.HomeCity;
			if(contact.HomeZipcode != "")
				HomeZipcode = contact.HomeZipcode;
			if(contact.HomeState != "")
				HomeState = contact.HomeState;
			if(contact.HomeCountry != "")
				HomeCountry = contact.HomeCountry;
			if(contact.HomePhone != "")
				HomePhone = contact.HomePhone;
			if(contact.HomeFax != "")
				HomeFax = contact.HomeFax;
			if(contact.HomeMobile != "")
				HomeMobile = contact.HomeMobile;
			if(contact.HomeWebpage != "")
				HomeWebpage = contact.HomeWebpage;

			if(contact.JobStreet != "")
				JobStreet = contact.JobStreet;
			if(contact.JobCity != "")
				JobCity = contact.JobCity;
			if(contact.JobZipcode != "")
				JobZipcode = contact.JobZipcode;
			if(contact.JobState != "")
				JobState = contact.JobState;
			if(contact.JobCountry != "")
				JobCountry = contact.JobCountry;
			if(contact.JobWebpage != "")
				JobWebpage = contact.JobWebpage;
			if(contact.JobPhone != "")
				JobPhone = contact.JobPhone;
			if(contact.JobFax != "")
				JobFax = contact.JobFax;
			if(contact.JobCompany != "")
				JobCompany = contact.JobCompany;
			if(contact.JobDepartment != "")
				JobDepartment = contact.JobDepartment;
			if(contact.JobOffice != "")
				JobOffice = contact.JobOffice;
			if(contact.Memo != "")
				Memo = contact.Memo;
		}

		//
		//		Internal data reference
		//

		internal void SetID(Guid id)
		{
			_id = id;
		}

		/// <summary>
		/// _email2 and _email3 are not cleared here and keep their previous values, and _groupItems
		/// is not cleared either. _memo becomes "" rather than the constructor's null.
		/// </summary>
		internal void Reset()
		{
			_id = Guid.Empty;
			_type = ContactType.Contact;
			_firstName = "";
			_lastName = "";
			_middleName = "";
			_displayName = "";
			_title = "";
			_email = "";

			_homeStreet = "";
			_homeCity = "";
			_homeZipcode = "";
			_homeState = "";
			_homeCountry = "";
			_homePhone = "";
			_homeFax = "";
			_homeMobile = "";
			_homeWebpage = "";

			_jobStreet = "";
			_jobCity = "";
			_jobZipcode = "";
			_jobState = "";
			_jobCountry = "";
			_jobPhone = "";
			_jobFax = "";
			_jobCompany = "";
			_jobWebpage = "";
			_jobDepartment = "";
			_jobOffice = "";

			_memo = "";
			_birthday = null;
			_existImage = false;
		}

		//
		// 연락처 이미지 갱신 처리를 하는 함수
		//

		internal static void StoreBinaryData(SqlConnection conn, SqlTransaction tran, byte[] pointer, Stream stream)
		{
			const int dataSize = 16384;
			SqlCommand command = new SqlCommand("UPDATETEXT McAddressBookContact.ct_picture @Pointer @Offset 0 @Bytes", conn);
			command.Parameters.Add("@Pointer", SqlDbType.Binary, 16).Value = pointer;
			SqlParameter readBlockParam = command.Parameters.Add("@Bytes", SqlDbType.Image, dataSize);
			SqlParameter offsetParam = command.Parameters.Add("@Offset", SqlDbType.Int);
			offsetParam.Value = 0;

			BinaryReader brStream = new BinaryReader(stream);
			byte[] buffer = brStream.ReadBytes(dataSize);

			int offset = 0;
			if(tran != null) command.Transaction = tran;

			while(buffer.Length != 0)
			{
				readBlockParam.Value = buffer;
				command.ExecuteNonQuery();

				// offset advances by the full chunk size. This is exact because only the final
				// ReadBytes can return fewer than 16384 bytes, and the loop ends right after it.
				offset += dataSize;
				offsetParam.Value = offset;

				buffer = brStream.ReadBytes(dataSize);
			}

			brStream.Close();
		}

		//
		//		Public properties
		//

		/// <summary>
		/// <see cref="Contact.Load"/> 메서드를 통해 획득한 연락처 정보에 대한 고유 ID 값을 획득한다. 이 값은 파일과 폴더 ID(한 영역에서만 유니크)로
		/// 간주되므로 <see cref="Move"/>, <see cref="Remove"/>와 같은 <see cref="Contact.Contact"/> 메서드나
		/// <see cref="StgBase.McspDomain.DownloadFileByID"/>와 같은 다운로드 서버 메서드 등에서 사용된다.
		/// </summary>
		public Guid ID
		{
			get { return _id; }
		}
		/// <summary>
		/// 연락처 정보에 대한 형식을 획득한다. 자세한 것은 <see cref="ContactType"/>을 참조한다.
		/// </summary>
		public ContactType Type
		{
			get { return _type; }
			set { _type = value; }
		}
		/// <summary>
		/// 연락처에 대한 이름을 획득한다.
		/// </summary>
		public string FirstName
		{
			get { return _firstName; }
			set { _firstName = value; }
		}
		/// <summary>
		/// 연락처에 대한 성을 획득한다.
		/// </summary>
		public string LastName
		{
			get { return _lastName; }
			set { _lastName = value; }
		}
		/// <summary>
		/// 연락처에 대한 중간이름을 획득한다.
		/// </summary>
		public string MiddleName
		{
			get { return _middleName; }
			set { _middleName = value; }
		}
		/// <summary>
		/// 연락처에 대한 별칭을 획득한다.
		/// </summary>
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}
		/// <summary>
		/// 연락처에 대한 호칭을 획득한다.
		/// </summary>
		public string Title
		{
			get { return _title; }
			set { _title = value; }
		}
		/// <summary>
		/// 연락처에 대한 메일 주소를 획득한다.
		/// </summary>
		public string Email
		{
			get { return _email; }
			set { _email = value; }
		}
		/// <summary>
		/// 연락처에 대한 메일 주소를 획득한다.
		/// </summary>
		public string Email2
		{
			get { return _email2; }
			set { _email2 = value; }
		}
		/// <summary>
		/// 연락처에 대한 메일 주소를 획득한다.
		/// </summary>
		public string Email3
		{
			get { return _email3; }
			set { _email3 = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 거리를 획득한다.
		/// </summary>
		public string HomeStreet
		{
			get { return _homeStreet; }
			set { _homeStreet = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 시를 획득한다.
		/// </summary>
		public string HomeCity
		{
			get { return _homeCity; }
			set { _homeCity = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 우편번호를 획득한다.
		/// </summary>
		public string HomeZipcode
		{
			get { return _homeZipcode; }
			set { _homeZipcode = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 주를 획득한다.
		/// </summary>
		public string HomeState
		{
			get { return _homeState; }
			set { _homeState = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 나라를 획득한다.
		/// </summary>
		public string HomeCountry
		{
			get { return _homeCountry; }
			set { _homeCountry = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 전화번호를 획득한다.
		/// </summary>
		public string HomePhone
		{
			get { return _homePhone; }
			set { _homePhone = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 팩스 번호를 획득한다.
		/// </summary>
		public string HomeFax
		{
			get { return _homeFax; }
			set { _homeFax = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 핸드폰 번호를 획득한다.
		/// </summary>
		public string HomeMobile
		{
			get { return _homeMobile; }
			set { _homeMobile = value; }
		}
		/// <summary>
		/// 연락처에 대한 집 홈페이지 주소를 획득한다.
		/// </summary>
		public string HomeWebpage
		{
			get { return _homeWebpage; }
			set { _homeWebpage = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 거리를 획득한다.
		/// </summary>
		public string JobStreet
		{
			get { return _jobStreet; }
			set { _jobStreet = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 시를 획득한다.
		/// </summary>
		public string JobCity
		{
			get { return _jobCity; }
			set { _jobCity = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 우편번호를 획득한다.
		/// </summary>
		public string JobZipcode
		{
			get { return _jobZipcode; }
			set { _jobZipcode = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 주를 획득한다.
		/// </summary>
		public string JobState
		{
			get { return _jobState; }
			set { _jobState = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 나라를 획득한다.
		/// </summary>
		public string JobCountry
		{
			get { return _jobCountry; }
			set { _jobCountry = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 전화번호를 획득한다.
		/// </summary>
		public string JobPhone
		{
			get { return _jobPhone; }
			set { _jobPhone = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 팩스 번호를 획득한다.
		/// </summary>
		public string JobFax
		{
			get { return _jobFax; }
			set { _jobFax = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 이름을 획득한다.
		/// </summary>
		public string JobCompany
		{
			get { return _jobCompany; }
			set { _jobCompany = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 홈페이지 주소를 획득한다.
		/// </summary>
		public string JobWebpage
		{
			get { return _jobWebpage; }
			set { _jobWebpage = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 부서명을 획득한다.
		/// </summary>
		public string JobDepartment
		{
			get { return _jobDepartment; }
			set { _jobDepartment = value; }
		}
		/// <summary>
		/// 연락처에 대한 직장(회사) 지국을 획득한다.
		/// </summary>
		public string JobOffice
		{
			get { return _jobOffice; }
			set { _jobOffice = value; }
		}

		public DateTime? Birthday
		{
			get { return _birthday; }
			set { _birthday = value; }
		}
		/// <summary>
		/// 연락처에 대한 메모(추가 기입란)을 획득한다.
		/// </summary>
		public string Memo
		{
			get { return _memo; }
			set { _memo = value; }
		}
		/// <summary>
		/// 연락처에 대한 이미지의 존재 유무를 획득한다.
		/// </summary>
		public bool ExistImage
		{
			get { return _existImage; }
			set { _existImage = value; }
		}

		ContactGroupItem[] _groupItems = null;
		/// <summary>
		/// 속성<see cref="Contact.Type"/>이 <see cref="ContactType.ContactGroup"/>인 연락처에 대한 항목 리스트를 획득한다.
		/// 속성<see cref="Contact.Type"/>이 <see cref="ContactType.ContactGroup"/>이 아니면 <see cref="Contact.Load"/>를 호출하여
		/// 연락처 형식을 획득한 후 <see cref="ContactType.ContactGroup"/> 연락처에 대한 항목 리스트를 획득한다.
		/// </summary>
		public ContactGroupItem[] GroupItems
		{
			get
			{
				// A non-group object is reloaded first to find its real type. A contact of type
				// Contact still throws after the reload.
				if(_type != ContactType.ContactGroup)
				{
					Load();
					if(_type != ContactType.ContactGroup)
						throw new System.ArgumentException("연락처 형식은 반드시 ContactType.ContactGroup이어야 합니다.");
				}

				// The items are read from the database once and cached. Later changes made through
				// Update are not reflected in this object.
				if(_groupItems == null)
				{
					using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
					{
						DataSet ds = Mcsp.McAddressBookContactGroupSelectById(conn, _id);

						int idx = 0;
						_groupItems = new ContactGroupItem[ds.Tables[0].Rows.Count];

						foreach(DataRow dr in ds.Tables[0].Rows)
							_groupItems[idx++] = new ContactGroupItem((Guid)dr["ct_id"], (string)dr["ct_display"], (string)dr["ct_email"]);
					}
				}

				return _groupItems;
			}
		}

		/// <summary>
		/// 현재 연락처가 포함된 주소록에 대한 고유 ID 값과 폴더 ID를 획득한다.
		/// </summary>
		/// <param name="addrbookId">현재 연락처가 포함된 주소록에 대한 고유 ID 값이 반환된다.</param>
		/// <param name="folderId">현재 연락처가 포함된 폴더에 대한 고유 ID 값이 반환된다.</param>
		public void GetAddressBookAndFolderID(out Guid addrbookId, out Guid folderId)
		{
			using(SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
			{
				McspEx.GetAddressBookAndFolderId(conn, _id, out addrbookId, out folderId);
			}
		}
	}
}
