/*
 * Static integer helpers: min and max pick with a ternary, and isInteger passes signed decimal
 * text checks to TypeTools.
 */
namespace com.belrabex.common {
	public class WInteger {
		public static int min(int a, int b) {
			return a < b ? a : b;
		}

		public static int max(int a, int b) {
			return a > b ? a : b;
		}

		/// <summary>An optionally signed decimal integer.</summary>
		public static bool isInteger(string s) {
			return com.belrabex.system.TypeTools.isInteger(s);
		}
	}
}
