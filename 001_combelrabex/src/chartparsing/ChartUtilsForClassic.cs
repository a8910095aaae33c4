/*
 * Rebuilds one parse tree from a finished chart. getTree asks for the goal category over the whole
 * input, and find looks up an edge for a category and span. findImpl then splits that span among
 * the symbols of the edge's rule, calling find again for each piece. An edge whose rule id is at
 * or above the first terminal id becomes a leaf holding the grammar's terminal, and toRules prints
 * a tree as nested rule ids.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
namespace com.belrabex.chartparsing {
	public class ChartUtilsForClassic {
		public Chart chart;
		public Grammar grammar;
		public int goal;
		public ChartUtilsForClassic( Grammar grammar,int goal,Chart chart) {
			this.goal = goal;
			this.grammar = grammar;
			this.chart = chart;
		}
		public ChartNode getTree() {
			return find(0, chart.getNVertices() - 1, goal);
		}
		public ChartNode findRule(int x0, int x1, Rule r) {
			ChartNode node = this.findImpl(x0, x1, 0, r.rhs);
			node.rule = r.id;
			return node;
		}
		private ChartNode find(int x0, int x1, int cat) {
			Edge edge = this.chart.findEdgeWithCategory(x0, x1, cat);
			if(edge.rule < Grammar.FIRST_TERMINAL_ID) {
				Rule rule = this.grammar.rules[edge.rule];
				ChartNode node = this.findImpl(x0, x1, 0, rule.rhs);
				node.rule = edge.rule;
				return node;
			} else {
				ChartNode leaf = new ChartNode();
				leaf.start = x0;
				leaf.end = x1;
				leaf.children = new ChartNode[0];
				leaf.terminal = this.grammar.terminal[edge.rule - Grammar.FIRST_TERMINAL_ID];
				leaf.isTerminal = true;
				return leaf;
			}
		}
		/// <summary>
		/// Returns null when some span is left but no symbols are (x0 &lt; x1 and i0 past the end),
		/// and an empty node when span and symbols run out together.
		/// </summary>
		private ChartNode findImpl(int x0, int x1, int i0, int[] cs) {
			if(!(x0 >= x1 || i0 < cs.Length)) {
				return null;
			}
			if(x0 >= x1) {
				if(i0 >= cs.Length) {
					return this.emptyChartNode(x0, x1);
				} else {
					return null;
				}
			}
			{
				// Tries each end point for symbol i0 from shortest to longest and keeps the first
				// split whose remainder also parses; for span 0..3 and two symbols it tries 0..1,
				// then 0..2, then 0..3.
				int next = x0 + 1;
				while(next <= x1) {
					int x = next++;
					Edge edge = this.chart.findEdgeWithCategory(x0, x, cs[i0]);
					if(edge != null) {
						ChartNode rest = this.findImpl(x, x1, i0 + 1, cs);
						if(rest != null) {
							ChartNode first = this.find(x0, x, cs[i0]);
							ChartNode node = new ChartNode();
							node.start = x0;
							node.end = x1;
							// The rest node's children already cover x..x1, so the first piece
							// goes in front to keep children in input order.
							Array<ChartNode> children = Std.fromSystemArray(rest.children);
							children.insert(0, first);
							node.children = new ChartNode[children.Length];
							children.copyInto(node.children);
							return node;
						}
					}
				}
			}
			return null;
		}
		private ChartNode emptyChartNode(int x0, int x1) {
			ChartNode node = new ChartNode();
			node.start = x0;
			node.end = x1;
			node.children = new ChartNode[0];
			return node;
		}
		/// <summary>
		/// For a node with rule 3 whose two children have rules 5 and 7 and no children, the result
		/// is "3(5 7)".
		/// </summary>
		public string toRules(ChartNode cn, Tokens tokens) {
			string result = "";
			result = string.Concat(result,("" + cn.rule));
			if(cn.children.Length > 0) {
				result += "(";
				int next = 0;
				while(next < cn.children.Length) {
					int i = next++;
					if(i > 0) {
						result += " ";
					}
					result += this.toRules(cn.children[i], tokens);
				}
				result += ")";
			}
			return result;
		}
	}
}
