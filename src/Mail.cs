using System;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Diagnostics;
using Microsoft.Win32;
using MailMill.HtmlParsing;
using CAPICOM;

namespace MailMill
{
	/// <summary>
	/// The Mail class is responsible for building and sending SMTP messages.
	/// </summary>
	public sealed class Mail
	{
        /// <summary>
		/// Contains the HTML body of this mail.
		/// </summary>
		private string m_sHtmlBody;

		/// <summary>
		/// Contains the text body of this mail.
		/// </summary>
		private string m_sTextBody;

		/// <summary>
		/// Contains the html base directory of this mail. This one is
		/// used to resolve the local links in the html body.
		/// </summary>
		private string m_sHtmlBaseLocation;

		/// <summary>
		/// Contains the default charset for this mail. This one is used
		/// to encode the string properties using the correct code page.
		/// The default value is the local system's code page.
		/// </summary>
		private string m_sCharset;

		/// <summary>
        /// A list of header items part of the MimeHeader list. THey are
        /// serialized into the 'Headers' property.
        /// </summary>
		private MailHeaders m_lstHeaders;

		/// <summary>
		/// Contains the Bcc recipients. This one is serialized and saved
		/// in the headers.
		/// </summary>
		private EmailArray m_aBccs;

		/// <summary>
		/// Contains the Cc recipients. This one is serialized and saved
		/// in the headers.
		/// </summary>
		private EmailArray m_aCcs;

		/// <summary>
		/// Contains the To recipients. This one is serialized and saved
		/// in the headers.
		/// </summary>
		private EmailArray m_aTos;

		/// <summary>
		/// Contains the reply-to recipients.  This one is serialized and saved
		/// in the headers.
		/// </summary>
		private EmailArray m_aReplyTos;

		/// <summary>
		/// Contains the SMTP Server, port to use to send the mail.
		/// </summary>
		private string m_sServer;

		/// <summary>
		/// Indicates the signing options when building the message.
		/// </summary>
		private MM_SIGN_MODE m_eSignMode;

		/// <summary>
		/// Indicates the sender certificate location for signing.
		/// </summary>
		private MM_STORE_LOCATION m_eSenderCertificateLocation;

		/// <summary>
		/// Indicates the receiver's certificate location for encryption.
		/// </summary>
		private MM_STORE_LOCATION m_eReceiversCertificateLocation;

		/// <summary>
		/// Indicates the encryption used for the message.
		/// </summary>
		private MM_ENCRYPTION_ALGORITHM m_eEncryption;
		
        /// <summary>
        /// Indicates whether the message will be encrypted or not.
        /// </summary>
		private bool m_bEncrypt;

		/// <summary>
		/// Indicates the authentication method used by the server.
		/// </summary>
		private MM_AUTH_TYPE m_eAuthType;
		
		/// <summary>
		/// Contains the authentication login username.
		/// </summary>
		private string m_sAuthLogin;

		/// <summary>
		/// Contains the authentication login password.
		/// </summary>
		private string m_sAuthPassword;

		/// <summary>
		/// Contains a collection of the multiple mail attachments.
		/// </summary>
		private MailAttachments m_aAttachments;

		/// <summary>
		/// Represents an Html tag that provides a URI and the attributes that can carry it.
		/// </summary>
		private struct TAGURI
		{
			/// <summary>
			/// The tag name.
			/// </summary>
			public string sTag;

			/// <summary>
			/// An array of attribute names that can carry URIs.
			/// </summary>
			public string[] asAttributes;

			/// <summary>
			/// Constructs a new tag URI information element.
			/// </summary>
			/// <param name="tag">Tag name.</param>
			/// <param name="attributes">List of attributes.</param>
			public TAGURI(string tag, string[] attributes)
			{
				this.sTag = tag;
				this.asAttributes = attributes;
			}
		}

		/// <summary>
		/// Contains the static list of HTML tags that can contain URIs and
		/// the attributes in which they can be found.
		/// </summary>
		private static TAGURI[] s_aURIs =
		{
			new TAGURI("a", new string[] { "href" } ),
			new TAGURI("img", new string[] { "src", "longdesc", "usemap" } ),
			new TAGURI("link", new string[] { "href" } ),
			new TAGURI("base", new string[] { "href" } ),
			new TAGURI("blockquote", new string[] { "cite" } ),
			new TAGURI("q", new string[] { "cite" } ),
			new TAGURI("ins", new string[] { "cite" } ),
			new TAGURI("del", new string[] { "cite" } ),
			new TAGURI("area", new string[] { "href" } ),
			new TAGURI("form", new string[] { "action" } ),
			new TAGURI("head", new string[] { "profile" } ),
			new TAGURI("input", new string[] { "src", "usemap" } ),
			new TAGURI("frame", new string[] { "src", "longdesc" } ),
			new TAGURI("iframe", new string[] { "src", "longdesc" } ),
			new TAGURI("script", new string[] { "src", "for" } ),
			new TAGURI("embed", new string[] { "src" } ),
			new TAGURI("object", new string[] { "classid", "codebase", "data", "usemap" } ),
			new TAGURI("body", new string[] { "background" } ),
			new TAGURI("table", new string[] { "background" } ),
			new TAGURI("td", new string[] { "background" } ),
			new TAGURI("bgsound", new string[] { "src" } ),
			new TAGURI("param", new string[] { "value" } ),
		};

        /// <summary>
		/// Indicates if a valid license file was loaded.
		/// </summary>
		private bool m_bLicense;

		/// <summary>
		/// The list of license data.
		/// </summary>
		private ArrayList m_aLicenses;

        /// <summary>
		/// The list of the mail header fields containing the receivers
		/// address lists.
		/// </summary>
		private static string[] s_aReceiverFields = { Constants.STR_TO, Constants.STR_CC, Constants.STR_BCC };

		/// <summary>
		/// Default constructor. Initializes a new instance of the Mail class.
		/// </summary>
		public Mail()
		{
			this.m_aAttachments = new MailAttachments();

			// The default charset is the system code page's body name. Every part and header is
			// encoded with it unless Charset is changed.
			this.m_sCharset =  Encoding.Default.BodyName;
			this.m_lstHeaders = new MailHeaders();

			this.m_aTos = new EmailArray();
			this.m_aCcs = new EmailArray();
			this.m_aBccs = new EmailArray();
			this.m_aReplyTos = new EmailArray();

			this.m_sServer = String.Empty;

			this.m_bLicense = false;
			this.m_aLicenses = new ArrayList();
		
			// Message-ID has the form "<32 hex digits@DNS domain>". It is created once per Mail
			// instance, so every Send of the same instance reuses it.
			this.m_lstHeaders.Add(
				Constants.STR_MESSAGE_ID, 
				"<"+ this.GetUniqueId() +"@"+ Tools.GetComputerDnsDomain() +">");
			// The date is taken at construction, not at send time.
			this.m_lstHeaders.Add(Constants.STR_DATE, DateTime.Now);
			this.m_lstHeaders.Add(Constants.STR_MIME_VERSION, "1.0");
			// The User-Agent is computed with the license state at construction. WriteHeaders
			// downgrades it later if the registered option is gone.
			this.m_lstHeaders.Add(
				Constants.STR_USER_AGENT, 
				this.GetUserAgent(this.IsOptionEnabled(MM_OPTION.mmOptionRegistered)));
			
			this.m_lstHeaders.Add(Constants.STR_TO, this.m_aTos);
			this.m_lstHeaders.Add(Constants.STR_CC, this.m_aCcs);
			this.m_lstHeaders.Add(Constants.STR_BCC, this.m_aBccs);
			this.m_lstHeaders.Add(Constants.STR_REPLYTO, this.m_aReplyTos);

			this.m_bEncrypt = false;
			this.m_eEncryption = MM_ENCRYPTION_ALGORITHM.mmEncryptionAlgorithm3DES;
			this.m_eReceiversCertificateLocation = MM_STORE_LOCATION.mmStoreCurrentUser;
			this.m_eSenderCertificateLocation = MM_STORE_LOCATION.mmStoreCurrentUser;
			this.m_eSignMode = MM_SIGN_MODE.mmSignNo;
		}

