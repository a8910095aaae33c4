namespace com.belrabex.util.type {
	public class IntegerTools {
		public static int max(int a, int b) {
			return a > b ? a : b;
		}

		/// <summary>An optionally signed decimal integer.</summary>
		public static bool isInt(string s) {
			return com.belrabex.system.TypeTools.isInteger(s);
		}
	}
}
