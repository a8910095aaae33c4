/*
 * Wraps a string, which ToString returns unchanged.
 */
namespace com.belrabex.tokens {
	public class PresentationToken {
		private string content;
		public override string ToString () {
			return content;
		}
		public PresentationToken (string content) {
			this.content = content;
		}
	}
}
