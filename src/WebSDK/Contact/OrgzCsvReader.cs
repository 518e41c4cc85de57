/*
 * Reads the whole file as one string and scans it once, character by character. A flag records
 * whether the scan is inside quotes: a comma outside quotes ends a field, and a line feed outside
 * quotes ends a row. Each finished row becomes a CsvMemberItem, which reads its first four fields
 * by position.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
#endregion

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    /// <summary>
    /// Reads the organization CSV that ExportOrganization writes: UTF-8, no header row, one row per
    /// member with account, part path, name and title; a quoted field may hold commas, newlines
    /// and doubled quotes.
    /// </summary>
    public class OrgzCsvReader
    {
        public class CsvMemberItem
        {
            private string[] _fields;

            internal CsvMemberItem(string[] fields)
            {
                _fields = fields;
            }

            /// <summary>
            /// Read only builds items from arrays of four or more fields, so indexes 0 to 3 always
            /// exist; any fields after the fourth are kept but not exposed.
            /// </summary>
            public string Account { get { return _fields[0]; } }
            public string Teams { get { return _fields[1]; } }
            public string DisplayName { get { return _fields[2]; } }
            public string Title { get { return _fields[3]; } }
        }

        public class CsvMemberItemList : List<CsvMemberItem>
        {
        }

        /// <summary>
        /// Rows with fewer than four fields are skipped.
        /// </summary>
        public CsvMemberItemList Read(string csvFile)
        {
            CsvMemberItemList list = new CsvMemberItemList();
            string text = File.ReadAllText(csvFile, Encoding.UTF8);
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;

            // The loop runs one step past the end and feeds a line feed there, so a last row with
            // no line end is still added.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : '\n';
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and skips the second; a lone
                    // quote only leaves quoted mode, so the characters after it still join the
                    // same field.
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                        quoted = false;
                    else
                        field.Append(c);
                }
                else if (c == '"')
                    quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Length = 0;
                }
                else if (c == '\n')
                {
                    // Removes the CR of a CRLF line end; a CR inside quotes is kept, because
                    // quoted line feeds never reach this branch.
                    fields.Add(field.ToString().TrimEnd('\r'));
                    field.Length = 0;
                    // A blank line gives one empty field and is dropped, so is "a,b,c" with three;
                    // the final line feed after a trailing newline adds nothing.
                    if (fields.Count >= 4)
                        list.Add(new CsvMemberItem(fields.ToArray()));
                    fields.Clear();
                }
                else
                    field.Append(c);
            }
            return list;
        }
    }
}
