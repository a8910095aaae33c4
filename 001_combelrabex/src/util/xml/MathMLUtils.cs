using System.Text.RegularExpressions;

namespace com.belrabex.util.xml {
	/// <summary>Tells content from presentation MathML by the element names (a namespace prefix is ignored).</summary>
	public class MathMLUtils {
		private static readonly Regex PRESENTATION = new Regex("<([A-Za-z0-9_.-]+:)?(mi|mn|mo|mtext|ms|mspace|mrow|mfrac|msqrt|mroot|mstyle|merror|mpadded|mphantom|mfenced|menclose|msub|msup|msubsup|munder|mover|munderover|mmultiscripts|mtable|mlabeledtr|mtr|mtd|maction|mglyph)[\\s/>]");
		private static readonly Regex CONTENT = new Regex("<([A-Za-z0-9_.-]+:)?(apply|ci|cn|csymbol|bind)[\\s/>]");

		public static bool isPresentationMathML(string mathml) {
			return PRESENTATION.IsMatch(mathml);
		}

		public static bool isContentMathML(string mathml) {
			return CONTENT.IsMatch(mathml);
		}
	}
}
