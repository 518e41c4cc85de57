/*
 * Talks to a virus-scanning service on the local machine over a line-based TCP text protocol. Open
 * connects (port 19980 by default) and accepts the server's greeting. GetVersion and CheckVirus
 * then each write one CRLF-terminated command and read one reply through the shared stream, and
 * Close releases the stream and client. Every reply goes through GetReturnCode, which splits it
 * into an OK or ERR prefix, a numeric code and a message. Socket and I/O failures are caught in
 * each call and reported as the call's default result.
 */
using System;
using System.Text;
using System.Net.Sockets;

namespace TORVINIA.MailCarrier.AuxLib
{
    public class AntiVirus
    {
        protected TcpClient _tcp;
        /// <summary>
        /// Set only by a successful Open, so GetVersion, CheckVirus and Close need Open first.
        /// </summary>
        protected NetworkStream _stream;
        protected const int MC4AC_SERVER_PORT = 19980;

        public AntiVirus()
        {
            _tcp = new TcpClient();
            // Reads block at most 30 seconds; a timeout surfaces as an IOException, which every
            // caller catches.
            _tcp.ReceiveTimeout = 30 * 1000;
        }

        public bool Open()
        {
            return Open(MC4AC_SERVER_PORT);
        }

        public bool Open(int port)
        {
            bool ret = false;

            try
            {
                // The TcpClient is created once in the constructor, so each connection needs a new
                // instance.
                _tcp.Connect("localhost", port);
                _stream = _tcp.GetStream();
                byte[] recvBuf = new byte[256];
                // The server speaks first; a single Read takes whatever has arrived, up to 256
                // bytes, as the whole greeting, and only an OK 100 reply makes Open return true.
                int recvCount = _stream.Read(recvBuf, 0, recvBuf.Length);
                string responseLine = Encoding.ASCII.GetString(recvBuf, 0, recvCount);
                EnumResponseCode code;
                string msg;

                if (GetReturnCode(responseLine, out code, out msg))
                {
                    if (code == EnumResponseCode.OK)
                    {
                        ret = true;
                    }
                }
            }
            catch (SocketException)
            {
                ret = false;
            }
            catch (System.IO.IOException)
            {
                ret = false;
            }

            return ret;
        }

        public void Close()
        {
            _stream.Close();
            _tcp.Close();
        }

        public string GetVersion()
        {
            string retVer = "";

            try
            {
                string message = "version\r\n";
                byte[] sendMsg = Encoding.ASCII.GetBytes(message);
                _stream.Write(sendMsg, 0, sendMsg.Length);

                byte[] recvBuf = new byte[256];
                int recvCount = _stream.Read(recvBuf, 0, recvBuf.Length);

                string responseLine = Encoding.ASCII.GetString(recvBuf, 0, recvCount);
                EnumResponseCode code;
                string msg;

                if (GetReturnCode(responseLine, out code, out msg))
                {
                    if (code == EnumResponseCode.OK)
                    {
                        retVer = msg;
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (System.IO.IOException)
            {
            }

            return retVer;
        }

        public void CheckVirus(string fileName, out bool found, out string virusName, out bool licenseExpire)
        {
            found = false;
            virusName = "";
            licenseExpire = false;

            try
            {
                // The path is wrapped in double quotes, and Encoding.ASCII turns each non-ASCII
                // character into '?', so the server receives that byte in its place.
                string fmt = "check \"{0}\"\r\n";
                string message = String.Format(fmt, fileName);
                byte[] sendMsg = Encoding.ASCII.GetBytes(message);
                _stream.Write(sendMsg, 0, sendMsg.Length);

                byte[] recvBuf = new byte[256];
                int recvCount = _stream.Read(recvBuf, 0, recvBuf.Length);

                string responseLine = Encoding.ASCII.GetString(recvBuf, 0, recvCount);
                EnumResponseCode code;
                string msg;

                // An OK reply with any code other than 110 or 111 leaves found false and virusName
                // empty.
                if (GetReturnCode(responseLine, out code, out msg))
                {
                    switch (code)
                    {
                    case EnumResponseCode.OK_NOVIRUS:
                        found = false;
                        virusName = msg;
                        break;
                    case EnumResponseCode.OK_VIRUS:
                        found = true;
                        virusName = msg;
                        break;
                    }
                }
                else
                {
                    // GetReturnCode returns false for any non-OK prefix but still sets code, so
                    // ERR 204 is reported as an expired license while other errors leave the
                    // defaults.
                    if (code == EnumResponseCode.ERR_INVALID_LICENSE)
                    {
                        licenseExpire = true;
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        /// <summary>
        /// Returns whether the reply starts with OK; code and message are filled for ERR replies
        /// too. For example 'ERR 204 License expired\r\n' gives i=4, j=7, code 204 and message
        /// 'License expired'. An empty reply returns false with code OK.
        /// </summary>
        protected bool GetReturnCode(string response, out EnumResponseCode retCode, out string retMsg)
        {
            // OK 100 Message
            // ERR 200 Error Message
            if (response.Length == 0)
            {
                retCode = EnumResponseCode.OK;
                retMsg = "";
                return false;
            }

            int i, j;
            bool bOK;

            if (response[0] == 'O' && response[1] == 'K')
            {
                bOK = true;
                i = 3;
            }
            else
            {
                bOK = false;
                i = 4;
            }
            j = i;

            for (; j < response.Length; j++)
            {
                if (response[j] == ' ')
                    break;
            }

            string strCode = response.Substring(i, j - i);
            retCode = (EnumResponseCode)Int32.Parse(strCode);
            // With no space after the code, j equals the length and the message is empty.
            retMsg = j < response.Length ? response.Substring(j + 1) : "";
            retMsg = retMsg.TrimEnd('\r', '\n');

            return bOK;
        }

        protected enum EnumResponseCode
        {
            OK              = 100,	// success
            OK_NOVIRUS		= 110,	// no virus
            OK_VIRUS		= 111,	// virus found
            ERR_INVALID_COMMAND	= 200,
            ERR_INVALID_ARGUMENT = 201,
            ERR_NO_SESSION		= 202,
            ERR_NO_AVINSTALL	= 203,
            ERR_INVALID_LICENSE= 204,
        }
    }
}
