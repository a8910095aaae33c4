/*
 * Extends the base category chooser so that presentation tokens also get the grammar's
 * "presentation" category, added after whatever the base classification returns.
 */
using com.belrabex.tokens;

namespace com.belrabex.chartparsing
{
    public class ContentMathMLCategoryChooser : CategoryChooser
    {

        public int presentation;

        public ContentMathMLCategoryChooser()
        {
        }

        public override void init(Grammar g)
        {
            base.init(g);
            this.presentation = g.getCategoryByName("presentation");
        }

        public override int[] getCategories(object t, Grammar g)
        {
            int[] catarr = base.getCategories(t, g);

            // The base result is copied into a larger array because it may be the base's shared
            // buffer. A null base result becomes a one-element array holding only presentation.
            if (t is PresentationToken)
            {
                if (catarr != null)
                {
                    int[] newarr = new int[catarr.Length + 1];

                    for (int i = 0; i < catarr.Length; i++)
                        newarr[i] = catarr[i];

                    catarr = newarr;
                }
                else
                {
                    catarr = new int[1];
                }
                catarr[catarr.Length - 1] = this.presentation;
            }
            return catarr;
        }
    }
}
