/*
 * Walks an XML string once from left to right with the index p and calls the handler in document
 * order: startDocument, then the element, text and instruction events as they are met, then
 * endDocument. A stack of open tags checks that each end tag closes the innermost open element and
 * that none is left open at the end. The scan does not track line and column; they are counted
 * from the last counted index up to eventEnd only when asked for, including when an error is
 * built. All state lives in fields, so one instance parses one document at a time.
 */
using System.Collections.Generic;
using System.Text;
using com.belrabex.system;
using Error = com.belrabex.std.Error;

namespace com.belrabex.util.xml {
	/// <summary>A streaming XML parser that reports elements, text and processing instructions to a
	/// ContentHandler. Entities are decoded in text and attribute values as XMLConverter.translateEntity
	/// decodes them: the five XML ones, character references and MathML names; any other name is an error. Comments, the
	/// DOCTYPE and the XML declaration are skipped. No namespace processing: uri is "" and localName is
	/// qName without its prefix. getLineNumber/getColumnNumber give the position just after the current
	/// event (1-based, CRLF counts as one line break).</summary>
	public class SAXParser {
		public const int CHAR_TAB = 9;
		public const int CHAR_LINE_FEED = 10;
		public const int CHAR_CARRIAGE_RETURN = 13;
		public const int CHAR_SPACE = 32;
		public const int CHAR_DOUBLE_QUOT = 34;
		public const int CHAR_HASH = 35;
		public const int CHAR_AMPERSAND = 38;
		public const int CHAR_DOT = 46;
		public const int CHAR_BAR = 47;
		public const int CHAR_COLON = 58;
		public const int CHAR_SEMICOLON = 59;
		public const int CHAR_LESS_THAN = 60;
		public const int CHAR_GREATER_THAN = 62;
		public const int CHAR_INTERROGATION = 63;
		public const int CHAR_AT = 64;
		public const int CHAR_OPEN_BRACKET = 91;
		public const int CHAR_BACKSLASH = 92;
		public const int CHAR_CLOSE_BRACKET = 93;

		private string s;
		private int p;
		/// <summary>Line and column of index counted; the position is counted forward up to eventEnd on demand.</summary>
		private int line, column, counted, eventEnd;

		public SAXParser() {
		}

		/// <summary>MathML names are always decoded, through the resolver that WXmlUtils holds.</summary>
		public void addEntityResolver(MathMLEntityResolver r) {
		}

		public int getLineNumber() {
			locate();
			return line;
		}

		public int getColumnNumber() {
			locate();
			return column;
		}

		private void locate() {
			for (; counted < eventEnd; counted++) {
				char c = s[counted];
				if (c == '\n' || (c == '\r' && (counted + 1 >= s.Length || s[counted + 1] != '\n'))) {
					line++;
					column = 1;
				} else if (c != '\r') {
					column++;
				}
			}
		}

		/// <summary>
		/// Sets the reported position to p, clamped to the text length so that locate never reads
		/// past s, and returns the error for the caller to throw.
		/// </summary>
		private Error fail(string msg) {
			eventEnd = System.Math.Min(p, s.Length);
			return new Error("XML error: " + msg + " (line " + getLineNumber() + ", column " + getColumnNumber() + ")");
		}

		private bool at(string m) {
			// This is an ordinal prefix test at p. Near the end of s, fewer characters than
			// m.Length remain to compare, so the test returns false instead of throwing.
			return string.CompareOrdinal(s, p, m, 0, m.Length) == 0;
		}

		private int find(string m) {
			int e = s.IndexOf(m, p, System.StringComparison.Ordinal);
			if (e < 0) throw fail("missing " + m);
			return e;
		}

		private void skipSpace() {
			while (p < s.Length && (s[p] == ' ' || s[p] == '\t' || s[p] == '\n' || s[p] == '\r')) p++;
		}

		private string readName() {
			int st = p;
			while (p < s.Length && (char.IsLetterOrDigit(s[p]) || char.IsSurrogate(s[p]) || s[p] == '_' || s[p] == '-' || s[p] == '.' || s[p] == ':')) p++;
			if (p == st) throw fail("name expected");
			return s.Substring(st, p - st);
		}

		private void expect(char c) {
			if (p >= s.Length || s[p] != c) throw fail("'" + c + "' expected");
			p++;
		}

		private static string localName(string qName) {
			return qName.Substring(qName.IndexOf(':') + 1);
		}

