using System;
using com.belrabex.std;
using com.belrabex.system;

namespace com.belrabex.editor.formula {
	/// <summary>
	/// The common entries of the MathML operator dictionary. Each group reads
	/// "form lspace rspace flags:operators", with the form P (prefix), I (infix) or S (postfix),
	/// the spaces in eighteenths of an em (OperatorAttributes.SPACE_*) and the flags s stretchy,
	/// f fence, y symmetric, l largeop, m movablelimits, a accent and p separator. Operators are
	/// separated by spaces. An operator missing from the table gets the OperatorAttributes
	/// defaults.
	/// </summary>
	public class OperatorDictionary {
		private static readonly string[] GROUPS = new string[] {
			"P00fsy:( [ { | \u2016 \u2308 \u230A \u2329 \u27E8 \u27E6",
			"S00fsy:) ] } | \u2016 \u2309 \u230B \u232A \u27E9 \u27E7",
			"I03p:, ;",
			"I00p:\u2063",
			"I00:\u2061 \u2062 \u2064 \u2026 \u22EF \u22EE \u22F1 \\",
			"I44:+ - \u2212 \u00B1 \u2213 \u00D7 \u00F7 * \u2217 \u00B7 \u22C5 \u2218 \u2219 \u2216 \u222A \u2229 \u2227 \u2228 \u2295 \u2296 \u2297 \u2298 \u2299 \u228E \u2294 \u2293",
			"P01:+ - \u2212 \u00B1 \u2213",
			"I11:/",
			"I12::",
			"I55:= < > \u2264 \u2265 \u2260 \u2248 \u2261 \u2262 \u223C \u2243 \u2245 \u221D \u226A \u226B \u227A \u227B \u2208 \u2209 \u220B \u2282 \u2283 \u2284 \u2286 \u2287 \u228A \u228B \u22A5 \u2225 \u2223 \u2226 \u22A2 \u22A8 \u2234 \u2235 \u2254 \u2A7D \u2A7E",
			"I55s:\u2190 \u2191 \u2192 \u2193 \u2194 \u2195 \u21A6 \u21A9 \u21AA \u21BC \u21C0 \u21C4 \u21C6 \u21CC \u21D0 \u21D2 \u21D4 \u27F5 \u27F6 \u27F7 \u27F8 \u27F9 \u27FA",
			"P21:\u00AC \u2200 \u2203 \u2204 \u2202 \u2207",
			"P12lmy:\u2211 \u220F \u2210 \u22C2 \u22C3 \u22C0 \u22C1 \u2A00 \u2A01 \u2A02 \u2A04 \u2A06",
			"P01ly:\u222B \u222C \u222D \u222E \u222F \u2230 \u2A0C",
			"P12m:lim max min sup inf",
			"P11s:\u221A",
			"S10:! %",
			"S00:\u2032 \u2033 \u2034 \u00B0",
			"S00as:\u00AF _ \u203E ^ \u02C6 ~ \u02DC \u02C7 \u23B4 \u23B5 \u23DC \u23DD \u23DE \u23DF \uFE37 \uFE38",
			"S00a:\u02D9 \u00A8 \u00B4 \u02CA \u02CB \u20D7"
		};
		private static Hash<OperatorAttributes> table = null;
		private DefaultStylesProvider dsp;

		public OperatorDictionary(DefaultStylesProvider dsp) {
			this.dsp = dsp;
		}

		public OperatorAttributes getAttributes(string op, int form) {
			return getAttributesImpl(op, dsp != null && dsp.isDefaultStretchy(), form);
		}

		/// <summary>
		/// A form missing from the table falls back to infix, then postfix, then prefix, as MathML
		/// asks. With defaultStretchy every operator that StretchyChar can draw is stretchy.
		/// </summary>
		public static OperatorAttributes getAttributesImpl(string op, bool defaultStretchy, int form) {
			OperatorAttributes entry = find(op, form);
			if (entry == null) entry = find(op, OperatorAttributes.FORM_INFIX);
			if (entry == null) entry = find(op, OperatorAttributes.FORM_POSTFIX);
			if (entry == null) entry = find(op, OperatorAttributes.FORM_PREFIX);
			OperatorAttributes a = new OperatorAttributes(entry);
			a.form = form;
			if (defaultStretchy && isPotentialStretchyChar(op, form)) a.stretchy = true;
			return a;
		}

		/// <summary>True for a single character that StretchyChar can stretch.</summary>
		public static bool isPotentialStretchyChar(string op, int form) {
			if (op == null || Utf8.getLength(op) != 1) return false;
			StretchyChar sc = new StretchyChar();
			int c = Utf8.charCodeAt(op, 0);
			return sc.canStretch(c, StretchyChar.VERTICAL) || sc.canStretch(c, StretchyChar.HORIZONTAL);
		}

		/// <summary>
		/// True when the operator could stretch but the table does not make it stretchy in any
		/// form, so a typed one is marked stretchy="false".
		/// </summary>
		public static bool disableStretchy(string op) {
			return isPotentialStretchyChar(op, OperatorAttributes.FORM_INFIX)
				&& !getAttributesImpl(op, false, OperatorAttributes.FORM_PREFIX).stretchy
				&& !getAttributesImpl(op, false, OperatorAttributes.FORM_INFIX).stretchy
				&& !getAttributesImpl(op, false, OperatorAttributes.FORM_POSTFIX).stretchy;
		}

		private static OperatorAttributes find(string op, int form) {
			if (table == null) {
				Hash<OperatorAttributes> t = new Hash<OperatorAttributes>();
				for (int i = 0; i < GROUPS.Length; i++) {
					string g = GROUPS[i];
					int colon = g.IndexOf(':');
					OperatorAttributes a = new OperatorAttributes(null);
					a.form = "PIS".IndexOf(g[0]);
					a.lspace = g[1] - '0';
					a.rspace = g[2] - '0';
					string flags = g.Substring(3, colon - 3);
					a.stretchy = flags.IndexOf('s') >= 0;
					a.fence = flags.IndexOf('f') >= 0;
					a.symmetric = flags.IndexOf('y') >= 0;
					a.largeop = flags.IndexOf('l') >= 0;
					a.movablelimits = flags.IndexOf('m') >= 0;
					a.accent = flags.IndexOf('a') >= 0;
					a.separator = flags.IndexOf('p') >= 0;
					Array<string> ops = Std.Split(g.Substring(colon + 1), " ");
					for (int j = 0; j < ops.Length; j++) t.set(ops[j] + "@" + a.form, a);
				}
				table = t;
			}
			return table.get(op + "@" + form);
		}
	}
}
