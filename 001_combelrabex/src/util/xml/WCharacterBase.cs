using System.Globalization;

namespace com.belrabex.util.xml {
	/// <summary>Unicode classification of code points.</summary>
	public class WCharacterBase {
		private static UnicodeCategory category(int c) {
			if (c < 0 || c > 0x10FFFF || (c >= 0xD800 && c <= 0xDFFF)) return UnicodeCategory.OtherNotAssigned;
			return c < 0x10000 ? CharUnicodeInfo.GetUnicodeCategory((char)c) : CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(c), 0);
		}

		/// <summary>A Unicode letter (categories Lu, Ll, Lt, Lm, Lo), mathematical alphanumerics included.</summary>
		public static bool isLetter(int c) {
			return category(c) <= UnicodeCategory.OtherLetter;
		}

		/// <summary>A decimal digit of any script (ASCII, Arabic-Indic, ...).</summary>
		public static bool isDigit(int c) {
			return category(c) == UnicodeCategory.DecimalDigitNumber;
		}

		public static bool isIdentifier(int c) {
			return isLetter(c) || isDigit(c);
		}

		/// <summary>An operator: a math symbol (+ = &lt; &#x2212; ...) or one of - * / and the middle dot.</summary>
		public static bool isOp(int c) {
			return category(c) == UnicodeCategory.MathSymbol || c == '-' || c == '*' || c == '/' || c == 0xB7;
		}

		// Private glyph codes of the drawn roots: ROOT+n (n = 0..30) is a root of size n, ROOT+31 its
		// vertical piece; the same for ROOT_NO_TAIL. The whole family lies in [ROOT, ROOT_VERTICAL_LINE].
		public const int ROOT = 0xEF00;
		public const int ROOT_VERTICAL = ROOT + 31;
		public const int ROOT_NO_TAIL = 0xEF20;
		public const int ROOT_NO_TAIL_VERTICAL = ROOT_NO_TAIL + 31;
		public const int ROOT_LEFT_TAIL = 0xEF40;
		public const int ROOT_VERTICAL_LINE = 0xEF41;
		// Private codes with no Unicode character.
		public const int NEGATIVE_THIN_SPACE = 0xEF42;
		public const int ALIGNMENT_MARK = 0xEF43;
		public const int LINE = 0xEF44;
		public const int SEGMENT = 0xEF45;
		public const int DOUBLE_HORIZONTAL_BAR = 0x2550;

