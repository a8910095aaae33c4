/*
 * Classifies MathML text by regex scans rather than by parsing it: it is presentation if
 * ContentMathMLTokenizer accepts the local name of any start tag, and content if one of the listed
 * content elements occurs.
 */
using System.Text.RegularExpressions;

namespace com.belrabex.util.xml {
	/// <summary>Tells content from presentation MathML by the element names (a namespace prefix is ignored).</summary>
	public class MathMLUtils {
		private static readonly Regex TAG = new Regex("<(?:[A-Za-z0-9_.-]+:)?([A-Za-z][A-Za-z0-9_.-]*)");
		/// <summary>
		/// The name must be followed by whitespace, '/' or '&gt;', so &lt;cin&gt; is not taken for
		/// ci.
		/// </summary>
		private static readonly Regex CONTENT = new Regex("<([A-Za-z0-9_.-]+:)?(apply|ci|cn|csymbol|bind|pi|exponentiale|imaginaryi|infinity|true|false|notanumber|eulergamma|emptyset)[\\s/>]");

		public static bool isPresentationMathML(string mathml) {
			foreach (Match m in TAG.Matches(mathml)) {
				if (com.belrabex.tokens.ContentMathMLTokenizer.isPresentationMathMLTag(m.Groups[1].Value)) return true;
			}
			return false;
		}

		public static bool isContentMathML(string mathml) {
			return CONTENT.IsMatch(mathml);
		}
	}
}
