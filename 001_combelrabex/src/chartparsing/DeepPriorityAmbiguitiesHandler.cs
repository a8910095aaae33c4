using com.belrabex.std;
using com.belrabex.util.type;
using System;

namespace com.belrabex.chartparsing {
	/// <summary>
	/// Handler for deep rule priorities when parsing time using the built-in parser.
	/// 
	/// We can place as attributes the rule priorities and this ones will be used to disambiguate considering the
	/// whole parsing sub-tree (if not found try the common order)
	/// Lower number means lowe priority (0 the lowest value).
	/// </summary>
	public class DeepPriorityAmbiguitiesHandler : AmbiguitiesHandler {
		public DeepPriorityAmbiguitiesHandler() : base() {
		}

		public int disambiguate(Edge e0, Edge e1, TopDownParser tdp) {
			Grammar grammar = tdp.getGrammar();
			Rule r0 = grammar.rules[e0.rule];
			Rule r1 = grammar.rules[e1.rule];
			object s0 = r0.getProperty("deep_priorities");
			object s1 = r1.getProperty("deep_priorities");
			// Deep priorities apply only when both rules carry the attribute; otherwise the result
			// is UNKNOWN.
			if ((s0 == null) || (s1 == null)) {
				return Constants.UNKNOWN;
			}
			int r = computePriorities(e0, e1, tdp);
			return r;
		}

		/// <summary>
		/// Walks both derivations in step, cutting each path where they share an edge, and keeps
		/// the highest "priority" met climbing back up each path.
		/// </summary>
		public static int computePriorities(Edge e1, Edge e2, TopDownParser tdp) {
			Array<Edge> stack0 = new Array<Edge>();
			Array<Edge> stack1 = new Array<Edge>();
			Edge last0 = e1;
			Edge last1 = e2;
			// back0 and back1 start at int.MinValue, so a path that never climbs loses to one that
			// found any priority, even 0.
			int index0, index1, back0 = int.MinValue, back1 = int.MinValue;

			bool end = false;

			// Begin loop
			stack0.push(e1);
			stack1.push(e2);
			while (stack0.Length > 0 && stack1.Length > 0) {
				last0 = stack0[stack0.Length - 1];
				last1 = stack1[stack1.Length - 1];
				// A shared edge means both trees meet there; the stack is cut just after it so
				// only the differing parts are compared.
				index1 = Arrays.indexOfElement<Edge>(stack1, last0);
				if (index1 >= 0) {
					last1 = stack1[index1];
					stack1 = subStack(stack1, 0, index1 + 1);
					index0 = -1;
				} else {
					index0 = Arrays.indexOfElement<Edge>(stack0, last1);
					if (index0 >= 0) {
						last0 = stack0[index0];
						stack0 = subStack(stack0, 0, index0 + 1);
					}
				}

				// To compare both roots trees
				if ((index0 >= 0 || index1 >= 0) || end) {
					back0 = back(tdp, stack0, back0);
					back1 = back(tdp, stack1, back1);
					end = false;
				} else {
					last0 = next0(tdp, stack0);
					last1 = next0(tdp, stack1);
					// When both descents reach terminals, the next pass climbs back instead of
					// descending.
					end = (last0 == null && last1 == null);
				}
			}
			//If terminal element reached
			if (back0 < back1)
				return Constants.LOWER;
			if (back0 > back1)
				return Constants.GREATER;
			return Constants.UNKNOWN;
		}

		public static Array<Edge> subStack(Array<Edge> s, int from, int to) {
			Array<Edge> c = new Array<Edge>();
			for (int i = from; i < to; i++) {
				c.push(s[i]);
			}
			return c;
		}

		public static Edge next0(TopDownParser tdp, Array<Edge> v) {
			Chart c = tdp.getChart();
			Edge e = v[v.Length - 1];
			if (e.rule >= Grammar.FIRST_TERMINAL_ID) {
				return null;
			} else if (e.start0 == e.end0) {
				Edge last = c.getEdge(e.edge1);
				v.push(last);
				return last;
			} else {
				// Otherwise follows the prefix edge and keeps descending until a single child is
				// reached.
				v.push(c.getEdge(e.edge0));
				return next0(tdp, v);
			}
		}

		public static int back(TopDownParser tdp, Array<Edge> v, int prio) {
			if (v.Length == 0)
				return prio;
			Edge last = v.pop();
			Chart c = tdp.getChart();
			if (v.Length == 0)
				return prio;
			Edge father = v[v.Length - 1];

			// Loop to get edges from the bottom the to the parent in the path
			while (father.edge1 == last.id) {
				Rule r = (tdp.getGrammar().rules[father.rule]);
				object s = r.getProperty("priority");
				// Rules without a priority count as 0; the property must be a numeric string or
				// the cast fails.
				if (s == null)
					s = "0";
				prio = IntegerTools.max(Std.parseInt((string)s), prio);
				v.pop();
				if (v.Length == 0)
					return prio;
				last = father;
				father = v[v.Length - 1];
			}
			// We add the other son edge
			Edge son0 = c.getEdge(father.edge1);
			v.push(son0);
			return prio;
		}
	}
}
