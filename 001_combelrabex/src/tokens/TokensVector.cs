/*
 * Wraps a plain token list as a root sequence with no parent and no parent positions;
 * toStringPosition gives text such as "Positions from 2 to 5".
 */
using com.belrabex.std;
namespace com.belrabex.tokens {
	public class TokensVector : Tokens {
		private Array<object> v;
		public TokensVector(Array<object> v) {
			this.v = v;
		}
		public Array<object> getVector() {
			return this.v;
		}
		public Tokens getParent() {
			return null;
		}
		public long[] getParentPositions(long a, long b) {
			return null;
		}
		public string toStringPosition(long a, long b) {
			return "Positions from " + a + " to " + b;
		}
	}
}
