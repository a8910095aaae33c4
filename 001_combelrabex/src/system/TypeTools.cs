using System.Text.RegularExpressions;
using com.belrabex.util.xml;

namespace com.belrabex.system {
	public class TypeTools {
		private static readonly Regex FLOATING = new Regex("^[+-]?([0-9]+\\.?[0-9]*|\\.[0-9]+)([eE][+-]?[0-9]+)?$");
		private static readonly Regex INTEGER = new Regex("^[+-]?[0-9]+$");

		/// <summary>A decimal number such as "2", "-1.5", ".5" or "1e3".</summary>
		public static bool isFloating(string s) {
			return s != null && FLOATING.IsMatch(s);
		}

		public static bool isInteger(string s) {
			return s != null && INTEGER.IsMatch(s);
		}

		/// <summary>Invariant culture, shortest form: 2 gives "2", 1.5 gives "1.5".</summary>
		public static string floatToString(double d) {
			return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>A letter or '_'.</summary>
		public static bool isIdentifierStart(int c) {
			return c == '_' || WCharacterBase.isLetter(c);
		}

		/// <summary>A letter, a digit or '_'.</summary>
		public static bool isIdentifierPart(int c) {
			return isIdentifierStart(c) || WCharacterBase.isDigit(c);
		}
	}
}
