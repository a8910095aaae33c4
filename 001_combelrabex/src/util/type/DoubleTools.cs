namespace com.belrabex.util.type {
	public class DoubleTools {
		/// <summary>Neither infinite nor NaN.</summary>
		public static bool isFinite(double d) {
			return !double.IsNaN(d) && !double.IsInfinity(d);
		}
	}
}