		public const int LINE_FEED = 10;
		public const int ROUND_BRACKET_LEFT = '(';
		public const int ROUND_BRACKET_RIGHT = ')';
		public const int SQUARE_BRACKET_LEFT = '[';
		public const int SQUARE_BRACKET_RIGHT = ']';
		public const int CURLY_BRACKET_LEFT = '{';
		public const int CURLY_BRACKET_RIGHT = '}';
		public const int VERTICAL_BAR = '|';
		public const int CIRCUMFLEX_ACCENT = 0x5E;
		public const int MACRON = 0xAF;
		public const int MODIFIER_LETTER_CIRCUMFLEX_ACCENT = 0x2C6;
		public const int CARON = 0x2C7;
		public const int COMBINING_LOW_LINE = 0x332;
		public const int EPSILON = 0x3B5;
		public const int VAREPSILON = 0x3F5;
		public const int EN_QUAD = 0x2000;
		public const int EM_QUAD = 0x2001;
		public const int EN_SPACE = 0x2002;
		public const int EM_SPACE = 0x2003;
		public const int THICK_SPACE = 0x2004;
		public const int MID_SPACE = 0x2005;
		public const int SIX_PER_EM_SPACE = 0x2006;
		public const int FIGIRE_SPACE = 0x2007;
		public const int PUNCTUATION_SPACE = 0x2008;
		public const int THIN_SPACE = 0x2009;
		public const int HAIR_SPACE = 0x200A;
		public const int ZERO_WIDTH_SPACE = 0x200B;
		public const int ZERO_WIDTH_NON_JOINER = 0x200C;
		public const int ZERO_WIDTH_JOINER = 0x200D;
		public const int DOUBLE_VERTICAL_BAR = 0x2016;
		public const int NARROW_NO_BREAK_SPACE = 0x202F;
		public const int MEDIUM_MATHEMATICAL_SPACE = 0x205F;
		public const int WORD_JOINER = 0x2060;
		public const int PLANCKOVER2PI = 0x210F;
		public const int DOUBLE_STRUCK_ITALIC_CAPITAL_D = 0x2145;
		public const int DOUBLE_STRUCK_ITALIC_SMALL_D = 0x2146;
		public const int DOUBLE_STRUCK_ITALIC_SMALL_E = 0x2147;
		public const int DOUBLE_STRUCK_ITALIC_SMALL_I = 0x2148;
		public const int LEFTWARDS_ARROW = 0x2190;
		public const int UPWARDS_ARROW = 0x2191;
		public const int RIGHTWARDS_ARROW = 0x2192;
		public const int DOWNWARDS_ARROW = 0x2193;
		public const int LEFTRIGHT_ARROW = 0x2194;
		public const int UP_DOWN_ARROW = 0x2195;
		public const int LEFTWARDS_ARROW_FROM_BAR = 0x21A4;
		public const int RIGHTWARDS_ARROW_FROM_BAR = 0x21A6;
		public const int LEFTWARDS_ARROW_WITH_HOOK = 0x21A9;
		public const int RIGHTWARDS_ARROW_WITH_HOOK = 0x21AA;
		public const int LEFTWARDS_HARPOON_WITH_BARB_UPWARDS = 0x21BC;
		public const int RIGHTWARDS_HARPOON_WITH_BARB_UPWARDS = 0x21C0;
		public const int RIGHTWARDS_ARROW_OVER_LEFTWARDS_ARROW = 0x21C4;
		public const int LEFTWARDS_ARROW_OVER_RIGHTWARDS_ARROW = 0x21C6;
		public const int LEFTWARDS_HARPOON_OVER_RIGHTWARDS_HARPOON = 0x21CB;
		public const int RIGHTWARDS_HARPOON_OVER_LEFTWARDS_HARPOON = 0x21CC;
		public const int LEFTWARDS_DOUBLE_ARROW = 0x21D0;
		public const int RIGHTWARDS_DOUBLE_ARROW = 0x21D2;
		public const int LEFT_RIGHT_DOUBLE_ARROW = 0x21D4;
		public const int LEFT_CEILING = 0x2308;
		public const int RIGHT_CEILING = 0x2309;
		public const int LEFT_FLOOR = 0x230A;
		public const int RIGHT_FLOOR = 0x230B;
		public const int TOP_SQUARE_BRACKET = 0x23B4;
		public const int BOTTOM_SQUARE_BRACKET = 0x23B5;
		public const int TOP_PARENTHESIS = 0x23DC;
		public const int BOTTOM_PARENTHESIS = 0x23DD;
		public const int TOP_CURLY_BRACKET = 0x23DE;
		public const int BOTTOM_CURLY_BRACKET = 0x23DF;
		public const int MATHEMATICAL_LEFT_ANGLE_BRACKET = 0x27E8;
		public const int MATHEMATICAL_RIGHT_ANGLE_BRACKET = 0x27E9;
		public const int LONG_LEFTWARDS_ARROW = 0x27F5;
		public const int LONG_RIGHTWARDS_ARROW = 0x27F6;
		public const int LONG_LEFT_RIGHT_ARROW = 0x27F7;
		public const int LONG_LEFTWARDS_DOUBLE_ARROW = 0x27F8;
		public const int LONG_RIGHTWARDS_DOUBLE_ARROW = 0x27F9;
		public const int LONG_LEFT_RIGHT_DOUBLE_ARROW = 0x27FA;
		public const int RIGHTWARDS_ARROW_ABOVE_SHORT_LEFTWARDS_ARROW = 0x2942;
		public const int SHORT_RIGHTWARDS_ARROW_ABOVE_LEFTWARDS_ARROW = 0x2944;

		/// <summary>The relations an aligned column lines up on.</summary>
		public static readonly int[] ALIGNMENT_RELATION_OPERATORS = { '=', '<', '>', 0x2260, 0x2264, 0x2265, 0x2248, 0x2261, 0x2243, 0x2245, 0x223C, 0x221D, 0x2192, 0x21D2, 0x21D4 };

