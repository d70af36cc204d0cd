/*
 * Describes spans of an HTML string by offset and length. TextBlock holds a string, an offset and
 * a length, and gives its substring when converted to string; HtmlMark is such a span for one
 * markup item, and HtmlAttribute is one for a single name/value pair inside it. A mark yields a
 * tag name and attributes only after its Type is set to HM_TAG, because every constructor leaves
 * it HM_UNKNOWN. GetNextAttribute walks the attributes left to right and reuses one HtmlAttribute:
 * an empty one starts the search after the tag name, and each found one's End is where the next
 * search begins. GetAttribute runs that walk to find a name, ignoring case.
 */
using System;

namespace MailMill {
  namespace HtmlParsing {
    /// <summary>
    /// A view of Text from Offset for Length chars; IsNull, meaning no text, is the empty or
    /// not-found state the parsers below use.
    /// </summary>
    internal class TextBlock {
      protected string    m_sText;
      protected int       m_iOffset;
      protected int       m_cch;

      internal TextBlock() {
      }

      internal TextBlock(string text) {
        SetBlock(text, 0, text == null ? 0 : text.Length);
      }

      internal TextBlock(string text, int offset) {
        // The length runs to the end of the string, e.g. "abcdef" with offset 2 gives length 4.
        SetBlock(text, offset, text == null ? 0 : text.Length - offset);
      }

      internal TextBlock(string text, int offset, int length) {
        SetBlock(text, offset, length);
      }

      internal string Text {
        get {
          return m_sText;
        }
      }


      internal int Offset {
        get {
          return m_iOffset;
        }
      }


      internal int Length {
        get {
          return m_cch;
        }
      }


      internal int End {
        get {
          return m_iOffset + m_cch;
        }
      }

      internal bool IsNull {
        get {
          return m_sText == null;
        }
      }

      /// <summary>
      /// True only for offsets before End; Offset is not the lower bound.
      /// </summary>
      internal bool InBlock(int iOffset) {
        return !IsNull && iOffset >= 0 && iOffset < End;
      }


      /// <summary>
      /// No bounds are checked here; the scanners and the string conversion index Text directly
      /// within Offset to End.
      /// </summary>
      internal void SetBlock(string text, int offset, int cch) {
        m_sText   = text;
        m_iOffset = offset;
        m_cch     = cch;
      }


      /// <summary>
      /// Advances offset in place, so the caller continues from the first non-space; Text must be
      /// set.
      /// </summary>
      internal void SkipSpaces(ref int offset, int length) {
        int iMax = offset + length;
        // Stops at the first non-space or after length chars.
        while (offset < iMax && Constants.SPACES.IndexOf(Text[offset]) != -1) {
          offset++;
        } // while (offset < iMax && Constants.SPACES.IndexOf(Text[offset]) != -1)
      }

      internal void Clear() {
        // Only the text is dropped: Offset and Length keep their values, but IsNull turns true and
        // the string conversion gives an empty string.
        m_sText  = null;
      }

      /// <summary>
      /// E.g. text "&lt;a href=x&gt;" with offset 3 and length 6 converts to "href=x".
      /// </summary>
      public static implicit operator string(TextBlock tb) {
        if (tb.IsNull)
          return String.Empty;

        return tb.Text.Substring(tb.Offset, tb.Length);
      }
    } // class TextBlock


    /// <summary>
    /// Span of one attribute as cut by GetNextAttribute, from the first char of the name to the end
    /// of its value, such as href = "x y".
    /// </summary>
    internal class HtmlAttribute : TextBlock {
      internal TextBlock Name {
        get {
          if (IsNull)
            return new TextBlock(String.Empty);

          int offset = m_iOffset;
          int iend = End;
          // Name runs up to the first '=' or whitespace.
          while (offset < iend && ("=" + Constants.SPACES).IndexOf(Text[offset]) == -1)
            offset++;

          return new TextBlock(Text, m_iOffset, offset - m_iOffset);
        }
      }

      /// <summary>
      /// For href = "x y" the '=' is found, the spaces after it are skipped, and "x y" is returned
      /// with its quotes still on.
      /// </summary>
      internal TextBlock Value {
        get {
          if (IsNull)
            return new TextBlock(String.Empty);

          int iend = End;
          int offset = Text.IndexOf('=', Offset, Length);
          // Post-increment moves past '='; with no '=' the attribute has no value.
          if (offset++ == -1)
            return new TextBlock(String.Empty);

          SkipSpaces(ref offset, iend - offset);
          return new TextBlock(Text, offset, iend - offset);
        }
      }

      /// <summary>
      /// Strips one pair of matching quotes, so a quoted x y becomes x y; mismatched quotes stay.
      /// </summary>
      internal TextBlock UnquotedValue {
        get {
          TextBlock value = Value;
          // Needs more than two chars, so an empty quoted value like "" is returned as it is.
          if (value.Length > 2) {
            char quot = value.Text[value.Offset];
            if ((quot == '"' || quot == '\'') && value.Text[value.Offset + value.Length - 1] == quot)
              return new TextBlock(Text, value.Offset + 1, value.Length - 2);
          }

          return value;
        }
      }
    } // class HtmlAttribute


