using System;
using System.IO;
using System.Text;

namespace MailMill{
	/// <summary>
	/// Summary description for MailAttachment.
	/// </summary>
	public sealed class MailAttachment {
		private static byte[] s_abScSp = new byte[]{(byte)';',(byte)' '};
		private static byte[] s_abScCrLfTab = new byte[]{(byte)';',(byte)'\r',(byte)'\n',(byte)'\t'};
		
		private string m_sName;
		private string m_sType;
		private Object m_oData;

		public MailAttachment() {
			m_sName = m_sType = string.Empty;
		}

		/// <summary>
		/// <para>Gets or sets mime content type of mail attachment.</para>
		/// </summary>
		public string Type {
			get { return m_sType; }
			set { m_sType = value; }
		}

		/// <summary>
		/// <para>Gets or sets name of mail attachment.</para>
		/// </summary>
		public string Name {
			get { return m_sName; }
			set { m_sName = value; }
		}

		/// <summary>
		/// <para>Gets or sets binary data of mail attachment.</para>
		/// </summary>
		public object Data {
			get { return m_oData; }
			set { m_oData = value; }
		}

		 private void AddParameter(ref MimeBuffer mb, byte[] value) {

			 // Append parameter to specified buffer

			 byte[] abStore = mb.ToArray();

			 int nStoreLength = abStore.Length;
			 int nValueLength = value.Length;
			 // pos is the offset of the last CRLF+TAB already written, or -1 when the header has
			 // not folded yet.
			 int pos = (int)ByteArrayUtility.ReverseFind(abStore,Tools.abCrLfTab);
             // A store ending in the colon of the field name gets a plain space, with no separator
             // and no fold.
             bool bEndColon = abStore[nStoreLength-1]==(byte)':';
			 
			 // As we allready wrote crlf, tab (folding) we have to ignore that length..

			 if(pos!=-1){
				 // Only the length written since the last fold counts toward the line width, so a
				 // folded header measures its current line, not the whole header.
				 nStoreLength -= pos+2;
			 }
			 // no separator and no folding if the last char is the colon of the field name

			 if(bEndColon){		
                mb.WriteByte((byte)(' '));
			 }
			 else if(nStoreLength + 2 + nValueLength < 72) {
				 mb.Write(s_abScSp,0,s_abScSp.Length);
			 }
			 else {
				 // Folding writes ";" then CRLF and a TAB, so the value starts a continuation
				 // line.
				 mb.Write(s_abScCrLfTab,0,s_abScCrLfTab.Length);
			 }
			 mb.Write(value,0,nValueLength);
		 }

		 private byte[] GetEncodedValue(string value, string charset) {

			 // Full encoded (RFC2047) name param. Now we must check if we must add quotes to
			 // this param-value if 7.bit writing will be used

			 bool fEncoded = false;
			 // fEncoded is not read after this call; quoting is decided only by the bytes
			 // returned.
			 byte[] ar = Tools.EncodeHeaderField(value,charset,ref fEncoded);
			 int length = ar.Length;
			 int i;
			 for(i=0;i<length;i++) {
				 byte ch = ar[i];
				 // Stops at the first byte that is non-ASCII, a space, a control or a tspecial;
				 // any such byte makes the value need quoting.
				 if(!MimeUtility.IsCHAR(ch) || MimeUtility.IsSPACE(ch) || MimeUtility.IsCTL(ch) || MimeUtility.IsTsSpecial(ch)){
					 break;
				 }
			 }
			 // quote if not all chars were standard ascii ones
			 if(i!=length){				 
				 // Existing double quotes are escaped before the whole value is wrapped in quotes.
				 ar = ByteArrayUtility.Enquote(ByteArrayUtility.Escape(ar,0,length,new byte[]{(byte)'"'}),(byte)'"');
			 }
			 return ar;
		 }
		
		public void Load(string filePath) {

			using(FileStream fs = new FileStream(filePath,FileMode.Open,FileAccess.Read,FileShare.Read)) {
			
				BinaryReader br = new BinaryReader(fs);

				long nSize = fs.Length;

				// A byte array cannot be indexed past int.MaxValue, so larger files are refused
				// before allocating.
				if(nSize > int.MaxValue) {
					throw new OutOfMemoryException();
				}

				byte[] abData = new byte[nSize];

				// A single Read call is relied on to fill the buffer; the returned count is not
				// checked.
				br.Read(abData,0,(int)nSize);
				br.Close();

				m_oData = abData;
				// Type and Name are both replaced by values derived from the path.
				m_sType = Tools.GetContentTypeFromPath(filePath);
				m_sName	= Path.GetFileName(filePath);

				fs.Close();
			}	
		}
		
		internal byte[] GetContentTypeValue(string charset) {

			 MimeBuffer mb = new MimeBuffer();
			 string sMediaType = string.Empty;

			 mb.Format("{0}:",Constants.STR_CONTENT_TYPE);

			 // An explicit Type wins; otherwise the type is guessed from the name's extension.
			 if(m_sType!=null && m_sType.Length > 0) {
				 sMediaType = m_sType;
			 }
			 else if(m_sName!=null && m_sName.Length > 0) {
				 sMediaType = Tools.GetContentTypeFromPath(m_sName);
			 }

			 if(sMediaType.Length > 0) {
				 AddParameter(ref mb,Encoding.ASCII.GetBytes(sMediaType));
				 // Only text/ types, matched case-insensitively, get a charset parameter.
				 if(string.Compare(sMediaType,0,"text/",0,5,true)==0) {
					 string sArg = string.Format("charset={0}",charset);
					 AddParameter(ref mb,Encoding.ASCII.GetBytes(sArg));
				 }
			 }
			 //  name must come even rfc doesn't require to
			 //  else outlook leave it out from attach list
			 if(m_sName!=null && m_sName.Length > 0) {
				 
				 byte[] param = GetEncodedValue(m_sName,charset);
				 byte[] pname = Encoding.ASCII.GetBytes("name=");
				 byte[] concat = new byte[pname.Length + param.Length];

				 pname.CopyTo(concat,0);
				 param.CopyTo(concat,pname.Length);
				 AddParameter(ref mb,concat);
			 }
			 byte[] ab = mb.ToArray();
			 // A buffer still ending in the colon means nothing was added, so the caller gets null
			 // instead of a bare header.
			 if(ab[ab.Length-1]==':') {
				 // no type found => we will skip the header
				 return null;
			 }
			 mb.WriteText("\r\n");
	 	 	 return mb.ToArray();
		}

		internal byte[] GetContentDispositionValue(string charset) {

			MimeBuffer mb = new MimeBuffer();

			mb.WriteText("Content-Disposition: attachment");
			// Without a name the header is just "attachment" with no filename parameter.
			if(m_sName!=null && m_sName.Length > 0){
				
				byte[] param = GetEncodedValue(m_sName,charset);
				byte[] pname = Encoding.ASCII.GetBytes("filename=");
				byte[] concat = new byte[pname.Length + param.Length];

				pname.CopyTo(concat,0);
				param.CopyTo(concat,pname.Length);
				AddParameter(ref mb,concat);
			}

			mb.WriteText("\r\n");
			return mb.ToArray();
		}
	}
}
