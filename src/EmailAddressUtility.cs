using System;
using System.Net.Sockets;
using System.Text;
using System.IO;

namespace MailMill {
	internal sealed class EmailAddressUtility {
		/// <summary>
		/// Splits <paramref name="emails"/> at <paramref name="separators"/> into <paramref name="emailArray"/>.
		/// <remarks>Calls <see cref="MailMill.StringUtility.SplitQ"/>.</remarks>
		/// </summary>
		internal static int SplitEmailAddress(ref EmailArray emailArray, string emails, string separators) {
			if (emailArray == null)
				throw new ArgumentNullException("emailArray");
			if (emails == null)
				throw new ArgumentNullException("emails");
			if (separators == null)
				throw new ArgumentNullException("separators");
      
			// Any previous contents are dropped, so the return count covers only this split.
			emailArray.Clear();
			// Double quotes are passed so separators inside a quoted display name do not split an
			// address.
			string[] emailAddresses = StringUtility.SplitQ(emails, separators, "\"");
			emailArray.AddRange(emailAddresses);

			return emailArray.Count;
		} // internal static int SplitEmailAddress(ref EmailArray emailArray, string emails, string separators)


		// Validates an <paramref name="email"/> address
		internal static bool IsValidMailbox(string email) {
      int offset = 0;
			// Succeeds only if the mailbox grammar consumes the whole string; trailing text makes
			// it invalid.
			if (MimeUtility.IsMailbox(email, 0, email.Length, out offset) && offset == email.Length)
				return true;
			else
				return false;
		} // internal static bool IsValidMailbox(string email)
		

		/// <summary>
		/// Verifies that the <paramref name="emailAddress"/> conforms to RFC2822 naddr. 
		/// </summary>
		/// <param name="emailAddress">Address to verify.</param>
		/// <param name="email">On output, if non-null, contains the email component.</param>
		/// <param name="name">On output, if <paramref name="name"/> is not null, contains the concatenated <c>phrase</c>
		/// components of the RFC2822 address.</param>
		/// <exception cref="ArgumentNullException">Thrown if <paramref name="emailAddress"/> is null.</exception>
		internal static bool IsValidEmailAddress(string emailAddress, ref string email, ref string name) {
			if (emailAddress == null)
				throw new ArgumentNullException("emailAddress");
			string         phrase           = string.Empty;
      string         address          = emailAddress;
			int            emailAddresslen  = address.Length;
			int            offset           = 0;
			int            newOffset        = 0;

			// A null name means the caller does not want it, so it stays null; otherwise it starts
			// empty.
			if (name != null)
				name = string.Empty;

			// A bare mailbox is tried first; the name then stays empty.
			if (MimeUtility.IsMailbox(address, offset, emailAddresslen, out offset) && offset == emailAddresslen) {
				if (email != null) 
					email = address;
        return true;
      } // (MimeUtility.IsMailbox(address, offset, emailAddresslen, out offset) && offset == emailAddresslen)
      
      offset = 0;
      // Collects the display-name phrase word by word until something that is neither an atom nor
      // a quoted string is reached.
      while (true) {
        string    strAtom   = string.Empty;

        if (MimeUtility.IsAtomU(address, offset, emailAddresslen, out newOffset)) {
          if (name != null) 
	          strAtom = address.Substring(offset, newOffset - offset);
        } else if (MimeUtility.IsQuotedStringU(address, offset, emailAddresslen, out newOffset)) {
          if (name != null) {
          	// Drops the two enclosing quotes before unescaping the quoted content.
          	int iTrim = newOffset - offset - 2;
            strAtom = StringUtility.Unescape(address, offset + 1, iTrim);
	        } // if (name != null)
        } else { 
          break;
        } // if (IsAtomU() ... else if IsQuotedStringU()

        if (strAtom.Length > 0) {
          if (phrase.Length > 0)
            phrase += " ";

          phrase += strAtom;
        } // if (strAtom.Length > 0) 
        // Skips whitespace after the word; offset ends at the next word or the '<'.
        MimeUtility.IsWsp(address, newOffset, emailAddresslen, out offset);
      } // while true

			// After the phrase the rest must be exactly "<mailbox>" with nothing after it.
			if (!MimeUtility.IsChar(address, offset, emailAddresslen, '<', out offset) ||
					!MimeUtility.IsMailbox(address, offset, emailAddresslen, out newOffset) ||
					!MimeUtility.IsChar(address, newOffset, emailAddresslen, '>', out newOffset) ||
					newOffset != emailAddresslen)
				return false;

			if (email != null) 
				email			= address.Substring(offset, newOffset - offset - 1);
			if (name != null) 
				name			= phrase;
			
			return true;
		} // internal static bool IsValidEmailAddress(string emailAddress, ref string email, ref string name)


