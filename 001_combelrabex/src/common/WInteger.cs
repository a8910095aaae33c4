namespace com.belrabex.common {
	public class WInteger {
		public static int min(int a, int b) {
			return a < b ? a : b;
		}
	}
}
