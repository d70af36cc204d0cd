/*
 * Classifies single characters and scans mail address syntax by recursive descent over part of a
 * string. Every scanner reads from begin up to, not including, end, sets next just past what it
 * matched and returns true only if it consumed at least one character; on failure next equals
 * begin. IsMailbox joins a local part (dot-atom or quoted string), '@' and a domain (bracketed
 * literal or dotted subdomains); the U variants also accept characters from 128 up.
 */
using System;

namespace MailMill {
	internal sealed class MimeUtility {
	
		static MimeUtility() {}

		/// <summary>
		/// NUL is excluded, so the range is 1 to 127.
		/// </summary>
		internal static bool IsCHAR(int ch) { return ch > 0 && ch <= 127; }
		internal static bool IsSPACE(int ch) { return ch == 32; }
		internal static bool IsHTAB(int ch) { return ch == 9; }
		internal static bool IsWSP(int ch) { return IsSPACE(ch) || IsHTAB(ch); }
		/// <summary>
		/// A-Z | a-z
		/// </summary>
		internal static bool IsALPHA(int ch) { return ch >= 65 && ch <= 90 || ch >= 97 && ch <= 122; }
		/// <summary>
		/// 0 - 9
		/// </summary>
		internal static bool IsDIGIT(int ch) { return ch >= 48 && ch <= 57; }
		/// <summary>
		/// NUL 0 U+0000 - US 31 U+001F | DEL 127 U+007F
		/// </summary>
		internal static bool IsCTL(int ch) { return ch >= 0 && ch <= 31 || ch == 127; }
		/// <summary>
		/// "(" | ")" | "," | ";" | ":" | "@" | "<" | ">" | "[" | "]" | 34 0x22 | 92 0x5C | 47 0X2F | "=" | "?"
		/// </summary>
		internal static bool IsTsSpecial(int ch) {
			switch(ch) {
				case 34:case 40:case 41:case 44:case 47:case 58:case 59:case 60:case 61:
				case 62:case 63:case 64:case 91:case 92:case 93: 
					return true;
				default:return false;
			}
		}
		internal static bool IsAtext(int ch) {
			// The mask test keeps ints above 127 out of the lookup; without it (char)0x10021 would
			// truncate to '!' and match.
			return IsALPHA(ch) || IsDIGIT(ch) || ((ch & 127) == ch && "!#$%&'*+-/=?^_`{|}~".IndexOf((char)ch)!=-1);
		}
		internal static bool IsPCHAR(int ch) { return ch >= 32 && ch < 127; }
		internal static bool IsPCHARU(int ch) { return ch >= 32 && ch < 65536 && ch != 127; } // for multilingual purposes

		internal static bool IsChar(string text, int begin, int end, char ch, out int next) {
			next = begin;
			if(next!=end && text[next] == ch)
				++next;
			return next != begin;
		}

		internal static bool IsWsp(string text, int begin, int end, out int next) {
			next = begin;
			while(next!=end && IsWSP(text[next]))
				++next;
			return next != begin;
		}

		internal static bool IsAtom(string text, int begin, int end, out int next) {
			next = begin;
			while(next!=end && IsAtext(text[next]))
				++next;
			return next != begin;
		}

		internal static bool IsDotString(string text, int begin, int end, out int next) {
			if(IsAtom(text,begin,end,out next)) {
				int end2 = next;
				// A dot is consumed only together with the atom after it, so a trailing dot is
				// left: "a.b." from 0 gives next 3.
				while(IsChar(text,end2,end,'.',out end2) && IsAtom(text,end2,end,out end2))
					next = end2;
			}
			return next != begin;
		}

		internal static bool IsQcontent(string text, int begin, int end, out int next) {
			next = begin;
			if(next!=end) {
				char c = text[next];
				// A backslash pair consumes two characters; a backslash before a non-printable
				// character or at end consumes none, which ends the enclosing loop.
				if(c == '\\') {
					if(next+1!=end && IsPCHAR(text[next+1]))
						next = next+2;
				}
				else if(IsPCHAR(c) && c != '"')
					++next;
			}
			return next != begin;
		}

