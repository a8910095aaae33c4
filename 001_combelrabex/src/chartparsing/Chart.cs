/*
 * Chart is a base class that holds a grammar and declares the chart operations as virtual methods
 * that throw until a subclass overrides them. Those operations cover complete and uncomplete edge
 * lists per vertex pair, edge lookup by id, counts, display, the last error and the expected
 * terminals. The concrete helpers build on the overrides: findEdgeWithCategory scans getComplete
 * for one span, and getUncompleteWithGap gathers getUncomplete over every start up to a vertex.
 * toString2 renders one edge as a debug line, which staticShow sends to the logger at finest
 * level.
 */
using System;

namespace com.belrabex.chartparsing {
	using StringBuf = com.belrabex.std.StringBuf;
	
	public class Chart {
		
		public Grammar grammar;
		
		/// <summary>
		/// Each of these virtual methods throws a library Error, so a subclass such as ChartClassic
		/// must override them before the helpers below can be used.
		/// </summary>
		public virtual EdgeArray getComplete(int i, int j) {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual EdgeArray getUncomplete(int i, int j) {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual Edge getEdge(int id) {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual void show() {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual void showCount() {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual int getNVertices() {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual int getNEdges() {
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}

        // returns the last unknown error found by this chart while parsing
        public virtual ChartParsingException getLastError() {
            throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
        }
        
        // returns a set of  terminal names that would be suitable for continuing the tokens
        // analyzed so far by this chart.
        public virtual VectorSet<String> getExpectedTerminals() {
            throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
        }

		
		public Chart(Grammar g) {
			grammar = g;
		}
		
        // Finds an edge in chart starting at position x0, ending at position x1  whose rule's category is cat.
		public Edge findEdgeWithCategory(int x0, int x1, int cat) {
			// An edge's rule field holds a rule index when it is below Grammar.FIRST_TERMINAL_ID
			// and a terminal id otherwise. For a rule the category compared with cat is its lhs;
			// for a terminal it is the id itself. The first match in array order is returned, and
			// null is returned when the span has no list.
			EdgeArray ea = this.getComplete(x0, x1);
			if (ea==null) return null;
			for (int k = 0; k < ea.n; k++) {
				Edge e = ea.array[k];
				if (e.rule < Grammar.FIRST_TERMINAL_ID) {
					Rule r = this.grammar.rules[e.rule];
					if (r.lhs == cat)
						return e;
				} else {
					if (e.rule == cat) {
						return e;
					}
				}
			}
			return null;
		}

        // Get all unfinished edges that end at 'i'
		public virtual EdgeArray getUncompleteWithGap(int i) {
			EdgeArray aux = new EdgeArray();
			// x0 runs up to and including i, so edges that start and end at i are collected too;
			// null cells are skipped.
			for (int x0 = 0; x0 <= i; x0++) {
				EdgeArray ea = this.getUncomplete(x0, i);
				if (ea!=null) 
					aux.addAll(ea);
			}
			return aux;
		}
		
		/// <summary>
		/// Pads n with spaces to the digit count of m, on the left when pre is true and on the
		/// right otherwise; n=7, m=120, pre=true gives "  7". A value already as wide as m is
		/// returned unchanged.
		/// </summary>
		private static String integer2String(int n, int m, bool pre) {
			String aux1 = ""+n;
			String aux2 = ""+m;
			if (pre) {
				while (aux1.Length < aux2.Length) {
					aux1 = " " + aux1;
				}
			} else {
				while (aux1.Length < aux2.Length) {
					aux1 = aux1 + " ";
				}
			}
			return aux1;
		}
		
		/// <summary>
		/// max sets the width of the id column; staticShow passes 0, so ids come out unpadded.
		/// </summary>
		public static String toString2(Grammar g, Edge edge, int max) {
			StringBuf buf = new StringBuf();
			buf.add(integer2String(edge.id, max, true) + ": ");
			buf.add("(");
			buf.add(edge.start);
			buf.add(",");
			buf.add(edge.stop);
			buf.add(") ");
					
			String idstring = "";
			if (edge.rule < Grammar.FIRST_TERMINAL_ID) {
				idstring = "R"+integer2String(edge.rule,g.rules.Length, false);
			} else {
				// Terminal ids are printed relative to FIRST_TERMINAL_ID and padded to the digit
				// width of the rule count.
				idstring = "T"+integer2String(edge.rule - Grammar.FIRST_TERMINAL_ID, g.rules.Length, false);
			}
			buf.add("[rule=" + idstring + ",dot=" + edge.dot + "] ");
			
			if (edge.rule >= Grammar.FIRST_TERMINAL_ID) {
				String s = g.ruleToString(edge.rule);
				buf.add(s);
			} else {
				Rule r = g.rules[edge.rule];
				buf.add(g.ruleToString(r.lhs));
				buf.add(" -> ");
				for (int j = 0; j < r.rhs.Length; j++) {
					if (j > 0) buf.add(" ");
					// The dot marker goes before the rhs symbol at index dot, so a dot equal to
					// the rhs length prints no marker.
					if (j==edge.dot) {
						buf.add(". ");
					}
					buf.add(g.ruleToString(r.rhs[j]));
				}
			}
			buf.add(" [prec=" + edge.precedence + ",id=" + edge.rule + "]");
			
			// Prints the start, end and edge id of the two child links held by the edge.
			buf.add(" (" + edge.start0 + "," + edge.end0 + "," + edge.edge0 + "|");
			buf.add(edge.start1 + "," + edge.end1 + "," + edge.edge1 + ")");
			return buf.ToString();
		}
		
		public static void staticShow(Grammar g, Edge edge) {
			Logger.finest(toString2(g, edge, 0));
		}
	}
}
