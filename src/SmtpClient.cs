/*
 * Speaks the client side of SMTP over one TCP connection. Connect opens the socket, reads the
 * greeting and introduces itself with EHLO, falling back to HELO; callers may then authenticate,
 * send MAIL FROM, one RCPT TO per recipient and DATA, and finish with Close. Each command goes
 * through SendCommand, which writes one CRLF-terminated ASCII line and parses the whole reply into
 * m_aResponses, replacing the previous one. Each step checks GetLastResponseCode and, on an
 * unexpected code, throws MailMillException with the raw reply text. Connect must run first,
 * because it creates the TcpClient the other calls use.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Collections;
using System.Globalization;

namespace MailMill
{
	internal class SmtpClient
	{
		//==========================================================
		private TcpClient m_tcpClient;
		/// <summary>
		/// Filled from the EHLO reply in Connect; they stay false when the server only answered
		/// HELO.
		/// </summary>
		private bool m_bDsn;
		private bool m_bEsmtp;
		private bool m_bLogin;
		private bool m_bNtlm;
		/// <summary>
		/// Raw text of the last reply, used in error messages.
		/// </summary>
		private string m_sResponse;
		private ArrayList m_aResponses; 

		//==========================================================
		internal SmtpClient()
		{
			m_bDsn = false;
			m_bEsmtp = false;
			m_bLogin = false;
			m_bNtlm = false;
			m_aResponses = new ArrayList(); 
		}

		//==========================================================
		internal void SendCommand(string format, params object[] args)
		{
			// Both are reset before sending, so a null format sends nothing and leaves no reply,
			// and GetLastResponseCode then returns -1.
			m_sResponse = string.Empty;
			m_aResponses.Clear();
			if (format != null)
			{
				Byte[] ab = Encoding.ASCII.GetBytes(string.Format(format, args) + "\r\n");
				m_tcpClient.GetStream().Write(ab, 0, ab.Length);
				GetResponses();
			}
		}

		//==========================================================
		internal void SendData(byte[] data, long offset, long length)
		{
			m_tcpClient.GetStream().Write(data, (int)offset, (int)length);
		}

		//==========================================================
		internal void Connect(string host)
		{
			// A host of the form name:port splits at the first colon, so "mail.example.com:587"
			// connects to port 587; otherwise the port is 25.
			int iPort = 25;
			string sHost = host;
			int iColon;

			if (host == null)
			{
				throw new ArgumentNullException("host");
			}

			iColon = host.IndexOf(':');
			if (iColon != -1)
			{
				sHost = host.Substring(0, iColon);
				iPort = Convert.ToInt32(host.Substring(iColon + 1), 10);
			}

			m_tcpClient = new TcpClient();
            m_tcpClient.ReceiveBufferSize = 1024;
			m_tcpClient.Connect(sHost, iPort);
			// The server speaks first, so its greeting must be read, and must be 220, before any
			// command.
			GetResponses();
			if (GetLastResponseCode() != 220)
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_CONNECTION");
			}

			String sDomain = Tools.GetComputerDnsDomain();
			SendCommand("EHLO {0}", sDomain);
			if (GetLastResponseCode() == 250)
			{
				// ESMTP
				m_bEsmtp = true;

				// Each EHLO reply line after the code is a keyword; scanning from the last line
				// back, DSN sets m_bDsn, and an AUTH line such as "AUTH LOGIN NTLM" or
				// "AUTH=LOGIN" is split on spaces and equals signs to set the LOGIN and NTLM
				// flags.
				int iResponse = m_aResponses.Count;
				while (iResponse-- > 0)
				{
					SmtpResponse oResponse = (SmtpResponse)m_aResponses[iResponse];
					if (oResponse.GetType() == typeof(SmtpResponse))
					{
						string sResponse = oResponse.Text;
						if (String.Compare(sResponse, "DSN", true) == 0)
						{
							m_bDsn = true;
						}
						else if (sResponse.StartsWith("AUTH", true, CultureInfo.InvariantCulture))
						{
							if ((sResponse[4] == ' ') || (sResponse[4] == '='))
							{
								string[] asAuths = sResponse.Split(new char[]{' ', '='});
								foreach (string auth in asAuths)
								{
									if (String.Compare(auth, "LOGIN", true) == 0)
									{
										m_bLogin = true;
									}
									if (String.Compare(auth, "NTLM", true) == 0)
									{
										m_bNtlm = true;
									}
								}
							}
						}
					}
				}
			}
			else
			{
				// RFC 821 only
				SendCommand("HELO {0}", sDomain);
				if (GetLastResponseCode() != 250) 
				{
					ThrowSmtpResponse("IDS_ERROR_SMTP_HELO");
				}
			}
		}

		//==========================================================
		internal void Close()
		{
			SendCommand("QUIT");
			m_tcpClient.Close();
		}

		//==========================================================
		internal void AuthLogin(string login, string password)
		{
			// AUTH LOGIN exchange: two 334 prompts answered with the base64 login and password,
			// then 235 on success; any other code throws.
			SendCommand("AUTH LOGIN");
			if (GetLastResponseCode() != 334)
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_AUTHENTICATION");
			}

			SendCommand(GetBase64String(login));
			if (GetLastResponseCode() != 334)
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_AUTHENTICATION");
			}

			SendCommand(GetBase64String(password));
			if (GetLastResponseCode() != 235)
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_AUTHENTICATION");
			}
		}

		//==========================================================
		internal void AuthNTLM(String login, String password)
		{
			throw new MailMillException(Resource.GetString("IDS_ERROR_NTLM_AUTHENTICATION_NOT_SUPPORTED"));
		}
	
		//==========================================================
		internal void MailFrom(string sender)
        {
            // CR and LF are stripped so the address cannot end the command line early and start
            // another one.
            SendCommand("MAIL FROM: <{0}>", RemoveCrLf(sender));
			if (GetLastResponseCode() != 250) 
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_MAIL_FROM");
			}
		}

		//==========================================================
		internal void RcptTo(string receiver)
		{
			SendCommand("RCPT TO: <{0}>", RemoveCrLf(receiver));
			if (GetLastResponseCode() != 250) 
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_RCPT_TO");
			}
		}

		//==========================================================
		private static string RemoveCrLf(string text)
		{
			return (text == null) ? null : text.Replace("\r", string.Empty).Replace("\n", string.Empty);
		}

		//==========================================================
		internal void Data(byte[] data, long length)
		{
			// Send DATA command and wait
			SendCommand("DATA");
			if (GetLastResponseCode() != 354) 
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_DATA");
			}

			// Send data by 16 Kb chunks
			long lOffset = 0;
			while (length > 0) 
			{
				// Example: 40000 bytes go out as 16384, 16384 and 7232.
				long lSend = Math.Min(16384, length);
				SendData(data, lOffset, lSend);
				lOffset += lSend;
				length -= lSend;
			}

			// Signal end of data
			SendCommand("\r\n.");
			// SendCommand appends CRLF, so the data is followed by CR LF '.' CR LF; either 250 or
			// 251 counts as accepted.
			if ((GetLastResponseCode() != 250) && (GetLastResponseCode() != 251)) 
			{
				ThrowSmtpResponse("IDS_ERROR_SMTP_DATA_END");
			}
		}

		//=====================================================================
		protected void GetResponses()
		{
			// Reads until a final reply line arrives; text accumulates across reads, and iBegin
			// marks the first unparsed line, so a line split over two reads is parsed once its
			// CRLF has come.
			NetworkStream oStream = m_tcpClient.GetStream();
			StringBuilder oStringBuilder = new StringBuilder();
			int iBegin = 0;
			bool bDone = false;

			while (!bDone)
			{
				Byte[] ab = new Byte[1024];
				int iRead = oStream.Read(ab, 0, 1024);
				// The server closed the connection before a final line: no reply.
				if (iRead == 0)
				{
					m_aResponses.Clear();
					break;
				}

				oStringBuilder.Append(Encoding.ASCII.GetString(ab, 0, iRead));
				m_sResponse = oStringBuilder.ToString();
				while (iBegin < m_sResponse.Length)
				{
					int iCrLf = m_sResponse.IndexOf("\r\n", iBegin);
					if (iCrLf == -1)
					{
						break;
					}
					int iHyphen = iBegin;
					while (char.IsDigit(m_sResponse, iHyphen))
					{
						iHyphen++;
					}
					// is it really a response ?
					if (iHyphen - iBegin > 9)
					{
						// With more than nine leading digits, the rest of the text becomes one
						// response with code 0 and reading stops.
						m_aResponses.Add(new SmtpResponse(0, m_sResponse.Substring(iBegin)));
						bDone = true;
						break;
					}
					else
					{
						// Example: "250-PIPELINING" gives code 250 and text "PIPELINING"; the
						// hyphen means more lines follow, while a space or any other character
						// after the code ends the reply.
						int iCode = int.Parse(m_sResponse.Substring(iBegin, iHyphen - iBegin));
						string sText = (iHyphen < iCrLf) ? m_sResponse.Substring(iHyphen + 1, iCrLf - iHyphen - 1) : string.Empty;
						m_aResponses.Add(new SmtpResponse(iCode, sText));
						if (m_sResponse[iHyphen] != '-')
						{
							bDone = true;
							break;
						}
						else
						{
							iBegin = iCrLf + 2;
						}
					}
				}
			}
		}

		//=====================================================================
		internal int GetLastResponseCode()
		{
			int iCode;

			// -1 when no reply was read, as after a null command or a connection closed early.
			if (m_aResponses.Count == 0)
			{
				iCode = -1;
			}
			else
			{
				SmtpResponse oResponse = (SmtpResponse)m_aResponses[m_aResponses.Count - 1];
				iCode = oResponse.Code;
			}

			return iCode;
		}

		//=====================================================================
		protected void ThrowSmtpResponse(string resId)
		{
			// The resource string is a format whose {0} takes the raw reply text.
			throw new MailMillException(string.Format(Resource.GetString(resId), m_sResponse));
		}

		//=====================================================================
		protected string GetBase64String(string text)
		{
            byte[] ab = Encoding.Default.GetBytes(text);
			return Convert.ToBase64String(ab, 0, ab.Length);
		}

		//=====================================================================
		internal bool Login
		{
			get
			{
				return m_bLogin;
			}
		}

		//=====================================================================
		internal bool Ntlm
		{
			get
			{
				return m_bNtlm;
			}
		}

		//=====================================================================
		internal bool Esmtp
		{
			get
			{
				return m_bEsmtp;
			}
		}

		//=====================================================================
		internal bool Dsn
		{
			get
			{
				return m_bDsn;
			}
		}
	}
}
