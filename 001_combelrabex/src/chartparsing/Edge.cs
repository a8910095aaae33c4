namespace com.belrabex.chartparsing {
	/// <summary>
	/// A chart edge: the span from start to stop, a rule, and a dot that marks how many right-hand
	/// symbols have been matched.
	/// </summary>
	public class Edge {
		public int start;
		public int stop;
		public int rule;
		public int dot;
		public int precedence;
		public int id;
		public int start0;
		public int end0;
		public int edge0;
		public int start1;
		public int end1;
		public int edge1;
		public int hash;
		public Edge (int start, int stop, int rule, int found, int prec) {
			this.start = start;
			this.stop = stop;
			this.rule = rule;
			dot = found;
			precedence = prec;
			update();
			edge1 = 0;
		}
		public bool isTerminalRule () {
			return rule >= Grammar.FIRST_TERMINAL_ID;
		}
		/// <summary>
		/// Sets the hash value of the edge. Should be called every time subedges change.
		/// </summary>
		public void update () {
			// A plain sum, so different edges can share a hash; isEqual decides. It must be called
			// again after any field in the sum changes.
			hash = start + stop + rule + dot + start0 + end0 + start1 + end1;
		}
		/// <summary>
		/// Is o equals to this edge?
		/// </summary> <param name="o">
		/// an object.
		/// </param> <returns>
		/// this == o
		/// </returns>
		public bool isEqual (object o) {
			if (o is Edge) {
				Edge e = (Edge)o;
				return start == e.start && stop == e.stop && rule == e.rule && dot == e.dot && start0 == e.start0 && end0 == e.end0 && start1 == e.start1 && end1 == e.end1;
			}
			return false;
		}
		/// <summary>
		/// An edge is complete when all it's rhs symbols are complete.
		/// </summary>
		public bool isComplete (Grammar g) {
			if (Rule.isNonTerminal(rule)) {
				Rule r = g.rules[rule];
				// Complete once the dot reaches the right-hand length.
				return r.rhs.Length == dot;
			} else {
				return true;
			}
		}
		public int getLhs (Grammar g) {
			if (Rule.isNonTerminal(rule)) {
				return g.rules[rule].lhs;
			} else {
				return rule;
			}
		}
		public int getDotSymbol (Grammar g) {
			if (Rule.isNonTerminal(rule)) {
				// Valid only while the dot is before the end of the right-hand side.
				return g.rules[rule].rhs[dot];
			}
			throw new com.belrabex.std.Error("Expected non terminal rule.");
		}
	}
}
