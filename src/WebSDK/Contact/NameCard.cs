/*
 * Renders a contact's details onto a background image to make a PNG business card, and also
 * captures the contact's vCard text. An XML template decides where each field goes.
 * CreateFromContact parses the template into one TextBox per recognised element and draws each
 * non-empty contact field whose element exists. It then exports the vCard through a temporary file
 * and stores the name, vCard text and image bytes on the instance. Otherwise, the Guid constructor
 * loads a stored card and Remove deletes it, both keyed by _id. ColorString turns template colour
 * attributes into Color values for TextBox.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using System.Xml;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;

namespace TORVINIA.MailCarrier.WebSDK.Contact
{
    public class NameCard
    {
        /// <summary>
        /// Holds an ARGB colour parsed from a hex string. Every component starts as opaque black (A
        /// 255, RGB 0), so a string that is not parsed yields opaque black.
        /// </summary>
        private class ColorString
        {
            private int _a;
            private int _r;
            private int _g;
            private int _b;

            public ColorString()
            {
                _a = 255;
                _r = _g = _b = 0;
            }

            public ColorString(string colorStr)
            {
                SetColor(colorStr);
            }

            /// <summary>
            /// Accepts RRGGBB or AARRGGBB, each optionally prefixed by '#'. Example: "#FF8000"
            /// drops the '#' and gives R 255, G 128, B 0, A 255; "80FF0000" gives A 128, R 255, G
            /// 0, B 0. Any other length, or a seven-character string not starting with '#', keeps
            /// opaque black. A non-hex digit makes Convert.ToInt32 throw FormatException.
            /// </summary>
            public void SetColor(string colorStr)
            {
                _a = 255;
                _r = _g = _b = 0;

                // The '#' is stripped only when the length shows it is a prefix of a 6- or 8-digit
                // value, so a bare value is never cut.
                if (colorStr.Length == 7 || colorStr.Length == 9)
                {
                    if (colorStr[0] == '#')
                    {
                        colorStr = colorStr.Substring(1);
                    }
                }

                if (colorStr.Length == 6)
                {
                    _r = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    _g = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    _b = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    return;
                }

                if (colorStr.Length == 8)
                {
                    _a = Convert.ToInt32(colorStr.Substring(0, 2), 16);
                    _r = Convert.ToInt32(colorStr.Substring(2, 2), 16);
                    _g = Convert.ToInt32(colorStr.Substring(4, 2), 16);
                    _b = Convert.ToInt32(colorStr.Substring(6, 2), 16);
                    return;
                }
            }

            public int A
            {
                get { return _a; }
                set { _a = value; }
            }

            public int R
            {
                get { return _r; }
                set { _r = value; }
            }
            public int G
            {
                get { return _g; }
                set { _g = value; }
            }
            public int B
            {
                get { return _b; }
                set { _b = value; }
            }

            public Color Color
            {
                get { return Color.FromArgb(_a, _r, _g, _b); }
            }
        }

        /// <summary>
        /// Layout and style for one card field, read from the attributes of one template element.
        /// Absent attributes fall back to the defaults given to GetValue, or to zero.
        /// </summary>
        private class TextBox
        {
            private string _fontFace = "Arial";
            private float _fontSizePixel = 13;
            private FontStyle _fontStyle;
            private int _x;
            private int _y;
            private ColorString _foreColor = new ColorString();
            private string _format = "{0}";
            private StringAlignment _align;
            private bool _antialias;

            public TextBox(XmlNode xtext, bool antialias)
            {
                _fontFace = GetValue(xtext, "font-face", "Arial");
                int fsize;
                // TryParse sets fsize to 0 when the attribute is missing or not an integer.
                // DrawText treats the size as pixels.
                int.TryParse(GetValue(xtext, "font-size"), out fsize);
                _fontSizePixel = fsize;
                // Styles are matched as substrings and combined, so "bold underline" sets both
                // Bold and Underline. Matching is case-sensitive, so "Bold" sets nothing.
                string tmp = GetValue(xtext, "font-style");
                if (tmp.IndexOf("bold") != -1)
                    _fontStyle |= FontStyle.Bold;
                if (tmp.IndexOf("italic") != -1)
                    _fontStyle |= FontStyle.Italic;
                if (tmp.IndexOf("strikeout") != -1)
                    _fontStyle |= FontStyle.Strikeout;
                if (tmp.IndexOf("underline") != -1)
                    _fontStyle |= FontStyle.Underline;

                // A missing or non-integer coordinate becomes 0, which is the image's top or left
                // edge.
                int.TryParse(GetValue(xtext, "x"), out _x);
                int.TryParse(GetValue(xtext, "y"), out _y);
                // A missing fore-color comes back as "" and therefore gives opaque black.
                _foreColor.SetColor(GetValue(xtext, "fore-color"));
                // The format is a string.Format pattern whose {0} receives the field text.
                _format = GetValue(xtext,"format", "{0}");
                // Matched case-insensitively. With DrawString at a point, Center centres the text
                // on X and Far ends it at X, so x is an anchor rather than always the left edge.
                switch (GetValue(xtext, "align").ToLower())
                {
                    case "center":
                        _align = StringAlignment.Center;
                        break;
                    case "right":
                        _align = StringAlignment.Far;
                        break;
                    default:
                        _align = StringAlignment.Near;
                        break;
                }
                // The template-wide flag is the default. A non-empty anti-alias attribute
                // overrides it, and only the exact text "true" enables it, so "True" or "yes"
                // turns it off.
                _antialias = antialias;
                string strAntiAlias = GetValue(xtext, "anti-alias");
                if (strAntiAlias != "")
                    _antialias = strAntiAlias == "true";
            }

            /// <summary>
            /// Returns "" for both a missing and an empty attribute, so callers can compare with ""
            /// or call string methods without a null check.
            /// </summary>
            public static string GetValue(XmlNode xtext, string attName)
            {
                if (xtext.Attributes[attName] == null)
                    return "";

                return xtext.Attributes[attName].Value;
            }

            public static string GetValue(XmlNode xtext, string attName, string defaultValue)
            {
                if (xtext.Attributes[attName] == null)
                    return defaultValue;

                return xtext.Attributes[attName].Value;
            }

            public string FontFace
            {
                get { return _fontFace; }
            }

            public float FontSizePixel
            {
                get { return _fontSizePixel; }
            }

            public FontStyle FontStyle
            {
                get { return _fontStyle; }
            }

            public int X
            {
                get { return _x; }
            }
            public int Y
            {
                get { return _y; }
            }

            public Color ForeColor
            {
                get { return _foreColor.Color; }
            }

            public string Format
            {
                get { return _format; }
            }

            public StringAlignment Alignment
            {
                get { return _align; }
            }

            public bool AntiAlias
            {
                get { return _antialias; }
            }
        }

        /// <summary>
        /// Template-wide anti-alias default. ParseNameCardDefXml sets it and passes it to every
        /// TextBox.
        /// </summary>
        private bool _antialias;

        /// <summary>
        /// Guid.Empty marks a card not bound to a stored row; Remove does nothing in that case.
        /// </summary>
        private Guid _id = Guid.Empty;

        /// <summary>
        /// One layout per card field. A field stays null when the template lacks its element, and a
        /// null layout suppresses drawing of that field.
        /// </summary>
        private TextBox _tboxDisplayName;
        private TextBox _tboxCompany;
        private TextBox _tboxTitle;
        private TextBox _tboxDepartment;
        private TextBox _tboxWorkPhone;
        private TextBox _tboxCellPhone;
        private TextBox _tboxEmail;
        private TextBox _tboxAddress;
        private TextBox _tboxFax;

        private string _name;
        private string _vcfString;
        private byte[] _cardImage;

        public NameCard()
        {
        }

        /// <summary>
        /// Loads the name, vCard and image of the stored card with this id. When no single row
        /// matches, they stay null.
        /// </summary>
        public NameCard(Guid id)
        {
            _id = id;

            Load();
        }

        internal NameCard(Guid id, string name, string vcfString, byte[] cardImage)
        {
            _id = id;
            _name = name;
            _vcfString = vcfString;
            _cardImage = cardImage;
        }

        public Guid ID
        {
            get { return _id; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string VcfString
        {
            get { return _vcfString; }
        }

        public string VcfFileName
        {
            get { return _name + ".vcf"; }
        }
        public byte[] CardImage
        {
            get { return _cardImage; }
        }

        /// <summary>
        /// Fetches the domain's card template (nc_xml) and background (nc_bgimage), then renders
        /// through the other overload. Returns false when the lookup does not return exactly one
        /// row. Any exception, such as a database error, a DBNull cast or a template parse failure,
        /// is swallowed and also yields false.
        /// </summary>
        public bool CreateFromContact(Guid domainId, string name, Contact contact)
        {
            bool ret = false;

            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                try
                {
                    DataSet ds = TORVINIA.MailCarrier.StgBase.Mcsp.McDomainNameCardSelectById(conn, domainId);

                    if (ds.Tables[0].Rows.Count == 1)
                    {
                        DataRow dr = ds.Tables[0].Rows[0];
                        ret = CreateFromContact(name, contact, (string)dr["nc_xml"], (byte[])dr["nc_bgimage"]);
                    }
                }
                catch
                {
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false, changing no fields, when defXml is not well-formed XML. Otherwise it
        /// renders and stores the card and returns true. Exceptions other than XmlException, from
        /// parsing, drawing or vCard export, propagate to the caller.
        /// </summary>
        public bool CreateFromContact(string name, Contact contact, string defXml, byte[] bgImage)
        {
            bool ret = false;

            if (ParseNameCardDefXml(defXml))
            {
                Bitmap bgBitmap = null;

                try
                {
                    // Graphics.FromImage throws for indexed pixel formats, so any other format is
                    // redrawn into a 32-bit ARGB bitmap before text is drawn on it.
                    bgBitmap = (Bitmap)Bitmap.FromStream(new MemoryStream(bgImage));
                    if (bgBitmap.PixelFormat != PixelFormat.Format32bppArgb)
                    {
                        bgBitmap = Convert32ARGB(bgBitmap);
                    }
                }
                catch
                {
                    // Any failure to decode bgImage, including null or non-image bytes, falls back
                    // to a blank 276 x 188 card filled with a near-white colour.
                    bgBitmap = new Bitmap(276, 188, PixelFormat.Format32bppArgb);
                    SolidBrush bkBrush = new SolidBrush(Color.FromArgb(255, 251, 252, 254));
                    Graphics bkGraphics = Graphics.FromImage(bgBitmap);
                    bkGraphics.FillRectangle(bkBrush, new Rectangle(0, 0, bgBitmap.Width, bgBitmap.Height));
                    bkGraphics.Dispose();
                }

                Graphics g = Graphics.FromImage(bgBitmap);

                // Each field is drawn only if the contact value is non-empty and the template
                // placed that field.
                if (contact.DisplayName != "" && _tboxDisplayName != null)
                    DrawText(g, _tboxDisplayName, contact.DisplayName);

                if (contact.JobCompany != "" && _tboxCompany != null)
                    DrawText(g, _tboxCompany, contact.JobCompany);

                if (contact.Title != "" && _tboxTitle != null)
                    DrawText(g, _tboxTitle, contact.Title);

                if (contact.JobDepartment != "" && _tboxDepartment != null)
                    DrawText(g, _tboxDepartment, contact.JobDepartment);

                if (contact.JobPhone != "" && _tboxWorkPhone != null)
                    DrawText(g, _tboxWorkPhone, contact.JobPhone);

                if (contact.HomeMobile != "" && _tboxCellPhone != null)
                    DrawText(g, _tboxCellPhone, contact.HomeMobile);

                if (contact.Email != "" && _tboxEmail != null)
                    DrawText(g, _tboxEmail, contact.Email);

                // The address joins zip code, state, city and street in that order with single
                // spaces, skipping empty parts. Example: zip "12345", state "", city
                // "Springfield", street "1 Elm St" gives "12345 Springfield 1 Elm St".
                string addr = "";
                if (contact.JobZipcode != "")
                    addr += contact.JobZipcode;
                if (contact.JobState != "")
                {
                    if (addr.Length > 0)
                        addr += " ";
                    addr += contact.JobState;
                }
                if (contact.JobCity != "")
                {
                    if (addr.Length > 0)
                        addr += " ";
                    addr += contact.JobCity;
                }
                if (contact.JobStreet != "")
                {
                    if (addr.Length > 0)
                        addr += " ";
                    addr += contact.JobStreet;
                }
                if (addr != "" && _tboxAddress != null)
                    DrawText(g, _tboxAddress, addr);

                if (contact.JobFax != "" && _tboxFax != null)
                    DrawText(g, _tboxFax, contact.JobFax);

                // The Graphics is released before the bitmap is saved and disposed.
                g.Dispose();

                // A fresh Guid names the temporary vCard file, so concurrent calls never share a
                // path.
                Guid saveId = Guid.NewGuid();

                MemoryStream outStream = new MemoryStream();
                bgBitmap.Save(outStream, ImageFormat.Png);
                bgBitmap.Dispose();
                string outVcfPath = string.Format("{0}\\{1}.vcf", GlobalConfig.WebTempPath, saveId);
                // The vCard text comes from exporting to the temporary path, reading the file back
                // and then deleting it. DeleteFile ignores failures, so a leftover file does not
                // fail the call.
                contact.ExportToVCard(outVcfPath);

                _name = name;
                _vcfString = GetVcfStringFromFile(outVcfPath);
                _cardImage = outStream.GetBuffer();
                DeleteFile(outVcfPath);

                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Writes the stored vCard text with ASCII encoding, so any character outside ASCII is
        /// written as '?'. Returns false on any exception, such as a bad path or a missing
        /// directory.
        /// </summary>
        public bool SaveVcfFile(string vcfPath)
        {
            bool ret = false;

            try
            {
                File.WriteAllText(vcfPath, _vcfString, Encoding.ASCII);
                ret = true;
            }
            catch { }

            return ret;
        }

        /// <summary>
        /// Deletes the stored card row for _id. A database exception propagates to the caller after
        /// the connection is closed.
        /// </summary>
        public void Remove()
        {
            if (_id != Guid.Empty)
            {
                SqlConnection conn = new SqlConnection(GlobalConfig.ConnString);
                try
                {
                    conn.Open();
                    TORVINIA.MailCarrier.StgBase.Mcsp.McUserNameCardDelete(conn, null, _id);
                }
                finally
                {
                    conn.Close();
                }
            }
        }

        /// <summary>
        /// Draws one field by passing the text through the layout's format, then drawing it in a
        /// pixel-sized font at the layout's colour and anchor. Example: format "Tel: {0}" with "555
        /// 0100" draws "Tel: 555 0100". The rendering hint is set on every call because all fields
        /// share the same Graphics.
        /// </summary>
        private void DrawText(Graphics g, TextBox tbox, string text)
        {
            SolidBrush fntBrush = new SolidBrush(tbox.ForeColor);
            Font fnt = new Font(new FontFamily(tbox.FontFace), tbox.FontSizePixel, tbox.FontStyle, GraphicsUnit.Pixel);
            string drawText = string.Format(tbox.Format, text);

            if (tbox.AntiAlias)
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            else
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            StringFormat sf = new StringFormat();
            sf.Alignment = tbox.Alignment;
            g.DrawString(drawText, fnt, fntBrush, new Point(tbox.X, tbox.Y), sf);
            fnt.Dispose();
            fntBrush.Dispose();
        }

        /// <summary>
        /// Copies the image onto a new 32-bit ARGB bitmap of the same size and disposes the source,
        /// so callers must use only the returned bitmap.
        /// </summary>
        private Bitmap Convert32ARGB(Bitmap bgBitmap)
        {
            Bitmap bgBitmap32 = new Bitmap(bgBitmap.Width, bgBitmap.Height, PixelFormat.Format32bppArgb);
            Graphics g = Graphics.FromImage(bgBitmap32);
            g.DrawImage(bgBitmap, 0, 0, bgBitmap.Width, bgBitmap.Height);
            g.Dispose();
            bgBitmap.Dispose();
            return bgBitmap32;
        }

        /// <summary>
        /// Fields are filled only when exactly one row comes back. A DBNull in un_name, un_vcf or
        /// un_cardimage makes the cast throw.
        /// </summary>
        private void Load()
        {
            using (SqlConnection conn = new SqlConnection(GlobalConfig.ConnString))
            {
                DataSet ds = TORVINIA.MailCarrier.StgBase.Mcsp.McUserNameCardSelectById(conn, _id);

                if (ds.Tables[0].Rows.Count == 1)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    _name = (string)dr["un_name"];
                    _vcfString = (string)dr["un_vcf"];
                    _cardImage = new byte[0];
                    _cardImage = (byte[])dr["un_cardimage"];
                }
            }
        }

        /// <summary>
        /// Reads the anti-alias default and builds one TextBox per recognised child element of the
        /// root. The root element must be namecard, because the path /namecard is absolute. Returns
        /// false only for malformed XML; other errors, such as a bad colour value, propagate.
        /// </summary>
        private bool ParseNameCardDefXml(string defXml)
        {
            bool ret = false;
            XmlDocument xmlDefDoc = new XmlDocument();

            try
            {
                xmlDefDoc.LoadXml(defXml);
                XmlNode xnNC = xmlDefDoc.DocumentElement.SelectSingleNode("/namecard");

                _antialias = GetXmlAttrValue(xnNC, "anti-alias", "false") == "true";

                XmlNode xText = xnNC.SelectSingleNode("displayname");
                if (xText != null)
                    _tboxDisplayName = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("company");
                if (xText != null)
                    _tboxCompany = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("title");
                if (xText != null)
                    _tboxTitle = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("department");
                if (xText != null)
                    _tboxDepartment = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("workphone");
                if (xText != null)
                    _tboxWorkPhone = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("cellphone");
                if (xText != null)
                    _tboxCellPhone = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("email");
                if (xText != null)
                    _tboxEmail = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("address");
                if (xText != null)
                    _tboxAddress = new TextBox(xText, _antialias);

                xText = xnNC.SelectSingleNode("fax");
                if (xText != null)
                    _tboxFax = new TextBox(xText, _antialias);

                ret = true;
            }
            catch (XmlException)
            {
            }

            return ret;
        }

        /// <summary>
        /// An attribute that is present but empty returns "", not the default.
        /// </summary>
        private string GetXmlAttrValue(XmlNode xnode, string attName, string defaultValue)
        {
            if (xnode.Attributes[attName] == null)
                return defaultValue;

            return xnode.Attributes[attName].Value;
        }

        /// <summary>
        /// Uses StreamReader's default UTF-8 decoding, with byte-order-mark detection, for the
        /// exported file.
        /// </summary>
        private string GetVcfStringFromFile(string filePath)
        {
            using (StreamReader reader = new StreamReader(filePath))
                return reader.ReadToEnd();
        }

        private byte[] GetBinaryDataFromFile(string filePath)
        {
            using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] buf = new byte[stream.Length];
                stream.Read(buf, 0, (int)stream.Length);
                return buf;
            }
        }

        /// <summary>
        /// Ignores errors such as a missing or locked file, so cleanup never fails the caller.
        /// </summary>
        private void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch { }
        }
    }

    public class NameCardCollection : List<NameCard>
    {
        public NameCardCollection()
        {
        }
    }
}
