/*
 * Classifies LaTeX tokens into grammar categories. A string token is tried in order as an integer,
 * then as an all-letter variable, then as a single character outside the LaTeX special characters,
 * which makes it a symbol. Each match is paired with the token's own terminal category when one
 * exists. Anything else gets its terminal category, or variable when there is none.
 */
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.tokens;
using com.belrabex.util.xml;

namespace com.belrabex.chartparsing
{

    public class LatexCategoryChooser : CategoryChooser
    {
        public int symbol;

        public LatexCategoryChooser()
        {
        }

        public override int[] getCategories(object t, Grammar g)
        {
            // The symbol index is refreshed before init runs, because init stores the new grammar
            // and would make this check false afterwards.
            if (this.grammar == null || this.grammar != g)
            {
                this.symbol = g.getCategoryByName("symbol");
            }

            this.init(g);
            int cat = g.getTerminalByValue(t);

            if (t is string)
            {
                string str = (string)t;

                if (CategoryChooser.isInteger(str))
                {
                    return cat >= 0 ? this.pairCategory(this.integer, cat) : this.singleCategory(this.integer);
                }

                if (this.isVariable(str))
                {
                    return cat >= 0 ? this.pairCategory(this.variable, cat) : this.singleCategory(this.variable);
                }

                if (this.isLatexSymbol(str))
                {
                    // Unlike the other cases, the terminal comes first here and symbol second.
                    return cat >= 0 ? this.pairCategory(cat, this.symbol) : this.singleCategory(this.symbol);
                }
            }

            if (cat >= 0)
            {
                return this.singleCategory(cat);
            }
            else
            {
                return this.singleCategory(this.variable);
            }
        }

        /// <summary>
        /// Returns true for any character not in the special set, so "+" qualifies but "{" and "_"
        /// do not.
        /// </summary>
        private bool isLatexSymbolCharacter(int c)
        {
            Iterator<int> i = Utf8.getIterator("{}#$%~_^\\&");

            while (i.hasNext())
            {
                int b = i.next();

                if (c == b)
                {
                    return false;
                }
            }

            return true;
        }

        private bool isVariable(string str)
        {
            int i = 0;

            if (!WCharacterBase.isLetter(str[0]))
            {
                return false;
            }
            else
            {
                for (i = 1; i < str.Length; i++)
                {
                    if (!WCharacterBase.isLetter(str[i]))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        private bool isLatexSymbol(string str)
        {
            return str.Length == 1 && this.isLatexSymbolCharacter(str[0]);
        }
    }

}
