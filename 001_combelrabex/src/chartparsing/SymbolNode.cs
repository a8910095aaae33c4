/*
 * Holds a considered flag with separate complete and uncomplete edge arrays.
 */
namespace com.belrabex.chartparsing {
	public class SymbolNode {
		public bool considered = false;
		public EdgeArray complete = new EdgeArray();
		public EdgeArray uncomplete = new EdgeArray();

		public SymbolNode () {}

	}
}
