/*
 * Splits text into wrapping tokens at spaces and no-break spaces and returns them through an
 * iterator.
 */
using com.belrabex.std;
using com.belrabex.editor.formula.box.layout;
using com.belrabex.util.type;
using com.belrabex.system;

namespace com.belrabex.editor.formula.box.layout {

	public class StringLineWrappingIterator {
		public static Iterator<string> splitByBreakOpportunities(string text) {
			Array<string> tokens = new Array<string>();
			int start = 0;
			int numChars = text.Length;
			while (start < numChars) {
				int j = start + 1;
				// The first character of a token is never tested and a break at the final
				// character is ignored; the break at j is dropped because start resumes at j+1.
				while (j < numChars && (!isBreakOpportunity(Utf8.charCodeAt(text, j)) || j + 1 == text.Length)) {
					j++;
				}
				string next = StringUtils.slice(text, start, j);
				tokens.push(next);
				start = j + 1;
			}
			return tokens.iterator();
		}

		private static bool isBreakOpportunity(int codepoint) {
			return 32 == codepoint || 160 == codepoint;
		}
	}
}
