namespace com.belrabex.std {
	/// <summary>Haxe Int32: a plain int here. Callers that import System must not use it unqualified.</summary>
	public static class Int32 {
		public static int ofInt(int x) { return x; }
	}
}
