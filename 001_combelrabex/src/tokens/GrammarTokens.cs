/*
 * Splits text into tokens at blanks. Each token is the longest run of valid, non-blank characters,
 * recorded with the index where it starts.
 */
using com.belrabex.std;


namespace com.belrabex.tokens
{
    public class GrammarTokens : PlainTokens
    {
        public GrammarTokens()
        {
        }

        public static GrammarTokens newGrammarTokens(string str)
        {
            GrammarTokens pt = new GrammarTokens();
            pt.parse(str);
            return pt;
        }

        /// <summary>
        /// Returns false without consuming input when the current character is blank or invalid.
        /// </summary>
        public override bool onParse()
        {
            StringBuf buf = new StringBuf();
            int start = this.i;

            while (this.isValid(this.c) && !this.isBlank(this.c))
            {
                buf.addChar(this.c);
                this.nextChar();
            }

            string @string;

            if ((@string = buf.ToString()).Length > 0)
            {
                this.push(start, @string);
                return true;
            }
            else
            {
                return false;
            }
        }
    }

}
