using System.Text.RegularExpressions;
using com.belrabex.std;
using com.belrabex.system;

namespace com.belrabex.util.xml {
	/// <summary>Helpers over std.Xml, which keeps text and attribute values raw (as written): escaping and
	/// entity decoding are done here.</summary>
	public class WXmlUtils {
		private static readonly MathMLEntityResolver resolver = new MathMLEntityResolver();
		private static readonly Regex ENTITY = new Regex("&([A-Za-z][A-Za-z0-9]*);");

		/// <summary>A Document whose first child is the root element (the prolog and other nodes around the root are dropped).</summary>
		public static Xml parseXML(string xml) {
			Xml doc = Xml.parse(xml);
			Iterator<Xml> it = doc.iterator();
			while (it.hasNext()) {
				Xml x = it.next();
				if (x.nodeType != Xml.Element) doc.removeChild(x);
			}
			return doc;
		}

		public static string serializeXML(Xml xml) {
			return xml.ToString();
		}

		public static string getAttribute(Xml xml, string name) {
			return xml.get(name);
		}

		public static Array<Xml> getElements(Xml xml) {
			Array<Xml> a = new Array<Xml>();
			Iterator<Xml> it = xml.elements();
			while (it.hasNext()) a.push(it.next());
			return a;
		}

		/// <summary>The raw text of a PCData or CData node; null for null.</summary>
		public static string getNodeValue(Xml node) {
			return node == null ? null : node.getNodeValue();
		}

		/// <summary>A new PCData node holding text; node only serves as factory.</summary>
		public static Xml createPCData(Xml node, string text) {
			return node.createPCData(text);
		}

		/// <summary>A deep copy of an element or document; CDATA becomes escaped text, comments and the like are dropped.</summary>
		public static Xml copyXml(Xml xml) {
			Xml c = xml.nodeType == Xml.Document ? Xml.createDocument() : xml.createElement(xml.nodeName);
			Iterator<string> atts = xml.attributes();
			while (atts.hasNext()) {
				string a = atts.next();
				c.set(a, xml.get(a));
			}
			Iterator<Xml> it = xml.iterator();
			while (it.hasNext()) {
				Xml x = it.next();
				if (x.nodeType == Xml.Element) c.addChild(copyXml(x));
				else if (x.nodeType == Xml.PCData) c.addChild(c.createPCData(x.getNodeValue()));
				else if (x.nodeType == Xml.CData) c.addChild(c.createPCData(htmlEscape(x.getNodeValue())));
			}
			return c;
		}

		/// <summary>Escapes &amp; &lt; &gt; and the double quote.</summary>
		public static string htmlEscape(string s) {
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
		}

		public static string htmlUnescape(string s) {
			return s.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
		}

		/// <summary>The code point of a MathML named entity, or -1.</summary>
		public static int resolveMathMLEntity(string name) {
			return resolver.resolveEntity(name);
		}

		/// <summary>Replaces the known MathML named entities by their characters. The five XML entities
		/// (lt gt amp quot apos), character references and unknown names are left as they are.</summary>
		public static string filterMathMLEntities(string s) {
			return ENTITY.Replace(s, m => {
				string name = m.Groups[1].Value;
				if (name == "lt" || name == "gt" || name == "amp" || name == "quot" || name == "apos") return m.Value;
				int c = resolver.resolveEntity(name);
				return c < 0 ? m.Value : Utf8.uchr(c);
			});
		}

		/// <summary>Sets a raw (already escaped) attribute value, as getAttribute returns it.</summary>
		public static void setAttribute(Xml xml, string name, string value) {
			xml.set(name, value);
		}

		/// <summary>The raw text of all descendant text nodes.</summary>
		public static string getInnerText(Xml xml) {
			if (xml.nodeType == Xml.PCData || xml.nodeType == Xml.CData) return xml.getNodeValue();
			StringBuf b = new StringBuf();
			Iterator<Xml> it = xml.iterator();
			while (it.hasNext()) b.add(getInnerText(it.next()));
			return b.ToString();
		}

