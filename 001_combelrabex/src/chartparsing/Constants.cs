namespace com.belrabex.chartparsing {
	/// <summary>
	/// This class contains constants that are not tokens.
	/// 
	/// Constants LOWER, GREATER and UNKNOWN are used when two
	/// operators have to be compared.
	/// 
	/// ACCEPT and IGNORE mark whether something is accepted or ignored.
	/// </summary>
	public class Constants {
		/// <summary>
		/// LOWER and GREATER have opposite signs, so a comparison result can be negated to reverse
		/// it.
		/// </summary>
		public static int LOWER = 1;
		public static int GREATER = -1;
		public static int UNKNOWN = 0;
		public static int ACCEPT = 1;
		public static int IGNORE = -1;
		/// <summary>
		/// Creates a default Constants object. </summary>
		public Constants () {}
	}
}
