/*
 * Represents a template record in the equation tree by turning numeric codes into symbolic names.
 * setSelector maps a selector code to a template name, and setVariation decodes a variation field
 * into a list of variation names chosen by that selector code. Both of them, and
 * setTemplateOptions, branch on the stored selector code, so setSelector has to be called first.
 * The name tables are static, shared by all instances and filled on first use. ToString prints the
 * selector, then the variations and children, and ends with _END.
 */
using System;

using com.belrabex.std;
using com.belrabex.util.xml;

namespace com.belrabex.mtef.parser
{
	public class TemplNode : RecordNode
	{
		public TemplNode() : base(RecordNode.R_TMPL)
		{
		}

		/// <summary>
		/// Stores the raw code for later decoding and looks up its name; the code must be an index
		/// into the 38-entry selector table (0 to 37), otherwise the array lookup throws.
		/// </summary>
		public void setSelector(int selector)
		{
			selectorCode = selector;
			initSelectors();
			this.selector = templateSelectors[selector];
		}

		/// <summary>
		/// Rebuilds the variation list from scratch on each call, so repeated calls do not
		/// accumulate names; the selector code must already be set.
		/// </summary>
		public void setVariation(int variation)
		{
			this.variation = variation;
			initVariations();
			variations = new Array<String>();
			// For codes 15 to 23, bits 0x10, 0x20 and 0x40 add BO_LOWER, BO_UPPER and BO_SUM;
			// codes 15 and 23 also reach their own branch below, so their list can hold names from
			// both decodings.
			if (selectorCode >= 15 && selectorCode <= 23) // Limits
			{
				int mask = 0x10;
				for (int i = 0;i < 3;i++) {
					if ((this.variation & mask)!=0) variations.push(limitVariations[i]);
				mask *=2;
				}
			}
			// Codes in these ranges use a plain bit field: bit i of the variation selects entry i
			// of the chosen table, reading the low bits first and stopping at the table length.
			if ((selectorCode >= 0 && selectorCode <= 8) || (selectorCode >= 11 && selectorCode <= 13)
				|| (selectorCode >= 24 && selectorCode <= 31) || selectorCode >= 36)
			{
				Array<String> v;
				// A code in these ranges that matches none of the tests below (31, or 38 and
				// above) falls through to the vector table.
				if (selectorCode >= 0 && selectorCode <= 8) v = fenceVariations;
				else if (selectorCode == 11) v = fractionVariations;
				else if (selectorCode == 12 || selectorCode == 13) v = barsVariations;
				else if (selectorCode == 24 || selectorCode == 25) v = hbracesVariations;
				else if (selectorCode == 26) v = logdivisionVariations;
				else if (selectorCode >= 27 && selectorCode <= 29) v = subsupVariations;
				else if (selectorCode == 30) v = diracVariations;
				else if (selectorCode == 36) v = overstrikesVariations;
				else if (selectorCode == 37) v = boxesVariations;
				else v = vectorVariations;

				// Example: a fence code with variation 3 (binary 11) yields FENCE_L then FENCE_R,
				// and variation 2 yields only FENCE_R.
				int j = this.variation;
				for (int i = 0;i < v.Length; i++) {
					if (j % 2 == 1) variations.push(v[i]);
					j /= 2;
				}
			}
			else if (selectorCode == 9) // Interval
			{
				// The low nibble picks the left delimiter (entries 0-3) and the higher bits pick
				// the right one (entries 4-7); e.g. 0x21 gives val 1, INTV_LEFT_RP, and valR 2,
				// INTV_RIGHT_LB.
				int val = variation % 16;
				int valR = variation / 16;
				variations.push(intervalVariations[val]);
				variations.push(intervalVariations[valR + 4]);
			}
			else if (selectorCode == 10) // Radical
			{
				// The variation is used directly as the index, so only 0 and 1 are accepted.
				variations.push(radicalVariations[variation]);
			}
			else if (selectorCode == 14) // Arrows
			{
				// Traced for variation 33 (binary 100001): it is odd, so AR_SINGLE is skipped; bit
				// 0 adds AR_DOUBLE, bits 1-3 map to entries 2-4, and after four halvings val is 2;
				// bit 4 is clear, and bit 5 adds entry 8, AR_SOL, because bits 4 and 5 use entries
				// 5 and 6 for even variations and entries 7 and 8 for odd ones.
				int val = variation;
				if (val % 2 == 0) variations.push(arrowVariations[0]);
				int index = 1;
				while (index < 5)
				{
					if (val % 2 == 1) variations.push(arrowVariations[index]);
					val /= 2;
					index ++;
				}
				while (index < 7)
				{
				if (val % 2 == 1)
					if (variation % 2 == 0) variations.push(arrowVariations[index]);
					else variations.push(arrowVariations[index+2]);
					val /= 2;
					index ++;
				}
			}
			else if (selectorCode == 15)
			{
				// Bits 0-1 select INT_1 to INT_3 (0 adds nothing), bits 2-3 select the loop
				// entries 3-5, and any value of 256 or more adds INT_EXPAND; e.g. 262 gives INT_2,
				// INT_LOOP and INT_EXPAND.
				int lower = variation % 4;
				if (lower != 0) variations.push(integralVariations[lower - 1]);
				int upper = (variation / 4) % 4;
				if (upper != 0) variations.push(integralVariations[upper + 2]);
				int halfmode = variation / 256;
				if (halfmode != 0) variations.push(integralVariations[integralVariations.Length - 1]);
			}
			else if (selectorCode == 23) // Limits
			{
				// Only bit 0 counts: 0 adds SUBAR and 1 adds DUBAR.
				int mode = variation & 0x1;
				variations.push(limitsVariations[mode]);
			}
		}

