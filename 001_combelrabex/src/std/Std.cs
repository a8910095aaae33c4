/*
 * Haxe-style conversions and string helpers. parseInt scans digits by hand so it can accept hex
 * and ignore trailing text. parseFloat takes the leading number matched by a regex, and substr
 * follows Haxe's negative-position rules.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace com.belrabex.std {
	public class Std {
		/// <summary>
		/// Anchored at the start after optional whitespace. ECMAScript mode limits \d to 0-9, so
		/// "12.5px" yields "12.5".
		/// </summary>
		private static Regex floatPrefix = new Regex(@"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?", RegexOptions.ECMAScript);

		/// <summary>Haxe Std.string: null gives "null".</summary>
		internal static string @string(object x) { return x == null ? "null" : x.ToString(); }

		public static string fromCharCode(int code) { return code < 0x10000 ? ((char) code).ToString() : char.ConvertFromUtf32(code); }

		/// <summary>Leading whitespace, optional sign, decimal digits or 0x hex digits; trailing text is ignored.
		/// Throws FormatException when there are no digits.</summary>
		public static int parseInt(string s) {
			int n = s == null ? 0 : s.Length, i = 0, v = 0;
			while (i < n && char.IsWhiteSpace(s[i])) i++;
			bool neg = i < n && s[i] == '-';
			if (i < n && (s[i] == '-' || s[i] == '+')) i++;
			int radix = 10;
			// "0x" alone passes this test but then finds no digits and throws.
			if (i + 1 < n && s[i] == '0' && (s[i + 1] == 'x' || s[i + 1] == 'X')) {
				radix = 16;
				i += 2;
			}
			int start = i;
			// Digits stop at the first char that is not valid in the radix, so "12abc" gives 12
			// and "0x1Fz" gives 31. unchecked makes overflow wrap instead of throw.
			for (int d; i < n && (d = digit(s[i])) >= 0 && d < radix; i++) v = unchecked(v * radix + d);
			if (i == start) throw new FormatException("Not an integer: " + s);
			// neg was read before the sign was skipped, so "-0x10" gives -16.
			return neg ? -v : v;
		}

		private static int digit(char c) {
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			return -1;
		}

		/// <summary>The longest leading float prefix (invariant culture), NaN when there is none.</summary>
		public static double parseFloat(string s) {
			Match m = s == null ? Match.Empty : floatPrefix.Match(s);
			return m.Success ? double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture) : double.NaN;
		}

		/// <summary>Haxe String.split: literal delimiter, empty pieces kept.</summary>
		public static Array<string> Split(string s, string delim) { return new Array<string>(s.Split(new string[] {delim}, StringSplitOptions.None)); }

		public static object instance(object v, Type t) { return t.IsInstanceOfType(v) ? v : null; }

		public static string substr(string s, int pos) { return substr(s, pos, s.Length); }
		public static string substr(string s, int pos, int len) {
			if (pos < 0) pos = Math.Max(0, s.Length + pos);
			// For example, substr("hello", -3, 2) moves pos to 2 and returns "ll". A start past
			// the end gives "".
			if (pos >= s.Length || len <= 0) return "";
			return s.Substring(pos, Math.Min(len, s.Length - pos));
		}

		public static void copyInto<T>(Array<T> src, T[] dest) { src.copyInto(dest); }

		public static Array<T> fromSystemArray<T>(T[] a) { return new Array<T>(a); }
	}
}