		private static bool inRanges(int c, int[] r) {
			for (int i = 0; i < r.Length; i += 2) {
				if (c >= r[i] && c <= r[i + 1]) return true;
			}
			return false;
		}

		private static readonly int[] RTL_RANGES = { 0x0590, 0x065F, 0x066A, 0x06EF, 0x06FA, 0x08FF, 0xFB1D, 0xFDFF, 0xFE70, 0xFEFF, 0x10800, 0x10FFF, 0x1E800, 0x1EFFF };
		private static readonly int[] ARABIC_RANGES = { 0x0600, 0x06FF, 0x0750, 0x077F, 0x08A0, 0x08FF, 0xFB50, 0xFDFF, 0xFE70, 0xFEFF };

		/// <summary>A character of a right-to-left script (Hebrew, Arabic, ...); Arabic-Indic digits are not.</summary>
		public static bool isRTL(int c) {
			return inRanges(c, RTL_RANGES);
		}

		/// <summary>Whether s holds a character of the Arabic script.</summary>
		public static bool isArabianString(string s) {
			for (int i = 0; i < s.Length; i++) {
				if (inRanges(s[i], ARABIC_RANGES)) return true;
			}
			return false;
		}

		/// <summary>A letter that belongs to a word.</summary>
		public static bool isWord(int c) {
			return isLetter(c);
		}

		/// <summary>Whether s starts with a combining mark.</summary>
		public static bool isCombining(string s) {
			if (s.Length == 0) return false;
			UnicodeCategory k = category(char.ConvertToUtf32(s, 0));
			return k == UnicodeCategory.NonSpacingMark || k == UnicodeCategory.EnclosingMark || k == UnicodeCategory.SpacingCombiningMark;
		}

		/// <summary>A number written left to right: digits with decimal or group separators.</summary>
		public static bool isLTRNumber(string s) {
			bool digit = false;
			for (int i = 0; i < s.Length; i++) {
				if (isDigit(s[i])) digit = true;
				else if (".,\u066B\u066C".IndexOf(s[i]) < 0) return false;
			}
			return digit;
		}

		/// <summary>Function application, invisible times, separator and plus (U+2061..U+2064).</summary>
		public static bool isInvisible(int c) {
			return c >= 0x2061 && c <= 0x2064;
		}

		private static readonly int[] RELATION_RANGES = { '<', '>', 0x2190, 0x21FF, 0x2208, 0x220D, 0x221D, 0x221D, 0x2223, 0x2226, 0x2236, 0x2237, 0x223C, 0x228B, 0x228F, 0x2292, 0x22A2, 0x22A3, 0x22A8, 0x22B8, 0x22D0, 0x22D1, 0x22D6, 0x22ED, 0x27F5, 0x27FF, 0x2A7D, 0x2AB0 };

		/// <summary>A relation operator (= &lt; &#x2264; &#x2208; &#x2282; arrows ...).</summary>
		public static bool isRelation(int c) {
			return inRanges(c, RELATION_RANGES);
		}

		/// <summary>Integrals, drawn larger than the other large operators.</summary>
		public static bool isVeryLarge(int c) {
			return (c >= 0x222B && c <= 0x2233) || (c >= 0x2A0B && c <= 0x2A1C);
		}