		/// <summary>
		/// Turns the options code into a named option only for the fence codes 0-8 and the integral
		/// code 15; other selectors ignore it, and it depends on the selector code already being
		/// set.
		/// </summary>
		public void setTemplateOptions(int opt)
		{
			if (selectorCode >= 0 && selectorCode <= 8)
			{
				if (opt == 0) setOption("middle-baseline");
				else if (opt == 1) setOption("baseline");
				else setOption("middle");
			}
			else if (selectorCode == 15) // Integral
			{
				if (opt == 0) setOption("fixed-size");
				else setOption("expandable");
			}
		}


		private static void initSelectors()
		{
			if (templateSelectors == null) { templateSelectors = new String[]{"ANGLE", "PAREN", "BRACE", "BRACK", "BAR", "DBAR", "FLOOR", "CEILING", "OBRACK", "INTERVAL", "ROOT", "FRACT", "UBAR", "OBAR", "ARROW", "INTEG", "SUM", "PROD", "COPROD", "UNION", "INTER", "INTOP", "SUMOP", "LIM", "HBRACE", "HBRACK", "LDIV", "SUB", "SUP", "SUBSUP", "DIRAC", "VEC", "TILDE", "HAT", "ARC", "JSTATUS", "STRIKE", "BOX"}; }
		}

