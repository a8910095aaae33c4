using System;
using com.belrabex.tokens;
using com.belrabex.std;
using com.belrabex.common;
using com.belrabex.util.type;

namespace com.belrabex.chartparsing {
	public class ChartTree {
		public Grammar grammar;
		public Chart chart;
		public int goal;

		public ChartTree(Grammar grammar, int goal, Chart chart) {
			this.goal = goal;
			this.grammar = grammar;
			this.chart = chart;
		}

		/// <summary>
		/// Build a string representation of the tree. The old simplest display.
		/// </summary>
		/// <param name="cn">
		///        The actual tree node </param>
		/// <param name="tokens">
		///        The tokens that make up the original expression parsed </param>
		/// <returns> The string needed to represent the given cn node </returns>
		public static string toString2(ChartNode cn, Tokens tokens) {
			string s = "";
			// Terminal nodes carry ids at or above FIRST_TERMINAL_ID, so only category rules get
			// the "n:" prefix.
			if (cn.rule < Grammar.FIRST_TERMINAL_ID)
				s += cn.rule + ":";
			if (!cn.isTerminal)
				s += cn.category;
			else if (!cn.isEmpty())
				s += "`" + tokens.getVector()[cn.start] + "`";
			else
				s += "empty";
			if (cn.children.Length > 0) {
				s += "( ";
				for (int i = 0; i < cn.children.Length; i++) {
					if (i > 0)
						s += " ";
					s += toString2(cn.children[i], tokens);
				}
				s += " )";
			}
			return s;
		}

		/// <summary>
		/// Build a string representation of the tree using a more readable display (hierarchical
		/// and indenting the categories) as the old Java DOM Document is printed.
		/// </summary>
		/// <param name="cn">
		///        The actual tree node </param>
		/// <param name="tokens">
		///        The tokens that make up the original expression parsed </param>
		/// <param name="depth">
		///        The recursive step depth (indenting purposses) </param>
		/// <returns> The string needed to represent the given cn node </returns>
		public string toString3(ChartNode cn, Tokens tokens, int depth) {
			StringBuf s = new StringBuf();
			// Each level adds "|  ", so a node at depth 2 starts with "|  |  ".
			for (int i = 0; i < depth; i++)
				s.@add("|  ");
			if (!cn.isTerminal)
				s.@add(cn.category + ":" + cn.rule);
			else if (!cn.isEmpty())
				s.@add("`" + tokens.getVector()[cn.start] + "`");
			else
				s.@add("empty");
			s.@add(" (" + cn.start + "," + cn.end + ")");
			if (cn.children.Length > 0) {
				s.@add("\n");
				for (int i = 0; i < cn.children.Length; i++) {
					s.@add(toString3(cn.children[i], tokens, depth + 1));
					// No newline after the last child, so a parent can join children without
					// trailing blank lines.
					if ((i + 1) < cn.children.Length)
						s.@add("\n");
				}
			}
			return s.ToString();
		}

		/// <summary>
		/// Rebuilds the subtree of an edge by walking its backpointers: edge1 is the last matched
		/// child, edge0 the edge for the remaining prefix.
		/// </summary>
		public ChartNode getTree(Edge e) {
			Array<ChartNode> children = new Array<ChartNode>();
			ChartNode cn = new ChartNode();
			Edge aux = e;
			if (!e.isTerminalRule()) {
				// One step per right-hand-side symbol; children are found right to left, so each
				// is inserted at the front to keep source order.
				for (int i = 0; i < grammar.rules[e.rule].rhs.Length; i++) {
					Edge ed1 = chart.getEdge(aux.edge1);
					children.insert(0, getTree(ed1));
					aux = chart.getEdge(aux.edge0);
				}
				Rule r = grammar.rules[e.rule];
				cn.category = grammar.categories[r.lhs];
				cn.isTerminal = false;
			} else {
				// Terminal edges store the terminal id in rule, hence the offset back into the
				// terminal array.
				cn.terminal = grammar.terminal[e.rule - Grammar.FIRST_TERMINAL_ID];
				cn.isTerminal = true;
			}
			cn.rule = e.rule;
			cn.start = e.start;
			cn.end = e.stop;
			cn.children = new ChartNode[children.Length];
			children.copyInto(cn.children);
			return cn;
		}
	}
}
