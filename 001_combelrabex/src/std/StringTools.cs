/*
 * Maps Haxe StringTools helpers onto .NET string methods. Prefix and suffix tests are ordinal, and
 * trim strips only the six listed whitespace chars.
 */
using System;

namespace com.belrabex.std {
	public class StringTools {
		/// <summary>Haxe whitespace: chars 9-13 and 32 (not U+00A0).</summary>
		private static char[] space = {'\t', '\n', '\v', '\f', '\r', ' '};

		public static bool StartsWith(string s, string start) { return s.StartsWith(start, StringComparison.Ordinal); }
		public static bool EndsWith(string s, string end) { return s.EndsWith(end, StringComparison.Ordinal); }
		public static string replace(string s, string sub, string by) { return s.Replace(sub, by); }
		public static string Trim(string s) { return s.Trim(space); }
		public static string trim(string s) { return Trim(s); }

		/// <summary>Uppercase hex of n (two's complement), left-padded with 0 to digits.</summary>
		public static string hex(int n, int digits) { return ((uint) n).ToString("X").PadLeft(digits, '0'); }

		public static string urlEncode(string s) { return Uri.EscapeDataString(s); }
	}
}
