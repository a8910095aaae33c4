/*
 * Plain holder for a value with a precedence and begin/end positions.
 */
namespace com.belrabex.tokens.misc {
	public class StackItem {
		public object value;
		public int prec;
		public int begin;
		public int end;
		public StackItem () {}
	}
}
