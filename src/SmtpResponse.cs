/*
 * Holds one parsed SMTP reply line: its numeric code and the text after it, both fixed once
 * constructed.
 */
namespace MailMill
{
	internal class SmtpResponse
	{
		//==========================================================
		private int m_iCode;
		private string m_sText;

		//==========================================================
		internal SmtpResponse()
		{
			// This constructor and the next leave Text null, so readers of Text must allow for
			// that.
			m_iCode = 0;
		}

		//==========================================================
		internal SmtpResponse(int code)
		{
			m_iCode = code;
		}

		//==========================================================
		internal SmtpResponse(int code, string text)
		{
			m_iCode = code;
			m_sText = text;
		}

		//==========================================================
		internal int Code
		{
			get 
			{
				return m_iCode;
			}
		}

		//==========================================================
		internal string Text
		{
			get 
			{
				return m_sText;
			}
		}

	}
}