		/// <summary>A letter that reaches the ascender height (capitals, b d f h k l t, digits, some Greek).</summary>
		public static bool isTallLetter(int c) {
			return (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "bdfhiklt\u03B2\u03B4\u03B6\u03B8\u03BB\u03BE\u03D1\u03D5".IndexOf((char)c) >= 0 || (c >= 0x391 && c <= 0x3A9);
		}

		/// <summary>A letter with a descender (g j p q y, some Greek).</summary>
		public static bool isLongLetter(int c) {
			return "gjpqy\u03B2\u03B3\u03B6\u03B7\u03BC\u03BE\u03C1\u03C2\u03C6\u03C7\u03C8\u03D5".IndexOf((char)c) >= 0;
		}

		/// <summary>An accent that is tall itself, so it sits closer to its base: arrows and harpoons.</summary>
		public static bool isTallAccent(int c) {
			return (c >= 0x2190 && c <= 0x21FF) || (c >= 0x20D0 && c <= 0x20EF) || (c >= 0x27F5 && c <= 0x27FF);
		}

		private static readonly int[] SYMMETRIC_HORIZONTALS = { MACRON, COMBINING_LOW_LINE, TOP_PARENTHESIS, BOTTOM_PARENTHESIS, TOP_SQUARE_BRACKET, BOTTOM_SQUARE_BRACKET, TOP_CURLY_BRACKET, BOTTOM_CURLY_BRACKET, DOUBLE_HORIZONTAL_BAR };

		/// <summary>A horizontal stretchy character that looks the same mirrored, so it is never mirrored.</summary>
		public static bool isStretchyLTR(int c) {
			return System.Array.IndexOf(SYMMETRIC_HORIZONTALS, c) >= 0;
		}

		/// <summary>A horizontal stretchy character: bars, horizontal brackets, horizontal arrows.</summary>
		public static bool isHorizontalOperator(int c) {
			return isStretchyLTR(c) || c == '_' || c == 0x203E || c == LINE || c == SEGMENT
				|| (c >= LEFTWARDS_ARROW && c <= 0x21FF && c != UPWARDS_ARROW && c != DOWNWARDS_ARROW && c != UP_DOWN_ARROW)
				|| (c >= LONG_LEFTWARDS_ARROW && c <= LONG_LEFT_RIGHT_DOUBLE_ARROW) || c == RIGHTWARDS_ARROW_ABOVE_SHORT_LEFTWARDS_ARROW || c == SHORT_RIGHTWARDS_ARROW_ABOVE_LEFTWARDS_ARROW;
		}

		public static bool isGreek(int c) {
			return c >= 0x370 && c <= 0x3FF;
		}

		// Latin to Greek as on a Greek keyboard: a-z and A-Z in order.
		private const string GREEK_SMALL = "\u03B1\u03B2\u03C7\u03B4\u03B5\u03C6\u03B3\u03B7\u03B9\u03D5\u03BA\u03BB\u03BC\u03BD\u03BF\u03C0\u03B8\u03C1\u03C3\u03C4\u03C5\u03D6\u03C9\u03BE\u03C8\u03B6";
		private const string GREEK_CAPITAL = "\u0391\u0392\u03A7\u0394\u0395\u03A6\u0393\u0397\u0399\u03D1\u039A\u039B\u039C\u039D\u039F\u03A0\u0398\u03A1\u03A3\u03A4\u03A5\u03C2\u03A9\u039E\u03A8\u0396";

		/// <summary>The Greek letter typed with a Latin key; other characters unchanged.</summary>
		public static int latin2Greek(int c) {
			if (c >= 'a' && c <= 'z') return GREEK_SMALL[c - 'a'];
			if (c >= 'A' && c <= 'Z') return GREEK_CAPITAL[c - 'A'];
			return c;
		}

		/// <summary>The inverse of latin2Greek.</summary>
		public static int greek2Latin(int c) {
			int i = GREEK_SMALL.IndexOf((char)c);
			if (i >= 0) return 'a' + i;
			i = GREEK_CAPITAL.IndexOf((char)c);
			return i >= 0 ? 'A' + i : c;
		}

		private const string SUPERSCRIPTS = "\u2070\u00B9\u00B2\u00B3\u2074\u2075\u2076\u2077\u2078\u2079\u207A\u207B\u207C\u207D\u207E\u207F\u2071";
		private const string SUBSCRIPTS = "\u2080\u2081\u2082\u2083\u2084\u2085\u2086\u2087\u2088\u2089\u208A\u208B\u208C\u208D\u208E\u2099\u1D62";
		private const string SCRIPT_BASES = "0123456789+-=()ni";

		/// <summary>A superscript or subscript character such as &#xB2; or &#x2082;.</summary>
		public static bool isSuperscriptOrSubscript(int c) {
			return c < 0x10000 && (SUPERSCRIPTS.IndexOf((char)c) >= 0 || isSubscript(c));
		}

		public static bool isSubscript(int c) {
			return c < 0x10000 && SUBSCRIPTS.IndexOf((char)c) >= 0;
		}

		/// <summary>The plain character of a superscript or subscript (&#xB2; gives 2); others unchanged.</summary>
		public static int normalizeSubSuperScript(int c) {
			if (c >= 0x10000) return c;
			int i = SUPERSCRIPTS.IndexOf((char)c);
			if (i < 0) i = SUBSCRIPTS.IndexOf((char)c);
			return i < 0 ? c : SCRIPT_BASES[i];
		}

		// Negated relations: pairs of (relation, negated relation).
		private static readonly int[] NEGATIONS = { '=', 0x2260, '<', 0x226E, '>', 0x226F, 0x2264, 0x2270, 0x2265, 0x2271, 0x2208, 0x2209, 0x220B, 0x220C,
			0x2282, 0x2284, 0x2283, 0x2285, 0x2286, 0x2288, 0x2287, 0x2289, 0x2261, 0x2262, 0x223C, 0x2241, 0x2243, 0x2244, 0x2245, 0x2247,
			0x2248, 0x2249, 0x2203, 0x2204, 0x2223, 0x2224, 0x2225, 0x2226, 0x2192, 0x219B, 0x2190, 0x219A, 0x2194, 0x21AE, 0x21D2, 0x21CF, 0x21D0, 0x21CD, 0x21D4, 0x21CE };

		/// <summary>The negated form of a relation, or -1.</summary>
		public static int getNegated(int c) {
			for (int i = 0; i < NEGATIONS.Length; i += 2) {
				if (NEGATIONS[i] == c) return NEGATIONS[i + 1];
			}
			return -1;
		}

		/// <summary>A negated relation without its stroke; other characters unchanged.</summary>
		public static int getNotNegated(int c) {
			for (int i = 1; i < NEGATIONS.Length; i += 2) {
				if (NEGATIONS[i] == c) return NEGATIONS[i - 1];
			}
			return c;
		}

		// Letters missing from the Mathematical Alphanumeric block, found in Letterlike Symbols.
		private static readonly int[] FRAKTUR_HOLES = { 'C', 0x212D, 'H', 0x210C, 'I', 0x2111, 'R', 0x211C, 'Z', 0x2128 };
		private static readonly int[] SCRIPT_HOLES = { 'B', 0x212C, 'E', 0x2130, 'F', 0x2131, 'H', 0x210B, 'I', 0x2110, 'L', 0x2112, 'M', 0x2133, 'R', 0x211B, 'e', 0x212F, 'g', 0x210A, 'o', 0x2134 };
		private static readonly int[] DOUBLESTRUCK_HOLES = { 'C', 0x2102, 'H', 0x210D, 'N', 0x2115, 'P', 0x2119, 'Q', 0x211A, 'R', 0x211D, 'Z', 0x2124 };

		/// <summary>A Latin letter in a mathematical alphabet that starts at capital A = start; other characters unchanged.</summary>
		private static int latinTo(int c, int start, int[] holes) {
			for (int i = 0; i < holes.Length; i += 2) {
				if (holes[i] == c) return holes[i + 1];
			}
			if (c >= 'A' && c <= 'Z') return start + c - 'A';
			if (c >= 'a' && c <= 'z') return start + 26 + c - 'a';
			return c;
		}

		private static bool inAlphabet(int c, int start, int[] holes) {
			for (int i = 1; i < holes.Length; i += 2) {
				if (holes[i] == c) return true;
			}
			return c >= start && c < start + 52;
		}

		public static int latinToFraktur(int c) {
			return latinTo(c, 0x1D504, FRAKTUR_HOLES);
		}

		public static int latinToScript(int c) {
			return latinTo(c, 0x1D49C, SCRIPT_HOLES);
		}

		public static int latinToDoublestruck(int c) {
			return latinTo(c, 0x1D538, DOUBLESTRUCK_HOLES);
		}

		public static bool isFraktur(int c) {
			return inAlphabet(c, 0x1D504, FRAKTUR_HOLES);
		}

		public static bool isScript(int c) {
			return inAlphabet(c, 0x1D49C, SCRIPT_HOLES);
		}

		public static bool isDoubleStruck(int c) {
			return inAlphabet(c, 0x1D538, DOUBLESTRUCK_HOLES);
		}

		/// <summary>The double-struck number sets (&#x2115; &#x2124; &#x211A; &#x211D; &#x2102; &#x2119;), which keep their own code points.</summary>
		public static bool isRequiredByQuizzes(int c) {
			return c == 0x2115 || c == 0x2124 || c == 0x211A || c == 0x211D || c == 0x2102 || c == 0x2119;
		}
	}
}
