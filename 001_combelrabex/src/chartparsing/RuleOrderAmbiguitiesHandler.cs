namespace com.belrabex.chartparsing {
	/// <summary>
	/// Handler for rule ordering when parsing time using the built-in parser.
	/// 
	/// If a rule is placed befor another one in the grammar then it have priority over it
	/// </summary>
	public class RuleOrderAmbiguitiesHandler : AmbiguitiesHandler {
		/// <summary>
		/// Lower rule index wins: e0 earlier than e1 gives GREATER, later gives LOWER, the same
		/// rule gives UNKNOWN.
		/// </summary>
		public virtual int disambiguate(Edge e0, Edge e1, TopDownParser tdp) {
			int dif = e1.rule - e0.rule;
			if (dif < 0)
				return Constants.LOWER;
			if (dif > 0)
				return Constants.GREATER;
			return Constants.UNKNOWN;
		}
	}
}
