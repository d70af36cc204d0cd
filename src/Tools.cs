/*
 * Shared static helpers for the mail code. They choose a MIME transfer encoding for content,
 * encode non-ASCII header text as RFC 2047 Q words, map file extensions to content types through
 * the Windows registry, resolve the local host name sent with EHLO, and check certificates for
 * email protection through the CAPICOM COM library.
 */
using CAPICOM;

using System;
using System.Net;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MailMill
{
	//========================================================================================
	internal sealed class Tools
	{
		internal static readonly byte[] abCrLf = new byte[]{(byte)'\r', (byte)'\n'};
		internal static readonly byte[] abCrLfTab = new byte[]{(byte)'\r', (byte)'\n', (byte)'\t'};
		internal static readonly char[] acCrLf = new char[]{'\r', '\n'};
		/// <summary>
		/// Printable ASCII bytes that header Q encoding still writes as =XX; a space is handled
		/// apart, becoming '_'.
		/// </summary>
		private static byte[] s_abHdrCharsToEncode = new byte[]{(byte)'?', (byte)'=', (byte)'_', (byte)'"', (byte)'\\', 127};

		//===========================================================================================
		[DllImport("oleaut32.dll")]
		internal static extern IntPtr SysAllocStringByteLen(IntPtr psz, uint len);

		//===========================================================================================
		[DllImport("oleaut32.dll")]
		internal static extern void SysFreeString(IntPtr bstr);

		//===========================================================================================
		internal static bool IsCrLfFollowing(byte[] data, int begin, int end)
		{
			// True when begin is the last byte of the range or is followed by CR LF;
			// GetOptimizedEncoding uses it to find a space or tab at the end of a line.
			return ((begin + 1 == end) || ((end - begin > 2) && (data[begin + 1] == (byte)'\r') && (data[begin + 2] == (byte)'\n')));
		}
		
		//============================================================================
		internal static string GetComputerDnsDomain()
		{
			// Resolves the machine name through DNS and returns the resolved host name, which
			// Connect sends with EHLO or HELO.
			IPHostEntry oEntry = Dns.GetHostEntry(Environment.MachineName);
			if (oEntry != null)
			{
				return oEntry.HostName;
			}
			return string.Empty; // better than nothing
		}

		//============================================================================
		internal static string GetContentTypeFromPath(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			if (path.Length == 0)
			{
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_FILE_NAME"));
			}

			// We need a method to retrieve the content-type according to the extension
			// From .reg: "Content Type"="image/gif" (HKEY_CLASSES_ROOT\.gif)
			string sType = string.Empty;
			string sExtension = Path.GetExtension(path);
			RegistryKey oRegistryKey = Registry.ClassesRoot;
			if ((sExtension != null) && (sExtension.Length != 0))
			{
				RegistryKey oRegistrySubKey = oRegistryKey.OpenSubKey(sExtension, false);
				if (oRegistrySubKey != null) 
				{
					object oTypeValue = oRegistrySubKey.GetValue("Content Type");
					// A missing or non-string value leaves the type empty, which falls back to
					// Constants.STR_APPLICATION_OCTET_STREAM below.
					if ((oTypeValue != null) && (oTypeValue.GetType() == typeof(string))) 
					{
						sType = (string)oTypeValue;
					}
					oRegistrySubKey.Close();
				}
			}

			if (sType.Length == 0)
			{
				sType = Constants.STR_APPLICATION_OCTET_STREAM;
			}

			return sType;
		}

		//==========================================================
		private static bool IsCharToEncode(byte b)
		{
			int i = s_abHdrCharsToEncode.Length;
			while (i-- > 0)
			{
				if (s_abHdrCharsToEncode[i] == b)
				{
					return true;
				}
			}
			return false;
		}
  
		//==========================================================
		private static uint GetQuotedPrintableSize(byte[] bytes)
		{
			if (bytes == null)
			{
				throw new ArgumentNullException("bytes");
			}
			int iByte = 0;
			uint uiSize = 0;
			while (iByte < bytes.Length)
			{
				byte b = bytes[iByte++];
				// Each byte costs one output byte, plus two when it becomes =XX: control bytes,
				// bytes above 127 and the table above. A space counts once since it becomes '_'; é
				// as byte E9 counts 3.
				if ((b < ' ') || (b > 127) || IsCharToEncode(b))
				{
					uiSize += 2;
				}
				uiSize++;
			}
			return uiSize;
		}

		//==========================================================
		internal static byte[] EncodeHeaderField(string field, string charset, ref bool encoded)
		{
			if (field == null)
			{
				throw new ArgumentNullException("field");
			}
			if (charset == null)
			{
				throw new ArgumentNullException("charset");
			}

			// The charset name selects the .NET encoding and is also written into the encoded
			// word, so it must be a name GetEncoding accepts.
			Encoding c = Encoding.GetEncoding(charset);
			byte[] abField = c.GetBytes(field);

			encoded = false;

			// Try to use the Quoted-Printable encoding (http://www.ietf.org/rfc/rfc2047.txt)
            int iFrom = 0;
            int iTo = field.Length;
            // The plain-text test checks characters, not bytes: if only printable ASCII and tab
            // occur, the bytes are returned with encoded left false.
            while ((iFrom < iTo) &&
                    (((field[iFrom] >= (char) ' ') && (field[iFrom] < (char) 127)) ||
                         (field[iFrom] == (char) '\t')))
            {
            	iFrom++;
            }
            if (iFrom == iTo) 
            {
            	// Only ASCII characters starting from ' ' or '\t'; return everything
            	return abField;
            }

			// We need to encode characters
			uint uiSize = GetQuotedPrintableSize(abField);

			// =? cs ? Q ? text ?=
			uint uiLenToReserve = (uint)(2 + charset.Length + 3) + uiSize + 2;
			// The length is exact: "=?", the charset, "?Q?", the encoded text and "?=". Café in
			// iso-8859-1 gives 2+10+3+6+2 = 23 bytes, =?iso-8859-1?Q?Caf=E9?=.
			byte[] abDest = new byte[uiLenToReserve];

			byte[] abLabel = Encoding.ASCII.GetBytes("=?" + charset + "?Q?");
			iFrom = abLabel.Length;
			abLabel.CopyTo(abDest, 0);

			for (int iSrc = 0; iSrc < abField.Length; iSrc++)
			{
				byte c1 = abField[iSrc];
				if (c1 == ' ')
				{
					abDest[iFrom++] = (byte)'_';
				}
				else if ((c1 > ' ') && (c1 < 127) && (!IsCharToEncode(c1)))
				{
					abDest[iFrom++] = abField[iSrc];
				}
				else
				{
					abDest[iFrom++] = (byte)'=';
					Encoding.ASCII.GetBytes(abField[iSrc].ToString("X2")).CopyTo(abDest, iFrom);
					iFrom += 2;
				}
			}

			abDest[iFrom++] = (byte)'?';
			abDest[iFrom++] = (byte)'=';
			encoded = true;
			return abDest;
		}

		//==========================================================
		internal static string GetOptimizedEncoding(byte[] data, int length)
		{
			// Scans the content once, estimating the extra bytes quoted-printable would need.
			// uiLongLines collects two per trailing blank, bare CR or LF and leading dot,
			// uiEscapes two per '=', and uiExtended counts bytes above 126.
			int iData = 0;
			int iEnd = length;
			uint uiLongLines = 0;
			uint uiExtended = 0;
			uint uiEscapes = 0;
			uint uiLineLength = 0;
			bool bOk7bit = true;

			while (iData < iEnd)
			{
				byte b = data[iData];

				if ((b == (byte)'\r') && (iData + 1 < iEnd) && (data[iData + 1] == (byte)'\n'))
				{
					uiLineLength = 0;
					iData += 2;
				}
				else
				{
					uiLineLength++;
					iData++;

					// Lines are limited to 1000 characters, the limit is high for overflowing
					// So let's play safe and optimize for lines with more than 998 characters
					if (uiLineLength > 998)
					{
						bOk7bit = false;
					}

					if ((b == (byte)' ') || (b == (byte)'\t'))
					{
						// A space or tab right before CR LF, or at the very end, must be encoded,
						// adding two bytes.
						if (IsCrLfFollowing(data, iData - 1, iEnd))
						{
							uiLongLines += 2;
						}
					}
					else if (b < (byte)' ')
					{
						if ((b == (byte)'\r') || (b == (byte)'\n')) // Yes, as-is option (ugly message!)
						{
							uiLongLines += 2;
						}
						else
						{
							return Constants.STR_BASE64; // Too many non-visible chars; do not try anything else
						}
					}
					else if (b > 126)
					{
						uiExtended++;
					}
					else if (b == (byte)'=')
					{
						uiEscapes += 2;
					}
					else if ((b == (byte)'.') && (uiLineLength == 1))
					{
						uiLongLines += 2;
					}
				}
			}

			// 7bit only when nothing needs encoding and no line exceeds 998 bytes.
			if (((uiExtended == 0) && (uiLongLines == 0)) && bOk7bit)
			{
				return Constants.STR_7BIT;
			}

			// base64 length = 4 * (file length + 2) / 3
			if ((4 * ((length + 2) / 3)) < (length + uiLongLines + uiEscapes + (uiExtended * 2)))
			{
				// Base64 is chosen only when strictly smaller than the estimate: 300 bytes with
				// 150 above 126 estimate 600 against 400 for base64, giving base64; with 10 such
				// bytes the estimate is 320, giving quoted-printable.
				return Constants.STR_BASE64;
			}

			return Constants.STR_QUOTED_PRINTABLE;
		}

		//==========================================================
		internal static bool IsCapicom20Installed()
		{
			try
			{
				// Creation fails when the COM class is not registered, and the cast fails when the
				// object lacks ICertificate2; either exception gives false.
				CertificateClass oCertificate = new CertificateClass();
				ICertificate2 oCertificate2 = (ICertificate2)oCertificate;
				if (oCertificate2 == null)
				{
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
			return true;
		}

		//==========================================================
		internal static bool IsEKUPresent(ICertificate2 certificate, CAPICOM_EKU eku)
		{
			if (certificate == null)
			{
				throw new ArgumentNullException("certificate");
			}

			foreach (EKU oEku in (IEKUs)(((IExtendedKeyUsage)certificate.ExtendedKeyUsage()).EKUs))
			{
				if (oEku.Name == eku)
				{
					return true;
				}
			}
			return false;
		}

		//==========================================================
		internal static bool IsCertificateValidForEmailSignature(ICertificate2 certificate)
		{
			if (certificate == null)
			{
				throw new ArgumentNullException("certificate");
			}

			bool bValid = false;

			// If the cert has extended key usage - we are done
			if (((IExtendedKeyUsage)certificate.ExtendedKeyUsage()).IsPresent)
			{
				// When the certificate has an extended key usage extension, only the
				// email-protection usage makes it valid, and the chain is not consulted.
				bValid = IsEKUPresent(certificate, CAPICOM_EKU.CAPICOM_EKU_EMAIL_PROTECTION);
			}
			// else build chain and see if this or any parent cert has Email EKU
			else
			{
				Chain ch = new Chain();
				// Without that extension the chain is built; a failed build rejects the
				// certificate, otherwise any certificate in the chain whose extension lists email
				// protection is enough.
				if (!ch.Build(certificate))
				{
					return false;
				}

				ICertificate2 parentCertificate;
				foreach (ICertificate cert in ch.Certificates)
				{
					parentCertificate = (ICertificate2)cert;
					if ((parentCertificate != null) && 
						(parentCertificate.ExtendedKeyUsage() != null) && 
						((((IExtendedKeyUsage)parentCertificate.ExtendedKeyUsage()).IsPresent) && 
						 (IsEKUPresent(parentCertificate, CAPICOM_EKU.CAPICOM_EKU_EMAIL_PROTECTION))))
					{
						bValid = true;
						break;
					}
				}
			}

			return bValid;
		}

		//==========================================================
		internal static bool IsSubjectOfEmail(string subjectName, string email)
		{
			// The address must be a whole value of the subject, such as E=ann@example.com, not a
			// part of another address.
			foreach (string sField in subjectName.Split(',', '+'))
			{
				int iEquals = sField.IndexOf('=');
				// Fields split at every comma and plus, so a quoted value containing either is
				// cut. The value after the first '=' is trimmed of spaces and double quotes and
				// must equal the address exactly, case included.
				if ((iEquals != -1) && (sField.Substring(iEquals + 1).Trim().Trim('"') == email))
				{
					return true;
				}
			}
			return false;
		}

		//===========================================================================================
		internal static string BuildStringFromAnsiData(byte[] data, int length)
		{
			// Copies the first length bytes, throwing if data holds fewer, and passes them to
			// CAPICOM's ByteArrayToBinaryString.
			Utilities oUtilities = new UtilitiesClass();
			Byte[] abyBytes = new Byte[length];
			Array.Copy(data, 0, abyBytes, 0, length);
			return oUtilities.ByteArrayToBinaryString(abyBytes);
		}
	}
}
