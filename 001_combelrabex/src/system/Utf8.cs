using com.belrabex.std;

namespace com.belrabex.system {
	/// <summary>String functions that count in code points (a surrogate pair is one character), like haxe.Utf8.</summary>
	public class Utf8 {
		/// <summary>The UTF-16 index of the code point at position pos (s.Length when past the end).</summary>
		private static int offset(string s, int pos) {
			int i = 0;
			for (; pos > 0 && i < s.Length; pos--) i += char.IsSurrogatePair(s, i) ? 2 : 1;
			return i;
		}

		private static int codeAt(string s, int i) {
			return char.IsSurrogatePair(s, i) ? char.ConvertToUtf32(s, i) : s[i];
		}

		/// <summary>The code point at position i, -1 when out of range.</summary>
		public static int charCodeAt(string s, int i) {
			if (i < 0) return -1;
			int o = offset(s, i);
			return o < s.Length ? codeAt(s, o) : -1;
		}

		public static int getLength(string s) {
			int n = 0;
			for (int i = 0; i < s.Length; n++) i += char.IsSurrogatePair(s, i) ? 2 : 1;
			return n;
		}

		public static string uchr(int c) {
			return c > 0xFFFF ? char.ConvertFromUtf32(c) : ((char)c).ToString();
		}

		/// <summary>len code points from position pos.</summary>
		public static string sub(string s, int pos, int len) {
			int a = offset(s, pos);
			int b = a + offset(s.Substring(a), len);
			return s.Substring(a, b - a);
		}

		public static string characterAt(string s, int i) {
			return sub(s, i, 1);
		}

		public static Iterator<int> getIterator(string s) {
			return new CodePoints(s);
		}

		private class CodePoints : Iterator<int> {
			private string s;
			private int i = 0;

			public CodePoints(string s) {
				this.s = s;
			}

			public bool hasNext() {
				return i < s.Length;
			}

			public int next() {
				if (i >= s.Length) return 0;
				int c = codeAt(s, i);
				i += c > 0xFFFF ? 2 : 1;
				return c;
			}
		}
	}
}
