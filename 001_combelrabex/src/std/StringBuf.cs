/*
 * Builds text in a StringBuilder. add renders through Std.@string and addChar through
 * Std.fromCharCode, so a code point above 0xFFFF appends two chars.
 */
using System.Text;

namespace com.belrabex.std {
	/// <summary>Haxe StringBuf: add(null) appends "null".</summary>
	public class StringBuf {
		private StringBuilder b = new StringBuilder();

		public void add(object x) { b.Append(Std.@string(x)); }
		public void addChar(int code) { b.Append(Std.fromCharCode(code)); }
		public int Length { get { return b.Length; } }
		public override string ToString() { return b.ToString(); }
	}
}
