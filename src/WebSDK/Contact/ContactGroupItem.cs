using System;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
	/// <summary>
	/// <see cref="Contact.Type"/>이 <see cref="Contact.ContactType.ContactGroup"/>인 연락처 정보의 항목에 대한 정보
	/// 래퍼(wrapper) 클래스.
	/// </summary>
	public class ContactGroupItem
	{
		/// <summary>
		/// The public constructor leaves the name and email as "". Only the internal constructor,
		/// used when loading a group, fills them from the database.
		/// </summary>
		Guid _contactId;
		string _name;
		string _email;

		/// <summary>
		/// 연락처 ID를 이용해서 연락처 그룹 항목을 생성한다.
		/// </summary>
		/// <param name="contactId">연락처 ID. 유일한 값이어야 하므로 <see cref="Guid.Empty"/>를 이용해서는 안된다.</param>
		public ContactGroupItem(Guid contactId)
		{
			// Only the ID is used when adding to or removing from a group, so "" for name and
			// email is enough.
			_contactId = contactId;
			_name = "";
			_email = "";
		}

		internal ContactGroupItem(Guid contactId, string name, string email)
		{
			_contactId = contactId;
			_name = name;
			_email = email;
		}

		/// <summary>
		/// 연락처 그룹 항목에 대한 고유 ID 값을 획득/설정한다.
		/// </summary>
		public Guid ID
		{
			get { return _contactId; }
			set { _contactId = value; }
		}
		/// <summary>
		/// 연락처 그룹 항목에 대한 별명을 획득/설정한다.
		/// </summary>
		public string DisplayName
		{
			get { return _name; }
			set { _name = value; }
		}
		/// <summary>
		/// 연락처 그룹 항목에 대한 메일 주소를 획득/설정한다.
		/// </summary>
		public string Email
		{
			get { return _email; }
			set { _email = value; }
		}
	}
}
