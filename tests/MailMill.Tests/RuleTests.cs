/*
 * Checks the building blocks one at a time: header-field and transfer-encoding choices in Tools,
 * the base64, quoted-printable and boundary output of MimeBuffer, address parsing and building,
 * MailHeaders and EmailArray, attachment header lines, the HTML mark and meta scanner, the shape
 * BuildMessage gives to bodies, and SmtpClient against a ScriptedPeer. Small helpers turn each
 * call into a string or array that one assertion can compare.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MailMill;
using MailMill.HtmlParsing;
using Xunit;

// The rules, branches and error paths that the jobs rest on, one test a part.
public class RuleTests
{
	/// <summary>
	/// Latin-1 maps each char up to U+00FF to one byte of the same value, so test strings turn
	/// directly into the bytes under test.
	/// </summary>
	private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

	/// <summary>
	/// Returns the transfer-encoding name that Tools chooses for the Latin-1 bytes of the string.
	/// </summary>
	private static string Encoded(string data)
	{
		byte[] ab = Latin1.GetBytes(data);
		return Tools.GetOptimizedEncoding(ab, ab.Length);
	}

	[Fact]
	public void ToolsEncodeHeaderFieldsAndChooseTheTransferEncoding()
	{
		// The flag starts true to show that plain input resets it. ASCII text, tab included, comes
		// back unchanged.
		bool encoded = true;
		Assert.Equal("Plain text\tok", Encoding.ASCII.GetString(Tools.EncodeHeaderField("Plain text\tok", "iso-8859-1", ref encoded)));
		Assert.False(encoded);
		// Non-ASCII text becomes an RFC 2047 Q-word: Ç is =C7, a space is _, and ?, = and _ are
		// escaped as =3F, =3D and =5F.
		Assert.Equal("=?iso-8859-1?Q?=C7a_va=3F_a=3Db=5Fc?=", Encoding.ASCII.GetString(Tools.EncodeHeaderField("\u00c7a va? a=b_c", "iso-8859-1", ref encoded)));
		Assert.True(encoded);

		// Worked cases. ASCII lines give 7bit, one é among ASCII gives quoted-printable, and a
		// control character gives base64. A 999-character line is too long for 7bit while 998
		// still fits. A line starting with "." needs quoted-printable. Text made only of 8-bit
		// bytes gives base64.
		Assert.Equal("7bit", Encoded("plain words\r\nand more\r\n"));
		Assert.Equal("quoted-printable", Encoded("caf\u00e9 au lait\r\n"));
		Assert.Equal("base64", Encoded("bell\u0007\r\n"));
		Assert.Equal("quoted-printable", Encoded(new string('a', 999) + "\r\n"));
		Assert.Equal("7bit", Encoded(new string('a', 998) + "\r\n"));
		Assert.Equal("quoted-printable", Encoded("line\r\n.hidden\r\n"));
		Assert.Equal("base64", Encoded("\u00e9\u00e9\u00e9\u00e9\u00e9\u00e9"));
	}

	/// <summary>
	/// Runs one writer on a fresh MimeBuffer and returns what it wrote as text.
	/// </summary>
	private static string Written(Action<MimeBuffer> write)
	{
		MimeBuffer mb = new MimeBuffer();
		write(mb);
		return Behind.Text(mb);
	}

	[Fact]
	public void MimeBufferEncodesBase64QuotedPrintableAndBoundaries()
	{
		byte[] data = new byte[150];
		string base64 = Written(mb => mb.EncodeData(data, data.Length, "base64"));
		string[] lines = base64.Split(new string[] { "\r\n" }, StringSplitOptions.None);
		// 150 bytes give 200 base64 characters in lines of 72, so 72 + 72 + 56. The final CRLF
		// leaves an empty last element after the split.
		Assert.Equal(new int[] { 72, 72, 56, 0 }, Array.ConvertAll(lines, l => l.Length));
		Assert.Equal(data, Convert.FromBase64String(base64));

		byte[] text = Latin1.GetBytes("a=b\u00e9\r\n.x \r\nt\t\r\n" + new string('q', 80) + " ");
		// Worked line: = becomes =3D and é becomes =E9. A leading dot becomes =2E. A space or tab
		// before a line break becomes =20 or =09. 80 q's break softly after 73 with a trailing =,
		// and the space at the very end of the data becomes =20.
		Assert.Equal("a=3Db=E9\r\n=2Ex=20\r\nt=09\r\n" + new string('q', 73) + "=\r\n" + new string('q', 7) + "=20",
			Written(mb => mb.EncodeData(text, text.Length, "quoted-printable")));

		// The boundary is the id wrapped in ==. The boundary parameter is folded onto a tab line,
		// and the closing delimiter ends in --.
		Assert.Equal("Content-Type: multipart/mixed;\r\n\tboundary=\"==id==\"\r\n\r\n--==id==\r\n\r\n--==id==--\r\n",
			Written(mb => { mb.BeginMultiPart("multipart/mixed", "id"); mb.BeginSubPart("id"); mb.EndMultiPart("id"); }));
		// With false, the header stops right after the boundary parameter, with no line break or
		// blank line.
		Assert.Equal("Content-Type: multipart/signed;\r\n\tboundary=\"==id==\"", Written(mb => mb.BeginMultiPart("multipart/signed", "id", false)));
	}

	/// <summary>
	/// Returns the address and display name, or null when the string is refused.
	/// </summary>
	private static string[] Parsed(string address)
	{
		string email = string.Empty, name = string.Empty;
		return EmailAddressUtility.IsValidEmailAddress(address, ref email, ref name) ? new string[] { email, name } : null;
	}

	[Fact]
	public void EmailAddressesAreParsedEncodedAndBuilt()
	{
		// A bare address has an empty name. Runs of spaces in an unquoted name collapse to one. A
		// quoted name keeps its comma and loses the backslashes before inner quotes. A bracketed
		// IP domain is accepted.
		Assert.Equal(new string[] { "ann@example.com", "" }, Parsed("ann@example.com"));
		Assert.Equal(new string[] { "ann@example.com", "Ann Lee" }, Parsed("Ann  Lee <ann@example.com>"));
		Assert.Equal(new string[] { "ann@example.com", "Lee, Ann \"AL\"" }, Parsed("\"Lee, Ann \\\"AL\\\"\" <ann@example.com>"));
		Assert.Equal(new string[] { "ann@[127.0.0.1]", "" }, Parsed("ann@[127.0.0.1]"));
		// Refused: text after the address or after the closing angle bracket, and an unclosed
		// quote, bracket or angle bracket.
		Assert.Null(Parsed("ann@example.com extra"));
		Assert.Null(Parsed("Ann <ann@example.com> extra"));
		Assert.Null(Parsed("\"Ann <ann@example.com>"));
		Assert.Null(Parsed("ann@[127.0.0.1"));
		Assert.Null(Parsed("Ann <ann@example.com"));

		// An ASCII name is quoted, a non-ASCII name becomes an unquoted Q-word, a bare address is
		// returned as it is, and an invalid address gives null.
		Assert.Equal("\"Ann Lee\" <ann@example.com>", Latin1.GetString(EmailAddressUtility.EncodeEmailAddress("Ann Lee <ann@example.com>", "iso-8859-1")));
		Assert.Equal("=?iso-8859-1?Q?Zo=EB?= <zoe@example.com>", Latin1.GetString(EmailAddressUtility.EncodeEmailAddress("Zo\u00eb <zoe@example.com>", "iso-8859-1")));
		Assert.Equal("ann@example.com", Latin1.GetString(EmailAddressUtility.EncodeEmailAddress("ann@example.com", "iso-8859-1")));
		Assert.Null(EmailAddressUtility.EncodeEmailAddress("ann", "iso-8859-1"));

		string built = string.Empty;
		// The name is trimmed, the control character is dropped, and inner quotes are escaped
		// before the whole name is quoted. An empty name leaves the bare address, and an invalid
		// address returns false.
		Assert.True(EmailAddressUtility.BuildEmailAddress(ref built, " A\u001bnn \"X\" ", "ann@example.com"));
		Assert.Equal("\"Ann \\\"X\\\"\" <ann@example.com>", built);
		Assert.True(EmailAddressUtility.BuildEmailAddress(ref built, "", "ann@example.com"));
		Assert.Equal("ann@example.com", built);
		Assert.False(EmailAddressUtility.BuildEmailAddress(ref built, "Ann", "ann@"));
	}

	[Fact]
	public void MailHeadersLookUpReplaceRemoveAndValidate()
	{
		Mail mail = new Mail();
		MailHeaders headers = mail.Headers;
		mail.Subject = "Hello";
		// Header names are matched without regard to case. Setting a header to null removes it, so
		// the count drops by one.
		Assert.Equal("Hello", headers["SUBJECT"]);
		int count = headers.Count;
		headers["subject"] = null;
		Assert.Null(headers["Subject"]);
		Assert.Equal(count - 1, headers.Count);

		// A string set on To is parsed into the Tos list, and the header's value is then that same
		// list object. A value that is neither a string nor a list is refused.
		headers["to"] = "bob@example.com,Cy <cy@example.com>";
		Assert.Equal(2, mail.Tos.Count);
		Assert.Same(mail.Tos, headers["To"]);
		Assert.StartsWith("Invalid header value.", Assert.Throws<ArgumentException>(() => headers["To"] = 42).Message);

		// X-Priority must be numeric, Date must parse as a date, and From must hold a valid
		// address. Add refuses anything but a DictionaryEntry, and a refused From leaves no From
		// header.
		Assert.StartsWith("The priority must be a number.", Assert.Throws<ArgumentException>(() => headers["X-Priority"] = "high").Message);
		Assert.StartsWith("The Date header is not a valid date.", Assert.Throws<ArgumentException>(() => headers["Date"] = "someday").Message);
		Assert.StartsWith("Invalid email address: nobody", Assert.Throws<ArgumentException>(() => headers.Add("From", "nobody")).Message);
		Assert.StartsWith("A header must be a DictionaryEntry.", Assert.Throws<ArgumentException>(() => headers.Add((object)"From: ann@example.com")).Message);
		Assert.Null(headers["From"]);

		// A header added with a null value can still be set later by the same name in another
		// case.
		headers.Add("X-Note", null);
		headers["X-Note"] = "set";
		Assert.Equal("set", headers["x-note"]);
	}

	[Fact]
	public void EmailArrayJoinsAndClearsOnABadEntry()
	{
		EmailArray addresses = new EmailArray();
		addresses.Add("ann@example.com");
		addresses.Add("Bob <bob@example.com>");
		// The list joins its entries with a comma and a space.
		Assert.Equal("ann@example.com, Bob <bob@example.com>", addresses.Value);
		addresses.Value = "cy@example.com, Dee <dee@example.com>";
		Assert.Equal("cy@example.com, Dee <dee@example.com>", addresses.Value);

		// The empty entry between the commas raises nothing and "bad" is refused. The list is then
		// left empty, without the earlier cy entry.
		Assert.Equal("Invalid email address: bad", Assert.Throws<MailMillException>(() => addresses.Value = "cy@example.com,,bad").Message);
		Assert.Empty(addresses);
		// Adding anything but a non-empty string is refused with an ArgumentException.
		Assert.StartsWith("An email address must be a non-empty string.", Assert.Throws<ArgumentException>(() => addresses.Add((object)42)).Message);
	}

	private static string Headers(string name, string type, string charset)
	{
		MailAttachment attachment = new MailAttachment();
		attachment.Name = name;
		attachment.Type = type;
		// The Content-Type line followed by the Content-Disposition line for an attachment with
		// the given name and type.
		return Latin1.GetString(attachment.GetContentTypeValue(charset)) + Latin1.GetString(attachment.GetContentDispositionValue(charset));
	}

	[Fact]
	public void MailAttachmentWritesTypeAndDispositionLines()
	{
		// A plain name stays unquoted and a name with a space is quoted. application/pdf gets no
		// charset, while text/plain does. A non-ASCII name becomes a quoted Q-word on a folded,
		// tab-indented line in both headers.
		Assert.Equal("Content-Type: application/pdf; name=report.pdf\r\nContent-Disposition: attachment; filename=report.pdf\r\n",
			Headers("report.pdf", "application/pdf", "utf-8"));
		Assert.Equal("Content-Type: application/pdf; name=\"my report.pdf\"\r\nContent-Disposition: attachment; filename=\"my report.pdf\"\r\n",
			Headers("my report.pdf", "application/pdf", "utf-8"));
		Assert.Equal("Content-Type: text/plain; charset=iso-8859-1;\r\n\tname=\"=?iso-8859-1?Q?r=E9sum=E9.txt?=\"\r\n" +
			"Content-Disposition: attachment;\r\n\tfilename=\"=?iso-8859-1?Q?r=E9sum=E9.txt?=\"\r\n",
			Headers("r\u00e9sum\u00e9.txt", "text/plain", "iso-8859-1"));
	}

	private static string[] Marks(string html)
	{
		HtmlDocument doc = new HtmlDocument(html);
		HtmlMark hm = new HtmlMark();
		ArrayList marks = new ArrayList();
		while (doc.GetNextMark(ref hm))
		{
			// Each mark is collected through its string conversion, which gives the mark's full
			// text.
			marks.Add((string)hm);
		}
		return (string[])marks.ToArray(typeof(string));
	}

	[Fact]
	public void HtmlDocumentFindsMarksAttributesAndMeta()
	{
		HtmlMark hm = new HtmlMark();
		Assert.True(new HtmlDocument("<img src=\"a b.gif\" alt = x hidden>").GetNextMark(ref hm));
		Assert.Equal("img", hm.TagName);
		HtmlAttribute attr = new HtmlAttribute();
		string[] found = new string[6];
		// Each pass fills a name and value pair, so i steps by 2. The quoted value loses its
		// quotes, spaces around = are allowed, and a bare attribute has an empty value.
		for (int i = 0; i < 6 && hm.GetNextAttribute(ref attr); i += 2)
		{
			found[i] = attr.Name;
			found[i + 1] = attr.UnquotedValue;
		}
		Assert.Equal(new string[] { "src", "a b.gif", "alt", "x", "hidden", "" }, found);
		Assert.False(hm.GetNextAttribute(ref attr));

		// Inside script, a "<b>" in a string is not a mark. A lone "<" with a space after it, or
		// at the end, is not one either. A comment holding "<b>" is one mark, and an unclosed
		// comment runs to the end.
		Assert.Equal(new string[] { "<script>", "</script>", "<i>", "</i>" }, Marks("<script>var s = \"<b>\";</script><i>x</i>"));
		Assert.Equal(new string[] { "<!--a<b>-->", "<i>" }, Marks("1 < 2 <!--a<b>--><i> <"));
		Assert.Equal(new string[] { "<!-- open" }, Marks("<!-- open"));
		// The second argument is where the mark starts, here index 2 of "ab<b>".
		Assert.Equal("<b>", (string)new HtmlMark("ab<b>", 2));

		HtmlDocument page = new HtmlDocument("<head><meta name=x content=y><META HTTP-EQUIV='content-type' content=\"text/html; charset=koi8-r\"></head>");
		// Attribute names and values are matched without regard to case, and single quotes are
		// accepted. With no matching meta the result is an empty string.
		Assert.Equal("text/html; charset=koi8-r", page.GetMetaContent("http-equiv", "Content-Type"));
		Assert.Equal("", page.GetMetaContent("http-equiv", "Refresh"));
	}

	[Fact]
	public void BuildMessageWritesHeadersAndTheShapeOfTheBodies()
	{
		Mail mail = Behind.NewMail();
		mail.Headers["Date"] = new DateTime(2026, 3, 5, 14, 7, 9);
		mail.Priority = 0;
		mail.TextBody = "Text\r\n";
		string sent = Behind.BuildMessage(mail, false);
		// The Date header is written with weekday, day, month, year, time and a numeric zone
		// offset.
		Assert.Matches(new Regex("\r\nDate: Thu, 05 Mar 2026 14:07:09 [+-][0-9]{4}\r\n"), sent);
		Assert.Contains("\r\nUser-Agent: MailMill Standard/", sent);
		// Priority 0 writes no X-Priority, and a text-only body is a single text/plain part.
		Assert.DoesNotContain("X-Priority", sent);
		Assert.Contains("\r\nContent-Type: text/plain; charset=", sent);
		Assert.DoesNotContain("multipart", sent);

		// HTML alone is a single text/html part. Text and HTML together give
		// multipart/alternative, with the plain text first.
		mail.TextBody = null;
		mail.HtmlBody = "<p>Html</p>";
		sent = Behind.BuildMessage(mail, false);
		Assert.Contains("\r\nContent-Type: text/html; charset=", sent);
		Assert.DoesNotContain("multipart", sent);

		mail.TextBody = "Text\r\n";
		sent = Behind.BuildMessage(mail, false);
		int alternative = sent.IndexOf("Content-Type: multipart/alternative;");
		Assert.True(alternative > 0);
		Assert.True(sent.IndexOf("text/plain", alternative) < sent.IndexOf("text/html", alternative));
	}

	/// <summary>
	/// Connects a new client to the peer, which reads the greeting and sends EHLO.
	/// </summary>
	private static SmtpClient Connected(ScriptedPeer peer)
	{
		SmtpClient client = new SmtpClient();
		client.Connect(peer.Server);
		return client;
	}

	[Fact]
	public void SmtpClientReadsTheGreetingAndExtensions()
	{
		// A multi-line greeting is accepted. AUTH LOGIN NTLM and DSN in the EHLO reply set the
		// matching flags.
		using (ScriptedPeer peer = new ScriptedPeer("220-peer\r\n220 ready", "250-peer\r\n250-AUTH LOGIN NTLM\r\n250 DSN", "221 bye"))
		{
			SmtpClient client = Connected(peer);
			Assert.True(client.Esmtp && client.Login && client.Ntlm && client.Dsn);
			client.Close();
		}
		// The AUTH=LOGIN form also sets Login, and the flags for extensions not listed stay false.
		using (ScriptedPeer peer = new ScriptedPeer("220 ready", "250-peer\r\n250 AUTH=LOGIN", "221 bye"))
		{
			SmtpClient client = Connected(peer);
			Assert.True(client.Login);
			Assert.False(client.Ntlm || client.Dsn);
			client.Close();
		}
		// A 502 to EHLO falls back to HELO, and Esmtp stays false.
		using (ScriptedPeer peer = new ScriptedPeer("220 ready", "502 no EHLO", "250 hello", "221 bye"))
		{
			SmtpClient client = Connected(peer);
			Assert.False(client.Esmtp);
			client.Close();
			Assert.Matches(new Regex("^EHLO .*\r\nHELO .*\r\nQUIT\r\n$"), peer.Received);
		}
		// If HELO is refused as well, the exception carries the server's reply line.
		using (ScriptedPeer peer = new ScriptedPeer("220 ready", "502 no EHLO", "501 no HELO"))
		{
			Assert.Equal("The SMTP server refused HELO: 501 no HELO\r\n", Assert.Throws<MailMillException>(() => Connected(peer)).Message);
		}
		using (ScriptedPeer peer = new ScriptedPeer("554 go away"))
		{
			Assert.Equal("The SMTP server refused the connection: 554 go away\r\n", Assert.Throws<MailMillException>(() => Connected(peer)).Message);
		}
		// Bare reply codes without text are accepted.
		using (ScriptedPeer peer = new ScriptedPeer("220", "250", "221"))
		{
			Connected(peer).Close();
		}
		// The peer closes the connection in the middle of its greeting.
		using (ScriptedPeer peer = new ScriptedPeer("220-peer"))
		{
			// Runs on a task with a 10-second bound, so a hang fails the test instead of blocking.
			// The message carries the partial greeting.
			Task<Exception> connect = Task.Run(() => Record.Exception(() => Connected(peer)));
			Assert.True(connect.Wait(10000));
			Assert.Equal("The SMTP server refused the connection: 220-peer\r\n", connect.Result.Message);
		}
	}

	[Fact]
	public void SmtpClientRaisesTheServersRefusals()
	{
		using (ScriptedPeer peer = new ScriptedPeer("220 ready", "250 peer", "334 VXNlcm5hbWU6", "334 UGFzc3dvcmQ6", "535 bad credentials",
			"550 no sender", "550 no such user", "554 no data", "221 bye"))
		{
			// The EHLO reply lists no AUTH, yet AuthLogin still sends AUTH LOGIN. Each refusal
			// becomes a MailMillException holding the reply.
			SmtpClient client = Connected(peer);
			Assert.Equal("SMTP authentication failed: 535 bad credentials\r\n", Assert.Throws<MailMillException>(() => client.AuthLogin("ann", "wrong")).Message);
			Assert.Equal("The SMTP server refused the sender: 550 no sender\r\n", Assert.Throws<MailMillException>(() => client.MailFrom("ann@example.com\r\nRSET")).Message);
			Assert.Equal("The SMTP server refused the receiver: 550 no such user\r\n", Assert.Throws<MailMillException>(() => client.RcptTo("nobody@example.com")).Message);
			Assert.Equal("The SMTP server refused DATA: 554 no data\r\n", Assert.Throws<MailMillException>(() => client.Data(new byte[1], 1)).Message);
			client.Close();
			// The CRLF inside the sender address is removed, so a single MAIL FROM line goes out,
			// with RSET joined to the address.
			Assert.Contains("\r\nAUTH LOGIN\r\nYW5u\r\nd3Jvbmc=\r\nMAIL FROM: <ann@example.comRSET>\r\n", peer.Received);
		}
	}

	[Fact]
	public void SmtpClientSendsLargeDataWhole()
	{
		StringBuilder sb = new StringBuilder();
		while (sb.Length < 40000)
		{
			// Each line is numbered by the current length and none starts with a dot, so the data
			// must arrive unchanged.
			sb.AppendFormat("line {0:D5} of the message body\r\n", sb.Length);
		}
		byte[] data = Encoding.ASCII.GetBytes(sb.ToString());
		using (ScriptedPeer peer = new ScriptedPeer("220 ready", "250 peer", "354 go on", "250 queued", "221 bye"))
		{
			SmtpClient client = Connected(peer);
			client.Data(data, data.Length);
			client.Close();
			// After the EHLO line, the peer must see DATA, the whole 40000-odd bytes, CRLF.CRLF
			// and QUIT.
			Assert.Equal("DATA\r\n" + sb + "\r\n.\r\nQUIT\r\n", peer.Received.Substring(peer.Received.IndexOf("\r\n") + 2));
		}
	}
}