		/// <summary>
		/// Each shared static table is filled only while it is still null, so the first call
		/// creates the tables and later calls reuse the same arrays.
		/// </summary>
		private void initVariations()
		{
			if (limitVariations == null) { limitVariations = new String[]{"BO_LOWER", "BO_UPPER", "BO_SUM"}; }
			if (fenceVariations == null) { fenceVariations = new String[]{"FENCE_L", "FENCE_R"}; }
			if (intervalVariations == null) { intervalVariations = new String[]{ "INTV_LEFT_LP", "INTV_LEFT_RP", "INTV_LEFT_LB", "INTV_LEFT_RB", "INTV_RIGHT_LP", "INTV_RIGHT_RP", "INTV_RIGHT_LB", "INTV_RIGHT_RB"}; }
			if (radicalVariations == null) { radicalVariations = new String[]{"ROOT_SQ", "ROOT_NTH"}; }
			if (fractionVariations == null) { fractionVariations = new String[]{"FR_SMALL", "FR_SLASH", "FR_BASE"}; }
			if (barsVariations == null) { barsVariations = new String[]{"BAR_DOUBLE"}; }
			if (arrowVariations == null) { arrowVariations = new String[]{"AR_SINGLE", "AR_DOUBLE", "AR_HARPOON", "AR_TOP", "AR_BOTTOM", "AR_LEFT", "AR_RIGHT", "AR_LOS", "AR_SOL"}; }
			if (integralVariations == null) { integralVariations = new String[]{"INT_1", "INT_2", "INT_3", "INT_LOOP", "INT_CW_LOOP", "INT_CCW_LOOP", "INT_EXPAND"}; }
			if (limitsVariations == null) { limitsVariations = new String[]{"SUBAR", "DUBAR"}; }
			if (hbracesVariations == null) { hbracesVariations = new String[]{"HB_TOP"}; }
			if (logdivisionVariations == null) { logdivisionVariations = new String[]{"LD_UPPER"}; }
			if (subsupVariations == null) { subsupVariations = new String[]{"SU_PRECEDES"}; }
			if (diracVariations == null) { diracVariations = new String[]{"DI_LEFT", "DI_RIGHT"}; }
			if (vectorVariations == null) { vectorVariations = new String[]{"VE_LEFT", "VE_RIGHT", "VE_UNDER", "VE_HARPOON"}; }
			if (overstrikesVariations == null) { overstrikesVariations = new String[]{"ST_HORIZ", "ST_UP", "ST_DOWN"}; }
			if (boxesVariations == null) { boxesVariations = new String[]{"BX_ROUND", "BX_LEFT", "BX_RIGHT", "BX_TOP", "BX_BOTTOM"}; }
		}
		private static String[] templateSelectors;
		private static String[] limitVariations, fenceVariations, intervalVariations,
			radicalVariations, fractionVariations;
		private static String[] barsVariations, arrowVariations, integralVariations, limitsVariations;
		private static String[] hbracesVariations, logdivisionVariations, subsupVariations,
			diracVariations, vectorVariations, overstrikesVariations, boxesVariations;

		private String selector;
		private Array<String> variations;

		private int selectorCode;
		private int variation;
		
		public String getSelector() { return selector != null ? selector : null; }

		/// <summary>
		/// Creates and keeps an empty list if setVariation has not run, so callers always get a
		/// non-null list.
		/// </summary>
		public Array<String> getVariations() { return variations != null ? variations : variations = new Array<String>(); }

		public bool hasVariation(String variation)
		{
			if (variations != null && variations.Length > 0)
			{
				return variations.contains(variation);
			}
			else return false;
		}

		/// <summary>
		/// Returns the shared static array itself, so a caller that changes it changes the names
		/// seen by every node.
		/// </summary>
		public static String[] getSelectors() { initSelectors(); return templateSelectors; }

		protected override RecordNode newNode() { return new TemplNode(); }

		/// <summary>
		/// The cast assumes the base copy is a TemplNode; replaying setSelector and then
		/// setVariation on it rebuilds its name and list from the stored codes instead of sharing
		/// this node's list.
		/// </summary>
		public override MtefNode copyNode() {
			MtefNode n = base.copyNode();
			TemplNode t1 = (TemplNode)n;
			t1.setSelector(selectorCode);
			t1.setVariation(variation);
			return n;
		  }

		/// <summary>
		/// Produces a flat form such as "_FRACT _FR_SLASH", followed by each child's text and a
		/// closing _END.
		/// </summary>
		public override String ToString() {
		  StringBuf sb = new StringBuf();
		  sb.add("_" + selector);
		  for (int i = 0; i < variations.Length; ++i) {
		    sb.addChar(' ');
		    sb.add("_" + variations[i]);
		  }
		  Iterator<MtefNode> children = getChildren();
		  while (children.hasNext()) {
		    sb.addChar(' ');
		    sb.add(children.next());
		  }
		  sb.addChar(' ');
		  sb.add("_END");
		  return sb.ToString();
		}
	}
}