		/// <summary>Text with its entity and character references replaced.</summary>
		private string decode(string t) {
			// Each '&' needs a ';' somewhere after it. For "x&lt;y", a is 1, e is 4 and name is
			// "lt"; the text before a and the translation are appended, last becomes 5, and the
			// search resumes after the ';'.
			int a = t.IndexOf('&');
			if (a < 0) return t;
			StringBuilder b = new StringBuilder();
			int last = 0;
			for (; a >= 0; a = t.IndexOf('&', last)) {
				int e = t.IndexOf(';', a);
				if (e < 0) throw fail("unterminated entity reference");
				string name = t.Substring(a + 1, e - a - 1);
				b.Append(t, last, a - last).Append(entity(name));
				last = e + 1;
			}
			return b.Append(t, last, t.Length - last).ToString();
		}

		private string entity(string name) {
			try {
				return com.belrabex.chartparsing.XMLConverter.translateEntity(name);
			} catch (System.Exception) {
				throw fail("unknown entity &" + name + ";");
			}
		}

		public void parse(string xml, ContentHandler h) {
			s = xml;
			// Resetting all the position state lets the same instance parse another document
			// afterwards.
			p = counted = eventEnd = 0;
			line = column = 1;
			Stack<string> open = new Stack<string>();
			h.startDocument();
			while (p < s.Length) {
				if (s[p] != '<') {
					int e = s.IndexOf('<', p);
					if (e < 0) e = s.Length;
					string text = s.Substring(p, e - p);
					if (open.Count == 0) {
						// Whitespace before or after the root element is dropped without a
						// characters event.
						if (text.Trim().Length > 0) throw fail("text outside the root element");
						p = e;
						continue;
					}
					// Decoding runs before eventEnd moves, so an entity error is reported at the
					// start of the text run.
					text = decode(text);
					p = eventEnd = e;
					h.characters(text);
				} else if (at("<!--")) {
					p = find("-->") + 3;
				} else if (at("<![CDATA[")) {
					int e = find("]]>");
					// 9 is the length of "<![CDATA["; the section's text goes to the handler
					// without being decoded.
					string text = s.Substring(p + 9, e - p - 9);
					p = eventEnd = e + 3;
					h.characters(text);
				} else if (at("<!")) {
					// DOCTYPE; an internal subset [...] may contain '>'.
					int depth = 0;
					// Brackets are counted so that a '>' inside an internal subset does not end
					// the declaration. If the scan reaches the end of the text, expect fails.
					for (; p < s.Length && (s[p] != '>' || depth > 0); p++) {
						if (s[p] == '[') depth++;
						else if (s[p] == ']') depth--;
					}
					expect('>');
				} else if (at("<?")) {
					int e = find("?>");
					string body = s.Substring(p + 2, e - p - 2);
					p = eventEnd = e + 2;
					int sp = 0;
					while (sp < body.Length && !char.IsWhiteSpace(body[sp])) sp++;
					string target = body.Substring(0, sp);
					// The target ends at the first whitespace. Only the exact target "xml" is
					// dropped, so "xml-stylesheet" is still reported.
					if (target != "xml") h.processingInstruction(target, body.Substring(sp).TrimStart());
				} else if (at("</")) {
					p += 2;
					string name = readName();
					skipSpace();
					expect('>');
					if (open.Count == 0 || open.Pop() != name) throw fail("unexpected </" + name + ">");
					eventEnd = p;
					h.endElement("", localName(name), name);
				} else {
					p++;
					string name = readName();
					SAXAttributes atts = new SAXAttributes();
					bool empty = false;
					while (true) {
						skipSpace();
						if (p < s.Length && s[p] == '>') {
							p++;
							break;
						}
						if (at("/>")) {
							p += 2;
							empty = true;
							break;
						}
						string att = readName();
						skipSpace();
						expect('=');
						skipSpace();
						if (p >= s.Length || (s[p] != '"' && s[p] != '\'')) throw fail("quoted value expected for " + att);
						// The value runs to the next quote of the same kind, so the other kind of
						// quote may appear inside it.
						int e = s.IndexOf(s[p], p + 1);
						if (e < 0) throw fail("unterminated value of " + att);
						atts.names.Add(att);
						atts.values.Add(decode(s.Substring(p + 1, e - p - 1)));
						p = e + 1;
					}
					// The position reported for a start tag is just past its '>' or '/>', and a
					// self-closing tag gets its end event at once.
					eventEnd = p;
					h.startElement("", localName(name), name, atts);
					if (empty) h.endElement("", localName(name), name);
					else open.Push(name);
				}
			}
			if (open.Count > 0) throw fail("unclosed <" + open.Peek() + ">");
			h.endDocument();
		}

		private class SAXAttributes : Attributes {
			public List<string> names = new List<string>();
			public List<string> values = new List<string>();

			public int getLength() {
				return names.Count;
			}

			public string getName(int i) {
				return names[i];
			}

			public string getValueFromName(string qName) {
				// If an attribute name is repeated, the first value is returned; an absent name
				// gives null.
				int i = names.IndexOf(qName);
				return i < 0 ? null : values[i];
			}
		}
	}
}
