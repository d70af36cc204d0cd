/*
 * Static helpers that split text on separators while keeping quoted runs together, add and remove
 * backslash escapes, and strip one pair of enclosing quotes.
 */
using System;
using System.Text;
using System.Resources;
using System.Collections;

namespace MailMill
{
	internal sealed class StringUtility
	{
		//==========================================================
		private static string m_sSeparator = " ";
		private static string m_sQuote = "\"";

		//==========================================================
		internal static string[] SplitQ(string text, char[] separator, char[] quote)
		{
			if (separator == null)
			{
				throw new ArgumentNullException();
			}

			return SplitQ(text, new string(separator), new string(quote));
		}

		//==========================================================
		internal static string[] SplitQ(string text, string separator, string quote)
		{
			ArrayList oArrayList = new ArrayList();

			if (separator == null)
			{
				separator = m_sSeparator;
			}

			if (quote == null)
			{
				quote = m_sQuote;
			}

			if ((text == null) || (text.Length == 0))
			{
				// Empty or null text yields one empty piece, not an empty array.
				oArrayList.Add(string.Empty);
			}
			else
			{
				int iLength = text.Length;
				int iBegin = 0;
				for(int i = 0; i < iLength; i++)
				{
					// A quote character skips to its matching closing quote, so separators inside
					// do not split and the quotes stay in the piece. With the defaults, a "b c" d
					// splits into a, "b c" and d.
					if (quote.IndexOf(text[i]) != -1)
					{
						char cQuote = text[i];
						while ((++i < iLength) && (text[i] != cQuote)) ;
					}
					else if (separator.IndexOf(text[i]) != -1)
					{
						// Adjacent separators give empty pieces, but a separator at the very end
						// adds no empty last piece.
						oArrayList.Add(text.Substring(iBegin, i - iBegin));
						iBegin = i + 1;
					}
				}
				if (iBegin < iLength)
				{
					oArrayList.Add(text.Substring(iBegin));
				}
			}

			int index = 0;
			string[] asStrings = new string[oArrayList.Count];
			foreach (string sPiece in oArrayList)
			{
				asStrings[index++] = sPiece;
			}
			return asStrings;
		}

		//==========================================================
		internal static string Unescape(string source, int begin, int count)
		{
			int iEnd = begin + count;
			int i = begin;
			StringBuilder o = new StringBuilder();
			while (i < iEnd)
			{
				// The backslash is dropped and the next character kept, so \" becomes " and \\
				// becomes \; a backslash that is the last character of the range stays.
				if ((source[i] == '\\') && (i + 1 < iEnd))
				{
					i++;
				}
				o.Append(source[i++]);
			}
			return o.ToString();
		}

		//==========================================================
		internal static string Escape(string source, int begin, int count, string escape)
		{
			int iEnd = begin + count;
			int i = begin;
			StringBuilder o = new StringBuilder();
			while (i < iEnd)
			{
				// Backslashes are escaped along with the given characters, so Unescape over the
				// result restores the source.
				if ((source[i] == '\\') || (escape.IndexOf(source[i]) != -1))
				{
					o.Append('\\');
				}
				o.Append(source[i++]);
			}
			return o.ToString();
		}

		//===========================================================================================
		private static bool IsByteToEscape(byte b, byte[] escape)
		{
			foreach (byte bEscape in escape)
			{
				if (bEscape == b)
				{
					return true;
				}
			}
			return false;
		}

		//==========================================================
		internal static string Unquote(string text, string quotes)
		{
			if (text == null)
			{
				throw new ArgumentNullException("text");
			}

			string sQuotes = ((quotes != null) && (quotes.Length > 0)) ? quotes : m_sQuote;
			int iLength = text.Length;
			// Strips the first and last characters only when both are quote characters, not
			// necessarily the same one; text shorter than two characters is returned unchanged.
			if ((iLength < 2) || (sQuotes.IndexOf(text[0]) == -1) || (sQuotes.IndexOf(text[iLength - 1]) == -1))
			{
				return text;
			}
			return text.Substring(1, iLength - 2);
		}
	}
}
