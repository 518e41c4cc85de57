/*
 * Client for an archive server reached over TCP with a header-and-body text protocol. Each public
 * request method builds a header block of 'Name: value' lines ending in a blank line, with an
 * optional body, and hands it to NetTransaction. NetTransaction opens a fresh connection and uses
 * GetTotalLength to know when the whole reply has arrived. ParseResponse then splits the reply
 * into the Response object's headers and body. The numeric Return header becomes the result kept
 * in _returnCode, and transport failures become NetworkError.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using TORVINIA.MailCarrier.WebSDK.User;
using System.Xml;
using System.Text.RegularExpressions;

namespace TORVINIA.MailCarrier.AuxLib
{
	public class ArchiveClient
	{
        /// <summary>
        /// Codes 0 to 6 come from the server's Return header; NetworkError is set locally when the
        /// TCP exchange fails.
        /// </summary>
        public enum ReturnCode
        {
            OK                = 0,
            UnknownCommand    = 1,
            InvalidRequest    = 2,
            InvalidParameter  = 3,
            MsgParsingError   = 4,
            EdbError          = 5,
            LicenseExpired    = 6,

            NetworkError      = 1000
        }

        /// <summary>
        /// One condition of a search; Search writes each Compare value as an XML element named gt,
        /// lt, exact or substr.
        /// </summary>
        public class SearchItem
        {
            public enum Compare
            {
                GT,
                LT,
                EXACT,
                SUBSTR
            }

            private string _fieldName;
            private string _searchValue;
            private Compare _compare;

            public SearchItem(string fieldName, string searchValue, Compare compare)
            {
                _fieldName = fieldName;
                _searchValue = searchValue;
                _compare = compare;
            }

            public string FieldName
            {
                get { return _fieldName; }
            }

            public string SearchValue
            {
                get { return _searchValue; }
            }

            public Compare Operator
            {
                get { return _compare; }
            }
        }

        public class SearchQuery : List<SearchItem>
        {
            public SearchQuery() : base()
            {
            }
        }

        /// <summary>
        /// Filled by GetStat from reply headers of the same names; fields keep their old values if
        /// parsing stops early.
        /// </summary>
        public class StatInfo
        {
            public long DBAvailable;
            public long DBDiskfree;
            public long DBDisktotal;
            public long DBFilesize;
            public uint DBVersion;
            public long DBDatasize;

            public StatInfo()
            {
            }
        }

		public ArchiveClient(string host, int port)
		{
			_host = host;
			_port = port;
            // The license is checked once here; only GetMessage consults the stored result.
            _licensed = LicenseCheck.IsValid() && MaintenanceLicenseCheck.IsValid();
        }

        /// <summary>
        /// Result of the most recent request on this instance; each request method overwrites it.
        /// </summary>
        public ReturnCode LastErrorCode
        {
            get { return _returnCode; }
        }

        /// <summary>
        /// Sends &lt;search&gt;&lt;query&gt;…&lt;/query&gt;&lt;options
        /// maxcount="n"/&gt;&lt;/search&gt; as a UTF-8 body whose byte count goes in the Length
        /// header. The reply body is returned as text. For example one SUBSTR item on field subject
        /// with value abc adds &lt;substr field="subject" value="abc" /&gt;. An empty query still
        /// sends an empty query element.
        /// </summary>
        public bool Search(Guid domainUserId, string mailbox, int maxResults, SearchQuery query, out string recordsXml)
        {
            bool result = false;
            _returnCode = ReturnCode.OK;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml("<search></search>");
            XmlElement root = xmlDoc.DocumentElement;

            XmlElement xmlQuery = xmlDoc.CreateElement("query");

            foreach (SearchItem item in query)
            {
                XmlElement xmlItem = null;
                switch (item.Operator)
                {
                case SearchItem.Compare.GT:
                    xmlItem = xmlDoc.CreateElement("gt");
                    break;
                case SearchItem.Compare.LT:
                    xmlItem = xmlDoc.CreateElement("lt");
                    break;
                case SearchItem.Compare.EXACT:
                    xmlItem = xmlDoc.CreateElement("exact");
                    break;
                case SearchItem.Compare.SUBSTR:
                    xmlItem = xmlDoc.CreateElement("substr");
                    break;
                }

                XmlAttribute fldAttr = xmlDoc.CreateAttribute("field");
                fldAttr.Value = item.FieldName;
                XmlAttribute valAttr = xmlDoc.CreateAttribute("value");
                valAttr.Value = item.SearchValue;

                xmlItem.Attributes.Append(fldAttr);
                xmlItem.Attributes.Append(valAttr);
                xmlQuery.AppendChild(xmlItem);
            }

            root.AppendChild(xmlQuery);

            XmlElement xmlOpts = xmlDoc.CreateElement("options");
            XmlAttribute maxCntAttr = xmlDoc.CreateAttribute("maxcount");
            maxCntAttr.Value = maxResults.ToString();
            xmlOpts.Attributes.Append(maxCntAttr);

            root.AppendChild(xmlOpts);

            StringWriter sw = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
            xmlDoc.WriteTo(xmlWriter);
            recordsXml = "";

            byte[] xmlData = Encoding.UTF8.GetBytes(sw.ToString());
            // Guid format "B" writes the id in braces; the blank line ends the header.
            string header = string.Format("Command: search\r\nLength: {0}\r\nMailbox: {1}\r\nDuid: {2}\r\n\r\n",
                xmlData.Length, mailbox, domainUserId.ToString("B"));

            Response response = new Response();

            if (NetTransaction(header, xmlData, response))
            {
                // If Return is absent, GetHeaderValue yields null and Int32.Parse throws
                // ArgumentNullException.
                _returnCode = (ReturnCode)Int32.Parse(response.GetHeaderValue("Return"));

                if (_returnCode == ReturnCode.OK)
                {
                    byte[] bodyData = response.GetData();
                    recordsXml = Encoding.UTF8.GetString(bodyData);

                    // to prevent xml error
                    string ptrn = @"[^\x09\x0A\x0D\x20-\uD7FF\uE000-\uFFFD\u10000-u10FFFF]";
                    // Characters outside the allowed pattern are removed from the records text
                    // before callers load it as XML.
                    recordsXml = Regex.Replace(recordsXml, ptrn, "");

                    result = true;
                }
            }
            else
            {
                _returnCode = ReturnCode.NetworkError;
            }

            return result;
        }

        /// <summary>
        /// Asks for one page of log records; the header alone forms the request, with Length 0.
        /// </summary>
        public bool GetLogList(int pageIndex, int pageSize, out string recordsXml)
        {
            bool result = false;
            _returnCode = ReturnCode.OK;
            recordsXml = "";

            string header = string.Format("Command: loglist\r\nLength: 0\r\nPageindex: {0}\r\nPagesize: {1}\r\n\r\n",
                pageIndex, pageSize);

            Response response = new Response();

            if (NetTransaction(header, null, response))
            {
                _returnCode = (ReturnCode)Int32.Parse(response.GetHeaderValue("Return"));

                if (_returnCode == ReturnCode.OK)
                {
                    byte[] xmlData = response.GetData();
                    recordsXml = Encoding.UTF8.GetString(xmlData);
                    result = true;
                }
            }
            else
            {
                _returnCode = ReturnCode.NetworkError;
            }

            return result;
        }

        /// <summary>
        /// Returns false with LicenseExpired before any network traffic when the constructor's
        /// license check failed; on success databuffer holds the raw reply body.
        /// </summary>
        public bool GetMessage(Guid duId, string mailbox, Guid msgId, string agentIp, string adminId, string operation, out byte[] databuffer)
        {
            if (!_licensed)
            {
                databuffer = null;
                _returnCode = ArchiveClient.ReturnCode.LicenseExpired;
                return false;
            }

            bool result = false;
            _returnCode = ReturnCode.OK;
            databuffer = null;

            string header = string.Format("Command: getmsg\r\nLength: 0\r\nMailbox: {0}\r\nMsgid: {1}\r\nAgentip: {2}\r\nAdminid: {3}\r\nOperation: {4}\r\nDuid: {5}\r\n\r\n",
                mailbox, msgId.ToString("B"), agentIp, adminId, operation, duId.ToString("B"));

            Response response = new Response();

            if (NetTransaction(header, null, response))
            {
                _returnCode = (ReturnCode)Int32.Parse(response.GetHeaderValue("Return"));

                if (_returnCode == ReturnCode.OK)
                {
                    databuffer = response.GetData();
                    result = true;
                }
            }
            else
            {
                _returnCode = ReturnCode.NetworkError;
            }

            return result;
        }

        public bool GetStat(StatInfo info)
        {
            bool result = false;
            _returnCode = ReturnCode.OK;

            string header = "Command: stat\r\nLength: 0\r\n\r\n";

            Response response = new Response();

            if (NetTransaction(header, null, response))
            {
                _returnCode = (ReturnCode)Int32.Parse(response.GetHeaderValue("Return"));

                if (_returnCode == ReturnCode.OK)
                {
                    // A parse failure is swallowed: fields already assigned keep their new values,
                    // later ones keep their old, and the method still returns true.
                    try
                    {
                        info.DBAvailable = Int64.Parse(response.GetHeaderValue("DBAvailable"));
                        info.DBDiskfree = Int64.Parse(response.GetHeaderValue("DBDiskfree"));
                        info.DBDisktotal = Int64.Parse(response.GetHeaderValue("DBDisktotal"));
                        info.DBFilesize = Int64.Parse(response.GetHeaderValue("DBFilesize"));
                        info.DBVersion = uint.Parse(response.GetHeaderValue("DBVersion"));
                        info.DBDatasize = Int64.Parse(response.GetHeaderValue("DBDatasize"));
                    }
                    catch
                    {
                    }

                    result = true;
                }
            }
            else
            {
                _returnCode = ReturnCode.NetworkError;
            }

            return result;
        }

        ////////////////////////////////////////////////////////////////////////
        // helper methods

        private bool NetTransaction(string requestHeader, byte[] requestData, Response response)
        {
            // Writes the header, then the optional body, and reads until the byte count from
            // GetTotalLength is reached or the server closes. Returns true only when the full
            // reply arrived and parsed; otherwise the error is recorded on response.
            bool result = false;
            TcpClient tc = new TcpClient();
            // Each Read waits up to 60 seconds; a timeout raises IOException, recorded as a
            // TcpError.
            tc.ReceiveTimeout = 60 * 1000;

            try
            {
                tc.Connect(_host, _port);
                NetworkStream stream = tc.GetStream();

                // write request header
                byte[] hdrBuff = Encoding.ASCII.GetBytes(requestHeader);
                stream.Write(hdrBuff, 0, hdrBuff.Length);

                // write request body
                if (requestData != null)
                {
                    stream.Write(requestData, 0, requestData.Length);
                }

                int dataLen = 0;
                bool bSuccess = false;
                MemoryStream respStream = new MemoryStream(1024 * 64);
                byte[] respBuff = new byte[1024 * 16];

                do
                {
                    int cnt = stream.Read(respBuff, 0, respBuff.Length);

                    if (cnt == 0)
                        break;

                    respStream.Write(respBuff, 0, cnt);

                    // The total is computed only until it becomes nonzero, that is, once the blank
                    // line ending the header has arrived.
                    if (dataLen == 0)
                    {
                        dataLen = GetTotalLength(respStream);
                    }
                } while (dataLen != respStream.Length);

                // dataLen of 0 means no header end was seen before the server closed.
                if (dataLen != 0 && dataLen == respStream.Length)
                {
                    bSuccess = true;
                }

                tc.Close();

                if (bSuccess)
                {
                    if (ParseResponse(respStream, response))
                    {
                        result = true;
                    }
                    else
                    {
                        response.SetError(Response.ErrorType.ProtocolError, 2/*Archive::ResultCode::InvalidRequest*/, "");
                    }
                }
                else
                {
                    response.SetError(Response.ErrorType.ProtocolError, 2/*Archive::ResultCode::InvalidRequest*/, "");
                }
            }
            catch (SocketException ex)
            {
                response.SetError(Response.ErrorType.TcpError, ex.ErrorCode, ex.Message);
            }
            catch (IOException ex)
            {
                response.SetError(Response.ErrorType.TcpError, 0, ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the header length plus 4 plus the Length value, or 0 while the header is
        /// incomplete. Unused bytes past the data in GetBuffer are zero and cannot match. Example:
        /// 'Return: 0\r\nLength: 5\r\n\r\nhello' has CRLFCRLF at i=20 and Length at j=11, so 5 + 20
        /// + 4 = 29, the full byte count.
        /// </summary>
        private int GetTotalLength(MemoryStream resp)
        {
            // rule 0: header end
            byte[] buff = resp.GetBuffer();
            int totalLen = 0;

            for (int i = 0; i < buff.Length - 3; i++)
            {
                if (buff[i] == 13 && buff[i + 1] == 10 && buff[i + 2] == 13 && buff[i + 3] == 10)
                {
                    // rule 1: Length header
                    for (int j = 0; j < i; j++)
                    {
                        if (buff[j] == 'L' && buff[j + 1] == 'e' &&
                            buff[j + 2] == 'n' && buff[j + 3] == 'g' &&
                            buff[j + 4] == 't' && buff[j + 5] == 'h')
                        {
                            // valueIdx lands on the space after the colon; Int32.Parse accepts it
                            // as leading white space, so ' 5' reads as 5.
                            int valueIdx = j + 7;
                            int ptr;

                            for (ptr = valueIdx; buff[ptr] != 13; ptr++)
                                ; // do nothing

                            totalLen = Int32.Parse(Encoding.ASCII.GetString(buff, valueIdx, ptr - valueIdx)) + i + 4;
                            return totalLen;
                        }
                    }
                }
            }

            return totalLen;
        }

        /// <summary>
        /// Reads 'Name: value\r\n' lines into response until a line starts with \r, then requires
        /// \r\n and copies every remaining byte up to resp.Length as the body. With the example
        /// above it records Return=0 and Length=5 and a 5-byte body.
        /// </summary>
        private bool ParseResponse(MemoryStream resp, Response response)
        {
            bool result = false;
            int ptr = 0;
            byte[] buff = resp.GetBuffer();

            while (ptr < resp.Length && buff[ptr] != 13/*\r*/)
            {
                int tokenBegin = ptr;

                for (; buff[ptr] != 58/*:*/; ptr++)
                    ; // do nothing
                string fldName = Encoding.ASCII.GetString(buff, tokenBegin, ptr - tokenBegin);
                ptr++;

                // Spaces after the colon are skipped, so the stored value has no leading blank.
                for (; buff[ptr] == 32/*space*/; ptr++)
                    ; // do nothing

                tokenBegin = ptr;

                for (; buff[ptr] != 13/*\r*/; ptr++)
                    ; // do nothing
                string fldVal = Encoding.ASCII.GetString(buff, tokenBegin, ptr - tokenBegin);

                // skip \r\n
                ptr += 2;

                response.AddHeader(fldName, fldVal);
            }

            // skip \r\n
            if (buff[ptr] == 13 && buff[ptr + 1] == 10)
            {
                ptr += 2;
                int dataLen = (int)resp.Length - ptr;
                byte[] msgdata = new byte[dataLen];
                Array.Copy(buff, ptr, msgdata, 0, dataLen);
                response.SetData(msgdata);

                result = true;
            }

            return result;
        }

        private class Response
        {
            public enum ErrorType
            {
                Success     = 0,
                TcpError    = 1,
                ProtocolError = 2
            }

            private Dictionary<string, string> fields;
            private byte[] _databuffer;
            private ErrorType _errType;
            private int _errCode;
            private string _errText;

            public Response()
            {
                fields = new Dictionary<string, string>();
                _databuffer = null;
                _errType = ErrorType.Success;
                _errCode = 0;
                _errText = "";
            }

            public void AddHeader(string name, string value)
            {
                // Dictionary.Add throws ArgumentException if the same header name appears twice in
                // one reply.
                fields.Add(name, value);
            }

            public string GetHeaderValue(string name)
            {
                string value = "";
                // TryGetValue sets value to null on a miss, so an absent header returns null, not
                // the empty string.
                fields.TryGetValue(name, out value);
                return value;
            }

            public void SetData(byte[] buffer)
            {
                _databuffer = buffer;
            }

            public byte[] GetData()
            {
                return _databuffer;
            }

            public void SetError(ErrorType errType, int errCode, string errText)
            {
                _errType = errType;
                _errCode = errCode;
                _errText = errText;
            }
        }

        private string _host;
        private int _port;
        private bool _licensed;
        private ReturnCode _returnCode;
	}
}
