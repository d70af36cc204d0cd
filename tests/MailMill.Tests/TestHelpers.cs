using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MailMill;

// Reaches what lies behind the licence check: Mail's private members through reflection.
internal static class Behind
{
	internal static object Call(Mail mail, string name, params object[] args)
	{
		try
		{
			return typeof(Mail).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mail, args);
		}
		catch (TargetInvocationException x)
		{
			throw x.InnerException;
		}
	}

	// A mail from ann@example.com to bob@example.com.
	internal static Mail NewMail()
	{
		Mail mail = new Mail();
		mail.From = "ann@example.com";
		mail.Tos.Add("bob@example.com");
		return mail;
	}

	// The message that Save (saveAll) or Send writes.
	internal static string BuildMessage(Mail mail, bool saveAll)
	{
		MimeBuffer mb = new MimeBuffer();
		Call(mail, "BuildMessage", mb, saveAll);
		return Text(mb);
	}

	// A buffer's bytes, one char each.
	internal static string Text(MimeBuffer mb)
	{
		return Encoding.GetEncoding("iso-8859-1").GetString(mb.ToArray());
	}

	// The SMTP session that Send runs once the licence check has passed.
	internal static void Send(Mail mail, string login, string password)
	{
		string sender = (string)Call(mail, "GetSender");
		object[] args = { new EmailArray() };
		int count = (int)Call(mail, "GetReceivers", args);
		EmailArray receivers = (EmailArray)args[0];
		MimeBuffer mb = new MimeBuffer();
		Call(mail, "BuildMessage", mb, false);

		SmtpClient client = new SmtpClient();
		client.Connect(mail.Server);
		client.AuthLogin(login, password);
		client.MailFrom(sender);
		for (int i = 0; i < count; i++)
		{
			client.RcptTo(receivers[i].ToString());
		}
		client.Data(mb.GetBuffer(), mb.Length);
		client.Close();
	}

	internal static string TempDir()
	{
		string dir = Path.Combine(Path.GetTempPath(), "mailmill-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}
}

// A peer on 127.0.0.1 that answers the greeting and then each line it reads with the next reply
// of its script; after a 354 reply it takes data up to the line "." and answers that.
internal sealed class ScriptedPeer : IDisposable
{
	private readonly TcpListener m_oListener = new TcpListener(IPAddress.Loopback, 0);
	private readonly Thread m_oThread;
	private readonly Queue<string> m_aReplies;
	private readonly StringBuilder m_sbReceived = new StringBuilder();

	internal ScriptedPeer(params string[] replies)
	{
		m_aReplies = new Queue<string>(replies);
		m_oListener.Start();
		m_oThread = new Thread(Run);
		m_oThread.IsBackground = true;
		m_oThread.Start();
	}

	internal string Server
	{
		get { return "127.0.0.1:" + ((IPEndPoint)m_oListener.LocalEndpoint).Port; }
	}

	// All that the peer read, once the session has ended.
	internal string Received
	{
		get { m_oThread.Join(10000); return m_sbReceived.ToString(); }
	}

	private void Run()
	{
		try
		{
			using (TcpClient client = m_oListener.AcceptTcpClient())
			{
				NetworkStream stream = client.GetStream();
				StreamReader reader = new StreamReader(stream, Encoding.ASCII);
				bool data = false;
				Reply(stream, ref data);
				string line;
				while (m_aReplies.Count > 0 && (line = reader.ReadLine()) != null)
				{
					m_sbReceived.Append(line).Append("\r\n");
					if (!data || line == ".")
					{
						data = false;
						Reply(stream, ref data);
					}
				}
			}
		}
		catch (SocketException)
		{
		}
		catch (ObjectDisposedException)
		{
		}
	}

	private void Reply(NetworkStream stream, ref bool data)
	{
		string reply = m_aReplies.Dequeue();
		data = reply.StartsWith("354");
		byte[] ab = Encoding.ASCII.GetBytes(reply + "\r\n");
		stream.Write(ab, 0, ab.Length);
	}

	public void Dispose()
	{
		m_oListener.Stop();
	}
}
