/*
 * Maps one input token to the array of grammar category indices it may belong to, for use by
 * parsers and grammar reducers. getCategories first calls init to cache the indices of the
 * categories named "variable", "integer", "floating", "empty" and "any" for the current grammar.
 * It then classifies the token as a known terminal, an integer, a floating number or a plain
 * variable. The three result helpers write into preallocated arrays and append the "any" category
 * when the grammar has one, so a returned array is overwritten by the next call and callers must
 * copy it to keep it.
 */
namespace com.belrabex.chartparsing
{
    using com.belrabex.std;
    using com.belrabex.system;
    using com.belrabex.tokens;
    using com.belrabex.util.xml;

    public class CategoryChooser
    {
        public CategoryChooser()
        {
            this.singleCat = new int[1];
            this.pairCat = new int[2];
            this.ternCat = new int[3];
        }

        /// <summary>
        /// Results are built in shared buffers. With "any" present, (5, 7) yields [5, 7, any] in
        /// ternCat; otherwise it yields [5, 7] in pairCat.
        /// </summary>
        public int[] pairCategory(int cat1, int cat2)
        {
            if (this.any != -1)
            {
                this.ternCat[0] = cat1;
                this.ternCat[1] = cat2;
                this.ternCat[2] = this.any;
                return this.ternCat;
            }
            else
            {
                this.pairCat[0] = cat1;
                this.pairCat[1] = cat2;
                return this.pairCat;
            }
        }

        public int[] singleCategory(int cat1)
        {
            if (this.any != -1)
            {
                this.pairCat[0] = cat1;
                this.pairCat[1] = this.any;
                return this.pairCat;
            }
            else
            {
                this.singleCat[0] = cat1;
                return this.singleCat;
            }
        }

        /// <summary>
        /// Returns null, not an empty array, when the grammar has no "any" category, so callers
        /// must check for null.
        /// </summary>
        public int[] nullCategory()
        {
            if (this.any != -1)
            {
                this.singleCat[0] = this.any;
                return this.singleCat;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Lookups run again only when a different grammar object is passed, so repeated calls with
        /// one grammar reuse the cached indices. A name the grammar lacks is held as -1, which the
        /// checks below treat as absent.
        /// </summary>
        public virtual void init(Grammar g)
        {
            if (this.grammar == null || this.grammar != g)
            {
                this.variable = g.getCategoryByName("variable");
                this.integer = g.getCategoryByName("integer");
                this.floating = g.getCategoryByName("floating");
                this.empty = g.getCategoryByName("empty");
                this.any = g.getCategoryByName("any");
                this.grammar = g;
            }
        }

        public virtual int[] getCategories(object t, Grammar g)
        {
            this.init(g);
            int cat = -1;
            bool isintegervar = false;
            bool isfloatingvar = false;

            // The literal names "variable", "integer" and "floating" are classed as variables
            // rather than looked up as terminals.
            if (t.Equals("variable") || t.Equals("integer") || t.Equals("floating"))
            {
                cat = this.variable;
            }
            else
            {
                cat = g.getTerminalByValue(t);
            }

            string str;
            if (t is string)
            {
                str = (string)t;
                isintegervar = CategoryChooser.isInteger(str);
                isfloatingvar = CategoryChooser.isFloating(str);
            }

            if (t is double)
            {
                isfloatingvar = true;
            }

            if (t is int)
            {
                isintegervar = true;
            }

            // Example: "12" with no matching terminal becomes [integer], plus any. If "12" is also
            // a terminal, its index is paired after integer. Integer is tested before floating, so
            // it wins when both tests pass.
            if (isintegervar && this.integer != -1)
            {
                if (cat < 0)
                {
                    cat = this.integer;
                }
                else
                {
                    return this.pairCategory(this.integer, cat);
                }
            }
            else if (isfloatingvar && this.floating != -1)
            {
                if (cat < 0)
                {
                    cat = this.floating;
                }
                else
                {
                    return this.pairCategory(this.floating, cat);
                }
            }
            else if (cat < 0)
            {
                if (t is string)
                {
                    cat = this.variable;
                }
            }

            return cat >= 0 ? this.singleCategory(cat) : this.nullCategory();
        }

        public static bool isFloating(string str)
        {
            return TypeTools.isFloating(str) == true ? true : CategoryChooser.isOmegaDouble(str);
        }

        /// <summary>
        /// Accepts only ASCII, Arabic-Indic and Extended Arabic-Indic digits, with no sign, so "-3"
        /// fails. An empty string returns true because the loop never runs.
        /// </summary>
        public static bool isInteger(string str)
        {
            for (int i = 0; i < str.Length; i++)
            {
                int ch = str[i];

                if ((ch < 48 || ch > 57) && (ch < 1632 || ch > 1641) && (ch < 1776 || ch > 1785))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool isOmegaDouble(string str)
        {
            return CategoryChooser.e1.match(str);
        }

        public Grammar grammar;

        public int variable;

        public int integer;

        public int floating;

        public int empty;

        public int any;

        private int[] singleCat;

        private int[] pairCat;

        private int[] ternCat;

        /// <summary>
        /// Matches an optional minus, digits, a dot, optional digits and an optional exponent
        /// written as *10^n or *10^(n) with an optional sign, e.g. "-2.5*10^(-3)" or "7.".
        /// </summary>
        private static EReg e1 = new EReg("^-?[0-9]+\\.[0-9]*(\\*10\\^(\\([\\+\\-]?[0-9]+\\)|[\\+\\-]?[0-9]+))?$", "");
    }

}
