/*
 * Implements a blocking POP3 client over TcpClient, optionally wrapped in SslStream, plus an
 * exception type that carries server or socket error text. A caller connects, which reads the
 * greeting, then sends USER and PASS, then uses STAT, UIDL, RETR and DELE, and finally QUIT and
 * Close. Single-line commands go through CommandTran, which writes the line and parses the reply
 * with GetReturnCode, throwing Pop3ClientException on a non-'+' reply. RETR instead streams the
 * multi-line reply into a file, removing dot-stuffing and the terminating line.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;

namespace TORVINIA.MailCarrier.AuxLib
{
	public class Pop3ClientException: System.SystemException
	{
		private string _message;
		
		public Pop3ClientException(string source, string message)
		{
			this.Source = source;
			_message = message;
		}
		
		/// <summary>
		/// Message becomes "&lt;SocketError name&gt;:&lt;text&gt;", e.g. "TimedOut:" followed by
		/// the socket text.
		/// </summary>
		public Pop3ClientException(SocketException e)
		{
			this.Source = "Socket";
			_message = string.Format("{0}:{1}", e.SocketErrorCode.ToString(), e.Message);
		}	
		
		public override string Message 
		{
			get { return _message; }
		}
	}
	
	public class Pop3Client
	{
		protected const byte	CR	= (byte)13;
		protected const byte	LF	= (byte)10;
		
		protected TcpClient	_tcp;
		protected Stream _stream;
		

		/// <summary>
		/// The timeout is in milliseconds and applies to both sends and reads on the socket.
		/// </summary>
		public Pop3Client(int timeout)
		{
			_tcp = new TcpClient();
			_tcp.SendTimeout = timeout;
			_tcp.ReceiveTimeout = timeout;
			_stream = null;
		}
		
		public void Connect(string server, int port, out string retMsg)
		{
			retMsg = "";
			
			try
			{
				_tcp.Connect(server, port);
				// Only port 995 negotiates TLS right after connecting; every other port uses the
				// plain network stream.
				if (port == 995)
				{
					SslStream sslStream = new SslStream(_tcp.GetStream());
					sslStream.AuthenticateAsClient(server);	// enabled SSL
					_stream = sslStream;
				}
				else
				{
					_stream = _tcp.GetStream();
				}
					
				// The greeting is taken from a single Read of up to 256 bytes and must start with
				// '+'.
				byte[] buffer = new byte[256];
				int response = _stream.Read(buffer, 0, buffer.Length);
				string message = Encoding.ASCII.GetString(buffer, 0, response);
				if(GetReturnCode(message, out retMsg) == false)
					throw new Pop3ClientException("POP3", retMsg);
			}
			catch(System.Net.Sockets.SocketException ex)
			{
				throw new Pop3ClientException(ex);
			}
			catch(Exception ex)
			{
				throw new Pop3ClientException(ex.Source, ex.Message);
			}
		}
		
		/// <summary>
		/// Same flow as Connect, differing only in how the SslStream is constructed.
		/// </summary>
		public void Connect4NoValidCert(string server, int port, out string retMsg)
		{
			retMsg = "";
			
			try
			{
				_tcp.Connect(server, port);
				if (port == 995)
				{
					SslStream sslStream = new SslStream(_tcp.GetStream(), false,
												   new RemoteCertificateValidationCallback(
													   delegate { return true; }), 
												   null);
				
					sslStream.AuthenticateAsClient(server);	// enabled SSL
					_stream = sslStream;
				}
				else
				{
					_stream = _tcp.GetStream();
				}
					
				byte[] buffer = new byte[256];
				int response = _stream.Read(buffer, 0, buffer.Length);
				string message = Encoding.ASCII.GetString(buffer, 0, response);
				if(GetReturnCode(message, out retMsg) == false)
					throw new Pop3ClientException("POP3", retMsg);
			}
			catch(System.Net.Sockets.SocketException ex)
			{
				throw new Pop3ClientException(ex);
			}
			catch(Exception ex)
			{
				throw new Pop3ClientException(ex.Source, ex.Message);
			}
		}
		
		/// <summary>
		/// Closes the stream before the client; any error is ignored, so repeated calls are
		/// harmless.
		/// </summary>
		public void Close()
		{
			try
			{
				if (_stream != null)
					_stream.Close();
					
				_tcp.Close();
			}
			catch {}
		}
		
		// TCP State : Authorization
		public void UserCommand(string user)
		{
			string message;
			string command = string.Format("USER {0}\r\n", user);
			CommandTran(command, out message);
		}
		
		// TCP State : Authorization
		public void PassCommand(string password)
		{
			string message;
			string command = string.Format("PASS {0}\r\n", password);
			CommandTran(command, out message);
		}
			
		// TCP State : Transaction
		public void StatCommand(out int msgCount)
		{
			string message;
			CommandTran("STAT\r\n", out message);
			
			string[] msgs = message.Split(' ');
			msgCount = int.Parse(msgs[0]);
		}
		
		// TCP State : Transaction
		public void UidlCommand(int index, out string msgId)
		{
			string message;
			string command = string.Format("UIDL {0}\r\n", index);
			CommandTran(command, out message);

			string[] msgs = message.Split(' ');
			msgId = msgs[1];
		}
	
		// TCP State : Transaction
		public void DeleCommand(int index)
		{
			string message;
			string command = string.Format("DELE {0}\r\n", index);
			CommandTran(command, out message);
		}
		
		// TCP State : Transaction
		public void QuitCommand()
		{
			string message;
			CommandTran("QUIT\r\n", out message);
		}
		
		// TCP State : Transaction
		public void RetrCommand(int index, FileStream fs)
		{
			string command = string.Format("RETR {0}\r\n", index);
			try
			{
				byte[] buffer = Encoding.ASCII.GetBytes(command);
				_stream.Write(buffer, 0, buffer.Length);

				buffer = new byte[32768];
				int bytes = _stream.Read(buffer, 0, buffer.Length);
				
				// Keeps reading until more than three bytes are buffered, so the '+' test and the
				// status line have data to work on.
				while (bytes <= 3)	// "+OK"
					bytes += _stream.Read(buffer, bytes, buffer.Length - bytes);
					
				if(bytes > 3 && buffer[0] == '+')
				{
					// multi-line response
					RemovePop3Response(buffer, ref bytes);	// +OK 539 octets
					if(bytes == 0)
						bytes = _stream.Read(buffer, 0, buffer.Length);

					int writeBytes = 0;
					byte[] tail = new byte[4];
					int readBytes;

					do
					{
						// On the first pass writeBytes is 0. Later passes add the newly read bytes
						// to the 4 to 6 bytes held back from the previous pass.
						bytes += writeBytes;
						if (bytes >= 5)
						{
							if (this.ExistEndMark(buffer, ref bytes) == true) // "\r\n.\r\n"
							{
								this.RemoveStuffedByte(buffer, ref bytes);
								fs.Write(buffer, 0, bytes);
								break;
							}
							else
							{
								// The last 4 bytes are held back so a ".\r\n" terminator split
								// across reads can still match. A CR or CRLF just before them is
								// also held back, so "\r\n." stuffing that spans reads is
								// unstuffed on the next pass. Example: "...x\r\nab\r\n" keeps
								// "ab\r\n" as tail with carry 2.
								this.SplitTailBytes(buffer, ref bytes, tail);
								int carry = 0;
								if (buffer[bytes-1] == CR)
									carry = 1;
								else if (bytes >= 2 && buffer[bytes-2] == CR && buffer[bytes-1] == LF)
									carry = 2;
								this.RemoveStuffedByte(buffer, ref bytes);
								fs.Write(buffer, 0, bytes - carry);
								this.CopyTailBytes(buffer, ref bytes, tail);
								if (carry > 0)
								{
									// Shifts the tail right by carry and puts the held CR or CRLF
									// in front. With carry 2 the buffer restarts as "\r\nab\r\n"
									// and bytes is 6.
									Buffer.BlockCopy(buffer, 0, buffer, carry, 4);
									buffer[0] = CR;
									if (carry == 2)
										buffer[1] = LF;
									bytes += carry;
								}
							}
						}
						// New data is appended after the held-back bytes. The loop also ends when
						// the server closes the connection (Read returns 0).
						readBytes = _stream.Read(buffer, bytes, buffer.Length - bytes);
						writeBytes = readBytes;
					} while(readBytes > 0);
				}
				else		// "-ERR"
				{
					string retMsg;
					string message = Encoding.ASCII.GetString(buffer, 0, bytes);
					if(GetReturnCode(message, out retMsg) == false)
						throw new Pop3ClientException("POP3", retMsg);
				}
			}
			catch(SocketException ex)
			{
				throw new Pop3ClientException(ex);
			}
		}		

		/// <summary>
		/// Removes everything up to and including the first CRLF. Example: "+OK 539
		/// octets\r\nFrom:" becomes "From:". Without a CRLF the buffer is left unchanged.
		/// </summary>
		protected void RemovePop3Response(byte[] buffer, ref int bytes)
		{
			for (int pos = 0; pos < bytes-1; pos++)
			{
				if (buffer[pos] == CR && buffer[pos+1] == LF)
				{
					// "+OK ? octets\r\n" remove
					pos += 2;

					int pos1 = 0;
					for(; pos < bytes; pos++)
					{
						buffer[pos1] = buffer[pos];
						pos1++;
					}
					bytes = pos1;
					break;
				}
			}
		}
		
		// bytes >= 5
		protected bool ExistEndMark(byte[] buffer, ref int bytes)
		{
			int index = bytes - 5;
			if (buffer[index] == CR && buffer[index+1] == LF
				&& buffer[index+2] == '.' && buffer[index+3] == CR && buffer[index+4] == LF)
			{
				bytes -= 5;
				return true;
			}
			return false;
		}
		
		// bytes >= 5
		protected void SplitTailBytes(byte[] buffer, ref int bytes, byte[] tail)
		{
			int index = bytes - 4;
			tail[0] = buffer[index]; index++;
			tail[1] = buffer[index]; index++;
			tail[2] = buffer[index]; index++;
			tail[3] = buffer[index];
			bytes -= 4;	// tail-size
		}
		
		// remove "\r\n." -> "\r\n"
		protected void RemoveStuffedByte(byte[] buffer, ref int bytes)
		{
			int pos1 = 0;
			int pos2 = 0;

			while (pos1 < bytes-2)
			{
				if(buffer[pos1] == CR && buffer[pos1+1] == LF && buffer[pos1+2] == '.')
				{
					buffer[pos2++] = buffer[pos1++];	// '\r'
					buffer[pos2] = buffer[pos1++];		// '\n'
				}
				else
					buffer[pos2] = buffer[pos1];
				pos1++;
				pos2++;
			}

			while (pos1 < bytes)
				buffer[pos2++] = buffer[pos1++];

			bytes = pos2;
		}
		
		/// <summary>
		/// Restarts the buffer with just the 4 held-back bytes.
		/// </summary>
		protected void CopyTailBytes(byte[] buffer, ref int bytes, byte[] tail)
		{
			buffer[0] = tail[0];
			buffer[1] = tail[1];
			buffer[2] = tail[2];
			buffer[3] = tail[3];
			bytes = 4;
		}
		
		// TCP State : Anytime
		protected void CommandTran(string command, out string retMsg)
		{
			try
			{
				byte[] buffer = Encoding.ASCII.GetBytes(command);
				_stream.Write(buffer, 0, buffer.Length);

				// Read the Tcp Server Response Bytes.
				buffer = new byte[256];
				int bytes = _stream.Read(buffer, 0, buffer.Length);
				if(buffer[bytes-1] != '\n')
				{
					byte[] buf2 = new byte[256];
					int bytes2 = _stream.Read(buf2, 0, buf2.Length);
					Buffer.BlockCopy(buf2, 0, buffer, bytes, bytes2);
					bytes += bytes2;
				}

				string message = Encoding.ASCII.GetString(buffer, 0, bytes);
				if(GetReturnCode(message, out retMsg) == false)
					throw new Pop3ClientException("POP3", retMsg);
			}
			catch(SocketException ex)
			{
				throw new Pop3ClientException(ex);
			}
		}
		
		/// <summary>
		/// A '+' reply drops 4 characters ("+OK ") and anything else drops 5 ("-ERR "), then
		/// trailing CR and LF are trimmed. Example: "-ERR no such message\r\n" gives "no such
		/// message" and false.
		/// </summary>
		protected bool GetReturnCode(string response, out string retMsg)
		{
			if (response == "")
			{
				retMsg = "No response";
				return false;
			}
			
			bool retVal;
			int index = 0;

			if (response[0] == '+')
			{
				index = 4;
				retVal = true;
			}
			else
			{
				index = 5;
				retVal = false;
			}
				
			retMsg = response.Substring(index);
			retMsg = retMsg.TrimEnd('\r', '\n');

			return retVal;
		}
	}
}
