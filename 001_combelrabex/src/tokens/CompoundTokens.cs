/*
 * Presents two token sources as one sequence, the first source's tokens followed by the second's.
 * getVector builds a fresh array on every call. The compound has no parent, reports empty parent
 * positions and gives null for position strings.
 */
using com.belrabex.std;
using com.belrabex.tokens;

namespace com.belrabex.tokens
{
    public class CompoundTokens : Tokens
    {

        private Tokens a;
        private Tokens b;

        public CompoundTokens(Tokens a, Tokens b)
        {
            this.a = a;
            this.b = b;
        }

        public Array<object> getVector()
        {
            Array<object> x = a.getVector();
            Array<object> y = b.getVector();
            Array<object> z = new Array<object>();
            z.addAll(x);
            z.addAll(y);
            return z;
        }

        public Tokens getParent()
        {
            return null;
        }

        public long[] getParentPositions(long a, long b)
        {
            return new long[0];
        }

        public string toStringPosition(long a, long b)
        {
            return null;
        }
    }

}
