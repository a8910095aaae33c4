/*
 * Extends the base category choice for a token. A token that matches a grammar terminal may also
 * get the "symbol" category if it is a single character that is neither a letter nor a digit. A
 * string that is not in the reserved-word list may get the variable category.
 */
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.xml;
namespace com.belrabex.chartparsing {
	public class ReservedWordsCategoryChooser : CategoryChooser {
		private string[] reservedWords;
		public int symbol = 0;
		public ReservedWordsCategoryChooser(Array<string> reservedWords) {
			this.reservedWords = new string[reservedWords.Length];
			reservedWords.copyInto(this.reservedWords);
		}
		public override int[] getCategories(object t, Grammar g) {
			if(this.grammar != g) {
				this.symbol = g.getCategoryByName("symbol");
			}
			int[] cat = base.getCategories(t, g);
			int i = g.getTerminalByValue(t);
			// When the base chooser returned one category that is not the terminal, the terminal
			// is added as a second choice.
			if(i != -1 && cat.Length == 1) {
				if(cat[0] != i) {
					cat = this.pairCategory(i, cat[0]);
				}
			}
			if(this.symbol != -1 && Std.instance(t, typeof(string)) != null) {
				string s = (string)t;
				if(s.Length == 1) {
					int c = Utf8.charCodeAt(s, 0);
					if(!WCharacterBase.isLetter(c) && !WCharacterBase.isDigit(c)) {
						cat = i != -1 ? this.pairCategory(i, this.symbol) : this.singleCategory(this.symbol);
					}
				}
			}
			// A reserved word keeps only its terminal category; any other string whose sole
			// category is its terminal is paired with variable, so it can also be read as a name.
			if(cat.Length == 1 && cat[0] == i && Std.instance(t, typeof(string)) != null) {
				int next = 0;
				int count = this.reservedWords.Length;
				while(next < count) {
					int j = next++;
					if(this.reservedWords[j].Equals(t)) {
						return cat;
					}
				}
				return this.pairCategory(cat[0], variable);
			} else {
				return cat;
			}
		}
	}
}
