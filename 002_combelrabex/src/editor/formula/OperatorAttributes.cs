/*
 * Holds the display attributes of one formula operator as plain public fields and converts several
 * of them to and from strings. Spacing is stored as an integer level from SPACE_NONE to
 * SPACE_VERYVERYTHICK and translated through the paired name constants, while the boolean
 * accessors use the literal strings "true" and "false". The copy constructor either clones another
 * instance or fills in defaults, and merge layers one attribute set over another field by field.
 */
using com.belrabex.std;
using System;
using com.belrabex.common;
using com.belrabex.editor;
using com.belrabex.editor.formula;

namespace com.belrabex.editor.formula {
	public class OperatorAttributes {
		
		/// <summary>
		/// Operator position codes held in form; the constructor defaults to FORM_PREFIX.
		/// </summary>
		public const int FORM_PREFIX = 0;
		public const int FORM_INFIX = 1;
		public const int FORM_POSTFIX = 2;
		public const int LINEBREAKSTYLE_BEFORE = 0;
		public const int LINEBREAKSTYLE_AFTER = 1;
		public const int LINEBREAKSTYLE_DUPLICATE = 2;
		/// <summary>
		/// Spacing levels ordered from none to widest; lspace and rspace hold one of these, and
		/// each nonzero level pairs with a _STR name below.
		/// </summary>
		public const int SPACE_NONE = 0;
		public const int SPACE_VERYVERYTHIN = 1;
		public const int SPACE_VERYTHIN = 2;
		public const int SPACE_THIN = 3;
		public const int SPACE_MEDIUM = 4;
		public const int SPACE_THICK = 5;
		public const int SPACE_VERYTHICK = 6;
		public const int SPACE_VERYVERYTHICK = 7;

		public const string SPACE_VERYVERYTHIN_STR = "veryverythinmathspace";
		public const string SPACE_VERYTHIN_STR = "verythinmathspace";
		public const string SPACE_THIN_STR = "thinmathspace";
		public const string SPACE_MEDIUM_STR = "mediummathspace";
		public const string SPACE_THICK_STR = "thickmathspace";
		public const string SPACE_VERYTHICK_STR = "verythickmathspace";
		public const string SPACE_VERYVERYTHICK_STR = "veryverythickmathspace";
		public int form;
		public bool accent;
		public bool fence;
		public bool largeop;
		public int linebreakstyle;
		public bool movablelimits;
		public bool separator;
		public bool stretchy;
		public bool symmetric;
		public int lspace;
		public int rspace;

		/// <summary>
		/// Passing null gives the defaults: prefix form, every flag false except symmetric,
		/// before-style line breaking and thick spacing on both sides; otherwise every field is
		/// copied from copy.
		/// </summary>
		public OperatorAttributes(OperatorAttributes copy) {
			if (copy == null) {
				this.form = OperatorAttributes.FORM_PREFIX;
				this.accent = false;
				this.fence = false;
				this.largeop = false;
				this.linebreakstyle = OperatorAttributes.LINEBREAKSTYLE_BEFORE;
				this.movablelimits = false;
				this.separator = false;
				this.stretchy = false;
				this.symmetric = true;
				this.lspace = OperatorAttributes.SPACE_THICK;
				this.rspace = OperatorAttributes.SPACE_THICK;
			} else {
				this.form = copy.form ;
				this.accent = copy.accent ;
				this.fence = copy.fence ;
				this.largeop = copy.largeop ;
				this.linebreakstyle = copy.linebreakstyle ;
				this.movablelimits = copy.movablelimits ;
				this.separator = copy.separator ;
				this.stretchy = copy.stretchy ;
				this.symmetric = copy.symmetric ;
				this.lspace = copy.lspace ;
				this.rspace = copy.rspace ;
			}

		}

		public string getLspace() {
			return getStringSpace(lspace);
		}

		public string getRspace() {
			return getStringSpace(rspace);
		}

