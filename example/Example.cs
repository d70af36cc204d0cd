using System;
using MailMill;

// Usage: Example FROM TO SUBJECT TARGET
// A TARGET with a ':' is the SMTP server (host:port); any other is the file to save the mail in.
class Example
{
	static int Main(string[] args)
	{
		if (args.Length != 4)
		{
			Console.Error.WriteLine("usage: Example FROM TO SUBJECT TARGET");
			return 2;
		}
		try
		{
			Mail mail = new Mail();
			mail.From = args[0];
			mail.Tos.Add(args[1]);
			mail.Subject = args[2];
			mail.TextBody = "Hello from MailMill.\r\n";
			if (args[3].IndexOf(':') != -1)
			{
				mail.Server = args[3];
				mail.Send();
				Console.WriteLine("Sent to {0} through {1}", args[1], args[3]);
			}
			else
			{
				mail.Save(args[3]);
				Console.WriteLine("Saved in {0}", args[3]);
			}
			return 0;
		}
		catch (Exception x) when (x is MailMillException || x is ArgumentException)
		{
			Console.Error.WriteLine(x.Message);
			return 1;
		}
	}
}