		/// <summary>
		/// Adds the customer license to the internal list of licenses.
		/// </summary>
		/// <param name="customerId">Customer email identifier.</param>
		/// <param name="customerKey">Customer license key.</param>
		/// <returns>True if the license loaded successfully.</returns>
		private bool AddLicence(
			string customerId, 
			string customerKey)
		{
			Debug.Assert(customerId != null);
			Debug.Assert(customerKey != null);

			// A null or empty id or key is rejected before MmLicense is called.
			if(
				customerId == null || customerKey == null || 
				customerId.Length == 0 || customerKey.Length == 0)
			{
				return false;
			}

			MmLicense license = new MmLicense();
			if(!license.Load(customerId, customerKey))
			{
				return false;
			}

			this.m_aLicenses.Add(license);

			return true;
		}

		/// <summary>
		/// Loads the license from the registry.
		/// </summary>
		private void LoadLicenses()
		{
            // The registry is read at most once per instance. SetLicense resets or sets the flag
            // to control whether this happens again.
            if(!this.m_bLicense)
			{
				RegistryKey hkLM = Registry.LocalMachine;
				RegistryKey hkLicense = 
					hkLM.OpenSubKey("Software\\Active+\\MailMill\\License");

				if(hkLicense != null)
				{
					foreach(string sValueName in hkLicense.GetValueNames())
					{
						Debug.Assert(sValueName != null);
						object o = hkLicense.GetValue(sValueName);
						// Only string values count. The value name is the customer id and the
						// value data is the key. Entries that fail to load are skipped silently.
						if(o.GetType() == typeof(String))
						{
							string sValueData = (string)o;
							this.AddLicence(sValueName, sValueData);
						}
					}

					hkLicense.Close();
				}

                this.m_bLicense = true;
			}
		}

