using System;
using System.Text;
using System.IO;

namespace MailMill
{
	/// <summary>
	/// Dynamic memory buffer. Provied some helpers for mail contruction.
	/// </summary>
	internal class MimeBuffer : MemoryStream
	{
		internal MimeBuffer(){}
		
		internal void BeginMultiPart(string contentType, string boundary) {
			// use crlf on body parts as default
			BeginMultiPart(contentType,boundary,true);
		}
		
		internal void BeginMultiPart(string contentType, string boundary, bool addCrLf) {
			// The boundary is wrapped as ==boundary==, and the sub-part and end markers must use
			// the same form.
			Format("Content-Type: {0};\r\n\tboundary=\"=={1}==\""+(addCrLf?"\r\n":""),contentType,boundary);
		}

		internal void BeginSubPart(string boundary) {
			Format("\r\n--=={0}==\r\n",boundary);
		}

		internal void EndMultiPart(string boundary) {
			// The trailing "--" marks the close of the multipart body.
			Format("\r\n--=={0}==--\r\n",boundary);
		}

		internal void Format(string format, params object[] args) {
			// Singlebyte buffer will be sufficient
			
			Byte[] ab = System.Text.Encoding.Default.GetBytes(System.String.Format(format,args));
			Write(ab,0,ab.Length);
		}

		internal void WriteText(string text) {
			// Singlebyte buffer will be sufficient
			
			Byte[] ab = System.Text.Encoding.Default.GetBytes(text);
			Write(ab,0,ab.Length);
		}

		internal void EncodeData(byte[] data, int length, string encoding) {
			
			// Select encoder acording to string
		
			if(String.Compare(encoding,Constants.STR_BASE64)==0) {
				EncodeBase64(data,length);
			}
			else if(String.Compare(encoding,Constants.STR_QUOTED_PRINTABLE)==0) {
				EncodeQuotedPrintable(data,length);
			}
			else {
				Encode7Bit(data,length);
			}
		}

		protected void EncodeBase64(byte[] data, int length) {

			string sb64 = System.Convert.ToBase64String(data,0,length);
			Byte[] data64 = System.Text.Encoding.ASCII.GetBytes(sb64);
			
			int pos;
			int length64 = data64.Length;
			
			// Lines are 72 characters. Example: 150 base64 chars give lines of 72, 72 and 6, each
			// ending in CRLF.
			for(pos=0;(pos+72)<length64;pos+=72) {
				Write(data64,pos,72);	// Write 72 chars fix line
				Write(Tools.abCrLf,0,Tools.abCrLf.Length);	// Write CrLf
			}
			Write(data64,pos,length64-pos);// Write remainding
			Write(Tools.abCrLf,0,Tools.abCrLf.Length);		// Write CrLf
		}

		protected void EncodeQuotedPrintable(byte[] data, int length) {
			
			int remain = length;
			int pos = 0;
			int cols = 0;

			while(remain-- > 0) {
				
				byte b = data[pos];
				
				// Write soft break

				if(cols > 72) {
					WriteText("=\r\n");
					cols = 0;
				}

				// Hardbreak if CrLf 

				if(remain > 0 && b == 0x0D && data[pos+1] == 0x0A) {
					WriteText("\r\n");
					cols = 0;
					pos++;
					remain--;
				}
				// Whitespace right before a line break
				// Write as hex to avoid any harm if saved & loaded by a client
				else if((b == ' ' || b == 0x09) && Tools.IsCrLfFollowing(data,pos,length)) {
					Format("={0}",b.ToString("X2"));
					cols+=3;
				}
				// Catch line starting dot (for safety if message isn't load them with qp decoder)
				else if(cols == 0 && b == '.') {
					Format("={0}",b.ToString("X2"));
					cols+=3;
				}
				// TAB or allowed chars
				else if(b == 0x09 || (b >= 0x20 && b <= 0x7E && b != 0x3D)) {
					WriteByte(b);
					cols++;
				}
				// Encode as HEX
				else {
					Format("={0}",b.ToString("X2"));
					cols+=3;
				}
				pos++;
			}
		}
		
		protected void Encode7Bit(byte[] data, int length) {
			Write(data,0,length);
		}

	}
}
