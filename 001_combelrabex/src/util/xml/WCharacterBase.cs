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
	}
}
