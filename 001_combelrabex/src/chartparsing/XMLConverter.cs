/*
 * Rewrites a grammar's terminals and rules in place so XML markup can be matched. convert first
 * strips a leading backslash from singleton string terminals. convert2 then walks each rule's
 * right-hand side with a small state machine that replaces open-tag and attribute tokens by
 * XMLToken terminals. Afterwards, remaining "<name>" and "</name>" strings become element tokens,
 * and entities in other strings are unescaped. Terminals appended by convert2 through change and
 * addTerminal land in a new array, so the later passes, which use the array captured at the start,
 * do not revisit them.
 */
using System;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.tokens;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.chartparsing {
	/// <summary>
	/// Converts a normal grammar to process XML tags (it create new rules that includes
	/// html tags an special chars)
	/// </summary>
	public class XMLConverter {
		/// <summary>
		/// States of convert2's attribute scanner, in the order they follow inside an open tag.
		/// </summary>
		private const int BEGIN_ATTR = 0;
		private const int EQUAL_SIGN = 1;
		private const int OPEN_QUOTE = 2;
		private const int ATTRIBUTE_VALUE = 3;

		public static void convert(Grammar g) {
			Terminal[] terms = g.terminal;
			for (int i = 0; i < terms.Length; i++) {
				if (terms[i].isSingleton()) {
					if (terms[i].value is string) {
						string s = (string)terms[i].value;
						s = trim0(s);
						terms[i].value = s;
					}
				}
			}
			convert2(g);
			for (int i = 0; i < terms.Length; i++) {
				if (terms[i].isSingleton()) {
					if (terms[i].value is string) {
						string s = (string)terms[i].value;
						if (s.StartsWith("<") && s.EndsWith(">")) {
							if (!s.StartsWith("</")) {
								int p = s.Length;
								// Drops both brackets: "<b>" of length 3 gives Substring(1, 1) =
								// "b".
								s = s.Substring(1, (p - 1) - 1);
								terms[i].value = new XMLToken(s, XMLToken.BEGIN_ELEMENT);
							} else {
								int p = s.Length;
								// Drops "</" and ">": "</b>" of length 4 gives Substring(2, 1) =
								// "b".
								s = s.Substring(2, (p - 1) - 2);
								terms[i].value = new XMLToken(s, XMLToken.END_ELEMENT);
							}
						}
					}
				}
			}
			for (int i = 0; i < terms.Length; i++) {
				if (terms[i].isSingleton()) {
					if (terms[i].value is string) {
						string o = (string)terms[i].value;
						// MathML entities are filtered before HTML unescaping.
						o = WXmlUtils.filterMathMLEntities(o);
						terms[i].value = WXmlUtils.htmlUnescape(o);
					}
				}
			}
		}

		/// <summary>
		/// This function make a conversion with this regex:
		/// ([a-zA-Z]+)=\"(.*)\" -> ([a-zA-Z]+)=\"(.*)
		/// </summary>
		private static void convert2(Grammar g) {
			int n = g.rules.Length;
			for (int i = 0; i < n; i++) {
				Rule r = g.rules[i];
				//Sequence of 
				//	0 a=b : BEGIN_ATTR
				//	1 "   : EQUAL_SIGN
				//	2 ""  : OPEN_QUOTE
				//	3 xxx ; ATTRIBUTE_VALUE
				bool open = false;
				int state = 0;
				Terminal t;
				for (int j = 0; j < r.rhs.Length; j++) {
					if (g.isTerminalCategory(r.rhs[j])) {
						t = g.terminal[r.rhs[j] - Grammar.FIRST_TERMINAL_ID];
					} else {
						t = null;
					}
					// While a tag is open, each right-hand-side symbol advances the state. Outside
					// a tag, only a tag start can change anything.
					if (open) {
						switch (state) {
						case BEGIN_ATTR:
							// A ">" ends the tag. Any other symbol is taken as an attribute name.
							if ((t != null) && t.value.Equals(">")) {
								change(g, r, j, new XMLToken(">", XMLToken.END_TAG_ELEMENT));
								open = false;
							} else {
								state = EQUAL_SIGN;
							}
							break;
						case EQUAL_SIGN:
							// check throws Error when the symbol is not the expected text.
							check(t, "=");
							state = OPEN_QUOTE;
							break;
						case OPEN_QUOTE:
							check(t, "\"");
							state = ATTRIBUTE_VALUE;
							change(g, r, j, new XMLToken("\"", XMLToken.OPEN_QUOTE));
							break;
						default:
							// Inside a value, symbols are left unchanged until a closing quote
							// returns the scanner to BEGIN_ATTR.
							if ((t != null) && t.value.Equals("\"")) {
								state = BEGIN_ATTR;
								change(g, r, j, new XMLToken("\"", XMLToken.CLOSE_QUOTE));
							}
							break;
						}
					} else {
						if ((t != null) && (t.value is string)) {
							string name = (string)t.value;
							// Only an unclosed tag start whose second character is a letter, such
							// as "<a", opens a tag. "<" alone and "<b>" do not.
							if (StringTools.StartsWith(name, "<") && (!StringTools.EndsWith(name, ">")) && (name.Length > 1) && (WCharacterBase.isLetter(name[1]))) {
								change(g, r, j, new XMLToken(name.Substring(1), XMLToken.BEGIN_TAG_ELEMENT));
								open = true;
							}
						}
					}
				} //end for first conversion rhs
				// The rule's lhsname receives the same entity filtering, unescaping and backslash
				// stripping.
				if (r.lhsname != null) {
					r.lhsname = trim0(WXmlUtils.htmlUnescape(WXmlUtils.filterMathMLEntities(r.lhsname)));
				}
			} //End for rule conversion
		}

		public static void change(Grammar g, Rule r, int j, object o) {
			// Reuses the terminal whose value equals o, or appends a new one, then points the rule
			// symbol at it.
			int t = g.getTerminalByValue(o);
			if (t < 0)
				t = addTerminal(g, o);
			r.rhs[j] = t;
		}

		public static int addTerminal(Grammar g, object o) {
			int n = g.terminal.Length;
			Terminal[] t2 = new Terminal[n + 1];
			System.Array.Copy(g.terminal, 0, t2, 0, n);
			Terminal t = new Terminal();
			t.value = o;
			// The new id is the old terminal count offset by FIRST_TERMINAL_ID; with 5 terminals
			// it is 5 + 2^30.
			t.id = n + Grammar.FIRST_TERMINAL_ID;
			t2[n] = t;
			g.terminal = t2;
			return n + Grammar.FIRST_TERMINAL_ID;
		}

		public static void check(Terminal t, string str) {
			if (!t.value.Equals(str))
				throw new Error("Expected " + str + " but found " + t.value);
		}

		/// <summary>
		/// Removes at most one leading backslash.
		/// </summary>
		public static string trim0(string name) {
			if (name.StartsWith("\\")) {
				return name.Substring(1);
			} else {
				return name;
			}
		}

		/// <summary>
		/// Replaces each text from an ampersand to the next semicolon, or to the end, through
		/// translateEntity; "a&amp;lt;b" becomes "a&lt;b".
		/// </summary>
		public static string trim1(string name) {
			int i, n;
			StringBuf b = new StringBuf();
			n = name.Length;
			i = 0;
			while (i < n) {
				int c = name[i];
				if (c == SAXParser.CHAR_AMPERSAND) {
					i++;
					StringBuf s = new StringBuf();
					while (i < n && c != SAXParser.CHAR_SEMICOLON) {
						c = name[i];
						if (c != SAXParser.CHAR_SEMICOLON)
							s.addChar(c);
						i++;
					}
					string ent = translateEntity(s.ToString());
					b.@add(ent);
				} else {
					b.addChar(c);
					i++;
				}
			}
			return b.ToString();
		}

		public static string translateEntity(string ent) {
			if (ent.Equals("lt")) {
				return ("<");
			} else if (ent.Equals("gt")) {
				return (">");
			} else if (ent.Equals("amp")) {
				return ("&");
			} else if (ent.Equals("quot")) {
				return ("\"");
			} else if (ent.Equals("apos")) {
				return ("'");
			} else {
				int cp;
				// Numeric references lose the "#"; a hex form "x41" is passed to Std.parseInt as
				// "0x41".
				if (ent.StartsWith("#")) {
					ent = ent.Substring(1);
					cp = Std.parseInt(ent.StartsWith("x") ? "0" + ent : ent);
				} else {
					cp = WXmlUtils.resolveMathMLEntity(ent);
					// Names that are neither predefined nor resolvable as MathML entities throw
					// Error.
					if (cp == -1) {
						throw new Error("Unknown entity &" + ent + ";");
					}
				}
				return Utf8.uchr(cp);
			}
		}
	}
}