		/// <summary>
		/// Formats an RFC5322 email address.
		/// </summary> 
		/// <param name="emailAddress">On output contains an RFC2822 address formed from <paramref name="name"/>
		/// and <paramref name="email"/>.</param>
		/// <param name="name">Empty or filled with the name component.</param>
		/// <param name="email">Empty or filled with the email component.</param>
		/// <returns><see langword="true"/> if a valid email and name were provided, or <see langword="false"/> otherwise.</returns>
		/// <exception cref="ArgumentNullException">Thrown if any parameter is null.</exception>
		internal static bool BuildEmailAddress(ref string emailAddress, string name, string email) {
			if (emailAddress == null)
				throw new ArgumentNullException("emailAddress");
			if (name == null)
				throw new ArgumentNullException("name");
			if (email == null)
				throw new ArgumentNullException("email");

			emailAddress = String.Empty;
			name = name.Trim();
			email = email.Trim();
			if (!IsValidMailbox(email))
				return false;

			StringBuilder sbName = new StringBuilder(name);
			int cch = name.Length;
			int i = 0;
			int j = 0;
			char ch;
			// remove all chars less than 0x20 (includes stuff like 0x1B 0x10), except TAB
			while (i < cch) { 
				ch = name[i++];
				if (ch < 0x20 && ch != '\t') 
					sbName.Remove(j, 1);
				else
					j++;
			} // while (i < cch)

			string szName = sbName.ToString();
			if (szName.Length == 0) {
				emailAddress = email;
			} else if (szName.IndexOf('\\') != -1 || szName.IndexOf('"') != -1) {
				szName = StringUtility.Escape(szName, 0, szName.Length, "\"");
				emailAddress = String.Format("\"{0}\" <{1}>", szName, email);
			} else {
				emailAddress = String.Format("\"{0}\" <{1}>", szName, email);
			}

			return true;
		} // internal static bool BuildEmailAddress(ref string emailAddress, string name, string email)


		// Formats up an RFC2822 naddr using email and name and encodes a ASCII header field
		internal static byte[] EncodeEmailAddress(string emailAddress, string charset) {
			string          email		= String.Empty;
			string          name		= String.Empty;
			if (emailAddress == null)
				throw new ArgumentNullException("emailAddress");
			if (!IsValidEmailAddress(emailAddress, ref email, ref name))
				return null;

			bool			nameEncoded = false;
			// When the name needs encoding, the encoded form is written without quotes.
			byte[]			bytesName	= Tools.EncodeHeaderField(name, charset, ref nameEncoded);
			byte[]			bytesEmail	= Encoding.ASCII.GetBytes(email);
			byte[]			result		= null;

			MemoryStream    ms			= new MemoryStream();
			if (nameEncoded) {
				ms.Write(bytesName, 0, bytesName.Length);
				ms.WriteByte((byte)' ');						
				ms.WriteByte((byte)'<');
				ms.Write(bytesEmail, 0, bytesEmail.Length);
				ms.WriteByte((byte)'>');
				result	= ms.ToArray();
			} else if (bytesName.Length > 0) {
				// The plain name is re-escaped and quoted.
				bytesName			= Encoding.ASCII.GetBytes(StringUtility.Escape(name, 0, name.Length, "\""));
				ms.WriteByte((byte)'"');
				ms.Write(bytesName, 0, bytesName.Length);
				ms.WriteByte((byte)'"');
				ms.WriteByte((byte)' ');						
				ms.WriteByte((byte)'<');
				ms.Write(bytesEmail, 0, bytesEmail.Length);
				ms.WriteByte((byte)'>');
				result  = ms.ToArray();
			} else {
				// An empty name leaves only the bare mailbox.
				result  = bytesEmail;
			}

			return result;
		} // internal static byte[] EncodeEmailAddress(string emailAddress, string charset)


		// rebuilds an address given as "name <mailbox>" into a standard RFC2822 address
		// returns true if address is valid or was converted, false if address was invalid or nonconvertable
		private bool CleanupEmailAddress(ref string emailAddress) {
			if (emailAddress == null) 
				throw new ArgumentNullException("emailAddress");
			string			none		    = null;
			string			address = emailAddress;
			
			address = address.Trim();
			// EmailAddress 		    = RFC822Address
			if (IsValidEmailAddress(address, ref none, ref none)) { 
				emailAddress = address;
				return true;
			} // if (IsValidEmailAddress(address, ref none, ref none))

			// EmailAddress			= name <RFC822Address>
			int		iLeft = address.IndexOf('<');
			int		iRight;
			if (iLeft != -1 && ((iRight = address.IndexOf('>')) != -1)) {
				// The '>' must be the last char.
				if (iRight != address.Length - 1)
					return false;

				string		mailbox = address.Substring(iLeft + 1, iRight - iLeft - 1);
				mailbox = mailbox.Trim();

				string		name = address.Substring(0, iLeft);
				name = name.Trim();
				// Quotes are removed so that BuildEmailAddress can quote the name again.
				name = StringUtility.Unquote(name, "\"");

				if (!BuildEmailAddress(ref address, name, mailbox))
					return false;

				emailAddress = address;
				
				return true;
			} // if (iLeft != -1 && ((iRight = address.IndexOf('>')) != -1))

			return false;
		} // bool CleanupEmailAddress(ref string emailAddress)
	} // class EmailAddressUtility
} // namespace MailMill
