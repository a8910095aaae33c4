namespace com.belrabex.chartparsing {
	/// <summary>
	/// Handler for rule ordering restricted to rules that carry the order priority attribute
	/// when parsing time using the built-in parser.
	/// 
	/// If both rules have the attribute and a rule is placed befor another one in the grammar
	/// then it have priority over it.
	/// </summary>
	public class OptionalRuleOrderAmbiguitiesHandler : RuleOrderAmbiguitiesHandler {
		/// <summary>
		/// Name of the propertie of the rule that holds this compare rule
		/// </summary>
		public static readonly string RULE_ORDER_ATTRIBUTE = "orderPriority";

		public OptionalRuleOrderAmbiguitiesHandler() : base() {
		}

		/// <summary>
		/// When both rules have the order attribute, compare them by their order in the grammar;
		/// otherwise the result is unknown.
		/// </summary>
		public override int disambiguate(Edge e0, Edge e1, TopDownParser tdp) {
			Grammar grammar = tdp.getGrammar();
			Rule r0 = grammar.rules[e0.rule];
			Rule r1 = grammar.rules[e1.rule];
			object s0 = r0.getProperty(RULE_ORDER_ATTRIBUTE);
			object s1 = r1.getProperty(RULE_ORDER_ATTRIBUTE);
			// Order decides only when both rules carry the attribute, whatever its value;
			// otherwise another handler must settle it.
			if ((s0 != null) && (s1 != null)) {
				int r = base.disambiguate(e0, e1, tdp);
				if (r != Constants.UNKNOWN)
					return r;
				// Two edges of the same rule, both with the attribute, are forced to LOWER rather
				// than left unknown.
				return Constants.LOWER;
			}
			return Constants.UNKNOWN;
		}
	}
}
