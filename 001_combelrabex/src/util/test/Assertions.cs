using com.belrabex.std;
using com.belrabex.util.xml;
using XMLConverter = com.belrabex.chartparsing.XMLConverter;

namespace com.belrabex.util.test {
	/// <summary>Collects the failures and errors of a run, each reported with the current entry's id.</summary>
	public class Assertions {
		private string id;
		private int count = 0;

		public void setId(string id) {
			this.id = id;
		}

		/// <summary>Failures and errors recorded so far.</summary>
		public int getCount() {
			return count;
		}

		public void testAssert(bool ok, string msg) {
			if(!ok) record("FAILED", msg);
		}

		/// <summary>Compares a and b as XML (element names, attributes in any order, trimmed text; whitespace-only
		/// text is ignored), or as strings if either does not parse.</summary>
		public void testAssertXML(string a, string b, string labelA, string labelB, string header) {
			bool same;
			try {
				same = equalNodes(Xml.parse(a), Xml.parse(b));
			} catch(System.Exception) {
				same = a.Trim().Equals(b.Trim());
			}
			testAssert(same, header + "\n\t" + labelA + " " + a + "\n\t" + labelB + " " + b);
		}

		/// <summary>An error, not a failed assertion; the run goes on.</summary>
		public void addError(string msg) {
			record("ERROR", msg);
		}

		private void record(string kind, string msg) {
			count++;
			System.Console.WriteLine(kind + " [" + id + "] " + msg);
		}

		private static bool equalNodes(Xml x, Xml y) {
			if(x.nodeType != y.nodeType || x.nodeName != y.nodeName) return false;
			if(x.nodeType != Xml.Element && x.nodeType != Xml.Document) return text(x).Equals(text(y));
			Array<string> atts = attributes(x);
			if(atts.Length != attributes(y).Length) return false;
			foreach(string att in atts) {
				if(y.get(att) == null || !XMLConverter.trim1(x.get(att)).Equals(XMLConverter.trim1(y.get(att)))) return false;
			}
			Array<Xml> cx = children(x), cy = children(y);
			if(cx.Length != cy.Length) return false;
			for(int i = 0; i < cx.Length; i++) {
				if(!equalNodes(cx[i], cy[i])) return false;
			}
			return true;
		}

		private static Array<string> attributes(Xml x) {
			Array<string> a = new Array<string>();
			Iterator<string> it = x.attributes();
			while(it.hasNext()) a.push(it.next());
			return a;
		}

		/// <summary>Elements and text nodes that are not whitespace only.</summary>
		private static Array<Xml> children(Xml x) {
			Array<Xml> a = new Array<Xml>();
			Iterator<Xml> it = x.iterator();
			while(it.hasNext()) {
				Xml c = it.next();
				if(c.nodeType == Xml.Element || ((c.nodeType == Xml.PCData || c.nodeType == Xml.CData) && text(c).Length > 0)) a.push(c);
			}
			return a;
		}

		private static string text(Xml x) {
			string s = x.getNodeValue().Trim();
			return x.nodeType == Xml.PCData ? XMLConverter.trim1(s) : s;
		}
	}
}
