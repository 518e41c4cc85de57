/*
 * Turns mail HTML into plain text, or into reduced HTML for display and editing, through
 * regular-expression passes run in a fixed order. Strip produces text, and StripBodyTag removes
 * scripts, embedded objects, event-handler attributes and script-scheme URLs, then opens links in
 * a new window. StripImageTag and StripMailReadImageTag swap image tags for a placeholder, and
 * GetEditableHtml keeps only the body content. The EraseWords and ReplaceWords helpers do the
 * work: each scans matches left to right, case-insensitively, and rebuilds the string.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class HtmlStripper
    {
        protected const string RE_STYLE_START = @"<\s*style\b[^>]*>";
        protected const string RE_STYLE_END = @"<\/style>";
        protected const string RE_COMMENTS_START = @"<!--|<\s*comment\s*[^>]*>";
        protected const string RE_COMMENTS_END = @"-->|</comment>";
        protected const string RE_NOFRAMES_START = @"<\s*noframes\s*>";
        protected const string RE_NOFRAMES_END = @"</noframes\s*>";
        protected const string RE_HTML = @"<(?![\s<>])[^>]{0,512}>";
        protected const string RE_BREAKING = @"&nbsp;|<(?:p|br)\s*(/)?>";
        protected const string RE_NORMAL_WS = @"[\t\r\n]";
        protected const string RE_NUMERIC_ENTITY = @"&\#(\d+|x[0-9A-Fa-f]+);";
        protected const string RE_BLANK = @"\s[\s]+";

        protected const string RE_BODY_START = @"<\s*body\b[^>]*>";
        protected const string RE_BODY_END = @"<\/body>";
        protected const string RE_SCRIPT_START = @"<\s*script\b[^>]*>";
        protected const string RE_SCRIPT_END = @"<\/script>";
        protected const string RE_HEAD_START = @"<\s*head\b[^>]*>";
        protected const string RE_HEAD_END = @"<\/head>";
        protected const string RE_HTML_START = @"<\s*html\b[^>]*>";
        protected const string RE_HTML_END = @"<\/html>";
        protected const string RE_MAP_START = @"<\s*map\b[^>]*>";
        protected const string RE_MAP_END = @"<\/map>";
        protected const string RE_IFRAME_START = @"<\s*iframe\b[^>]*>";
        protected const string RE_IFRAME_END = @"<\/iframe>";

        protected const string RE_IFRAME = @"<\s*iframe\b[^>]*(/)?>";
        protected const string RE_OBJECT = @"<\s*object\b[^>]*(/)?>";
        protected const string RE_EMBED = @"<\s*embed\b[^>]*(/)?>";
        protected const string RE_APPLET = @"<\s*applet\b[^>]*(/)?>";
        protected const string RE_IMAGE = @"<\s*img\b[^>]*(/)?>";
        protected const string RE_LINK = @"<\s*a\b[^>]*(/)?>";
        protected const string RE_BASE = @"<\s*base\b[^>]*(/)?>";
        protected const string RE_CSS_LINK = @"<\s*link\b[^>]*(/)?>";

        protected delegate string ReplaceDelegate(string text);

        /// <summary>
        /// Replacement markup for removed images; the empty string means the built-in noimage.gif
        /// tag is used.
        /// </summary>
        private string _noImageTag = "";

        public HtmlStripper()
        {
        }

        public String NoImageTag
        {
            set { _noImageTag = value; }
        }

        public string Strip(string html)
        {
            return Strip(html, false, Int32.MaxValue);
        }

        public string Strip(string html, bool addLineBreak)
        {
            return Strip(html, addLineBreak, Int32.MaxValue);
        }

        /// <summary>
        /// Numeric references are decoded first, then whole style, comment, noframes and script
        /// blocks are erased so their contents never reach the text. p and br tags and &amp;nbsp;
        /// are replaced before the scan, which would otherwise just turn them into spaces.
        /// </summary>
        public string Strip(string html, bool addLineBreak, int maxIndex)
        {
            if (html == null || html == "") return "";

            html = ReplaceWords(html,RE_NUMERIC_ENTITY, new ReplaceDelegate(ReplaceAscii), Int32.MaxValue);

            html = EraseWords(html, RE_STYLE_START, RE_STYLE_END, Int32.MaxValue);
            html = EraseWords(html, RE_COMMENTS_START, RE_COMMENTS_END, Int32.MaxValue);
            html = EraseWords(html, RE_NOFRAMES_START, RE_NOFRAMES_END, Int32.MaxValue);
            html = EraseWords(html, RE_SCRIPT_START, RE_SCRIPT_END, Int32.MaxValue);

            if (addLineBreak)
            {
                html = ReplaceWords(html, RE_BREAKING, new ReplaceDelegate(ReplaceCRLF), Int32.MaxValue);
            }
            else
            {
                html = ReplaceWords(html, RE_BREAKING, new ReplaceDelegate(ReplaceBlank), Int32.MaxValue);
            }

            // Drops everything from '<' up to '>': the '<' and the tag body are skipped and each
            // '>' becomes one space, so "a<b>c" gives "a c". A '>' with no '<' before it also
            // becomes a space.
            bool openTag = false;
            StringBuilder sb = new StringBuilder(html.Length);
            int i = 0;
            while (i < html.Length)
            {
                char c = html[i];
                if (c == '<')
                {
                    openTag = true;
                }
                else if (c == '>')
                {
                    openTag = false;
                    i++;
                    sb.Append(' ');
                    continue;
                }
                if (!openTag)
                {
                    sb.Append(c);
                }
                i++;
            }
            html = sb.ToString();
            // Named entities are decoded only after the scan, so an encoded "&lt;" ends up as text
            // rather than being removed as a tag. "&amp;" comes last so "&amp;lt;" yields "&lt;"
            // and not "<".
            html = ReplaceWords(html, "&gt;", ">");
            html = ReplaceWords(html, "&lt;", "<");
            html = ReplaceWords(html, "&amp;", "&");
            html = ReplaceWords(html, "&quot;", "\"");
            // Collapses each run of two or more whitespace characters to one space; skipped in
            // line-break mode so the inserted CRLFs stay.
            if (!addLineBreak)
            {
                html = ReplaceWords(html, RE_BLANK, " ");
            }
            
            if (maxIndex < html.Length)
            {
                return html.Substring(0, maxIndex);
            }
            else
            {
                return html;
            }
        }

        /// <summary>
        /// object, embed, applet and base lose only their opening tag, not their content; with
        /// forShadowDom the body tags are kept.
        /// </summary>
        public string StripBodyTag(string html, bool forShadowDom = false)
        {
            html = EraseWords(html, RE_COMMENTS_START, RE_COMMENTS_END);
            html = EraseWords(html, @"<!\[[^>]*>");
            html = EraseWords(html, RE_CSS_LINK);
            if (!forShadowDom)
            {
                html = EraseWords(html, RE_BODY_START);
                html = EraseWords(html, RE_BODY_END);
            }
            // The pair pass leaves an opening script tag that has no later closing tag, so the
            // single-tag pass after it removes that tag; iframes get the same two passes.
            html = EraseWords(html, RE_SCRIPT_START, RE_SCRIPT_END);
            html = EraseWords(html, RE_SCRIPT_START);
            html = EraseWords(html, RE_IFRAME_START, RE_IFRAME_END);
            html = EraseWords(html, RE_IFRAME);
            html = EraseWords(html, RE_OBJECT);
            html = EraseWords(html, RE_EMBED);
            html = EraseWords(html, RE_APPLET);
            html = EraseWords(html, RE_BASE);
            // Every tag whose name starts with a letter goes through attribute filtering, upper
            // case included because ReplaceWords uses IgnoreCase. Quoted values may contain '>'
            // without ending the tag.
            html = ReplaceWords(html, @"<[a-z](?:""[^""]*""|'[^']*'|[^'"">])*>", new ReplaceDelegate(RemoveActiveAttributes));
            html = ReplaceWords(html, RE_LINK, new ReplaceDelegate(ReplaceLinkTarget));
            return html;
        }

        /// <summary>
        /// Matches each name=value pair whose name follows whitespace, a slash or a quote; the
        /// value may be double-quoted, single-quoted or bare.
        /// </summary>
        private string RemoveActiveAttributes(string text)
        {
            return Regex.Replace(text, @"(?<=[\s/""'])([^\s/>=""']+)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*)", new MatchEvaluator(ReplaceActiveAttribute), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Drops the pair when its name starts with "on" or its normalized value starts with a
        /// script scheme. Normalizing adds the semicolon numeric references may omit, HTML-decodes,
        /// removes leftover named entities, control characters, spaces and quotes, and lower-cases.
        /// Example: href=" JavaScript:x" becomes javascript:x and is dropped.
        /// </summary>
        private string ReplaceActiveAttribute(Match m)
        {
            if (m.Groups[1].Value.ToLower().StartsWith("on")) return "";
            string value = Regex.Replace(m.Groups[2].Value, @"(&#\d+)(?![\d;])|(&#x[0-9a-f]+)(?![0-9a-f;])", "$1$2;", RegexOptions.IgnoreCase);
            value = WebUtility.HtmlDecode(value);
            value = Regex.Replace(value, @"&[a-z]+;|[\x00-\x20""']", "", RegexOptions.IgnoreCase).ToLower();
            return (value.StartsWith("javascript:") || value.StartsWith("vbscript:")) ? "" : m.Value;
        }

        /// <summary>
        /// Images served through MailRead.ashx or ViewNameCard.ashx are kept; all others become the
        /// placeholder.
        /// </summary>
        public string StripImageTag(string html)
        {
            html = EraseWords(html, RE_MAP_START, RE_MAP_END, Int32.MaxValue);
            html = EraseWords(html, RE_IFRAME_START, RE_IFRAME_END, Int32.MaxValue);
            html = EraseWords(html, RE_IFRAME);
            html = EraseWords(html, RE_OBJECT);
            html = EraseWords(html, RE_EMBED);
            html = EraseWords(html, RE_APPLET);
            html = EraseWords(html, RE_BASE);

            return ReplaceWords(html, RE_IMAGE, new ReplaceDelegate(ReplaceImgSrc));
        }

        /// <summary>
        /// Reverse selection of StripImageTag: only MailRead.ashx images are replaced, and nothing
        /// else is removed.
        /// </summary>
        public string StripMailReadImageTag(string html)
        {
            return ReplaceWords(html, RE_IMAGE, new ReplaceDelegate(ReplaceImgSrc2));

        }

        public string ReplaceImageToEmptyImage(string html)
        {
            return ReplaceWords(html, RE_IMAGE, new ReplaceDelegate(ReplaceImgSrc));
        }

        /// <summary>
        /// htmlを編集できるようにします。
        /// </summary>
        public string GetEditableHtml(string html)
        {
            // Erases comments, conditional markers, scripts, base tags and the whole head block,
            // then the html and body tags themselves, leaving their inner content.
            html = EraseWords(html, RE_COMMENTS_START, RE_COMMENTS_END);
            html = EraseWords(html, @"<!\[[^>]*>");
            html = EraseWords(html, RE_SCRIPT_START, RE_SCRIPT_END);
            html = EraseWords(html, RE_BASE);
            html = EraseWords(html, RE_HEAD_START, RE_HEAD_END);
            html = EraseWords(html, RE_HTML_START);
            html = EraseWords(html, RE_HTML_END);
            html = EraseWords(html, RE_BODY_START);
            html = EraseWords(html, RE_BODY_END);

            return html;
        }


        public string EraseWords(string text, string pattern)
        {
            return EraseWords(text, pattern, Int32.MaxValue);
        }

        /// <summary>
        /// Removes every match starting before maxIndex; each search resumes after the previous
        /// match, so matches never overlap.
        /// </summary>
        public string EraseWords(string text, string pattern, int maxIndex)
        {
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
            StringBuilder sb = new StringBuilder(text.Length);
            int start = 0;
            Match m = re.Match(text, start);
            while (m.Success && m.Index < maxIndex)
            {
                sb.Append(text.Substring(start, m.Index - start));
                start = m.Index + m.Length;
                m = re.Match(text, start);
            }
            sb.Append(text.Substring(start));
            return sb.ToString();
        }

        public string EraseWords(string text, string pattern1, string pattern2)
        {
            return EraseWords(text, pattern1, pattern2, Int32.MaxValue);
        }

        /// <summary>
        /// Removes each span from a pattern1 match through the next pattern2 match after it, both
        /// included: "a&lt;style&gt;x&lt;/style&gt;b" gives "ab". When a start has no later end, or
        /// lies at or past maxIndex, the loop stops and the rest is kept.
        /// </summary>
        public string EraseWords(string text, String pattern1, string pattern2, int maxIndex)
        {
            Regex re1 = new Regex(pattern1, RegexOptions.IgnoreCase);
            Regex re2 = new Regex(pattern2, RegexOptions.IgnoreCase);
            StringBuilder sb = new StringBuilder(text.Length);
            int start = 0;
            bool cont = true;
            while (cont)
            {
                Match m1 = re1.Match(text, start);
                if (m1.Success && m1.Index < maxIndex)
                {
                    Match m2 = re2.Match(text, m1.Index + m1.Length);
                    if (m2.Success)
                    {
                        sb.Append(text.Substring(start, m1.Index - start));
                        start = m2.Index + m2.Length;
                    }
                    else
                    {
                        cont = false;
                    }
                }
                else
                {
                    cont = false;
                }
            }
            sb.Append(text.Substring(start));
            return sb.ToString();
        }

        protected string ReplaceBlank(string text)
        {
            return " ";
        }

        /// <summary>
        /// Matches are case-insensitive, so the text is lower-cased before comparing.
        /// </summary>
        protected string ReplaceCRLF(string text)
        {
            if (text.ToLower() == "&nbsp;")
            {
                return " ";
            }
            else
            {
                return "\r\n";
            }
        }

        /// <summary>
        /// Decodes a reference such as "&amp;#65;" to "A": the semicolon is trimmed, index 2 tells
        /// hex from decimal, and the 16-bit value's bytes are read as UTF-16, which match on
        /// little-endian hosts. Values above 65535 or bad digits reach the catch and give a space.
        /// </summary>
        protected string ReplaceAscii(string text)
        {
            try
            {
                text = text.TrimEnd(';');
                UInt16 code = (text[2] == 'x') ? UInt16.Parse(text.Substring(3), System.Globalization.NumberStyles.HexNumber) : UInt16.Parse(text.Substring(2));
                byte[] bytes = BitConverter.GetBytes(code);
                return Encoding.Unicode.GetString(bytes, 0, bytes.Length);
            }
            catch
            {
                return " ";
            }
        }

        protected string ReplaceWords(string text, string pattern, ReplaceDelegate replace)
        {
            return ReplaceWords(text, pattern, replace, Int32.MaxValue);
        }

        /// <summary>
        /// Same scan as EraseWords, but each match is replaced by the delegate's result for its
        /// text.
        /// </summary>
        protected string ReplaceWords(string text, string pattern, ReplaceDelegate replace, Int32 maxIndex)
        {
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
            StringBuilder sb = new StringBuilder(text.Length);

            Int32 start = 0;

            Match m = re.Match(text, start);
            while (m.Success && m.Index < maxIndex)
            {
                String r = replace(m.Value);
                sb.Append(text.Substring(start, m.Index - start));
                sb.Append(r);
                start = m.Index + m.Length;
                m = re.Match(text, start);
            }

            sb.Append(text.Substring(start));

            return sb.ToString();
        }

        protected string ReplaceWords(string text, string pattern, string replace)
        {
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
            return re.Replace(text, replace);
        }

        protected string ReplaceImgSrc(string text)
        {
            if (text.IndexOf("MailRead.ashx?") != -1)
            {
                return text;
            }
            if (text.IndexOf("ViewNameCard.ashx?") != -1)
            {
                return text;
            }
            if (_noImageTag != "")
            {
                return _noImageTag;
            }
            return "<img src='../Images/Mail/noimage.gif'>";
        }

        protected string ReplaceImgSrc2(string text)
        {
            if (text.IndexOf("MailRead.ashx?") != -1)
            {
                if (_noImageTag != "")
                {
                    return _noImageTag;
                }
                else
                {
                    return "<img src='../Images/Mail/noimage.gif'>";
                }
            }
            return text;
        }

        /// <summary>
        /// Inserts target='_blank' after the first 'a', the tag name since RE_LINK matches "&lt;a"
        /// or "&lt; a": "&lt;a href='x'&gt;" becomes "&lt;a target='_blank'  href='x'&gt;". Tags
        /// containing "target" or the filebox download handler stay unchanged.
        /// </summary>
        protected string ReplaceLinkTarget(string text)
        {
            String s = text.ToLower();
            if (s.IndexOf("target") == -1 && s.IndexOf("/external/fileboxdownload.ashx") == -1)
            {
                Int32 pos = s.IndexOf('a');
                if (pos >= 0)
                {
                    return text.Insert(pos + 1, " target='_blank' ");
                }
                else
                {
                    return text;
                }
            }
            else
            {
                return text;
            }
        }
    }
}
