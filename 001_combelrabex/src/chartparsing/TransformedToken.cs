/*
 * Pairs a transformed token with the parent token span it came from.
 */
namespace com.belrabex.chartparsing {
	public class TransformedToken {
		public object token;
		public long start;
		public long end;
		public TransformedToken (object token, long start, long end) {
			this.token = token;
			this.start = start;
			this.end = end;
		}
	}
}
