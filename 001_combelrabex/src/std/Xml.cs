/*
 * Builds, walks and writes a Haxe-style XML tree. parse scans the string once with a cursor p
 * shared by local lambdas. It appends each node to the current element cur, descends on an opening
 * tag and climbs back on the matching closing tag. Each node owns its children list and points
 * back to its parent, and insertChild keeps both in step. ToString recurses through write.
 */
using System.Collections.Generic;
using System.Text;

namespace com.belrabex.std {
	public enum XmlType { Element, PCData, CData, Comment, DocType, ProcessingInstruction, Document }

	/// <summary>Haxe-2 style XML tree with the raw text convention: parse keeps text and attribute values as
	/// written (no entity decoding) and ToString writes them back verbatim (no escaping).</summary>
	public class Xml {
		public const XmlType Element = XmlType.Element;
		public const XmlType PCData = XmlType.PCData;
		public const XmlType CData = XmlType.CData;
		public const XmlType Document = XmlType.Document;

		private XmlType type;
		private string name;
		private string value;
		/// <summary>
		/// attNames keeps the order in which attributes were first set, for attributes() and write;
		/// atts holds the values.
		/// </summary>
		private List<string> attNames = new List<string>();
		private Dictionary<string, string> atts = new Dictionary<string, string>();
		private List<Xml> children = new List<Xml>();
		private Xml parentNode;

		private Xml(XmlType type, string nameOrValue) {
			this.type = type;
			// Elements keep the string as their name and other nodes keep it as value, so nodeName
			// is null for non-elements.
			if (type == XmlType.Element) name = nameOrValue;
			else value = nameOrValue;
		}

		public static Xml createDocument() { return new Xml(XmlType.Document, null); }
		/// <summary>
		/// Makes a detached node; it neither uses nor joins this.
		/// </summary>
		public Xml createElement(string name) { return new Xml(XmlType.Element, name); }
		public Xml createPCData(string text) { return new Xml(XmlType.PCData, text); }

		/// <summary>The element name, null for other nodes.</summary>
		public string nodeName { get { return name; } }
		public XmlType nodeType { get { return type; } }
		public string getNodeValue() { return value; }
		public Xml parent() { return parentNode; }

		public string get(string att) {
			string v;
			return atts.TryGetValue(att, out v) ? v : null;
		}
		public void set(string att, string v) {
			if (!atts.ContainsKey(att)) attNames.Add(att);
			atts[att] = v;
		}
		public void remove(string att) {
			if (atts.Remove(att)) attNames.Remove(att);
		}
		public Iterator<string> attributes() { return new ListIterator<string>(attNames.ToArray()); }

		public void addChild(Xml x) { insertChild(x, children.Count); }
		/// <summary>Detaches x from its parent first, then inserts it at pos (clamped).</summary>
		public void insertChild(Xml x, int pos) {
			// Detaching first keeps a node in one children list. Because pos is clamped after
			// removal, addChild on a node already in this moves it to the end.
			if (x.parentNode != null) x.parentNode.removeChild(x);
			children.Insert(System.Math.Max(0, System.Math.Min(pos, children.Count)), x);
			x.parentNode = this;
		}
		public bool removeChild(Xml x) {
			if (!children.Remove(x)) return false;
			x.parentNode = null;
			return true;
		}
		public Xml firstChild() { return children.Count > 0 ? children[0] : null; }
		public Xml firstElement() { return children.Find(c => c.type == XmlType.Element); }
		/// <summary>Snapshots taken at call time, so callers may edit the children while walking.</summary>
		public Iterator<Xml> iterator() { return new ListIterator<Xml>(children.ToArray()); }
		public Iterator<Xml> elements() { return new ListIterator<Xml>(children.FindAll(c => c.type == XmlType.Element)); }

		public override string ToString() {
			StringBuilder b = new StringBuilder();
			write(b);
			return b.ToString();
		}

		private void write(StringBuilder b) {
			switch (type) {
			case XmlType.Element:
				b.Append('<').Append(name);
				foreach (string a in attNames) {
					// A value containing " is wrapped in single quotes, so x"y is written as
					// a='x"y'.
					char q = atts[a].IndexOf('"') >= 0 ? '\'' : '"';
					b.Append(' ').Append(a).Append('=').Append(q).Append(atts[a]).Append(q);
				}
				// Only an element with no children at all, not even empty text, is written
				// self-closed.
				if (children.Count == 0) {
					b.Append("/>");
					return;
				}
				b.Append('>');
				foreach (Xml c in children) c.write(b);
				b.Append("</").Append(name).Append('>');
				return;
			case XmlType.Document:
				foreach (Xml c in children) c.write(b);
				return;
			case XmlType.CData: b.Append("<![CDATA[").Append(value).Append("]]>"); return;
			case XmlType.Comment: b.Append("<!--").Append(value).Append("-->"); return;
			case XmlType.DocType: b.Append("<!").Append(value).Append('>'); return;
			case XmlType.ProcessingInstruction: b.Append("<?").Append(value).Append("?>"); return;
			default: b.Append(value); return;
			}
		}

