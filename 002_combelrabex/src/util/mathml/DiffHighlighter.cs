/*
 * Marks diff results in MathML: a deleted node is wrapped in a horizontal-strike menclose and then
 * in a red-on-pink mstyle, and an inserted node is wrapped in a green-on-light-green mstyle.
 */
namespace com.belrabex.util.mathml {
	using com.belrabex.std;

	/// <summary>Shows deleted parts struck through in red and inserted parts in green.</summary>
	public class DiffHighlighter : DiffTransformerInterface {
		public DiffHighlighter() {
		}

		public Xml deleted(Xml node) {
			Xml strike = node.createElement("menclose");
			strike.set("notation", "horizontalstrike");
			strike.addChild(node);
			return style(strike, "#cc0000", "#ffe0e0");
		}

		public Xml inserted(Xml node) {
			return style(node, "#008000", "#e0ffe0");
		}

		private Xml style(Xml node, string color, string background) {
			Xml s = node.createElement("mstyle");
			s.set("mathcolor", color);
			s.set("mathbackground", background);
			s.addChild(node);
			return s;
		}
	}
}