		/// <summary>
		/// Evaluates if the specified option is set by one of the licens(es).
		/// </summary>
		/// <param name="option">Option to evaluate.</param>
		/// <returns>True if the option is enabled.</returns>
		private bool IsOptionEnabled(MM_OPTION option)
		{
            // Need this call to be sure the licenses are loaded
            this.LoadLicenses();

			DateTime now = DateTime.Today;
			foreach(MmLicense license in this.m_aLicenses)
			{
				// A license counts only if its expiration date is strictly after today. Any one
				// valid license that enables the option is enough.
				if(license.GetExpirationDate() > now && license.GetOption(option))
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Evaluate if the licenses are expired.
		/// </summary>
		/// <returns>True if all licenses expired.</returns>
		private bool IsLicenseExpired()
		{

			// Need this call to be sure the licenses are loaded
			this.LoadLicenses();

			DateTime now = DateTime.Today;
			foreach(MmLicense license in this.m_aLicenses)
			{
				if(license.GetExpirationDate() > now)
				{
					return false;
				}
			}

			// An empty license list also counts as expired, so Send and Save refuse to run without
			// any license.
			return true;
		}

		/// <summary>
		/// Generates a Globally Unique Identifier formatted as a string.
		/// </summary>
		/// <returns>A new GUID in string format.</returns>
		private string GetUniqueId()
		{
			// Gives 32 hex digits with no dashes. Message-IDs, boundaries and Content-IDs all rely
			// on this value being unique per call.
			return Guid.NewGuid().ToString().Replace("-", "");
		}

		/// <summary>
		/// Gets the user agent string to set in the mime headers.
		/// </summary>
		/// <param name="registered">A Boolean flag that specifies if
		/// this is a registered version of the component.</param>
		private string GetUserAgent(bool registered)
		{
			StringBuilder sb = new StringBuilder();
			Assembly assembly = Assembly.GetAssembly(this.GetType());
			// "NT" is appended only on Win32NT platforms. Otherwise the OS version follows
			// "Windows " directly.
			sb.AppendFormat(
				"{0} {1}/{2} (Windows; U; Windows {3}{4})",
				(assembly.GetName()).Name,
				registered ? "Professional" : "Standard",
				(assembly.GetName()).Version.ToString(),
				(Environment.OSVersion.Platform == PlatformID.Win32NT) ? "NT" : "",
				Environment.OSVersion.Version.ToString());

			return sb.ToString();
		}

		/// <summary>
		/// Returns the charset attribute's value from the
		/// specified Content-Type string.
		/// </summary>
		/// <param name="contentType">The Content-Type string (such as text/html; charset=UTF-8)</param>
		/// <returns>Returns the charset attribute's value from the specified Content-Type string.</returns>
		private string ExtractCharsetFromContentType(
			string contentType)
		{
			// Sample contentType = text/html; charset=US-ASCII
			Debug.Assert(contentType != null);
			if(
				contentType == null || 
				contentType.Length == 0)
			{
				return String.Empty;
			}

			// Splitting on ';' ignores semicolons inside single or double quotes. For example,
			// text/html; charset="UTF-8" yields UTF-8. Returns empty for null or empty input, or
			// when there is no charset attribute.
			string[] attributes = StringUtility.SplitQ(contentType, ";", "\"'");
			foreach(string strAttribute in attributes)
			{
				string attribute = strAttribute.Trim(" \t\r\n".ToCharArray());
				HtmlAttribute attr = new HtmlAttribute();
				attr.SetBlock(attribute, 0, attribute.Length);
				if(String.Compare((string)attr.Name, Constants.STR_CHARSET, true) == 0)
				{
					return (string)attr.UnquotedValue;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Gets the sender's email address from the headers.
		/// </summary>
		/// <returns>Clean email address or an empty string.</returns>
		private string GetSender()
		{
			string header = (string)this.m_lstHeaders[Constants.STR_FROM];
			string senderAddress = String.Empty;
			string senderName = String.Empty;

			if(header == null || header.Length == 0)
			{
				header = (string)this.m_lstHeaders[Constants.STR_SENDER];
			}

			if(header != null && header.Length > 0)
			{
				EmailAddressUtility.IsValidEmailAddress(header, ref senderAddress, ref senderName);
			}

			return senderAddress;
		}

		/// <summary>
		/// Gets the email address of all receivers found in the 
		/// mail headers.
		/// </summary>
		/// <param name="receivers">Array containing the clean addresses.</param>
		/// <returns>Count of receivers.</returns>
		private int GetReceivers(ref EmailArray receivers)
		{
			if(receivers == null)
			{
				throw(new ArgumentNullException("receivers"));
			}

			// Reply-To is not a receiver field, so its addresses never get RCPT TO. Addresses that
			// fail validation are skipped silently, and duplicates are kept.
			foreach(string field in Mail.s_aReceiverFields)
			{
				// This relies on the To, Cc and Bcc entries added by the constructor. A removed
				// entry has no value to call ToString on.
				string header = this.m_lstHeaders[field].ToString();
				EmailArray addresses = new EmailArray();

				if(header.Length == 0)
				{
					continue;
				}

				int addrCount = EmailAddressUtility.SplitEmailAddress(ref addresses, header, ",");
				for(int i=0; i<addrCount; i++)
				{
					string sEmail = String.Empty;
					string sName = String.Empty;

					if(EmailAddressUtility.IsValidEmailAddress(
						addresses[i].ToString().Trim(), ref sEmail, ref sName))
					{
						receivers.Add(sEmail);
					}
				}
			}

			return receivers.Count;
		}

		/// <summary>
		/// Writes all headers from m_lstHeaders in the specified buffer 
		/// with proper encoding.
		/// </summary>
		/// <param name="mb">MimeBuffer in memory that will receive the headers in its Mime form</param>
		private void WriteHeaders(ref MimeBuffer mb, bool saveAll)
		{
			if(mb == null)
			{
				throw(new ArgumentNullException());
			}

			// Without the registered option the User-Agent is rewritten on every build. This
			// covers licenses that changed after the constructor set it.
			if(!this.IsOptionEnabled(MM_OPTION.mmOptionRegistered))
			{
				// FORCE THE UNREGISTERED USER AGENT VALUE!
				this.m_lstHeaders[Constants.STR_USER_AGENT] = GetUserAgent(false);
			}

			foreach(object obj in m_lstHeaders)
			{
				if(obj.GetType() == typeof(DictionaryEntry))
				{
					DictionaryEntry de = (DictionaryEntry)obj;
					if(de.Key.GetType() == typeof(string))
					{
						string key = (string)de.Key;
						// Bcc is left out of the headers unless saveAll is set. Send passes false
						// and Save passes true. Bcc recipients still get RCPT TO through
						// GetReceivers.
						if(key.Length > 0 && (saveAll || String.Compare(key, Constants.STR_BCC, true) != 0))
						{
							object oValue = de.Value;
							byte[] abTitle = System.Text.Encoding.ASCII.GetBytes(String.Format("{0}: ", key));
							byte[] abOut = null;

							if(oValue.GetType() == typeof(EmailArray))
							{
								// Is that an array?
								EmailArray aPrep = (EmailArray)oValue;
								byte[] abPrep = null;
								int iCount = aPrep.Count;
								// An empty address array writes no header line at all, not even
								// the field name.
								if(iCount > 0)
								{
									// Write header string
									mb.Write(abTitle, 0, abTitle.Length);
									// Addresses after the first are each preceded by ",\r\n\t" (4
									// bytes), which folds every address onto its own continuation
									// line.
									for(int i=0; i<iCount; i++)
									{
										if(aPrep[i].GetType() != typeof(string))
										{
											throw(new MailMillException(Resource.GetString("IDS_INTERNAL_ERROR")));
										}

										// Encode email address
										abPrep = EmailAddressUtility.EncodeEmailAddress((string)aPrep[i], this.m_sCharset);
										if(abPrep == null)
										{
											throw(new MailMillException(Resource.GetString("IDS_INTERNAL_ERROR")));
										}

										// Write data
										if(i>0)
										{
											// Write separator
											mb.Write(
												Encoding.ASCII.GetBytes(",\r\n\t"), 
												0,
												4);
										}
										mb.Write(abPrep, 0, abPrep.Length);
									}
									mb.Write(Tools.abCrLf, 0, Tools.abCrLf.Length);
								}
							}
							else
							{
								string sValue;
								if(oValue.GetType() == typeof(string))
								{
									sValue = (string)oValue;
								}
								else if(oValue.GetType() == typeof(DateTime))
								{
									DateTime dt = (DateTime)oValue;
									// The invariant culture keeps the day and month names in
									// English whatever the thread culture is, as the Date header
									// grammar requires.
									string sDate = dt.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture);
									// The offset is split into signed hours and absolute minutes
									// and appended as "+hhmm" or "-hhmm". For example, +5:30 is
									// 198000000000 ticks, which gives hours 5 and minutes 30, so
									// the result is "+0530". For -3:30 the hours format as "-03",
									// so no sign is prepended and the result is "-0330". The
									// offset is read for DateTime.Now, not for the stored value.
									long lTimeZone = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).Ticks;
									StringBuilder sbDate = new StringBuilder();
									sbDate.AppendFormat(
										"{0} {1}{2}{3}",
										sDate,
										(lTimeZone <0 ? "" : "+"),
										(lTimeZone/TimeSpan.TicksPerHour).ToString("D2"),
										(Math.Abs(lTimeZone%TimeSpan.TicksPerHour)/TimeSpan.TicksPerMinute).ToString("D2"));
									sValue = sbDate.ToString();
								}
								else
								{
									sValue = oValue.ToString();
								}

								// A priority of 0 drops the header. A value that Convert.ToInt32
								// cannot parse is rethrown as a MailMillException with the
								// original as inner exception.
								if(String.Compare(key, Constants.STR_PRIORITY, true) == 0)
								{
									try
									{
										if(Convert.ToInt32(sValue) == 0)
										{
											// Ignore if priority is 0
											sValue = null;
										}
									}
									catch(Exception e)
									{
										throw(new MailMillException(Resource.GetString("IDS_ERROR_INVALID_PRIORITY"), e));
									}
								}

								// Is that a simple mono-part data?
								if(sValue != null && sValue.Length > 0)
								{
									// Encode data
									if(
										String.Compare(key, Constants.STR_FROM, true) == 0 || 
										String.Compare(key, Constants.STR_SENDER, true) == 0)
									{
										abOut = EmailAddressUtility.EncodeEmailAddress(sValue, this.m_sCharset);
									}
									else
									{
										bool bEncoded = true;
										abOut = Tools.EncodeHeaderField(sValue, this.m_sCharset, ref bEncoded);
									}

									// Write data
									if(
										abTitle != null && abTitle.Length > 0 
										&&
										abOut != null && abTitle.Length > 0 ) 
									{
										mb.Write(abTitle, 0, abTitle.Length);
										mb.Write(abOut, 0, abOut.Length);
										mb.Write(Tools.abCrLf, 0, Tools.abCrLf.Length);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns a list of attribute names that can carry a URI in the tag
		/// whose name was supplied.
		/// </summary>
		/// <param name="tag">Tag name.</param>
		/// <returns>An array of strings containing the list of attributes where URIs can be
		/// found in the tag, or null if the tag is not part of the list.</returns>
		private static string[] GetUriAttributes(string tag)
		{
			// The table is scanned from the end with a case-insensitive match. Tags that are not
			// listed return null and are copied unchanged.
			int i = s_aURIs.Length;
			while(i-->0)
			{
				if(String.Compare(s_aURIs[i].sTag, tag, true) == 0)
				{
					return s_aURIs[i].asAttributes;
				}
			}
			return null;
		}

		/// <summary>
		/// Writes an embedded document in the current body boundary.
		/// </summary>
		/// <param name="mb">Memory buffer used as output stream.</param>
		/// <param name="path">Path/name of the file to embed.</param>
		/// <param name="cid">Content identifier used to link the embedded
		/// document and its reference in the HTML code.</param>
		private static void WriteRelatedPart(
			ref MimeBuffer mb, 
			string path, 
			string cid)
		{
			// make sure the local URI points at a real file
			FileInfo fi = new FileInfo(path);
			// A path that does not exist as given is URL-decoded and tried again. For example,
			// "my%20pic.gif" becomes "my pic.gif".
			if(!fi.Exists)
			{
				// try decoding the path string to check if it's really a local file
				path = HttpUtility.UrlDecode(path);
			}

			try
			{
				// Open the file
				using(FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					// Load the file in a binary reader
					BinaryReader br = new BinaryReader(fs);
					long lFileSize = fs.Length;
					// The file is read whole into one array, so sizes above Int32.MaxValue are
					// refused.
					if(lFileSize > Int32.MaxValue)
					{
						throw(new OutOfMemoryException());
					}
					byte[] abBuf = new byte[lFileSize];

					// Write the file
					br.Read(abBuf, 0, (int)lFileSize);
					fs.Close();

					// Get the optimized encoding for the file
					string sOptEncode = Tools.GetOptimizedEncoding(abBuf, (int)lFileSize);

					// Write the attachment headers
					mb.Format("Content-Type: {0}\r\n", Tools.GetContentTypeFromPath(path));
					mb.Format("Content-Transfer-Encoding: {0}\r\n", sOptEncode);
					mb.Format("Content-ID: <{0}>\r\n\r\n", cid);

					// Encode the file content in the optimized encoding
					mb.EncodeData(abBuf, abBuf.Length, sOptEncode);
				}
			}
			catch(FileNotFoundException)
			{
				// A missing file or directory is only logged, so the rest of the HTML body and its
				// other parts are still written.
				Debug.WriteLine(
					String.Format(
						"*** Embedded file '{0}' not found; \r\n*** processing will continue with the rest of the Html body.",
						path));
				return;
			}
			catch(DirectoryNotFoundException)
			{
				Debug.WriteLine(
					String.Format(
						"*** Embedded file '{0}' could not be found; it might not exist or it might be (re)written!\r\n*** processing will continue with the rest of the Html body.",
						path));
			}
		}

		/// <summary>
		/// Internal use. Writes the HTML body of the message in the specified buffer with
		/// proper MIME encoding.
		/// </summary>
		/// <param name="mb">Buffer that will contain the HTML body and its potential related alternates.</param>
		private void WriteHtmlBody(ref MimeBuffer mb)
		{
			this.WriteHtmlBody(ref mb, false);
		}

		/// <summary>
		/// Internal use. Writes the HTML body of the message in the specified buffer with
		/// proper MIME encoding.  Makes sure the mail is CAPICOM compatible for signature
		/// and decrypting.
		/// </summary>
		/// <param name="mb">Buffer that will contain the HTML body and its potential related alternates.</param>
		/// <param name="capicomCompatible">Determines wether or not to pad the message with empty
		/// pad bytes to make it CAPICOM compatible.  This should only be used to build internal buffers
		/// to be used with the CAPICOM components.</param>
		private void WriteHtmlBody(ref MimeBuffer mb, bool capicomCompatible)
		{
			MimeBuffer mbText = new MimeBuffer();
			ArrayList aRelatives = new ArrayList();
			HtmlDocument doc = new HtmlDocument(this.HtmlBody, 0);
			HtmlMark hm = new HtmlMark();
			// Index into doc.Text of the first character not yet copied to mbText. Everything
			// before it has already been written, either as original text or as a cid reference.
			int iStartGap = 0;

			while(doc.GetNextMark(ref hm))
			{
				if(hm.Type == HtmlMark.MarkType.HM_TAG)
				{
					// check if this tag's name is one of the ones we understand
					string sTagName = hm.TagName;
					string[] asUriAttributes = MailMill.Mail.GetUriAttributes(sTagName);
					if(asUriAttributes != null)
					{
						// Get the tag's attributes
						HtmlAttribute attr = new HtmlAttribute();
						while(hm.GetNextAttribute(ref attr))
						{
							string sAttribute = (string)attr.Name;

							// Check if it's one of the URI attributes
							bool bFound = false;
							int i = asUriAttributes.Length;
							while(i-->0)
							{
								if(String.Compare(sAttribute, asUriAttributes[i], true) == 0)
								{
									bFound = true;
									break;
								}
							}

							// Process the URI
							if(bFound)
							{
								// URIs that contain "://", or start with "mailto:" or "#", or
								// contain "javascript:" or "clsid:", are left untouched. Every
								// other value is taken as a local file to embed.
								string uri = (string)attr.UnquotedValue;

								// Found one of the URI attributes, let's deal with it...
								if(
									uri.IndexOf("://", 0) == -1 
									&& 
									String.Compare(uri, 0, "mailto:", 0, 7, true) != 0 
									&& 
									!uri.StartsWith("#") 
									&&
									uri.IndexOf("javascript:") == -1
									&&
									uri.IndexOf("clsid:") == -1)
								{
									// Make sure every url has a correct base
									if(
										this.m_sHtmlBaseLocation != null 
										&& 
										this.m_sHtmlBaseLocation.Length > 0
										&&
										!Path.IsPathRooted(uri))
									{
										// Only relative paths get the base directory, joined with
										// a backslash. For example, base "C:\mail" and "img/a.gif"
										// give "C:\mail\img/a.gif".
										uri = String.Format("{0}\\{1}", this.m_sHtmlBaseLocation, uri);
									}

									// find the content-id to use for that URI
									// note that we're using a simple ArrayList, thus O(n) for that!
									string sContentId = null;
									// The lookup ignores case, so repeated references to the same
									// path share one Content-ID and the file is embedded only
									// once.
									foreach(DictionaryEntry de in aRelatives)
									{
										if(string.Compare((string)de.Key, uri, true) == 0)
										{
											sContentId = (string)de.Value;
											break;
										}
									}
									if(sContentId == null)
									{
										// This uri wasn't already found in the list, add it
										sContentId = this.GetUniqueId();
										aRelatives.Add(new DictionaryEntry(uri, sContentId));
									}

									// change URI with a Content-ID
									TextBlock hwUri = attr.Value;
									// Text from iStartGap up to the start of the attribute value
									// is copied, then the quoted cid reference is written. Copying
									// resumes after the value's end. This relies on marks and
									// attributes arriving in increasing offset order.
									int nChars = hwUri.Offset - iStartGap;
									byte[] abText = Encoding.GetEncoding(this.m_sCharset).GetBytes(
										doc.Text.ToCharArray(), 
										iStartGap, 
										nChars);
									mbText.Write(abText, 0, abText.Length);
									mbText.Format("\"cid:{0}\"", sContentId);
									iStartGap = hwUri.End;
								}
							}
						}
					}
				}
			}

			// write remaining data in body
			byte[] temp = Encoding.GetEncoding(this.m_sCharset).GetBytes(
				doc.Text.ToCharArray(), 
				iStartGap, 
				doc.Text.Length-iStartGap);
			mbText.Write(temp, 0, temp.Length);

            // The transfer encoding is chosen from the rewritten bytes, which are the bytes
            // actually written.
            string sOptEncode = Tools.GetOptimizedEncoding(mbText.GetBuffer(), (int)mbText.Length);
        
			// create a boundary and write the body
			if(aRelatives.Count == 0)
			{
				mb.Format("Content-Type: text/html; charset={0}\r\n", m_sCharset);
				mb.Format("Content-Transfer-Encoding: {0}\r\n\r\n", sOptEncode);
                mb.EncodeData(mbText.GetBuffer(), (int)(mbText.Length), sOptEncode);

                // With no related parts nothing follows the encoded body, so the plain length
                // decides the parity. An odd length gets one trailing space (byte 32).
                if(capicomCompatible && (mb.Length % 2L != 0L))
                {
                    // Add padding to make sure the message is CAPICOM compatible
                    mb.WriteByte(32);
                }
			}
			else
			{
				string sNodeId = GetUniqueId();
				mb.Format("Content-Type: multipart/related; type=text/html;\r\n\tboundary=\"=={0}==\"\r\n", sNodeId);
				mb.BeginSubPart(sNodeId);
				mb.Format("Content-Type: text/html; charset={0}\r\n", m_sCharset);
				mb.Format("Content-Transfer-Encoding: {0}\r\n\r\n", sOptEncode);
                mb.EncodeData(mbText.GetBuffer(), (int)(mbText.Length), sOptEncode);

				// Write related parts
				foreach(DictionaryEntry de in aRelatives)
				{
					string sPath = (string)de.Key;
					string sCid = (string)de.Value;
					mb.BeginSubPart(sNodeId);
					Mail.WriteRelatedPart(ref mb, sPath, sCid);
				}
                
				if(capicomCompatible)
                {
                    // The pad byte has to go in before EndMultiPart closes the part. For that
                    // reason the parity test adds the boundary id length and 12 to the current
                    // length. For example, a length of 1000 with a 32 character id gives 1044,
                    // which is even, so nothing is padded.
                    if((mb.Length + sNodeId.Length + 12L) % 2L != 0L)
                    {
                        // Add padding to make sure the message is CAPICOM compatible
                        mb.WriteByte(32);
                    }
                }

                mb.EndMultiPart(sNodeId);
			}

		}

		/// <summary>
		/// Internal use. Writes the text body in the specified buffer with proper
		/// MIME encoding.
		/// </summary>
		/// <param name="mb">Buffer that will receive the text body.</param>
		private void WriteTextBody(ref MimeBuffer mb)
		{
			this.WriteTextBody(ref mb, false);
		}

		/// <summary>
		/// Internal use. Writes the text body in the specified buffer with proper
		/// MIME encoding.  Makes sure the mail is CAPICOM compatible for signature
		/// and decrypting.
		/// </summary>
		/// <param name="mb">Buffer that will receive the text body.</param>
		/// <param name="capicomCompatible">Determines wether or not to pad the message with empty
		/// pad bytes to make it CAPICOM compatible.  This should only be used to build internal buffers
		/// to be used with the CAPICOM components.</param>
		private void WriteTextBody(ref MimeBuffer mb, bool capicomCompatible)
		{
			byte[] abText = Encoding.GetEncoding(this.m_sCharset).GetBytes(this.TextBody);
			string sOptEncode = Tools.GetOptimizedEncoding(abText, abText.Length);
			
            mb.Format("Content-Type: text/plain; charset={0}\r\n", m_sCharset);
            mb.Format("Content-Transfer-Encoding: {0}\r\n\r\n", sOptEncode);
            mb.EncodeData(abText, abText.Length, sOptEncode);

            if(capicomCompatible)
            {
                // The text part is the last thing written here, so its own length decides the
                // single pad byte.
                if(mb.Length % 2L != 0L)
                {
                    // Add padding to make sure the message is CAPICOM compatible
                    mb.WriteByte(32);
                }
            }
		}

		/// <summary>
		/// Internal use. Writes the root part of the message with proper MIME
		/// encoding in the specified buffer.
		/// </summary>
		/// <param name="mb">Buffer that will receive the message root part.</param>
		private void WriteRoot(ref MimeBuffer mb)
		{
			this.WriteRoot(ref mb, false);
		}

		/// <summary>
		/// Internal use. Writes the root part of the message with proper MIME
		/// encoding in the specified buffer.  Makes sure the mail is CAPICOM
		/// compatible for signature and decrypting.
		/// </summary>
		/// <param name="mb">Buffer that will receive the message root part.</param>
		/// <param name="capicomCompatible">Determines wether or not to pad the message with empty
		/// pad bytes to make it CAPICOM compatible.  This should only be used to build internal buffers
		/// to be used with the CAPICOM components.</param>
		private void WriteRoot(ref MimeBuffer mb, bool capicomCompatible)
		{
			// Attachments wrap the body in multipart/mixed. The body inside is written without
			// padding, and only the outer part pads.
			if(this.m_aAttachments.Count > 0)
			{	
				// Create a 'multipart/mixed' boundary for the body
				string sNodeBodyId = GetUniqueId();

				// Write 'multipart/mixed' body
				mb.BeginMultiPart(Constants.STR_MULTIPART_MIXED, sNodeBodyId);

				// Write message
				mb.BeginSubPart(sNodeBodyId);
				this.WriteBody(ref mb);

				// Write attachments
				foreach(MailAttachment attachment in m_aAttachments)
				{
					object oData = attachment.Data;
					byte[] abData = null;

					if(oData != null)
					{
						// Byte arrays are sent as they are. Strings and other objects are encoded
						// with the mail's charset first.
						if(oData.GetType() == typeof(byte[]))
						{
							abData = (byte[])oData;
						}
						else if(oData.GetType() == typeof(string))
						{
							abData = Encoding.GetEncoding(this.m_sCharset).GetBytes((string)oData);
						}
						else
						{
							abData = Encoding.GetEncoding(this.m_sCharset).GetBytes(oData.ToString());
						}
					}

					string sOptEncode = Tools.GetOptimizedEncoding(abData, abData.Length);
					byte[] abPrep = null;

					// If we're here, we can write attachment in new boundary
					mb.BeginSubPart(sNodeBodyId);

					// Write headers
					abPrep = attachment.GetContentTypeValue(this.m_sCharset);
					mb.Write(abPrep, 0, abPrep.Length);
					abPrep = attachment.GetContentDispositionValue(this.m_sCharset);
					mb.Write(abPrep, 0, abPrep.Length);
					mb.Format("Content-Transfer-Encoding: {0}\r\n\r\n", sOptEncode);

					// Write encoded content
					mb.EncodeData(abData, abData.Length, sOptEncode);
				}

                if(capicomCompatible)
                {
                    // Same parity rule as the related part. The id length and 12 are counted
                    // because EndMultiPart is still to be written after any pad byte.
                    if((mb.Length + sNodeBodyId.Length + 12L) % 2L != 0L)
                    {
                        // Add padding to make sure the message is CAPICOM compatible
                        mb.WriteByte(32);
                    }
                }

				// Terminates 'multipart/mixed' body
				mb.EndMultiPart(sNodeBodyId);
			}
			else
			{
				// No attachment, write body only
				this.WriteBody(ref mb, capicomCompatible);
			}
		}
		/// <summary>
		/// Internal use. Writes the main body containing text and/or HTML body.
		/// </summary>
		/// <param name="mb">Buffer that will receive the main body.</param>
		private void WriteBody(ref MimeBuffer mb)
		{
			this.WriteBody(ref mb, false);
		}

		/// <summary>
		/// Internal use. Writes the main body containing text and/or HTML body.  Makes sure the
		/// mail is CAPICOM compatible for signature and decrypting if necessary.
		/// </summary>
		/// <param name="mb">Buffer that will receive the main body.</param>
		/// <param name="capicomCompatible">Determines wether or not to pad the message with empty
		/// pad bytes to make it CAPICOM compatible.  This should only be used to build internal buffers
		/// to be used with the CAPICOM components.</param>
		private void WriteBody(ref MimeBuffer mb, bool capicomCompatible)
		{
			// Null and empty bodies count as absent. With neither body present, an empty
			// text/plain part is written.
			bool bHtml = this.HtmlBody != null && this.HtmlBody.Length > 0;

			bool bText = this.TextBody != null && this.TextBody.Length > 0;

			if(bText && bHtml)
			{
				// Write body with text and HTML alternates
				string sNodeBodyId = GetUniqueId();

				mb.BeginMultiPart(Constants.STR_MULTIPART_ALTERNATIVE, sNodeBodyId, true);

				// Text body part
				mb.BeginSubPart(sNodeBodyId);
				this.WriteTextBody(ref mb);

				// Html body part
				mb.BeginSubPart(sNodeBodyId);
				this.WriteHtmlBody(ref mb);

                if(capicomCompatible)
                {
                    // Only this outer alternative part pads. The text and HTML parts inside it are
                    // written without the flag, so at most one space is added.
                    if((mb.Length + sNodeBodyId.Length + 12L) % 2L != 0L)
                    {
                        // Add padding to make sure the message is CAPICOM compatible
                        mb.WriteByte(32);
                    }
                }

                mb.EndMultiPart(sNodeBodyId);
			}
			else
			{
				// Write body with plain only body -BUT- has HTML
				if(bHtml)
				{
					this.WriteHtmlBody(ref mb, capicomCompatible);
				}
				else
				{
					// Write body with plain/text body
					this.WriteTextBody(ref mb, capicomCompatible);
				}
			}
		}

		/// <summary>
		/// Internal use. Serializes and signs the mail message into
		/// the specified buffer.
		/// </summary>
		/// <param name="mb">Buffer that will contain the signed mail message.</param>
		private void WriteSignedRoot(ref MimeBuffer mb)
		{
			// Build the root boundary
			MimeBuffer mbRoot = new MimeBuffer();
            // The root is built with CAPICOM padding because its exact bytes become the signed
            // content, and in clear mode they are also copied into the message.
            this.WriteRoot(ref mbRoot, true);

			// The signer is chosen by the From address, or by Sender when From is empty, so one of
			// them must hold a parsable address.
			string sSenderEmail = this.GetSender();

            if(sSenderEmail == null || sSenderEmail.Length == 0)
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_MISSING_FROM")));
			}

			// Open personal certificate store
			StoreClass store = new StoreClass();
			ICertificate2 cert = null;
			// The cast relies on MM_STORE_LOCATION values equal to CAPICOM_STORE_LOCATION values.
			store.Open((CAPICOM_STORE_LOCATION)this.m_eSenderCertificateLocation, Constants.STR_MY, CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);
			ICertificates col = store.Certificates;
			foreach(ICertificate ic in col)
			{
				ICertificate2 thisCert = (ICertificate2)ic;
				if(thisCert != null)
				{

					ICertificateStatus certStatus = thisCert.IsValid();
					// The first certificate wins if it is valid, has a subject that matches the
					// sender, has a private key that is not protected, and is accepted for e-mail
					// signing.
					if(certStatus != null && certStatus.Result && Tools.IsSubjectOfEmail(thisCert.SubjectName, sSenderEmail) && thisCert.HasPrivateKey() && !((IPrivateKey)thisCert.PrivateKey).IsProtected() && Tools.IsCertificateValidForEmailSignature(thisCert))
					{
						cert = thisCert;
						break;
					}
				}
			}

			// Verify that we found the correct certificate
			if(cert == null)
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_SENDER_CERTIFICATE_NOT_FOUND")));
			}
			else
			{
                SignerClass signer = new SignerClass();
                SignedDataClass dataToSign = new SignedDataClass();
                signer.Certificate = cert;
                dataToSign.Content = Tools.BuildStringFromAnsiData(mbRoot.GetBuffer(), (int)(mbRoot.Length));

                // The second argument is true only for clear signing. That produces a detached
                // signature, so the original root has to be sent beside it. Opaque signing embeds
                // the content in the base64 result.
                string sSignatureSegment = dataToSign.Sign(signer, (this.m_eSignMode == MM_SIGN_MODE.mmSignClear), CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

				if(this.m_eSignMode == MM_SIGN_MODE.mmSignClear)
				{
					// RFC 1847, where the message and the signature are two distinct segments.
					string sNodeBodyId = GetUniqueId();

					mb.BeginMultiPart(Constants.STR_MULTIPART_SIGNED, sNodeBodyId, false);
					mb.WriteText(";\r\n\tprotocol=application/pkcs7-signature; micalg=SHA1\r\n");

					mb.BeginSubPart(sNodeBodyId);
					// The signed bytes must appear unchanged, padding included, or the detached
					// signature will not verify against them.
					mb.Write(mbRoot.GetBuffer(), 0, (int)(mbRoot.Length));

					mb.BeginSubPart(sNodeBodyId);
					mb.WriteText("Content-Type: application/pkcs7-signature; name=smime.p7s\r\n");
					mb.WriteText("Content-Disposition: attachment; filename=smime.p7s\r\n");
					mb.WriteText("Content-Transfer-Encoding: base64\r\n\r\n"); 
					mb.WriteText(sSignatureSegment);

					mb.EndMultiPart(sNodeBodyId);
				}
				else
				{
					// Only one segment that is signed, possibly wrapped and encoded.
					mb.WriteText("Content-Type: application/x-pkcs7-mime; smime-type=signed-data;\r\n\tname=smime.p7m\r\n");
					mb.WriteText("Content-Disposition: attachment; filename=smime.p7m\r\n");
					mb.WriteText("Content-Transfer-Encoding: base64\r\n\r\n"); 
					mb.WriteText(sSignatureSegment);
				}
			}
		}

		/// <summary>
		/// Internal use. Encrypts the mail message in the specified buffer
		/// from the specified source buffer for the recipients found in the headers.
		/// </summary>
		/// <param name="mb">Buffer that will contain the encrypted data.</param>
		/// <param name="mbSource">Buffer containing the data to encrypt.</param>
		private void WriteEncryptedPart(ref MimeBuffer mb, MimeBuffer mbSource)
		{
			// obtain receivers information
			EmailArray receivers = new EmailArray();
			// Bcc addresses are included here as well, so each of them also needs a certificate.
			int nReceivers = this.GetReceivers(ref receivers);
			if(nReceivers == 0)
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_NO_RECEIVER")));
			}

			StoreClass store = new StoreClass();
			EnvelopedDataClass envelop = new EnvelopedDataClass();
			ICertificateStatus certStatus = null;

			store.Open((CAPICOM_STORE_LOCATION)this.m_eReceiversCertificateLocation, Constants.STR_ADDRESS_BOOK, CAPICOM_STORE_OPEN_MODE.CAPICOM_STORE_OPEN_READ_ONLY);
			ICertificates iCertificates = store.Certificates;

			// Every receiver must match a valid certificate. The first match found is used, and a
			// single missing one aborts before anything is encrypted.
			for(int i=0;i<nReceivers;i++)
			{
				bool bFound = false;
				string receiver = receivers[i].ToString();

				foreach(ICertificate ic in iCertificates)
				{
					ICertificate2 cert = (ICertificate2)ic;
					if(cert != null) 
					{
						certStatus = cert.IsValid();
				
						if(certStatus != null && certStatus.Result && Tools.IsSubjectOfEmail(cert.SubjectName, receiver)) 
						{
							bFound = true;
							((IRecipients)envelop.Recipients).Add(ic);
							break;
						}
					} 
				}

				if(!bFound)
				{
					throw(new MailMillException(String.Format(Resource.GetString("IDS_ERROR_RECEIVER_CERTIFICATE_NOT_FOUND_FMT"), receiver)));
				}
			}

			// The maximum key length the provider supports is requested, whatever algorithm is
			// chosen.
			envelop.Algorithm.KeyLength = CAPICOM_ENCRYPTION_KEY_LENGTH.CAPICOM_ENCRYPTION_KEY_LENGTH_MAXIMUM;
			// Both enum casts keep the numeric value, so MM_ENCRYPTION_ALGORITHM and
			// MM_STORE_LOCATION values must equal their CAPICOM counterparts.
			envelop.Algorithm.Name = (CAPICOM_ENCRYPTION_ALGORITHM)this.m_eEncryption;
            envelop.Content = Tools.BuildStringFromAnsiData(mbSource.GetBuffer(), (int)mbSource.Length);

			string fileCiphered = envelop.Encrypt(CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);

			mb.WriteText("Content-Type: application/x-pkcs7-mime;\r\n\tsmime-type=enveloped-data; name=smime.p7m\r\n");
			mb.WriteText("Content-Disposition: attachment; filename=\"smime.p7m\"\r\n");
			mb.WriteText("Content-Transfer-Encoding: base64\r\n\r\n");
			mb.WriteText(fileCiphered);
        }

		/// <summary>
		/// Internal use. Generates the whole message corresponding to the mail
		/// content and charset optionally encrypted and signed if requested.
		/// </summary>
		/// <param name="mb">Buffer that will receive the mail serialized in its
		/// native data format for the transport on the internet.</param>
		private void BuildMessage(ref MimeBuffer mb, bool saveAll)
		{
			if(mb == null)
			{
				throw(new ArgumentNullException());
			}

			// Serialize all headers
			this.WriteHeaders(ref mb, saveAll);

			// && binds tighter than ||, so this reads as (no signing and no encryption) or (S/MIME
			// option not licensed). Without the license, the sign and encrypt settings are skipped
			// and a plain root is written.
			if(
				this.m_eSignMode == MM_SIGN_MODE.mmSignNo && 
				this.m_bEncrypt == false ||
				!this.IsOptionEnabled(MM_OPTION.mmOptionSMime))
			{
				// write the root part only!
				this.WriteRoot(ref mb);
			}
			else
			{
				// Signing and encryption both depend on CAPICOM, so this check runs before any
				// certificate store is opened.
				if(!Tools.IsCapicom20Installed())
				{
					throw(new MailMillException(Resource.GetString("IDS_ERROR_CAPICOM_NOT_INSTALLED")));
				}

				if(this.m_eSignMode != MM_SIGN_MODE.mmSignNo && this.m_bEncrypt == false)
				{
					//Signed without encryption
					this.WriteSignedRoot(ref mb);
				}
				else
				{
					if(this.m_eSignMode == MM_SIGN_MODE.mmSignNo && this.m_bEncrypt)
					{
						// Encrypted without signature
						MimeBuffer mbRoot = new MimeBuffer();
						// Encryption alone builds the root without padding. Only the signed path
						// requests it.
						this.WriteRoot(ref mbRoot);
						this.WriteEncryptedPart(ref mb, mbRoot);
					}
					else
					{
						// Encrypted with signature
						MimeBuffer mbSigned = new MimeBuffer();
						this.WriteSignedRoot(ref mbSigned);
						// The message is signed first, and the whole signed structure is then
						// encrypted as one content.
						this.WriteEncryptedPart(ref mb, mbSigned);
					}
				}
			}
		}

		/// <summary>
		/// Internal use. Returns a string representation of the header entry
		/// specified as parameter.
		/// </summary>
		/// <param name="key">Key to the header item in the Hashtable.</param>
		/// <returns>The header string or an empty string.</returns>
		private string GetStringHeader(string key)
		{
			object o = this.m_lstHeaders[key];
			if(o != null)
			{
				return o.ToString();
			}
			return String.Empty;
		}

        /// <summary>
		/// Builds an e-mail address string accepted by email headers.
		/// </summary>
		/// <param name="name">The name of the person.</param>
		/// <param name="email">The e-mail address of the person.</param>
		/// <returns>A well formatted e-mail using the specified email and display name.</returns>
		public static string CreateEmailAddress(string name, string email)
		{
			string sAddress = String.Empty;
			// Throws, rather than returning an empty string, when the name and address cannot form
			// a header address.
			if(!EmailAddressUtility.BuildEmailAddress(ref sAddress, name, email))
			{
				throw(new MailMillException(String.Format(Resource.GetString("IDS_ERROR_INVALID_EMAIL_ADDRESS_FMT"), email)));
			}
			return sAddress;
		}
		
        /// <summary>
		/// Loads an HTML body file into the mail. The name of the file
		/// is used to set the base of hyperlinks and attachments.
		/// </summary>
		/// <param name="filePath">The path of the HTML file to be loaded.</param>
		public void LoadHtmlBody(string filePath)
		{
			if(filePath == null)
			{
				throw new ArgumentNullException("filePath");
			}

			if(filePath.Length == 0)
			{
				throw new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_FILE_NAME"), "filePath");
			}

			using(FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				this.LoadHtmlInternal(fs);
			}

			// The base is set to the file's directory so that relative links in the page resolve
			// next to it. Loading from a URI leaves the base as it was.
			this.HtmlBaseLocation = Path.GetDirectoryName(filePath);
		}

		/// <summary>
		/// Loads an HTML body from the specified URI.
		/// </summary>
		/// <param name="uri">URI (URL) containing the HTML code.</param>
		/// <remarks>This methods performs a synchronous HTTP transfer.</remarks>
		public void LoadHtmlBody(Uri uri)
		{
			// retrieve contents from server
			byte[] abData = HttpUtility.HttpGetBytes(uri.ToString());

			// create a memory stream to keep the data available
			using(MemoryStream ms = new MemoryStream(abData))
			{
				this.LoadHtmlInternal(ms);
			}
		}

		/// <summary>
		/// Internal use.
		/// </summary>
		private void LoadHtmlInternal(Stream stream)
		{
			BinaryReader br = new BinaryReader(stream, System.Text.Encoding.Default);
			long lFileSize = stream.Length;
			// The whole stream must fit in one byte array, so anything over Int32.MaxValue bytes
			// is refused.
			if(lFileSize > Int32.MaxValue)
			{
				throw(new OutOfMemoryException());
			}
			byte[] abBuf = new byte[lFileSize];
			br.Read(abBuf, 0, (int)lFileSize);

			Encoding et = Encoding.Default;
			// First pass: the bytes are decoded with the system code page only to read the meta
			// Content-Type charset.
			string s = et.GetString(abBuf, 0, (int)lFileSize);
			HtmlDocument doc = new HtmlDocument(s);

			string sContentType = doc.GetMetaContent(Constants.STR_HTTP_EQUIV, Constants.STR_CONTENT_TYPE);
			string sCharset = this.ExtractCharsetFromContentType(sContentType);
			if(sCharset != null && sCharset.Length > 0)
			{
				et = Encoding.GetEncoding(sCharset);
			}

			// Second pass: the raw bytes are decoded again with the declared charset, if there is
			// one. For example, a page declaring UTF-8 is decoded as UTF-8, not as the system code
			// page. The mail's Charset is not changed, and the body is re-encoded with it when
			// written.
			this.HtmlBody = et.GetString(abBuf, 0, (int)lFileSize);
		}

		/// <summary>
		/// Performs the real sending of the mail.
		/// </summary>
		public void Send()
		{
			// Serialize the content of the mail into a memory buffer
			MimeBuffer mb = new MimeBuffer();
			SmtpClient client = new SmtpClient();
			string sSender;
			EmailArray aReceivers = new EmailArray();

			// All checks run before Connect, so a missing license, sender or receiver fails
			// without touching the network.
			if(this.IsLicenseExpired())
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_LICENSE_EXPIRED")));
			}

			sSender = this.GetSender();
			if(sSender == null || sSender.Length == 0)
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_MISSING_FROM")));
			}

			int nReceivers = this.GetReceivers(ref aReceivers);
			if(nReceivers == 0)
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_NO_RECEIVER")));
			}

			// saveAll is false, so Bcc is kept out of the transmitted headers.
			this.BuildMessage(ref mb, false);

			// Call the client to send the message
			client.Connect(this.m_sServer);
			// Basic authentication needs no license. NTLM is used only with the NTLM option;
			// otherwise the session goes on without authentication.
			if(this.m_eAuthType == MM_AUTH_TYPE.mmAuthBasic)
			{
				client.AuthLogin(this.m_sAuthLogin, this.m_sAuthPassword);
			}
			else if(this.m_eAuthType == MM_AUTH_TYPE.mmAuthNtlm && this.IsOptionEnabled(MM_OPTION.mmOptionNTLM))
			{
				client.AuthNTLM(this.m_sAuthLogin, this.m_sAuthPassword);
			}
			client.MailFrom(sSender);
			for(int i=0; i<nReceivers; i++)
			{
				client.RcptTo(aReceivers[i].ToString());
			}
            client.Data(mb.GetBuffer(), mb.Length);
			client.Close();
		}

		/// <summary>
		/// Saves the body file including MIME tags to the specified location.
		/// </summary>
		/// <param name="path">Path of the file to save on disk.</param>
		public void Save(string path)
		{
			if(path == null) 
			{
				throw(new ArgumentNullException("path"));
			}

			if(path.Length == 0)
			{
				throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_FILE_NAME"), "path"));
			}

			// BuildMessage is called with saveAll true, so the saved file keeps the Bcc header.
			// FileMode.Create overwrites any existing file.
			if(this.IsLicenseExpired())
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_LICENSE_EXPIRED")));
			}

			// Serialize the content of the mail into a memory buffer
			MimeBuffer mb = new MimeBuffer();

			// Build the message in the MimeBuffer
			this.BuildMessage(ref mb, true);

			// Save the file in the local storage
			FileStream fs = new FileStream(path, FileMode.Create);

			// Write the content of the file in the local storage
			fs.Write(mb.GetBuffer(), 0, (int)(mb.Length));

			// Close the file and free the memory buffer
			fs.Close();
			mb.Close();
		}
		
		/// <summary>
		/// Adds the customer credentials to be evaluated for limitations
		/// and options.
		/// </summary>
		/// <param name="customerId">Customer email identifier.</param>
		/// <param name="customerKey">Customer license key.</param>
		public void SetLicense(string customerId, string customerKey)
		{
			// clear the previous list of keys, selecting manually loads
            this.m_aLicenses.Clear();
            // Clearing the flag means that, if no license is supplied below, the registry licenses
            // are read again on the next check.
            this.m_bLicense = false;

			if(
				customerId == null || customerKey == null || 
				customerId.Length == 0 || customerKey.Length == 0)
			{
				return;
			}

			if(!this.AddLicence(customerId, customerKey))
			{
				throw(new MailMillException(Resource.GetString("IDS_ERROR_INVALID_LICENSE")));
			}

			// Once a key is set manually, the registry is no longer consulted. An invalid key
			// throws and leaves the list empty with the flag cleared.
			this.m_bLicense = true;
		}

		/// <summary>
		/// Gets a list of the attachments for this message.
		/// </summary>
		public MailAttachments Attachments
		{
			get { return this.m_aAttachments;}
		}

		/// <summary>
		/// CharSet attribute. By default, the MailMill controls use the system's
		/// local code page to encode their strings.  This property determines which
		/// code page will be used (the string "WINDOWS-1251" for Russian for example)
		/// </summary>
		public string Charset
		{
			get { return this.m_sCharset; }
			set { this.m_sCharset = value; }
		}

		/// <summary>
		/// Sets the HTML body of the mail message.
		/// </summary>
		public string HtmlBody
		{
			get { return this.m_sHtmlBody; }
			set { this.m_sHtmlBody = value; }
		}

		/// <summary>
		/// Sets the ASCII body of the mail message.
		/// </summary>
		public string TextBody
		{
			get { return this.m_sTextBody; }
			set { this.m_sTextBody = value; }
		}

		/// <summary>
		/// This is the base directory of the HTML body's links and other
		/// referrers.  Any links that are HREF, SRC, or other link properties
		/// that are relative will be qualified by this base directory.
		/// </summary>
		public string HtmlBaseLocation
		{
			get { return this.m_sHtmlBaseLocation; }
			set { this.m_sHtmlBaseLocation = value; }
		}

		/// <summary>
		/// Reads or sets the mail priority.
		/// </summary>
		public int Priority
		{
			get
			{
				// Convert.ToInt32 turns an absent entry (null) into 0, which WriteHeaders treats
				// as "no priority".
				return Convert.ToInt32(this.m_lstHeaders[Constants.STR_PRIORITY]);
			}
			set { this.m_lstHeaders[Constants.STR_PRIORITY] = value; }
		}

		/// <summary>
		/// Gets all MIME headers.
		/// </summary>
		public MailHeaders Headers
		{
			get 
			{ 
				return this.m_lstHeaders; 
			}
		}

		/// <summary>
		/// Gets the Bcc recipient array.
		/// </summary>
		public EmailArray Bccs
		{
			get { return this.m_aBccs; }
		}

		/// <summary>
		/// Gets the Cc recipient array.
		/// </summary>
		public EmailArray Ccs
		{
			get { return this.m_aCcs; }
		}

		/// <summary>
		/// Gets the To recipient array.
		/// </summary>
		public EmailArray Tos
		{
			get { return this.m_aTos; }
		}

		/// <summary>
		/// Gets the Reply To array.
		/// </summary>
		public EmailArray ReplyTo
		{
			get { return this.m_aReplyTos; }
		}

		/// <summary>
		/// SMTP Server address and port such as 'smtp.mail.example:25'.
		/// </summary>
		public string Server 
		{
			get { return this.m_sServer; }
			set { this.m_sServer = value; }
		}

		/// <summary>
		/// Mail subject line.
		/// </summary>
		public string Subject
		{
			get { return this.GetStringHeader(Constants.STR_SUBJECT); }
			set { this.m_lstHeaders[Constants.STR_SUBJECT] = value; }
		}

		/// <summary>
		/// Form name of the sender.
		/// </summary>
		public string From
		{
			get { return this.GetStringHeader(Constants.STR_FROM); }
			set
			{
				this.m_lstHeaders[Constants.STR_FROM] = value;
			}
		}
	
		/// <summary>
		/// Indicates wether or not the mail will be signed before encryption if required.
		/// </summary>
		/// <remarks>This requires a special license key.</remarks>
		public MM_SIGN_MODE SignMode
		{
			get { return this.m_eSignMode; }
			set
			{
				// The value is range-checked before the license, so an invalid value raises
				// ArgumentException even when S/MIME is not licensed.
				if(value < MM_SIGN_MODE.mmSignNo || value > MM_SIGN_MODE.mmSignOpaque)
				{
					throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_SIGN_MODE_VALUE")));
				}
				if(value != MM_SIGN_MODE.mmSignNo && !this.IsOptionEnabled(MM_OPTION.mmOptionSMime))
				{
					throw(new MailMillException(Resource.GetString("IDS_ERROR_FEATURE_NOT_AVAILABLE")));
				}
				this.m_eSignMode = value; 
			}
		}
	
		/// <summary>
		/// Indicates wether or not the message will be encrypted before
		/// sending.
		/// </summary>
		/// <remarks>This requires a special license key.</remarks>
		public bool Encrypt
		{
			get { return this.m_bEncrypt; }
			set
			{
				// Only turning encryption on needs the S/MIME option. Turning it off is always
				// allowed.
				if(value && !this.IsOptionEnabled(MM_OPTION.mmOptionSMime))
				{
					throw(new MailMillException(Resource.GetString("IDS_ERROR_FEATURE_NOT_AVAILABLE")));
				}
				this.m_bEncrypt = value; 
			}
		}
	
		/// <summary>
		/// Indicates wether the sender's certificate is stored on current
		/// user or local computer.
		/// </summary>
		/// <remarks>This requires a special license key.</remarks>
		public MM_STORE_LOCATION SenderCertificateLocation
		{
			get { return this.m_eSenderCertificateLocation; }
			set
			{
				if(value < MM_STORE_LOCATION.mmStoreMemory || value > MM_STORE_LOCATION.mmStoreSmartCardUser)
				{
					throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_CERTIFICATE_LOCATION")));
				}
				this.m_eSenderCertificateLocation = value; 
			}
		}

		/// <summary>
		/// Indicates wether the receivers' certificates are stored on current
		/// user or local computer.
		/// </summary>
		/// <remarks>This requires a special license key.</remarks>
		public MM_STORE_LOCATION ReceiversCertificateLocation
		{
			get { return this.m_eReceiversCertificateLocation; }
			set
			{
				if(value < MM_STORE_LOCATION.mmStoreMemory || value > MM_STORE_LOCATION.mmStoreSmartCardUser)
				{
					throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_CERTIFICATE_LOCATION")));
				}
				this.m_eReceiversCertificateLocation = value; 
			}
		}
	
		/// <summary>
		/// Indicates which encryption should be used to encrypt the
		/// message.
		/// </summary>
		/// <remarks>This requires a special license key.</remarks>
		public MM_ENCRYPTION_ALGORITHM EncryptionAlgorithm
		{
			get { return this.m_eEncryption; }
			set
			{
				if(value < MM_ENCRYPTION_ALGORITHM.mmEncryptionAlgorithmRC2 || value > MM_ENCRYPTION_ALGORITHM.mmEncryptionAlgorithm3DES)
				{
					throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_ENCRYPTION_ALGO")));
				}
				this.m_eEncryption = value; 
			}
		}
	
		/// <summary>
		/// Indicates with which method the server authenticate our
		/// login and password.
		/// </summary>
		/// <remarks>Available value are Basic and NTLM.</remarks>
		public MM_AUTH_TYPE AuthType
		{
			get { return this.m_eAuthType; }
			set
			{
				// The accepted range is mmAuthNone through mmAuthBasic.
				if(value < MM_AUTH_TYPE.mmAuthNone || value > MM_AUTH_TYPE.mmAuthBasic)
				{
					throw(new ArgumentException(Resource.GetString("IDS_ERROR_INVALID_AUTH_TYPE")));
				}
				this.m_eAuthType = value;
			}
		}
	
		/// <summary>
		/// Login to use to authenticate with the email server.
		/// </summary>
		public string AuthLogin
		{
			set { this.m_sAuthLogin = value; }
		}
	
		/// <summary>
		/// Password to use to authenticate with the email server.
		/// </summary>
		public string AuthPassword
		{
			set { this.m_sAuthPassword = value; }
		}
	}
}