		/// <summary>
		/// Any level without a name, including SPACE_NONE or an out-of-range value such as 9,
		/// becomes the string "0".
		/// </summary>
		private string getStringSpace(int space) {
			switch (space) {
		case SPACE_VERYVERYTHIN:
			return SPACE_VERYVERYTHIN_STR;
		case SPACE_VERYTHIN:
			return SPACE_VERYTHIN_STR;
		case SPACE_THIN:
			return SPACE_THIN_STR;
		case SPACE_MEDIUM:
			return SPACE_MEDIUM_STR;
		case SPACE_THICK:
			return SPACE_THICK_STR;
		case SPACE_VERYTHICK:
			return SPACE_VERYTHICK_STR;
		case SPACE_VERYVERYTHICK:
			return SPACE_VERYVERYTHICK_STR;
				default:
			return "0";
			}
		}

		/// <summary>
		/// Comparison is exact and case-sensitive, so any unrecognised string, for example "0" or
		/// "ThinMathSpace", maps to SPACE_NONE, which lets "0" round-trip through getStringSpace; a
		/// null argument throws NullReferenceException.
		/// </summary>
		private int getIntSpace(string space) {
			if (space.Equals(SPACE_VERYVERYTHIN_STR)) return SPACE_VERYVERYTHIN; else if (space.Equals(SPACE_VERYTHIN_STR)) return SPACE_VERYTHIN; else if (space.Equals(SPACE_THIN_STR)) return SPACE_THIN; else if (space.Equals(SPACE_MEDIUM_STR)) return SPACE_MEDIUM; else if (space.Equals(SPACE_THICK_STR)) return SPACE_THICK; else if (space.Equals(SPACE_VERYTHICK_STR)) return SPACE_VERYTHICK; else if (space.Equals(SPACE_VERYVERYTHICK_STR)) return SPACE_VERYVERYTHICK; else return SPACE_NONE;
		}

		public void setLspace(string lspace) {
			this.lspace =  getIntSpace(lspace);
		}

		public void setRspace(string rspace) {
			this.rspace =  getIntSpace(rspace);
		}

		/// <summary>
		/// For each field this takes overwrite's value only where overwrite differs from baseObj,
		/// otherwise keeping its own; e.g. base lspace THICK and overwrite lspace THIN sets lspace
		/// to THIN, but if both are THICK this keeps whatever it already had. Neither argument may
		/// be null.
		/// </summary>
		public void merge(OperatorAttributes baseObj, OperatorAttributes overwrite) {
			if (!baseObj.form.Equals(overwrite.form)) form = overwrite.form;
			if (!baseObj.accent.Equals(overwrite.accent)) accent = overwrite.accent;
			if (!baseObj.fence.Equals(overwrite.fence)) fence = overwrite.fence;
			if (!baseObj.largeop.Equals(overwrite.largeop)) largeop = overwrite.largeop;
			if (!baseObj.linebreakstyle.Equals(overwrite.linebreakstyle)) linebreakstyle = overwrite.linebreakstyle;
			if (!baseObj.movablelimits.Equals(overwrite.movablelimits)) movablelimits = overwrite.movablelimits;
			if (!baseObj.separator.Equals(overwrite.separator)) separator = overwrite.separator;
			if (!baseObj.stretchy.Equals(overwrite.stretchy)) stretchy = overwrite.stretchy;
			if (!baseObj.symmetric.Equals(overwrite.symmetric)) symmetric = overwrite.symmetric;
			if (!baseObj.lspace.Equals(overwrite.lspace)) lspace = overwrite.lspace;
			if (!baseObj.rspace.Equals(overwrite.rspace)) rspace = overwrite.rspace;
		}

		public string getStretchy() {
			if (stretchy) return "true"; else return "false";
		}

		/// <summary>
		/// Only the exact lowercase string "true" sets the flag; "TRUE", "1" or anything else
		/// clears it, and setLargeop and setAccent behave the same way.
		/// </summary>
		public void setStretchy(string v) {
			this.stretchy = v.Equals("true");
		}

		public string getLargeop() {
			if (largeop) return "true"; else return "false";
		}

		public void setLargeop(string v) {
			this.largeop = v.Equals("true");
		}

		public string getAccent() {
			if (accent) return "true"; else return "false";
		}

		public void setAccent(string v) {
			this.accent = v.Equals("true");
		}
	}
}
