/*
 * Checks behaviour that once went wrong along the jobs, each time through the built message or a
 * public Mail call. One test covers when a text body needs quoted-printable, one checks that an
 * image placed right after an HTML comment is still embedded, and one loads an HTML page over HTTP
 * from a one-shot local server and decodes it by its meta charset.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MailMill;
using Xunit;

// Faults found by following the jobs, each seen through the message that BuildMessage writes or
// through Mail as a caller uses it.
public class MendedFaultTests
{
	[Fact]
	public void OnlyWhitespaceBeforeALineBreakAsksForQuotedPrintable()
	{
		Mail mail = Behind.NewMail();
		// Only a space or tab right before a line break asks for quoted-printable. A letter there,
		// as in "go a", keeps 7bit, while "trailing " turns its last space into =20.
		mail.TextBody = "go a\r\n";
		Assert.Contains("Content-Transfer-Encoding: 7bit\r\n\r\ngo a\r\n", Behind.BuildMessage(mail, false));
		mail.TextBody = "trailing \r\n";
		Assert.Contains("Content-Transfer-Encoding: quoted-printable\r\n\r\ntrailing=20\r\n", Behind.BuildMessage(mail, false));
	}

	[Fact]
	public void AnImageRightAfterACommentIsEmbedded()
	{
		string dir = Behind.TempDir();
		File.WriteAllBytes(Path.Combine(dir, "pic.gif"), new byte[] { 71, 73, 70, 0 });
		Mail mail = Behind.NewMail();
		// The link's href is not a file and stays as written. The img right after the comment must
		// still become a cid reference inside a multipart/related body.
		mail.HtmlBody = "<a href=\"#end\">end</a><!--c--><img src=\"pic.gif\">";
		mail.HtmlBaseLocation = dir;
		string message = Behind.BuildMessage(mail, false);
		Assert.Contains("<a href=\"#end\">end</a><!--c--><img src=\"cid:", message);
		Assert.Contains("Content-Type: multipart/related;", message);
	}

	[Fact]
	public void LoadHtmlBodyReadsAPageFromAUrl()
	{
		byte[] page = Encoding.GetEncoding("iso-8859-1").GetBytes(
			"<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\"></head><body>Gr\u00fc\u00dfe</body></html>");
		// Port 0 lets the system pick a free port, which the URL at 670 reads back from
		// LocalEndpoint.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		Thread server = new Thread(() =>
		{
			using (TcpClient client = listener.AcceptTcpClient())
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				// Reads the request's lines up to the empty line that ends the headers, then sends
				// one HTTP/1.0 response with Content-Length and Connection: close.
				while (reader.ReadLine().Length > 0)
				{
				}
				byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n");
				stream.Write(head, 0, head.Length);
				stream.Write(page, 0, page.Length);
			}
		});
		server.Start();
		try
		{
			Mail mail = new Mail();
			mail.LoadHtmlBody(new Uri("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/page.html"));
			// The page is Latin-1 bytes, so ü and ß survive only if the meta charset was used to
			// decode the download.
			Assert.Contains("<body>Gr\u00fc\u00dfe</body>", mail.HtmlBody);
		}
		finally
		{
			// The join is bounded to 10 seconds so a server thread that never got a request cannot
			// hold the test forever. The listener is stopped in any case.
			server.Join(10000);
			listener.Stop();
		}
	}
}