		/// <summary>Replaces the children by one text node holding the raw text.</summary>
		public static void setText(Xml xml, string text) {
			Iterator<Xml> it = xml.iterator();
			while (it.hasNext()) xml.removeChild(it.next());
			xml.addChild(xml.createPCData(text));
		}

		/// <summary>The markup inside the element.</summary>
		public static string getElementContent(Xml xml) {
			StringBuf b = new StringBuf();
			Iterator<Xml> it = xml.iterator();
			while (it.hasNext()) b.add(it.next().ToString());
			return b.ToString();
		}

		/// <summary>Whether b has the same attributes with the same values as a; false when b is null.</summary>
		public static bool hasSameAttributes(Xml a, Xml b) {
			if (b == null || b.nodeType != Xml.Element) return false;
			int n = 0;
			Iterator<string> it = a.attributes();
			while (it.hasNext()) {
				string k = it.next();
				if (a.get(k) != b.get(k)) return false;
				n++;
			}
			it = b.attributes();
			while (it.hasNext()) { it.next(); n--; }
			return n == 0;
		}

		/// <summary>The elements named name among the nodes of it (not their descendants).</summary>
		public static Array<Xml> getElementsByTagName(Iterator<Xml> it, string name) {
			Array<Xml> a = new Array<Xml>();
			while (it.hasNext()) {
				Xml x = it.next();
				if (x.nodeType == Xml.Element && x.nodeName == name) a.push(x);
			}
			return a;
		}

		/// <summary>Puts newChild in the place of oldChild, the child at element position index of parent.</summary>
		public static void replaceIndexSub(Xml parent, int index, Xml oldChild, Xml newChild) {
			int pos = 0;
			Iterator<Xml> it = parent.iterator();
			while (it.hasNext() && it.next() != oldChild) pos++;
			parent.removeChild(oldChild);
			parent.insertChild(newChild, pos);
		}

		/// <summary>The namespace URI bound to prefix (null: the default namespace) where xml stands, or null.</summary>
		public static string getNamespace(Xml xml, string prefix) {
			string att = prefix == null ? "xmlns" : "xmlns:" + prefix;
			for (Xml x = xml; x != null; x = x.parent()) {
				if (x.nodeType == Xml.Element && x.get(att) != null) return x.get(att);
			}
			return null;
		}

		/// <summary>A copy whose element names (and with inAttributes the attribute names) carry the
		/// prefix; names that already have one, and xmlns declarations, are kept.</summary>
		public static Xml copyXmlNamespace(Xml xml, string prefix, bool inAttributes) {
			Xml c = xml.nodeType == Xml.Document ? Xml.createDocument() : xml.createElement(xml.nodeName.IndexOf(':') < 0 ? prefix + ":" + xml.nodeName : xml.nodeName);
			Iterator<string> atts = xml.attributes();
			while (atts.hasNext()) {
				string a = atts.next();
				c.set(inAttributes && a.IndexOf(':') < 0 && a != "xmlns" ? prefix + ":" + a : a, xml.get(a));
			}
			Iterator<Xml> it = xml.iterator();
			while (it.hasNext()) {
				Xml x = it.next();
				if (x.nodeType == Xml.Element) c.addChild(copyXmlNamespace(x, prefix, inAttributes));
				else if (x.nodeType == Xml.PCData) c.addChild(c.createPCData(x.getNodeValue()));
				else if (x.nodeType == Xml.CData) c.addChild(c.createPCData(htmlEscape(x.getNodeValue())));
			}
			return c;
		}

		/// <summary>The root element of a document (an element is its own root).</summary>
		public static Xml getDocumentElement(Xml doc) {
			return doc.nodeType == Xml.Document ? doc.firstElement() : doc;
		}

		/// <summary>Runs of white space become one space; leading and trailing space is dropped.</summary>
		public static string normalizeWhitespace(string s) {
			return Regex.Replace(s, "\\s+", " ").Trim();
		}
	}
}
