namespace com.belrabex.util.type {
	public class IntegerTools {
		public static int max(int a, int b) {
			return a > b ? a : b;
		}

		public static int min(int a, int b) {
			return a < b ? a : b;
		}

		/// <summary>v limited to lo..hi.</summary>
		public static int clamp(int v, int lo, int hi) {
			return v < lo ? lo : v > hi ? hi : v;
		}

		/// <summary>lo &lt;= v &lt; hi.</summary>
		public static bool inRange(int v, int lo, int hi) {
			return v >= lo && v < hi;
		}

		/// <summary>1 for true, -1 for false.</summary>
		public static int signBool(bool b) {
			return b ? 1 : -1;
		}

		/// <summary>An optionally signed decimal integer.</summary>
		public static bool isInt(string s) {
			return com.belrabex.system.TypeTools.isInteger(s);
		}
	}
}
