/*
 * Ranks two competing edges by the attributes of their grammar rules. A listed positive attribute
 * present on only one rule favours that rule, and a listed negative attribute present on only one
 * rule counts against it.
 */
using com.belrabex.std;

namespace com.belrabex.chartparsing {
	/// <summary>
	/// Rule attributes based disambiguation when term parsing using
	/// the built-in parser.
	/// </summary>
	public class AttributesAmbiguitiesHandler : AmbiguitiesHandler {
		private string[] positive;
		private string[] negative;

		public AttributesAmbiguitiesHandler(string[] positive, string[] negative) {
			this.positive = positive;
			this.negative = negative;
		}

		public int disambiguate(Edge e0, Edge e1, TopDownParser tdp) {
			Grammar grammar = tdp.getGrammar();
			Rule r0 = grammar.rules[e0.rule];
			Rule r1 = grammar.rules[e1.rule];
			int i;
			object v0, v1;
			// Positive names are checked first, and the first name found on exactly one rule
			// decides. For example, with positive {"p"} and only r0 having "p", the result is
			// GREATER before any negative name is looked at.
			if (positive != null) {
				for (i = 0; i < positive.Length; i++) {
					v0 = r0.getProperty(positive[i]);
					v1 = r1.getProperty(positive[i]);
					if (v0 != null && v1 == null)
						return Constants.GREATER;
					if (v0 == null && v1 != null)
						return Constants.LOWER;
				}
			}
			if (negative != null) {
				for (i = 0; i < negative.Length; i++) {
					v0 = r0.getProperty(negative[i]);
					v1 = r1.getProperty(negative[i]);
					if (v0 != null && v1 == null)
						return Constants.LOWER;
					if (v0 == null && v1 != null)
						return Constants.GREATER;
				}
			}
			return Constants.UNKNOWN;
		}

	}
}
