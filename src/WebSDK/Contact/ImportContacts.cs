/*
 * Reads an Outlook-style CSV export and stores each data row as a contact in one address-book
 * folder, returning how many records were imported. Import reads the header first and, depending
 * on its first cell, fills the _field map through HeaderFromOutlook or HeaderFromOutlookEx, which
 * give each column position a numeric field code. Each later record is joined across lines until
 * its quotes balance, split on commas that lie outside quotes, and passed to GetContact, which
 * uses that map to fill one reused Contact. With overwrite set, a record matching an existing
 * contact by email or display name is merged into that contact. Any other record goes to
 * SaveContact, which inserts it and creates an LDAP entry while no earlier LDAP call in this
 * import has failed.
 */
#region Using Directives
using System;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using TORVINIA.MailCarrier.StgBase;
using TORVINIA.MailCarrier.AuxLib;
#endregion

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    internal class ImportContacts
    {
        #region Constructor
        public ImportContacts()
        {
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Imports without overwrite, so every parsed record is inserted as a new contact.
        /// </summary>
        public int Import(string csvFile, Guid folderId)
        {
            return this.Import(csvFile, folderId, false);
        }

        /// <summary>
        /// With overwrite, the folder's existing contacts are read once before parsing, and records
        /// are matched only against that snapshot. Two matching rows in the file therefore both
        /// merge into the same existing contact, while two new duplicate rows are both inserted.
        /// </summary>
        public int Import(string csvFile, Guid folderId, bool overwrite)
        {
            // Reset at the start of each call, so an LDAP failure in an earlier import does not
            // stop LDAP creation in this one.
            this._ldapfailed = false;

            // overwrite
            Contact[] contacts = null;
            if (overwrite)
            {
                AddressBookFolder abFolder = new AddressBookFolder(folderId);
                contacts = abFolder.GetContacts();
            }

            int contactCount = 0;
            // SaveContact reads the target folder from this field, so it has to be set before any
            // record is saved.
            this._folderId = folderId;
            try
            {
                // Splits on a comma only when an even number of double quotes follows it up to the
                // end of the line, meaning the comma lies outside quotes. For a,"b,c",d the split
                // gives a, "b,c" and d; the quotes stay on the fields and are stripped later in
                // GetContact.
                Regex regex = new Regex(",(?=(?:[^\"]*\"[^\"]*\")*(?![^\"]*\"))");
                // A first header cell equal to either of these two quoted names selects the
                // HeaderFromOutlook layout; any other first cell selects HeaderFromOutlookEx.
                string fld1 = "\"호칭(영문)\"";
                string fld2 = "\"Title\"";

                // Encoding.Default is the system's ANSI code page, so header names and values are
                // decoded with it rather than with UTF-8.
                using (StreamReader sr = new StreamReader(csvFile, Encoding.Default))
                {
                    string line = sr.ReadLine();

                    // An empty file reads no header, imports nothing and returns 0.
                    if (line != null)
                    {
                        string[] fields = regex.Split(line);

                        // Both header methods reset _fi and overwrite _field from position 0. The
                        // position of a column in this header therefore decides what GetContact
                        // does with the value at the same position in every record.
                        if (fields[0] == fld1 || fields[0] == fld2)
                            // case 1 - Header From Outlook
                            this.HeaderFromOutlook(fields);
                        else
                            // case 2 - Header From Outlook 2003
                            this.HeaderFromOutlookEx(fields);

                        // One Contact object is filled, saved and then Reset for every record,
                        // rather than a new object being created per row.
                        Contact contact = new Contact();

                        while ((line = sr.ReadLine()) != null)
                        {
                            // A record whose quoted field holds a line break spans several
                            // physical lines, so lines are joined with CRLF until the quote count
                            // is even. At end of file the incomplete record is used as it stands.
                            while (!this.IsValidLine(line))
                            {
                                string nextLine = sr.ReadLine();
                                if (nextLine == null)
                                    break;

                                line = line + "\r\n" + nextLine;
                            }

                            fields = regex.Split(line);
                            // contactCount counts every record for which GetContact returns true,
                            // whether the record was merged or inserted.
                            if (this.GetContact(fields, contact))
                            {
                                if (overwrite)
                                {
                                    Contact similar = this.FindSimilarContact(contacts, contact.Email, contact.DisplayName);
                                    if (similar != null)
                                    {
                                        // Merge and Update act on the existing contact taken from
                                        // the snapshot, and SaveContact is not called, so no new
                                        // row is inserted for this record.
                                        similar.Merge(contact);
                                        similar.Update("");
                                    }
                                    else
                                        this.SaveContact(contact);
                                }
                                else
                                    this.SaveContact(contact);

                                contact.Reset();
                                contactCount++;
                            }
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }

            return contactCount;
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Maps each header column, by position, to a field code from 1 to 32, or to 0 for an
        /// unknown column; the Korean and English names in matching cases share a code. At the end
        /// _fi equals the column count. A header can have at most 128 columns, the size of _field;
        /// one more throws IndexOutOfRangeException.
        /// </summary>
        private void HeaderFromOutlook(string[] fields)
        {
            this._fi = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                // Quotes are trimmed from both ends, so quoted and unquoted header names match the
                // same case.
                string col = fields[i].Trim('\"');
                switch (col)
                {
                    case "이름":                    this._field[this._fi++] = 1; break;
                    case "성":                      this._field[this._fi++] = 2; break;
                    case "중간 이름":               this._field[this._fi++] = 3; break;
                    case "전체 이름":               this._field[this._fi++] = 4; break;
                    case "애칭":                    this._field[this._fi++] = 5; break;
                    case "전자 메일 주소":          this._field[this._fi++] = 6; break;
                    case "집 번지":                 this._field[this._fi++] = 7; break;
                    case "집 주소 구/군/시":        this._field[this._fi++] = 8; break;
                    case "집 주소 우편 번호":       this._field[this._fi++] = 9; break;
                    case "집 주소 시/도":           this._field[this._fi++] = 10; break;
                    case "집 주소 국가":            this._field[this._fi++] = 11; break;
                    case "집 전화 번호":            this._field[this._fi++] = 12; break;
                    case "집 팩스":                 this._field[this._fi++] = 13; break;
                    case "휴대폰":                  this._field[this._fi++] = 14; break;
                    case "웹 페이지":               this._field[this._fi++] = 15; break;
                    case "근무지 주소 번지":        this._field[this._fi++] = 16; break;
                    case "근무지 구/군/시":         this._field[this._fi++] = 17; break;
                    case "근무지 우편 번호":        this._field[this._fi++] = 18; break;
                    case "근무지 시/도":            this._field[this._fi++] = 19; break;
                    case "근무지 국가":             this._field[this._fi++] = 20; break;
                    case "회사 웹 페이지":          this._field[this._fi++] = 21; break;
                    case "근무처 전화":             this._field[this._fi++] = 22; break;
                    case "근무지 팩스":             this._field[this._fi++] = 23; break;
                    case "호출기":                  this._field[this._fi++] = 24; break;
                    case "회사":                    this._field[this._fi++] = 25; break;
                    case "직함":                    this._field[this._fi++] = 26; break;
                    case "부서":                    this._field[this._fi++] = 27; break;
                    case "사무실 위치":             this._field[this._fi++] = 28; break;
                    case "메모":                    this._field[this._fi++] = 29; break;
                    case "전자 메일 2 주소":        this._field[this._fi++] = 30; break;
                    case "전자 메일 3 주소":        this._field[this._fi++] = 31; break;
                    case "생일":                    this._field[this._fi++] = 32; break;

                    case "First Name":              this._field[this._fi++] = 1; break;
                    case "Last Name":               this._field[this._fi++] = 2; break;
                    case "Middle Name":             this._field[this._fi++] = 3; break;
                    case "Name":                    this._field[this._fi++] = 4; break;
                    case "Nickname":                this._field[this._fi++] = 5; break;
                    case "E-mail Address":          this._field[this._fi++] = 6; break;
                    case "Home Street":             this._field[this._fi++] = 7; break;
                    case "Home City":               this._field[this._fi++] = 8; break;
                    case "Home Postal Code":        this._field[this._fi++] = 9; break;
                    case "Home State":              this._field[this._fi++] = 10; break;
                    case "Home Country":            this._field[this._fi++] = 11; break;
                    case "Home Phone":              this._field[this._fi++] = 12; break;
                    case "Home Fax":                this._field[this._fi++] = 13; break;
                    case "Mobile Phone":            this._field[this._fi++] = 14; break;
                    case "Web Page":                this._field[this._fi++] = 15; break;
                    case "Business Street":         this._field[this._fi++] = 16; break;
                    case "Business City":           this._field[this._fi++] = 17; break;
                    case "Business Postal Code":    this._field[this._fi++] = 18; break;
                    case "Business State":          this._field[this._fi++] = 19; break;
                    case "Business Country":        this._field[this._fi++] = 20; break;
                    case "Business Web Page":       this._field[this._fi++] = 21; break;
                    case "Business Phone":          this._field[this._fi++] = 22; break;
                    case "Business Fax":            this._field[this._fi++] = 23; break;
                    case "Pager":                   this._field[this._fi++] = 24; break;
                    case "Company":                 this._field[this._fi++] = 25; break;
                    case "Job Title":               this._field[this._fi++] = 26; break;
                    case "Department":              this._field[this._fi++] = 27; break;
                    case "Office Location":         this._field[this._fi++] = 28; break;
                    case "Notes":                   this._field[this._fi++] = 29; break;
                    case "E-mail 2 Address":        this._field[this._fi++] = 30; break;
                    case "E-mail 3 Address":        this._field[this._fi++] = 31; break;
                    case "Birthday":                this._field[this._fi++] = 32; break;
                    // An unknown column still takes a slot with code 0, which GetContact ignores,
                    // so the columns after it keep their positions.
                    default:                        this._field[this._fi++] = 0; break;
                }
            }
        }

        /// <summary>
        /// Same position-to-code mapping for the other header layout. Some names differ, two
        /// spellings map to code 6, and the Korean names have no cases for codes 30 to 32, so those
        /// columns map to 0 in this layout.
        /// </summary>
        private void HeaderFromOutlookEx(string[] fields)
        {
            this._fi = 0;
            for (int i = 0; i < fields.Length; i++)
            {
                string col = fields[i].Trim('\"');
                switch (col)
                {
                    case "이름":                this._field[this._fi++] = 1; break;
                    case "성":                  this._field[this._fi++] = 2; break;
                    case "중간 이름":           this._field[this._fi++] = 3; break;
                    case "전체 이름":           this._field[this._fi++] = 4; break;
                    case "애칭":                this._field[this._fi++] = 5; break;
                    case "전자 메일 주소":      this._field[this._fi++] = 6; break;
                    case "전자 우편 주소":      this._field[this._fi++] = 6; break;
                    case "주소(집)":            this._field[this._fi++] = 7; break;
                    case "구/군/시(집)":        this._field[this._fi++] = 8; break;
                    case "우편 번호(집)":       this._field[this._fi++] = 9; break;
                    case "시/도(집)":           this._field[this._fi++] = 10; break;
                    case "국가(집)":            this._field[this._fi++] = 11; break;
                    case "집 전화":             this._field[this._fi++] = 12; break;
                    case "집 팩스":             this._field[this._fi++] = 13; break;
                    case "휴대폰":              this._field[this._fi++] = 14; break;
                    case "개인 웹 페이지":      this._field[this._fi++] = 15; break;
                    case "주소(회사)":          this._field[this._fi++] = 16; break;
                    case "구/군/시(회사)":      this._field[this._fi++] = 17; break;
                    case "우편 번호(회사)":     this._field[this._fi++] = 18; break;
                    case "시/도(회사)":         this._field[this._fi++] = 19; break;
                    case "국가(회사)":          this._field[this._fi++] = 20; break;
                    case "회사 웹 페이지":      this._field[this._fi++] = 21; break;
                    case "회사 전화":           this._field[this._fi++] = 22; break;
                    case "회사 팩스":           this._field[this._fi++] = 23; break;
                    case "호출기":              this._field[this._fi++] = 24; break;
                    case "회사":                this._field[this._fi++] = 25; break;
                    case "직함":                this._field[this._fi++] = 26; break;
                    case "부서":                this._field[this._fi++] = 27; break;
                    case "사무실":              this._field[this._fi++] = 28; break;
                    case "메모":                this._field[this._fi++] = 29; break;

                    case "First Name":          this._field[this._fi++] = 1; break;
                    case "Last Name":           this._field[this._fi++] = 2; break;
                    case "Middle Name":         this._field[this._fi++] = 3; break;
                    case "Name":                this._field[this._fi++] = 4; break;
                    case "Nickname":            this._field[this._fi++] = 5; break;
                    case "E-mail Address":      this._field[this._fi++] = 6; break;
                    case "Home Street":         this._field[this._fi++] = 7; break;
                    case "Home City":           this._field[this._fi++] = 8; break;
                    case "Home Postal Code":    this._field[this._fi++] = 9; break;
                    case "Home State":          this._field[this._fi++] = 10; break;
                    case "Home Country/Region": this._field[this._fi++] = 11; break;
                    case "Home Phone":          this._field[this._fi++] = 12; break;
                    case "Home Fax":            this._field[this._fi++] = 13; break;
                    case "Mobile Phone":        this._field[this._fi++] = 14; break;
                    case "Personal Web Page":   this._field[this._fi++] = 15; break;
                    case "Business Street":     this._field[this._fi++] = 16; break;
                    case "Business City":       this._field[this._fi++] = 17; break;
                    case "Business Postal Code":this._field[this._fi++] = 18; break;
                    case "Business State":      this._field[this._fi++] = 19; break;
                    case "Business Country/Region":this._field[this._fi++] = 20; break;
                    case "Business Web Page":   this._field[this._fi++] = 21; break;
                    case "Business Phone":      this._field[this._fi++] = 22; break;
                    case "Business Fax":        this._field[this._fi++] = 23; break;
                    case "Pager":               this._field[this._fi++] = 24; break;
                    case "Company":             this._field[this._fi++] = 25; break;
                    case "Job Title":           this._field[this._fi++] = 26; break;
                    case "Department":          this._field[this._fi++] = 27; break;
                    case "Office Location":     this._field[this._fi++] = 28; break;
                    case "Notes":               this._field[this._fi++] = 29; break;
                    case "E-mail 2 Address":    this._field[this._fi++] = 30; break;
                    case "E-mail 3 Address":    this._field[this._fi++] = 31; break;
                    case "Birthday":            this._field[this._fi++] = 32; break;
                    default:                    this._field[this._fi++] = 0; break;
                }
            }
        }

        /// <summary>
        /// Walks the fields of one record and assigns each value to the Contact property chosen by
        /// the code at the same column position. Codes 0, 3, 5 and 24 match no case, so those
        /// columns are read but dropped.
        /// </summary>
        private bool GetContact(string[] fields, Contact contact)
        {
            int fi = 0;
            // fi and i advance together, so after the loop fi equals the number of fields read.
            for (int i = 0; i < fields.Length; fi++, i++)
            {
                // Strips one pair of surrounding quotes, with Singleline letting the dot also
                // match the CRLF of a joined record, and then turns each doubled quote back into
                // one; for example, "say ""hi""" becomes say "hi".
                string value = Regex.Replace(fields[i], "^\"(.*)\"$", "$1", RegexOptions.Singleline);
                value = value.Replace("\"\"", "\"");
                int field = this._field[fi];

                switch (field)
                {
                    case 1: contact.FirstName = value; break;
                    case 2: contact.LastName = value; break;
                    case 4: contact.DisplayName = value; break;
                    case 6: contact.Email = value; break;
                    case 7: contact.HomeStreet = value; break;
                    case 8: contact.HomeCity = value; break;
                    case 9: contact.HomeZipcode = value; break;
                    case 10: contact.HomeState = value; break;
                    case 11: contact.HomeCountry = value; break;
                    case 12: contact.HomePhone = value; break;
                    case 13: contact.HomeFax = value; break;
                    case 14: contact.HomeMobile = value; break;
                    case 15: contact.HomeWebpage = value; break;
                    case 16: contact.JobStreet = value; break;
                    case 17: contact.JobCity = value; break;
                    case 18: contact.JobZipcode = value; break;
                    case 19: contact.JobState = value; break;
                    case 20: contact.JobCountry = value; break;
                    case 21: contact.JobWebpage = value; break;
                    case 22: contact.JobPhone = value; break;
                    case 23: contact.JobFax = value; break;
                    case 25: contact.JobCompany = value; break;
                    case 26: contact.Title = value; break;
                    case 27: contact.JobDepartment = value; break;
                    case 28: contact.JobOffice = value; break;
                    case 29: contact.Memo = value; break;
                    case 30: contact.Email2 = value; break;
                    case 31: contact.Email3 = value; break;
                    case 32:
                        {
                            DateTime birthday;
                            // A birthday that does not parse is ignored and leaves Birthday
                            // unchanged.
                            if (DateTime.TryParse(value, out birthday))
                                contact.Birthday = birthday;
                        }
                        break;
                }
            }

            // A record counts as a contact when at least one field was read.
            if (fi > 0)
            {
                // When no display-name column filled DisplayName, one is built from the last and
                // first names, else from the first name alone, else from the email; if all of
                // these are empty it stays empty.
                if (contact.DisplayName == "")
                {
                    if (contact.LastName != "")
                    {
                        // A last name whose first character lies between U+3131 and U+D7A3 is
                        // placed before the first name with no space. Any other last name gives
                        // First Last, so first name Ann and last name Lee give Ann Lee.
                        if (contact.LastName[0] >= '\u3131' && contact.LastName[0] <= '\ud7a3')
                            contact.DisplayName = contact.LastName + contact.FirstName;
                        else
                            contact.DisplayName = contact.FirstName + " " + contact.LastName;
                    }
                    else if (contact.FirstName != "")
                        contact.DisplayName = contact.FirstName;
                    else if (contact.Email != "")
                        contact.DisplayName = contact.Email;
                }
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Inserts one contact row into _folderId and then creates the matching LDAP entry for the
        /// returned id. Email2 and Email3 go through McspUtil.GetSqlString, and a missing Birthday
        /// is passed as SqlDateTime.Null.
        /// </summary>
        private void SaveContact(Contact contact)
        {
            Guid ctId = Guid.Empty;

            bool result = false;
            SqlConnection con = new SqlConnection(GlobalConfig.ConnString);
            try
            {
                SqlBinary timestamp = new SqlBinary();
                con.Open();
                ctId = Mcsp.McAddressBookContactInsert(
                    con, null, this._folderId, 1, contact.FirstName, contact.LastName, "", contact.DisplayName, contact.Title, "",
                    contact.Email, contact.HomeStreet, contact.HomeCity, contact.HomeZipcode, contact.HomeState, contact.HomeCountry,
                    contact.HomePhone, contact.HomeFax, contact.HomeMobile, contact.HomeWebpage,
                    contact.JobStreet, contact.JobCity, contact.JobZipcode, contact.JobState, contact.JobCountry, contact.JobWebpage,
                    contact.JobPhone, contact.JobFax, "", contact.JobCompany, contact.Title, contact.JobDepartment, contact.JobOffice,
                    contact.Memo, McspUtil.GetSqlString(contact.Email2), McspUtil.GetSqlString(contact.Email3),
                    contact.Birthday.HasValue ? (SqlDateTime)contact.Birthday.Value : SqlDateTime.Null, ref timestamp);
                // result is set only after the insert returns, so an insert that throws skips the
                // LDAP step; the exception still propagates once the connection is closed.
                result = true;
             }
            finally
            {
                con.Close();
            }

            // After the first LDAP failure, _ldapfailed stays true for the rest of this import, so
            // later contacts are saved to the database without any LDAP call.
            if (result && !this._ldapfailed)
            {
                LdapConnector ldap = new LdapConnector(GlobalConfig.ConnString, Guid.Empty);
                if (!ldap.CreateContact(ctId))
                    this._ldapfailed = true;
            }
        }

        /// <summary>
        /// Toggles a flag on each double quote, so the method returns true only when the line holds
        /// an even number of quotes. Escaped quotes are doubled and keep the count even: a,"b has
        /// one quote and is incomplete, while a,"b ""x""" has six and is complete.
        /// </summary>
        private bool IsValidLine(string line)
        {
            int quotationCount = 0;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\"')
                    quotationCount = (quotationCount > 0) ? 0 : 1;
            }

            return (quotationCount > 0) ? false : true;
        }

        /// <summary>
        /// Returns the first Contact-type entry whose email equals the given email, or whose
        /// display name equals the given name, ignoring case; an empty email or name is never
        /// matched. Both checks run on each entry in turn, so the first entry matching either wins,
        /// even if a later entry matches by email.
        /// </summary>
        private Contact FindSimilarContact(Contact[] contacts, string email, string displayName)
        {
            Contact found = null;
            foreach (Contact ct in contacts)
            {
                if (ct.Type == Contact.ContactType.Contact)
                {
                    if (email != "" && string.Compare(ct.Email, email, true) == 0)
                    {
                        found = ct;
                        break;
                    }
                    if (displayName != "" && string.Compare(ct.DisplayName, displayName, true) == 0)
                    {
                        found = ct;
                        break;
                    }
                }
            }

            return found;
        }
        #endregion
        #region Member Variable

        private Guid _folderId;
        /// <summary>
        /// Number of header columns mapped by the last header method that ran.
        /// </summary>
        private int _fi;    // field index
        /// <summary>
        /// Field code for each column position, written by the header methods and read by
        /// GetContact; its 128 slots cap the number of columns.
        /// </summary>
        private int[] _field = new int[128];
        /// <summary>
        /// Set when LdapConnector.CreateContact returns false, and cleared at the start of each
        /// Import.
        /// </summary>
        private bool _ldapfailed;
        #endregion
    }
}
