using System;
using System.IO;
using System.Text;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
	/// <summary>
	/// The writer produces one header line and then one line per AddContact call. The columns must
	/// stay in the same order as the header, and Dispose flushes and closes the file.
	/// </summary>
	class ExportContacts : IDisposable
	{
		StreamWriter _sw;
		bool _disposed;

		public ExportContacts(string csvFile)
		{
			// Encoding.Default is the machine's ANSI code page, so characters outside it are lost
			// in the file.
			_sw = new StreamWriter(csvFile, false, Encoding.Default);
			_sw.WriteLine("First Name,Last Name,Name,E-mail Address,Home Street,Home City,Home Postal Code,Home State,Home Country/Region,Home Phone,Mobile Phone,Business Street,Business City,Business Postal Code,Business State,Business Country/Region,Business Web Page,Business Phone,Business Fax,Company,Job Title,Department,E-mail 2 Address,E-mail 3 Address,Birthday,Notes");
		}

		~ExportContacts()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			if(!_disposed)
			{
				if(disposing)
				{
					_sw.Dispose();
				}

				_disposed = true;
			}
		}

		public void AddContact(Contact contact)
		{
			WriteField(contact.FirstName, true);
			WriteField(contact.LastName, true);
			WriteField(contact.DisplayName, true);
			WriteField(contact.Email, true);
			WriteField(contact.HomeStreet, true);
			WriteField(contact.HomeCity, true);
			WriteField(contact.HomeZipcode, true);
			WriteField(contact.HomeState, true);
			WriteField(contact.HomeCountry, true);
			WriteField(contact.HomePhone, true);
			WriteField(contact.HomeMobile, true);
			WriteField(contact.JobStreet, true);
			WriteField(contact.JobCity, true);
			WriteField(contact.JobZipcode, true);
			WriteField(contact.JobState, true);
			WriteField(contact.JobCountry, true);
			WriteField(contact.JobWebpage, true);
			WriteField(contact.JobPhone, true);
			WriteField(contact.JobFax, true);
			WriteField(contact.JobCompany, true);
			WriteField(contact.Title, true);
			WriteField(contact.JobDepartment, true);
			WriteField(contact.Email2, true);
			WriteField(contact.Email3, true);
			WriteField(contact.Birthday.HasValue ? contact.Birthday.Value.ToShortDateString() : "", true);
			// The last column gets no trailing comma. A null Memo, possible after Load or
			// ImportFromVCard, is written as an empty field.
			WriteField(contact.Memo, false);
			_sw.WriteLine();
		}

		protected void WriteField(string value, bool delimeter)
		{
			// A field is quoted when it holds a comma, a newline or a quote, and inner quotes are
			// doubled. For example, a"b becomes "a""b". A lone '\r' is not quoted, and a null
			// value is written as an empty field.
			if(value == null)
				value = "";

			bool containsQuote = (value.IndexOf('"') >= 0);

			if(value.IndexOf(',') >= 0 || value.IndexOf('\n') >= 0 || containsQuote)
			{
				if(containsQuote)
					value = value.Replace("\"", "\"\"");

				_sw.Write("\"" + value + "\"");
			}
			else _sw.Write(value);

			if(delimeter)
				_sw.Write(",");
		}
	}
}
