namespace com.belrabex.common {
	/// <summary>Boxed booleans in Java style: the value is the string "true" or "false", so ToString and
	/// Equals behave as Serializer expects.</summary>
	public class StdBoolean {
		public static object valueOf(bool b) { return b ? "true" : "false"; }
	}
}
