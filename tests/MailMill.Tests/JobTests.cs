/*
 * Exercises Mail through its public members the way a caller uses them: composing addresses,
 * headers, bodies and attachments, then Save, Send, SetLicense and the S/MIME switches. The
 * licence check refuses every key here, so each public Save or Send ends in the licence message.
 * The tests then reach the same work through the Behind helpers: BuildMessage for the finished
 * text, Send for an SMTP session against a ScriptedPeer that replies from a fixed list, and Call
 * for Mail's signing and encryption methods by name. The S/MIME test sets XDG_CONFIG_HOME and adds
 * certificates with certmgr, so it needs that tool and the smime data folder beside the test
 * assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using MailMill;
using Xunit;

// One test a job, through Mail as a caller uses it; what lies behind the licence check is reached
// from behind it.
public class JobTests
{
	/// <summary>
	/// The exact text of the refusal. Save and Send throw it whenever no licence has loaded, which
	/// is every time here, because MmLicense.Load returns false.
	/// </summary>
	private const string LicenceRefused = "No valid license: the license is missing or has expired.";

	[Fact]
	public void ComposedFieldsReachTheHeaders()
	{
		// Every header below is set through a different route (property, address list or the
		// Headers indexer), so one built message checks that they all land in the output.
		Mail mail = new Mail();
		mail.From = "\"Ann Lee\" <ann@example.com>";
		mail.Tos.Add("bob@example.com");
		mail.Tos.Add("Cy <cy@example.com>");
		mail.Ccs.Add("dee@example.com");
		mail.Bccs.Add("eve@example.com");
		mail.ReplyTo.Add("replies@example.com");
		mail.Subject = "Quarterly figures";
		mail.Priority = 2;
		mail.Headers["X-Campaign"] = "autumn";
		mail.TextBody = "Hello\r\n";

		string message = Behind.BuildMessage(mail, true);
		Assert.Contains("\r\nFrom: \"Ann Lee\" <ann@example.com>\r\n", message);
		// Several To addresses are joined by a comma and folded onto a tab-indented line. A bare
		// display name such as Cy is written back in quotes.
		Assert.Contains("\r\nTo: bob@example.com,\r\n\t\"Cy\" <cy@example.com>\r\n", message);
		Assert.Contains("\r\nCc: dee@example.com\r\n", message);
		Assert.Contains("\r\nBcc: eve@example.com\r\n", message);
		Assert.Contains("\r\nReply-To: replies@example.com\r\n", message);
		Assert.Contains("\r\nSubject: Quarterly figures\r\n", message);
		// Priority 2 comes out as an X-Priority header with the number unchanged.
		Assert.Contains("\r\nX-Priority: 2\r\n", message);
		Assert.Contains("\r\nX-Campaign: autumn\r\n", message);

		// The three refusals differ in type: an empty string thrown from the list's Add is an
		// ArgumentException, a malformed address in the list is a MailMillException with the exact
		// message, and a bad From is an ArgumentException whose message only starts with the shown
		// text.
		Assert.StartsWith("An email address must be a non-empty string.", Assert.Throws<ArgumentException>(() => mail.Tos.Add("")).Message);
		Assert.Equal("Invalid email address: bob@", Assert.Throws<MailMillException>(() => mail.Ccs.Add("bob@")).Message);
		Assert.StartsWith("Invalid email address: ann", Assert.Throws<ArgumentException>(() => mail.From = "ann").Message);
	}

	[Fact]
	public void CreateEmailAddressQuotesTheName()
	{
		// The name is trimmed of its outer spaces and, because it holds a space, quoted in front
		// of the angle-bracketed address.
		Assert.Equal("\"Ann Lee\" <ann@example.com>", Mail.CreateEmailAddress(" Ann Lee ", "ann@example.com"));
		// A second @ makes the address invalid, and the message repeats it as given.
		Assert.Equal("Invalid email address: ann@@example.com", Assert.Throws<MailMillException>(() => Mail.CreateEmailAddress("Ann", "ann@@example.com")).Message);
	}

	[Fact]
	public void LoadHtmlBodyDecodesByTheMetaCharset()
	{
		string dir = Behind.TempDir();
		string path = Path.Combine(dir, "page.html");
		// The file holds Latin-1 bytes, so é is the single byte 0xE9. Finding "Café" afterwards
		// shows the body was decoded by the meta charset and not as UTF-8.
		File.WriteAllBytes(path, Encoding.GetEncoding("iso-8859-1").GetBytes(
			"<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"></head><body>Caf\u00e9</body></html>"));

		Mail mail = new Mail();
		mail.LoadHtmlBody(path);
		Assert.Contains("<body>Caf\u00e9</body>", mail.HtmlBody);
		// Loading from a file also sets the base location to that file's folder, which later
		// resolves relative image paths.
		Assert.Equal(dir, mail.HtmlBaseLocation);
	}

	[Fact]
	public void AttachmentsBecomeParts()
	{
		string path = Path.Combine(Behind.TempDir(), "notes.txt");
		File.WriteAllText(path, "first note\r\n");
		// An in-memory attachment: name, type and bytes are given directly, with no file behind
		// it.
		MailAttachment data = new MailAttachment();
		data.Name = "data.bin";
		data.Type = "application/octet-stream";
		data.Data = new byte[] { 0, 1, 2, 3 };

		Mail mail = Behind.NewMail();
		mail.TextBody = "See the files.\r\n";
		mail.Attachments.Add(path);
		mail.Attachments.Add(data);
		// Anything other than a MailAttachment or a path string is refused, and the refused item
		// is not counted, so the count stays at 2.
		Assert.StartsWith("An attachment must be a MailAttachment or a file path.", Assert.Throws<ArgumentException>(() => mail.Attachments.Add(42)).Message);
		Assert.Equal(2, mail.Attachments.Count);

		string message = Behind.BuildMessage(mail, false);
		Assert.Contains("Content-Type: multipart/mixed;", message);
		Assert.Contains("Content-Disposition: attachment; filename=notes.txt\r\n", message);
		Assert.Contains("first note", message);
		// The four bytes 0,1,2,3 encode to "AAECAw==": 00 01 02 give AAEC, and the lone 03 gives
		// Aw plus two padding characters.
		Assert.Contains("Content-Disposition: attachment; filename=data.bin\r\nContent-Transfer-Encoding: base64\r\n\r\nAAECAw==\r\n", message);
	}

	[Fact]
	public void SaveIsRefusedWithoutALicenceAndWritesAllParts()
	{
		string dir = Behind.TempDir();
		// Seven raw bytes stand in for an image file. At 491 they must reappear as the 12 base64
		// characters "R0lGODlhAA==", with two '=' because 7 bytes leave one byte over after two
		// full groups of three.
		File.WriteAllBytes(Path.Combine(dir, "pic.gif"), new byte[] { 71, 73, 70, 56, 57, 97, 0 });
		Mail mail = Behind.NewMail();
		mail.Bccs.Add("eve@example.com");
		mail.TextBody = "Plain text\r\n";
		mail.HtmlBody = "<p>Picture</p><img src=\"pic.gif\">";
		mail.HtmlBaseLocation = dir;
		mail.Attachments.Add(Path.Combine(dir, "pic.gif"));

		string target = Path.Combine(dir, "out.eml");
		// The checks come in order: null is refused before the name is looked at, an empty name
		// before the licence, and a refused licence leaves no file behind.
		Assert.Throws<ArgumentNullException>(() => mail.Save(null));
		Assert.StartsWith("Invalid file name.", Assert.Throws<ArgumentException>(() => mail.Save("")).Message);
		Assert.Equal(LicenceRefused, Assert.Throws<MailMillException>(() => mail.Save(target)).Message);
		Assert.False(File.Exists(target));

		// The same mail, built past the licence check, carries all three nestings. The attachment
		// gives mixed, text beside HTML gives alternative, and the HTML with its embedded picture
		// gives related.
		string message = Behind.BuildMessage(mail, true);
		Assert.Contains("\r\nBcc: eve@example.com\r\n", message);
		Assert.Contains("Content-Type: multipart/mixed;", message);
		Assert.Contains("Content-Type: multipart/alternative;", message);
		Assert.Contains("Content-Type: multipart/related; type=text/html;", message);
		Assert.Contains("Content-Type: text/plain; charset=", message);
		// 14 is the length of <img src="cid: (four for <img, one space, four for src=, one quote,
		// four for cid:). The content ID runs from there to the next quote and must name the part
		// that holds the picture's bytes.
		int cid = message.IndexOf("<img src=\"cid:") + 14;
		string id = message.Substring(cid, message.IndexOf('"', cid) - cid);
		Assert.Contains("Content-ID: <" + id + ">\r\n\r\nR0lGODlhAA==\r\n", message);
	}

	[Fact]
	public void SendIsRefusedWithoutALicenceAndRunsTheSessionBehindIt()
	{
		// The peer answers each command with the next reply in turn: greeting, EHLO, the two AUTH
		// LOGIN prompts, the authentication result, MAIL FROM, three RCPT TO, DATA, the end of
		// data and QUIT. One reply too few or too many would shift every later answer.
		using (ScriptedPeer peer = new ScriptedPeer("220 peer ready", "250-peer\r\n250 AUTH LOGIN", "334 VXNlcm5hbWU6", "334 UGFzc3dvcmQ6",
			"235 ok", "250 sender ok", "250 to ok", "250 cc ok", "250 bcc ok", "354 go on", "250 queued", "221 bye"))
		{
			Mail mail = new Mail();
			mail.From = "Ann <ann@example.com>";
			mail.Tos.Add("bob@example.com");
			mail.Ccs.Add("Cy <cy@example.com>");
			mail.Bccs.Add("eve@example.com");
			mail.Subject = "Hello";
			mail.TextBody = "Hello Bob\r\n";
			mail.Server = peer.Server;
			Assert.Equal(LicenceRefused, Assert.Throws<MailMillException>(() => mail.Send()).Message);

			// Runs the SMTP session that Send would run, with "ann" and "secret" as credentials.
			Behind.Send(mail, "ann", "secret");
			string received = peer.Received;
			Assert.StartsWith("EHLO ", received);
			// The user name and password go out base64-encoded on lines of their own. MAIL FROM
			// and every RCPT TO carry only the bare address, with the display name dropped, and
			// the receivers come in the order To, Cc, Bcc.
			Assert.Contains("\r\nAUTH LOGIN\r\nYW5u\r\nc2VjcmV0\r\nMAIL FROM: <ann@example.com>\r\nRCPT TO: <bob@example.com>\r\nRCPT TO: <cy@example.com>\r\nRCPT TO: <eve@example.com>\r\nDATA\r\n", received);
			Assert.Contains("\r\nTo: bob@example.com\r\n", received);
			// The Bcc receiver still gets its RCPT TO above, but no Bcc header goes out in the
			// data.
			Assert.DoesNotContain("Bcc:", received);
			// The body's own CRLF is followed by the terminating CRLF.CRLF and then QUIT.
			Assert.EndsWith("Hello Bob\r\n\r\n.\r\nQUIT\r\n", received);
		}
	}

	[Fact]
	public void SetLicenseRefusesAKeyAndClearsOnEmptyArguments()
	{
		Mail mail = new Mail();
		// Any key is refused as invalid, since Load never succeeds.
		Assert.Equal("The license key is not valid.", Assert.Throws<MailMillException>(() => mail.SetLicense("ann@example.com", "ABCD-1234")).Message);
		// Empty and null arguments clear the licence instead of checking it, so neither throws.
		// Save afterwards is still refused.
		mail.SetLicense("", "");
		mail.SetLicense(null, null);
		Assert.Equal(LicenceRefused, Assert.Throws<MailMillException>(() => mail.Save(Path.Combine(Behind.TempDir(), "x.eml"))).Message);
	}

	[Fact]
	public void SMimeIsRefusedWithoutTheLicenceOption()
	{
		Mail mail = new Mail();
		string refused = "This feature is not available without a license that enables it.";
		// Switching signing or encryption on needs a licence option that GetOption never grants.
		// Switching them off is allowed and leaves both off.
		Assert.Equal(refused, Assert.Throws<MailMillException>(() => mail.SignMode = MM_SIGN_MODE.mmSignClear).Message);
		Assert.Equal(refused, Assert.Throws<MailMillException>(() => mail.Encrypt = true).Message);
		mail.SignMode = MM_SIGN_MODE.mmSignNo;
		mail.Encrypt = false;
		Assert.Equal(MM_SIGN_MODE.mmSignNo, mail.SignMode);
		Assert.False(mail.Encrypt);
	}

	// Behind the licence option: cat signs, though its certificate has no key usage of its own (its
	// CA's emailProtection counts), and bob's certificate in the address book encrypts.
	[Fact]
	public void SMimeSignsAndEncryptsBehindTheLicenceOption()
	{
		// Mono keeps the current user's stores under $XDG_CONFIG_HOME/.mono; no other test opens one.
		string config = Behind.TempDir();
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
		string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "smime");
		X509Certificate2 bob = new X509Certificate2(Path.Combine(data, "bob.p12"), "test");
		// Only the public certificate goes into the address book, so the store cannot decrypt;
		// decryption at 584 uses the bob object loaded with its key.
		File.WriteAllBytes(Path.Combine(config, "bob.cer"), bob.Export(X509ContentType.Cert));
		// certmgr -add -c adds a certificate, and -p gives the PKCS#12 password. My gets the
		// signer with its key, AddressBook the receiver and Trust the CA.
		Certmgr("-add -c -p test My " + Path.Combine(data, "cat.p12"));
		Certmgr("-add -c AddressBook " + Path.Combine(config, "bob.cer"));
		Certmgr("-add -c Trust " + Path.Combine(data, "ca.crt"));
		// X509Certificate2.Verify reads trusted roots from files named by the subject hash.
		string trust = Path.Combine(config, ".mono", "new-certs", "Trust");
		Directory.CreateDirectory(trust);
		File.Copy(Path.Combine(data, "ca.crt"), Path.Combine(trust, "0a223228.0"));

		Mail mail = new Mail();
		mail.From = "cat@example.org";
		mail.Tos.Add("bob@example.org");
		mail.TextBody = "Signed and sealed\r\n";
		// Sets the field behind SignMode directly, because the public setter throws without the
		// licence option.
		typeof(Mail).GetField("m_eSignMode", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mail, MM_SIGN_MODE.mmSignClear);
		MimeBuffer signed = new MimeBuffer();
		Behind.Call(mail, "WriteSignedRoot", signed);
		string text = Behind.Text(signed);
		Assert.StartsWith("Content-Type: multipart/signed;", text);
		// The boundary is read from the header. Splitting on CRLF-- plus the boundary leaves the
		// signed content in parts[1] and the signature part in parts[2].
		string boundary = Regex.Match(text, "boundary=\"([^\"]+)\"").Groups[1].Value;
		string[] parts = text.Split(new string[] { "\r\n--" + boundary }, StringSplitOptions.None);
		// Substring(2) drops the CRLF that ends the boundary line, so these Latin-1 bytes are
		// exactly what was signed. true marks the signature as detached.
		SignedCms signature = new SignedCms(new ContentInfo(Encoding.GetEncoding("iso-8859-1").GetBytes(parts[1].Substring(2))), true);
		// The base64 starts after the part's blank line. The leading CRLFs kept by Substring are
		// whitespace that FromBase64String skips.
		signature.Decode(Convert.FromBase64String(parts[2].Substring(parts[2].IndexOf("\r\n\r\n"))));
		// true checks the signature alone, not the certificate chain.
		signature.CheckSignature(true);
		Assert.Contains("cat@example.org", signature.SignerInfos[0].Certificate.Subject);

		MimeBuffer encrypted = new MimeBuffer();
		Behind.Call(mail, "WriteEncryptedPart", encrypted, signed);
		text = Behind.Text(encrypted);
		Assert.Contains("smime-type=enveloped-data", text);
		EnvelopedCms envelope = new EnvelopedCms();
		envelope.Decode(Convert.FromBase64String(text.Substring(text.IndexOf("\r\n\r\n"))));
		envelope.Decrypt(new X509Certificate2Collection(bob));
		// The decrypted content equals the signed buffer byte for byte, so the whole signed entity
		// is what gets encrypted.
		Assert.Equal(signed.ToArray(), envelope.ContentInfo.Content);

		// bob's address holds "ob@example.org", yet his certificate is not ob's.
		Mail toOb = new Mail();
		toOb.From = "cat@example.org";
		toOb.Tos.Add("ob@example.org");
		// No certificate for the receiver ends in a MailMillException naming that address, not in
		// an unencrypted message.
		Assert.Equal("No valid certificate was found for the receiver ob@example.org.",
			Assert.Throws<MailMillException>(() => Behind.Call(toOb, "WriteEncryptedPart", new MimeBuffer(), signed)).Message);
	}

	private static void Certmgr(string arguments)
	{
		// Mono's certmgr tool, run directly, with its output captured.
		ProcessStartInfo start = new ProcessStartInfo("certmgr", arguments);
		start.UseShellExecute = false;
		start.RedirectStandardOutput = true;
		using (Process process = Process.Start(start))
		{
			// Standard output is read to the end before waiting, so a full pipe cannot stall the
			// tool. Exit code 0 is taken as success.
			process.StandardOutput.ReadToEnd();
			process.WaitForExit();
			Assert.Equal(0, process.ExitCode);
		}
	}
}
