using System;
using System.Net;

namespace MailMill
{
	/// <summary>
	/// URL decoding and HTTP download helpers for loading HTML bodies and their embedded files.
	/// </summary>
	internal sealed class HttpUtility
	{
		//==========================================================
		internal static string UrlDecode(string url)
		{
			return WebUtility.UrlDecode(url);
		}

		//==========================================================
		internal static byte[] HttpGetBytes(string url)
		{
			using (HttpStream oHttpStream = new HttpStream(url))
			{
				return StreamHelper.GetBytes(oHttpStream.GetStream());
			}
		}
	}
}
