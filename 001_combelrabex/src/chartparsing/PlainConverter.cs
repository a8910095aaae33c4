/*
 * Rewrites a grammar's terminal values and rule transformation lists in place for plain-text
 * input, as selected by the two flags. Singleton terminal values lose a leading backslash.
 * Transformation entries of the form "$n" become tree tokens for index n before the same backslash
 * rule is applied.
 */
using com.belrabex.tokens;

namespace com.belrabex.chartparsing
{
    public class PlainConverter
    {
        public static void convert(Grammar g, bool terminals, bool transformation)
        {
            if (terminals)
            {
                Terminal[] tis = g.terminal;

                for (int i = 0; i < tis.Length; i++)
                {
                    if (tis[i].isSingleton())
                    {
                        tis[i].value = PlainConverter.transform0(tis[i].value);
                    }
                }
            }

            if (transformation)
            {
                Rule[] rules = g.rules;

                for (int i = 0; i < rules.Length; i++)
                {
                    object[] trans = (object[])rules[i].getProperty("transformation");

                    if (trans != null)
                    {
                        for (int j = 0; j < trans.Length; j++)
                        {
                            // Order matters: "$2" becomes a tree token, which transform0 leaves
                            // alone. "\$2" is not matched by transform, and transform0 then turns
                            // it into the plain string "$2".
                            trans[j] = PlainConverter.transform(trans[j]);
                            trans[j] = PlainConverter.transform0(trans[j]);
                        }
                    }
                }
            }
        }

        private static object transform(object obj)
        {
            if (obj is string)
            {
                string str = (string)obj;

                if (str.StartsWith("$"))
                {
                    int n = com.belrabex.std.Std.parseInt(str.Substring(1));
                    return TreeToken.newTreeToken2(n);
                }
            }

            return obj;
        }

        private static object transform0(object obj)
        {
            if (obj is string)
            {
                string str = (string)obj;

                // Only the two-character sequence backslash-n turns into a newline. Any other
                // escaped text just drops the backslash, so "\{" becomes "{".
                if (str.StartsWith("\\"))
                {
                    if (str.Equals("\\n"))
                    {
                        return "\n";
                    }

                    return str.Substring(1);
                }
            }

            return obj;
        }
    }
}