		/// <summary>Parses s into a Document node; throws Error on malformed input.</summary>
		public static Xml parse(string s) {
			// cur is the node that receives new children. It starts at the document and must be
			// back there at the end.
			Xml doc = createDocument(), cur = doc;
			int p = 0, n = s.Length;
			// Index of the end marker searched from p, or an Error.
			System.Func<string, int> end = (m) => {
				int e = s.IndexOf(m, p, System.StringComparison.Ordinal);
				if (e < 0) throw new Error("Xml parse error: missing " + m + " after position " + p);
				return e;
			};
			// A position at or past n is never a name char, which stops readName at the end of
			// input.
			System.Func<int, bool> isName = (i) => i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '-' || s[i] == '.' || s[i] == ':');
			System.Func<string> readName = () => {
				int st = p;
				while (isName(p)) p++;
				if (p == st) throw new Error("Xml parse error: name expected at position " + p);
				return s.Substring(st, p - st);
			};
			System.Action skipSpace = () => { while (p < n && char.IsWhiteSpace(s[p])) p++; };
			while (p < n) {
				int e;
				if (s[p] != '<') {
					e = s.IndexOf('<', p);
					if (e < 0) e = n;
					// Text runs to the next '<' or the end and is kept raw, whitespace included.
					cur.addChild(new Xml(XmlType.PCData, s.Substring(p, e - p)));
					p = e;
				} else if (string.CompareOrdinal(s, p, "<!--", 0, 4) == 0) {
					p += 4;
					e = end("-->");
					cur.addChild(new Xml(XmlType.Comment, s.Substring(p, e - p)));
					p = e + 3;
				} else if (string.CompareOrdinal(s, p, "<![CDATA[", 0, 9) == 0) {
					p += 9;
					e = end("]]>");
					cur.addChild(new Xml(XmlType.CData, s.Substring(p, e - p)));
					p = e + 3;
				} else if (string.CompareOrdinal(s, p, "<!", 0, 2) == 0) {
					// DOCTYPE, kept as written; an internal subset [...] may contain '>'.
					int st = p += 2, depth = 0;
					// Stops at the first '>' outside brackets, so in <!DOCTYPE a [<!ENTITY b
					// "c">]> the inner '>' is passed over while depth is 1.
					for (; p < n && (s[p] != '>' || depth > 0); p++) {
						if (s[p] == '[') depth++;
						else if (s[p] == ']') depth--;
					}
					if (p >= n) throw new Error("Xml parse error: unclosed <!");
					cur.addChild(new Xml(XmlType.DocType, s.Substring(st, p - st)));
					p++;
				} else if (string.CompareOrdinal(s, p, "<?", 0, 2) == 0) {
					p += 2;
					e = end("?>");
					cur.addChild(new Xml(XmlType.ProcessingInstruction, s.Substring(p, e - p)));
					p = e + 2;
				} else if (string.CompareOrdinal(s, p, "</", 0, 2) == 0) {
					p += 2;
					string closing = readName();
					skipSpace();
					if (p >= n || s[p] != '>') throw new Error("Xml parse error: '>' expected at position " + p);
					// Must close the innermost open element. At document level cur has no name, so
					// a stray closing tag throws.
					if (cur.type != XmlType.Element || cur.name != closing) throw new Error("Xml parse error: unexpected </" + closing + ">");
					cur = cur.parentNode;
					p++;
				} else {
					p++;
					// x joins cur before its attributes are read. Only a '>' end makes x the new
					// cur, while '/>' leaves cur unchanged.
					Xml x = new Xml(XmlType.Element, readName());
					cur.addChild(x);
					while (true) {
						skipSpace();
						if (p >= n) throw new Error("Xml parse error: unclosed <" + x.name);
						if (s[p] == '>') {
							p++;
							cur = x;
							break;
						}
						if (s[p] == '/' && p + 1 < n && s[p + 1] == '>') {
							p += 2;
							break;
						}
						string att = readName();
						skipSpace();
						if (p >= n || s[p] != '=') throw new Error("Xml parse error: '=' expected after " + att);
						p++;
						skipSpace();
						if (p >= n || (s[p] != '"' && s[p] != '\'')) throw new Error("Xml parse error: quote expected for " + att);
						p++;
						// Searches for the same quote char that opened the value, so a='x"y' keeps
						// the double quote inside it.
						e = end(s[p - 1].ToString());
						// A repeated attribute name overwrites the value but keeps its first
						// position.
						x.set(att, s.Substring(p, e - p));
						p = e + 1;
					}
				}
			}
			if (cur != doc) throw new Error("Xml parse error: unclosed <" + cur.name + ">");
			return doc;
		}
	}
}
