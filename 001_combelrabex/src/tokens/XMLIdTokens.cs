/*
 * Derives a token sequence from a parent sequence, folding an id="..." attribute inside a begin
 * tag into an XMLIdToken that carries the id text. The vector and the position map are built
 * together on the first getVector call. getParentPositions and toStringPosition therefore need
 * getVector to have run first; they map a range back through pm and let the parent describe it.
 */
using com.belrabex.std;
using com.belrabex.util.xml;
namespace com.belrabex.tokens {
	public class XMLIdTokens : Tokens {
		private Tokens tokens;
		private PositionsMap pm;
		private Array<object> vector;
		public XMLIdTokens(Tokens tokens) {
			this.tokens = tokens;
		}
		public Array<object> getVector() {
			if(this.vector == null) {
				this.computeVector();
			}
			return this.vector;
		}
		private void computeVector() {
			this.pm = new PositionsMap();
			XMLToken quot = new XMLToken("\"", XMLToken.OPEN_QUOTE);
			Array<object> tks = this.tokens.getVector();
			this.vector = new Array<object>();
			int j = 0;
			int h = 0;
			while(j < tks.Length) {
				object obj = tks[j];
				int j0 = j;
				if(Std.instance(obj, typeof(XMLToken)) != null) {
					XMLToken tmp = (XMLToken)obj;
					if(tmp.type == XMLToken.BEGIN_TAG_ELEMENT) {
						StringBuf idBuf = null;
						j0++;
						Array<object> a = new Array<object>();
						// Scans attribute tokens until the end-tag token, stopping early when
						// fewer than five tokens remain from j0 on.
						while(!((Std.instance(tks[j0], typeof(XMLToken))) == null ? false : ((XMLToken)tks[j0]).type == XMLToken.END_TAG_ELEMENT) && tks.Length > j0 + 4) {
							if(tks[j0].Equals("id") && tks[j0 + 1].Equals("=") && quot.isEqual(tks[j0 + 2])) {
								idBuf = new StringBuf();
								j0 += 3;
								// The id text runs until the closing quote token. Without a
								// closing quote it runs to the end of the tokens.
								while(j0 < tks.Length && !(quot.isEqual(tks[j0]))) {
									idBuf.add(("" + tks[j0]));
									j0++;
								}
							} else {
								a.push(tks[j0]);
							}
							j0++;
						}
						// Example: a begin tag followed by id, =, a quote, x, a quote and the
						// end-tag token has no other attributes, so all seven become one
						// BEGIN_ELEMENT token with id "x", mapped to one position.
						if(idBuf != null) {
							if(a.Length == 0) {
								obj = new XMLIdToken(tmp.name, XMLToken.BEGIN_ELEMENT, idBuf.ToString());
							} else {
								// With other attributes left, the begin tag is kept as a
								// BEGIN_TAG_ELEMENT carrying the id, followed by those attributes,
								// and the end-tag token at j0 is pushed last.
								this.vector.push(new XMLIdToken(tmp.name, XMLToken.BEGIN_TAG_ELEMENT, idBuf.ToString()));
								this.pm.add(j, j + 1, h, h + 1);
								h++;
								j++;
								int k = 0;
								while(k < a.Length) {
									this.vector.push(a[k]);
									this.pm.add(j, j + 1, h, h + 1);
									j++;
									h++;
									k++;
								}
								obj = tks[j0];
							}
						} else {
							// No id was found, so the begin tag passes through unchanged and
							// scanning resumes at the next token.
							j0 = j;
						}
					}
				}
				this.vector.push(obj);
				this.pm.add(j, j0 + 1, h, h + 1);
				j = j0 + 1;
				h++;
			}
		}
		public Tokens getParent() {
			return this.tokens;
		}
		public long[] getParentPositions(long a, long b) {
			return this.pm.getOutter(a, b);
		}
		public string toStringPosition(long a, long b) {
			long[] p = this.getParentPositions(a, b);
			return this.tokens.toStringPosition(p[0], p[1]);
		}
	}
}
