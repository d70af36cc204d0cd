namespace MailMill.HtmlParsing
{
	#region using Directives
	using System;
	#endregion using Directives

	#region class HtmlDocument
	/// <summary>
	/// A class for parsing an Html document into a sequence of <see cref="HtmlMark"/> objects.
	/// </summary>
	internal class HtmlDocument : TextBlock
	{
		#region External Interface
		internal HtmlDocument()
		{
		}

		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <param name="htmlDoc">HTML document string.</param>
		internal HtmlDocument(string htmlDoc)
			: base(htmlDoc)
		{
		}

		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <param name="htmlDoc">HTML document string.</param>
		/// <param name="offset">Start position within string.</param>
		internal HtmlDocument(string htmlDoc, int offset)
			: base(htmlDoc, offset)
		{
		}

		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <param name="htmlDoc">HTML document string.</param>
		/// <param name="offset">Start position within string.</param>
		/// <param name="cch">Block length.</param>
		internal HtmlDocument(string htmlDoc, int offset, int cch)
			: base(htmlDoc, offset, cch)
		{
		}

		/// <summary>
		/// Extracts the next tag/comment from the document.
		/// </summary>
		/// <param name="hm">Receives the extracted mark contents.</param>
		/// <returns>True if found, else false.</returns>
		/// <remarks>
		///		Sets the mark to match the text of the tag/comment (if any).
		///		Text outside of tags or comments is not captured by this class.
		/// <para>
		///		Unclosed tags are ignored, unclosed comments run to the end of the text.
		///		Inside a script block, only the closing script tag is looked for.
		/// </para>
		/// </remarks>
		internal bool GetNextMark(ref HtmlMark hm)
		{
			// Check argument.
			if (hm == null)
			{
				// Silly caller.
				throw new ArgumentNullException();
			}

			// Initialize.
			int ub = hm.IsNull ? Offset : hm.End;
			int cCh = Length;
			int co = -1;

			// If the previous mark was named script, only a closing script tag is looked for, so
			// tags written as strings inside the script body are not reported.
			bool inScript = string.Compare(hm.TagName, "script", true) == 0;

			// The type is reset before any early return, so a false result leaves the mark as
			// HM_UNKNOWN.
			hm.Type = HtmlMark.MarkType.HM_UNKNOWN;

			// Check for empty string.
			if (IsNull || !InBlock(ub))
			{
				// All done.
				return false;
			}

			// Scan for tag start
			while ((ub = Text.IndexOf('<', ub)) != -1)
			{
				// A '<' starts a mark only when a letter or one of ? / | ! % follows it. Any other
				// '<', such as in "a < b", is stepped over. The bounds check keeps IndexOfAny
				// within the string.
				if (ub + 1 < Text.Length
					&& (char.IsLetter(Text, ub + 1)
					// tag char                 end tag        declaration     comment       message
					|| Text.IndexOfAny(new char[] { '?', '/', '|', '!', '%' }, ub + 1, 1) != -1))
				{
					// ub now points at the '<' of the next mark.
					break;
				}
				else
					ub++;
			}

			// Exit if none.
			if (ub == -1)
				return false; // No tag start.

			// Check for comment start.
			if (cCh - ub > 4 && string.Compare(Text, ub, "<!--", 0, 4, false) == 0)
			{
				// Look for comment end (no attribute processing needed).
				if ((co = Text.IndexOf("-->", ub + 4)) == -1)
					// Out of data.
					co = cCh; // Unterminated comment.
				else
				{
					// Bump.
					co += 3;
				}

				hm.SetBlock(Text, ub, co - ub);
				hm.Type = HtmlMark.MarkType.HM_COMMENT;
			}
			else if (inScript)
			{
				// Find the next end tag
				bool found = false;
				// This stops while eight characters still remain, so the Substring below stays in
				// range.
				while (ub < cCh - Constants.TAG_SCRIPT.Length)
				{
					// Check next tag string
					string tag = Text.Substring(ub, Constants.TAG_SCRIPT.Length);

					// do not count opening/closing script tags inside script-- it is a string
					if (string.Compare(tag, Constants.TAG_SCRIPT, true) == 0)
					{
						// Look for tag end
						int te = Text.IndexOf('>', ub);
						// A closing script tag with no '>' counts as not found.
						if (te == -1)
							break;

						// Found end tag
						found = true;
						hm.SetBlock(Text, ub, te - ub + 1);
						hm.Type = HtmlMark.MarkType.HM_TAG;
						break;
					}

					// Every other character in the script body, including opening script tags, is
					// passed over one at a time.
					ub++;
				}

				// When no closing tag exists, the rest of the script yields no marks.
				if (!found)
					// Didn't find end tag
					return false;
			}
			else
			{
				// Look for tag end.
				if ((co = Text.IndexOf('>', ub)) == -1)
					// Tag never closed.
					return false;

				// The block runs from '<' through '>' inclusive. For example, '<' at 10 and '>' at
				// 14 give a length of 5.
				hm.SetBlock(Text, ub, co - ub + 1);
				hm.Type = HtmlMark.MarkType.HM_TAG;
			}

			// Done
			return true;
		}

		/// <summary>
		/// Extracts next HTML tag matching.
		/// </summary>
		/// <param name="hm">Receives the extracted mark contents.</param>
		/// <param name="tagName">Tag-name filter, or null for any tag.</param>
		/// <returns>True if found, else false.</returns>
		/// <remarks>
		///		Sets the mark to match the text of the tag.
		/// </remarks>
		internal bool GetNextTag(ref HtmlMark hm, string tagName)
		{
			// Repeat ...
			while (GetNextMark(ref hm))
			{
				// Check mark type.
				if (hm.Type == HtmlMark.MarkType.HM_TAG)
				{
					// Check for named tag.
					if (tagName == null || string.Compare(tagName, hm.TagName, true) == 0)
					{
						// All done.
						return true;
					}
				}
			}

			// All done.
			return false;
		}

		/// <summary>
		/// Finds the content of a given meta tag.
		/// </summary>
		/// <param name="type">Name of name= or http-equiv= attribute.</param>
		/// <param name="name">Name to look for within that attribute value.</param>
		/// <returns>Content  of the content= attribute, or an empty string when not found.</returns>
		internal string GetMetaContent(string type, string name)
		{
			// Initialize.
			HtmlMark hm = new HtmlMark();

			// Find all meta tags.
			while (GetNextTag(ref hm, Constants.META))
			{
				// Filter them for name= or http-equiv= attribute.
				if (string.Compare((string)hm.GetAttribute(type).UnquotedValue, name,
					true) == 0)
				{
					// Give up the content.
					return (string)hm.GetAttribute(Constants.CONTENT).UnquotedValue;
				}
			}

			// Not found.
			return string.Empty;
		}

		#endregion External Interface
	} // class HtmlDocument
	#endregion // class HtmlDocument

} // namespace MailMill.HtmlParsing