		internal static bool IsQuotedString(string text, int begin, int end, out int next) {
			int end2 = next = begin;
			if(IsChar(text,end2,end,'"',out end2)) {
				// Consumes any run of qcontent, including none, so "" is a valid quoted string;
				// without the closing quote next stays at begin.
				do{}while(IsQcontent(text,end2,end,out end2));
				if(IsChar(text,end2,end,'"',out end2))
					next = end2;
			}
			return next != begin;
		}
		
		internal static bool IsLocalPart(string text, int begin, int end, out int next) {
			return IsDotString(text,begin,end,out next) || IsQuotedString(text,begin,end,out next);
		}

		internal static bool IsLetDig(string text, int begin, int end, out int next) {
			next = begin;
			if(next!=end) {
				char ch = text[next];
				if(IsALPHA(ch) || IsDIGIT(ch))
					++next;
			}
			return next != begin;
		}

		internal static bool IsLdhStr(string text, int begin, int end, out int next) {
			int end2 = next = begin;
			// Hyphens advance only the scan position and next moves only on a letter or digit, so
			// a trailing hyphen is dropped: for "a-b-" IsSubDomain ends at 3.
			while(end2!=end) {
				char ch = text[end2++];
				if(IsALPHA(ch) || IsDIGIT(ch)) next = end2;
				else if(ch != '-') break;
			}
			return next != begin;
		}

		internal static bool IsSubDomain(string text, int begin, int end, out int next) {
			if(IsLetDig(text,begin,end,out next))
				IsLdhStr(text,next,end,out next);
			return next != begin;
		}

		internal static bool IsDomainLiteral(string text, int begin, int end, out int next) {
			int end2 = next = begin;
			if(IsChar(text,end2,end,'[',out end2)) {
				
				// Stops at an unescaped '[' or ']' or a non-printable character; the literal
				// counts only if a ']' follows there.
				for(;end2 != end;++end2) {
					char ch = text[end2];
					
					if(ch == '\\') {
						if(end2+1 != end && IsPCHAR(text[end2+1])) 
							++end2;
					}
					else if(!IsPCHAR(ch) || ch == '[' || ch == ']')
						break;
				}
			    if(IsChar(text,end2,end,']',out end2))
					next = end2;
			}
			return next != begin;
		}

		internal static bool IsDomain(string text, int begin, int end, out int next) {
			// A bracketed literal is tried first and wins outright; otherwise dotted subdomains
			// follow, leaving a trailing dot unconsumed as in IsDotString.
			if(IsDomainLiteral(text,begin,end,out next)) return true;
			int end2 = next = begin;
			if(IsSubDomain(text,end2,end,out end2)) {
				while(IsChar(text,end2,end,'.',out end2) && IsSubDomain(text,end2,end,out end2))
					next = end2;
			}
			return next != begin;
		}

		internal static bool IsMailbox(string text, int begin, int end, out int next) {
			int end2 = next = begin;
			// A match may stop short of end: for "a@b c" next is 3, so a caller needing the whole
			// string must compare next with end.
			if(IsLocalPart(text,end2,end,out end2) && IsChar(text,end2,end,'@',out end2) && IsDomain(text,end2,end,out end2))
				next = end2;
			return next != begin;
		}

		/// <summary>
		/// Same as IsQcontent, but IsPCHARU admits any character from 32 up except DEL.
		/// </summary>
		internal static bool IsQcontentU(string text, int begin, int end, out int next) {
			next = begin;
			if(next!=end) {
				char c = text[next];
				if(c == '\\') {
					if(next+1!=end && IsPCHARU(text[next+1]))
						next = next+2;
				}
				else if(IsPCHARU(c) && c != '"')
					++next;
			}
			return next != begin;
		}
		
		internal static bool IsQuotedStringU(string text, int begin, int end, out int next) {
			int end2 = next = begin;
			if(IsChar(text,end2,end,'"',out end2)) {
				do{}while(IsQcontentU(text,end2,end,out end2));
				if(IsChar(text,end2,end,'"',out end2))
					next = end2;
			}
			return next != begin;
		}
		
		internal static bool IsAtomU(string text, int begin, int end, out int next) {
			next = begin;
			// Besides atext, any character from 128 up counts, so a run of non-ASCII letters forms
			// one atom.
			while(next!=end && (IsAtext(text[next]) || text[next] >= 128))
				++next;
			return next != begin;
		}
	}
}
