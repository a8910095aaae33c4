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
	}
}
