namespace com.belrabex.util.mathml {
	using com.belrabex.std;
	using com.belrabex.util.xml;

	/// <summary>
	/// Compares two MathML formulas. The answer is the second formula in which the parts that differ from
	/// the first go through the diff transformer: parts only the first has as deleted, parts only the second
	/// has as inserted. Rows (math, mrow, mstyle ...) are aligned on their longest common run of equal
	/// children; other elements are compared slot by slot, and a changed slot holds an mrow with the deleted
	/// and the inserted part. Elements with text (mi, mn, ci ...) are compared whole. With annotated inputs
	/// the answer is a semantics element that also carries both inputs as annotation-xml named "before" and
	/// "after".
	/// </summary>
	public class MathMLComparator {
		private static string ROWS = "@math@mrow@mstyle@msqrt@menclose@mpadded@mphantom@merror@mtd@mfenced@";

		private DiffTransformerInterface transformer = new DiffHighlighter();
		private bool annotateComparisonInputs = false;

		public MathMLComparator() {
		}

		public void setDiffTransformer(DiffTransformerInterface transformer) {
			this.transformer = transformer;
		}

		public void setAnnotateComparisonInputs(bool annotate) {
			this.annotateComparisonInputs = annotate;
		}

		/// <summary>Throws on input that is not well-formed XML.</summary>
		public string diff(string before, string after) {
			Xml a = clean(WXmlUtils.parseXML(before).firstElement());
			Xml b = clean(WXmlUtils.parseXML(after).firstElement());
			Xml res = shallowCopy(b);
			Xml content = res;
			if (annotateComparisonInputs) {
				Xml semantics = b.createElement("semantics");
				content = b.createElement("mrow");
				semantics.addChild(content);
				semantics.addChild(annotation("before", a));
				semantics.addChild(annotation("after", b));
				res.addChild(semantics);
			}
			foreach (Xml x in diffChildren(a, b)) {
				content.addChild(x);
			}
			return WXmlUtils.serializeXML(res);
		}

		private Xml annotation(string name, Xml input) {
			Xml x = input.createElement("annotation-xml");
			x.set("name", name);
			x.set("encoding", "MathML-Presentation");
			x.addChild(WXmlUtils.copyXml(input));
			return x;
		}

		private Xml diffNode(Xml a, Xml b) {
			if (key(a) == key(b)) {
				return WXmlUtils.copyXml(b);
			}
			if (sameKind(a, b) && !isLeaf(a) && !isLeaf(b) && (isRow(b) || WXmlUtils.getElements(a).length == WXmlUtils.getElements(b).length)) {
				Xml res = shallowCopy(b);
				foreach (Xml x in diffChildren(a, b)) {
					res.addChild(x);
				}
				return res;
			}
			Xml row = b.createElement("mrow");
			row.addChild(transformer.deleted(WXmlUtils.copyXml(a)));
			row.addChild(transformer.inserted(WXmlUtils.copyXml(b)));
			return row;
		}

		private Array<Xml> diffChildren(Xml a, Xml b) {
			Array<Xml> x = WXmlUtils.getElements(a);
			Array<Xml> y = WXmlUtils.getElements(b);
			Array<Xml> res = new Array<Xml>();
			if (!isRow(b) && x.length == y.length) {
				for (int i = 0; i < y.length; i++) {
					res.push(diffNode(x[i], y[i]));
				}
				return res;
			}
			// lcs[i][j]: length of the longest common run of equal children of x[i..] and y[j..].
			int[,] lcs = new int[x.length + 1, y.length + 1];
			for (int i = x.length - 1; i >= 0; i--) {
				for (int j = y.length - 1; j >= 0; j--) {
					lcs[i, j] = key(x[i]) == key(y[j]) ? lcs[i + 1, j + 1] + 1 : System.Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
				}
			}
			int p = 0, q = 0;
			Array<Xml> deleted = new Array<Xml>();
			Array<Xml> inserted = new Array<Xml>();
			while (p < x.length || q < y.length) {
				if (p < x.length && q < y.length && key(x[p]) == key(y[q])) {
					flush(deleted, inserted, res);
					res.push(WXmlUtils.copyXml(y[q]));
					p++;
					q++;
				} else if (q >= y.length || (p < x.length && lcs[p + 1, q] >= lcs[p, q + 1])) {
					deleted.push(x[p++]);
				} else {
					inserted.push(y[q++]);
				}
			}
			flush(deleted, inserted, res);
			return res;
		}

		/// <summary>Emits a run of deleted and inserted children: pairs of the same kind are compared inside.</summary>
		private void flush(Array<Xml> deleted, Array<Xml> inserted, Array<Xml> res) {
			int n = System.Math.Max(deleted.length, inserted.length);
			for (int i = 0; i < n; i++) {
				Xml d = i < deleted.length ? deleted[i] : null;
				Xml s = i < inserted.length ? inserted[i] : null;
				if (d != null && s != null && sameKind(d, s) && !isLeaf(d) && !isLeaf(s)) {
					res.push(diffNode(d, s));
				} else {
					if (d != null) res.push(transformer.deleted(WXmlUtils.copyXml(d)));
					if (s != null) res.push(transformer.inserted(WXmlUtils.copyXml(s)));
				}
			}
			deleted.clear();
			inserted.clear();
		}

		private static bool sameKind(Xml a, Xml b) {
			return a.nodeName == b.nodeName && WXmlUtils.hasSameAttributes(a, b);
		}

		private static bool isRow(Xml x) {
			return ROWS.IndexOf("@" + x.nodeName + "@") >= 0;
		}

		/// <summary>An element with text (mi, mn, mo, ci ...) is compared as a whole.</summary>
		private static bool isLeaf(Xml x) {
			Iterator<Xml> it = x.iterator();
			while (it.hasNext()) {
				if (it.next().nodeType != Xml.Element) return true;
			}
			return false;
		}

		private static string key(Xml x) {
			return WXmlUtils.serializeXML(x);
		}

		private static Xml shallowCopy(Xml x) {
			Xml c = x.createElement(x.nodeName);
			Iterator<string> atts = x.attributes();
			while (atts.hasNext()) {
				string n = atts.next();
				c.set(n, x.get(n));
			}
			return c;
		}

		/// <summary>A copy without comments and whitespace-only text.</summary>
		private static Xml clean(Xml x) {
			Xml c = shallowCopy(x);
			Iterator<Xml> it = x.iterator();
			while (it.hasNext()) {
				Xml n = it.next();
				if (n.nodeType == Xml.Element) {
					c.addChild(clean(n));
				} else if ((n.nodeType == Xml.PCData || n.nodeType == Xml.CData) && n.getNodeValue().Trim().Length > 0) {
					c.addChild(n.nodeType == Xml.PCData ? c.createPCData(n.getNodeValue()) : c.createPCData(WXmlUtils.htmlEscape(n.getNodeValue())));
				}
			}
			return c;
		}
	}
}
