/*
 * Gathers the string literals used to build MIME and RFC 2822 messages: header field names, MIME
 * content types and their parameters, transfer encodings, S/MIME part names, and a set of
 * whitespace characters.
 */
using System;
using System.Text;

namespace MailMill {

/// <summary>
/// Members are const, so each use is compiled in as the literal, and a changed value takes effect
/// only when the code using it is rebuilt.
/// </summary>
internal class Constants {
  internal const string STR_7BIT					  = "7bit";
  internal const string STR_BASE64				  = "base64";
  internal const string STR_TO					    = "To";
  internal const string STR_FROM  				  = "From";
  internal const string STR_CC					    = "Cc";
  internal const string STR_BCC					    = "Bcc";
  internal const string STR_SUBJECT				  = "Subject";
  internal const string STR_DATE					  = "Date";
  internal const string STR_USER_AGENT			= "User-Agent";
  internal const string STR_CONTENT_DISPOSITION	= "Content-Disposition";
  internal const string STR_CONTENT_ID			  = "Content-ID";
  internal const string STR_CONTENT_TRANSFER_ENCODING = "Content-Transfer-Encoding";
  internal const string STR_CONTENT_TYPE			   	  = "Content-Type";
  /// <summary>
  /// Attribute name of an HTML meta element, not a mail header.
  /// </summary>
  internal const string STR_HTTP_EQUIV			    = "http-equiv";
  internal const string STR_ATTACHMENT			    = "attachment";
  internal const string STR_MULTIPART_MIXED		  = "multipart/mixed";
  internal const string STR_MULTIPART_RELATED		= "multipart/related";
  internal const string STR_MULTIPART_SIGNED		  = "multipart/signed";
  internal const string STR_MULTIPART_ALTERNATIVE = "multipart/alternative";
  internal const string STR_PRIORITY				  = "X-Priority";
  internal const string STR_MESSAGE_ID			  = "Message-ID";
  internal const string STR_REPLYTO				  = "Reply-To";
  internal const string STR_QUOTED_PRINTABLE	= "quoted-printable";
  internal const string STR_SENDER				  = "Sender";
  /// <summary>
  /// Conventional file names for a detached S/MIME signature part and for an enveloped S/MIME body.
  /// </summary>
  internal const string STR_SMIME_SIGNATURE			         = "smime.p7s";
  internal const string STR_SMIME_FILENAME			         = "smime.p7m";
  internal const string STR_APPLICATION_PKCS7_SIGNATURE	 = "application/pkcs7-signature";
  internal const string STR_APPLICATION_PKCS7_MIME  		 = "application/x-pkcs7-mime";
  internal const string STR_APPLICATION_OCTET_STREAM	   = "application/octet-stream";
  internal const string STR_TEXT_HTML				             = "text/html";
  internal const string STR_TEXT_PLAIN			             = "text/plain";
  /// <summary>
  /// These two match the names of the AddressBook and My certificate stores in the .NET X.509 store
  /// enumeration.
  /// </summary>
  internal const string STR_ADDRESS_BOOK		             = "AddressBook";
  internal const string STR_MY					                 = "My";
  internal const string STR_MIME_VERSION	               = "MIME-Version";
  internal const string STR_BOUNDARY				             = "boundary";
  internal const string STR_CHARSET				               = "charset";
  /// <summary>
  /// Holds space, tab, carriage return and line feed as one string of characters.
  /// </summary>
  internal const string STR_HTML_SPACES   		           = " \t\r\n";
} // class Constants
} // namespace MailMill