    internal class HtmlMark : TextBlock {
      internal enum MarkType {
        HM_UNKNOWN,
        HM_TAG,
        HM_COMMENT
      };

      /// <summary>
      /// Changed only through Type; GetNextAttribute and GetAttribute find nothing until it is
      /// HM_TAG.
      /// </summary>
      MarkType m_mtType;

      internal HtmlMark() {
        m_mtType          = MarkType.HM_UNKNOWN;
      }

      internal HtmlMark(string htmlMark) : base(htmlMark) {
        m_mtType          = MarkType.HM_UNKNOWN;
      }

      internal HtmlMark(string htmlMark, int offset) : base(htmlMark, offset) {
        m_mtType          = MarkType.HM_UNKNOWN;
      }

      internal HtmlMark(string htmlMark, int offset, int cch) : base(htmlMark, offset, cch) {
        m_mtType          = MarkType.HM_UNKNOWN;
      }

      internal MarkType Type {
        get {
          return m_mtType;
        }
        set {
          m_mtType  = value;
        }
      }

      /// <summary>
      /// E.g. "&lt;a href=x&gt;" gives "a": the name runs to the first whitespace or up to the
      /// closing '&gt;'.
      /// </summary>
      internal string TagName {
        get {
          // Only a whole tag written as "<...>" has a name.
          if (m_mtType != MarkType.HM_TAG || IsNull || m_cch < 2 || Text[Offset] != '<' || Text[End - 1] != '>')
            return String.Empty;

          int offset = Offset + 1;
          int iend = End - 1;
          int start = offset;
          while (offset < iend && Constants.SPACES.IndexOf(Text[offset]) == -1)
            offset++;

          return Text.Substring(start, offset - start);
        }
      }

      internal int EndTagName {
        get {
          // Offset just past '<' plus the name, where attribute scanning starts.
          return m_iOffset + TagName.Length + 1;
        }
      }


      /// <summary>
      /// On the first call pass an attribute with no text; on true ha is reset in place to the next
      /// span, and on false ha is left unchanged.
      /// </summary>
      internal bool GetNextAttribute(ref HtmlAttribute ha) {
        int iSearch;
        int start;

        if (TagName.Length == 0)
          return false;

        if (ha.IsNull)
          iSearch = EndTagName;
        else
          iSearch = ha.End;
        // End-1 excludes the closing '>'.
        int end = End - 1;

        // Stops a search that starts at or past End, such as one resumed after the last attribute.
        if (!InBlock(iSearch))
          return false;

        // For "<a href = "x y">" at offset 0, the search starts at 2 and skips to 3, the name ends
        // at 7, spaces lead to '=' at 8, the quote at 10 closes at 14, and ha becomes chars 3 to
        // 15.
        SkipSpaces(ref iSearch, end - iSearch);
        if (iSearch == end)
          return false;

        start = iSearch;

        while (iSearch < end && Constants.SPACES.IndexOf(Text[iSearch]) == -1 && Text[iSearch] != '=')
          iSearch++;

        SkipSpaces(ref iSearch, end - iSearch);
        // Name without '=' is a valueless attribute.
        if (Text[iSearch] != '=') {
          ha.SetBlock(Text, start, iSearch - start);
          return true;
        }

        iSearch++;
        SkipSpaces(ref iSearch, end - iSearch);
        // After '=' the value is either quoted or runs to the next whitespace or to the closing
        // '>'.
        bool quotedVal = (Text[iSearch] == '\'' || Text[iSearch] == '\"');
        if (!quotedVal) {
          while (iSearch < end && Constants.SPACES.IndexOf(Text[iSearch]) == -1)
            iSearch++;
        } else {
          char quot = Text[iSearch];
          // An unclosed quote runs the value up to the tag end.
          if ((iSearch = Text.IndexOf(quot, iSearch + 1, end - iSearch)) != -1)
            iSearch++;
          else
            iSearch = end;
        }

        ha.SetBlock(Text, start, iSearch - start);

        return true;
      }


      internal HtmlAttribute GetAttribute(string attribute) {
        if (attribute == null)
          throw new ArgumentNullException();

        HtmlAttribute ha = new HtmlAttribute();
        while (GetNextAttribute(ref ha)) {
          // ha.Name converts to its substring, and the comparison ignores case, so "HREF" matches
          // href.
          if (String.Compare(ha.Name, attribute, true) == 0) {
            return ha;
          }
        } // while (GetNextAttribute(ref ha))
        // Cleared so IsNull reports "not found".
        ha.Clear();

        return ha;
      }
    } // class HtmlMark


    internal class Constants {
      /// <summary>
      /// Whitespace set used by every scanner here: space, tab, CR and LF.
      /// </summary>
      internal const string SPACES      = " \t\r\n";
      internal const string TAG_SCRIPT  = "</script";
      internal const string META        = "META";
      internal const string CONTENT     = "content";
    } // class Constants
  } // namespace HtmlParsing
} // namespace MailMill
