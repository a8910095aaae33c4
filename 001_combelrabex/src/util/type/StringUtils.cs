using System.Globalization;
using System.Text;

namespace com.belrabex.util.type {
	public class StringUtils {
		/// <summary>The characters from start up to, not including, endExcl.</summary>
		public static string slice(string s, int start, int endExcl) {
			return s.Substring(start, endExcl - start);
		}

		/// <summary>Whether a and b are equal once their diacritics are removed ("raíz" equals "raiz").</summary>
		public static bool compareIgnoringAccents(string a, string b) {
			return a != null && b != null && stripAccents(a) == stripAccents(b);
		}

		private static string stripAccents(string s) {
			StringBuilder b = new StringBuilder();
			foreach (char c in s.Normalize(NormalizationForm.FormD)) {
				if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
			}
			return b.ToString().Normalize(NormalizationForm.FormC);
		}
	}
}
