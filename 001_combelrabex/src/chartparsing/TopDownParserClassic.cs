/*
 * Exhaustive top-down chart parser that runs to a fixpoint. Rules for the goal are seeded at
 * vertex 0, and addEdge predicts recursively for the non-terminal after each new dot. parse then
 * sweeps every vertex triple again and again, combining incomplete edges ending at C with complete
 * edges starting at C, until a sweep adds nothing. The shared changed field, set by the add
 * methods, decides when the loop stops. Complete edges with the same span and lhs are resolved by
 * precedence, then by lower rule id.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
using com.belrabex.util.type;
namespace com.belrabex.chartparsing
{
	public class TopDownParserClassic : TopDownParser
	{
		private Grammar g;
		private int goal;
		private ChartClassic chart;
		/// <summary>
		/// Set by addCompleteEdge and addIncompleteEdge whenever the chart takes a new edge, and
		/// reset before each sweep.
		/// </summary>
		private bool changed;
		private Tokens tokens;
		private int ambiguities;
		private int nIterations;
		private long ticks;
		private bool withPrecedence = true;
		
		public TopDownParserClassic(Grammar g, String goal_category)
		{
			this.g = g;
			goal = g.getCategoryByName(goal_category);
		}
		
		public void  parseString(String str)
		{
			PlainTokens p = PlainTokens.newPlainTokens(str);
			parse(p);
		}
		
		public override void  parse(Tokens p)
		{
			this.tokens = p;
			int i = 0;
			Array<Object> vs = p.getVector();
			chart = new ChartClassic(g, vs.Length);
			lexicalLookup(p);
			for (int A = 0; A < g.rules.Length; A++)
			{
				if (g.rules[A].lhs == goal)
					addEdge(0, 0, A, 0, g.rules[A].precedence);
			}
			counter = 0;
			// The loop tests the field changed, not the result of fundamentalRule, so any edge
			// added during a sweep, including predictions, leads to another sweep.
			do 
			{
				changed = false;
				fundamentalRule();
				i++;
				counter++;
			}
			while (changed);
			
			chart.showCount();
		}
		
		private bool fundamentalRule()
		{
			int nVertices = chart.getNVertices();
			bool changed = false;
			for (int B1 = 0; B1 < nVertices; B1++)
			{
				// C and D never go below B1, so only spans going forward are combined.
				for (int C = B1; C < nVertices; C++)
				{
					for (int D = C; D < nVertices; D++)
					{
						EdgeArray vu = chart.getUncomplete(B1, C);
						EdgeArray vc = chart.getComplete(C, D);
						if (vu != null && vc != null)
						{
							Array<Edge> eu = vu.array;
							Array<Edge> ec = vc.array;
							int nu = vu.n;
							int nc = vc.n;
							for (int i = 0; i < nu; i++)
							{
								for (int j = 0; j < nc; j++)
								{
									nIterations++;
									bool b = combine(eu[i], ec[j]);
									if (b)
									{
										changed = true;
									}
								}
							}
						}
					}
				}
			}
			return changed;
		}
		
		/// <summary>
		/// Compares the symbol after e1's dot with e2's category. For a terminal edge, that
		/// category is stored in the rule slot by addTerminal. The result is true only when the
		/// chart takes a new edge.
		/// </summary>
		private bool combine(Edge e1, Edge e2)
		{
			int i1 = 0;
			int i2 = 0;
			
			Rule r1 = g.rules[e1.rule];
			i1 = r1.rhs[e1.dot];
			Rule r2 = null;
			if (e2.isTerminalRule())
			{
				i2 = e2.rule;
			}
			else
			{
				r2 = g.rules[e2.rule];
				i2 = r2.lhs;
			}
			if (i1 == i2)
			{
				int prec = e1.precedence;
				if (prec == 0 && r1.rhs.Length == 1)
					prec = e2.precedence;
				
				Edge e = addEdge(e1.start, e2.stop, e1.rule, e1.dot + 1, prec);
				if (e != null)
				{
					e.start0 = e1.start;
					e.end0 = e1.stop;
					e.edge0 = e1.id;
					
					e.start1 = e2.start;
					e.end1 = e2.stop;
					e.edge1 = e2.id;
					
					e.update();
					
					return true;
				}
			}
			return false;
		}
		
		public override void  addTerminal(int i, int j, int category)
		{
			// A terminal becomes a complete edge whose rule slot holds the category, with the dot
			// at 1.
			addCompleteEdge(i, j, category, 1, 0);
		}
		
		/// <summary>
		/// A gap equal to the rule's length means the edge is complete. A null from
		/// addIncompleteEdge means the edge already existed, which ends the recursive prediction
		/// and stops left recursion from looping.
		/// </summary>
		private Edge addEdge(int start, int end, int rule, int gap, int prec)
		{
			Rule r = g.rules[rule];
			if (gap == r.rhs.Length)
				return addCompleteEdge(start, end, rule, gap, prec);
			Edge ua = addIncompleteEdge(start, end, rule, gap, prec);
			if (ua == null)
				return ua;
			
			int B = r.rhs[gap];
			if (B < Grammar.FIRST_TERMINAL_ID)
			{
				for (int i = 0; i < g.rules.Length; i++)
				{
					if (g.rules[i].lhs == B)
					{
						nIterations++;
						addEdge(end, end, i, 0, g.rules[i].precedence);
					}
				}
			}
			return ua;
		}
		
		private Edge addCompleteEdge(int start, int end, int rule, int gap, int prec)
		{
			Edge ea;
			// Terminal edges skip arbitration. The first stored edge with the same lhs settles the
			// outcome, and the method returns at once.
			if (withPrecedence && rule < Grammar.FIRST_TERMINAL_ID)
			{
				EdgeArray vs = chart.getComplete(start, end);
				if (vs != null)
				{
					Rule r = g.rules[rule];
					for (int i = 0; i < vs.n; i++)
					{
						nIterations++;
						Edge e = vs.array[i];
						if (e.rule < Grammar.FIRST_TERMINAL_ID)
						{
							Rule r2 = g.rules[e.rule];
							if (r.lhs == r2.lhs)
							{
								// Distinct rules with equal precedence are counted and printed as
								// an ambiguity, with both subtrees, before the tie is resolved.
								if (!r.Equals(r2) && prec == e.precedence){
									ambiguities++;
									Console.WriteLine("Ambiguity: "
										+ "(" + start + "," + end + ") "
										+ rule + "(" + prec + ")" 
										+ " & " + e.rule+"("+e.precedence+")");

									ChartUtilsForClassic cu = new ChartUtilsForClassic(g, r.lhs, chart);
									ChartNode cn = cu.findRule(start, end, r);
									Console.WriteLine(cu.toRules(cn, tokens)+" ");
									Console.WriteLine(ChartTree.toString2(cn, tokens));
									cn = cu.findRule(start, end, r2);
									Console.WriteLine(cu.toRules(cn, tokens)+" ");
									Console.WriteLine(ChartTree.toString2(cn, tokens));

								}
								// For example, precedences 2 against 1 replace the old edge. At
								// equal precedence, rule id 3 replaces id 5, but id 5 does not
								// replace id 3, and a duplicate of the same rule is dropped.
								if (prec > e.precedence)
								{
									ea = chart.changeCompleteEdge(start, end, rule, gap, i, prec);
								}
								else if(prec == e.precedence && r.id<r2.id)
								{
									ea = chart.changeCompleteEdge(start, end, rule, gap, i, prec);
								}else{
									// closest rules wins
									ea = null;
								}
								return ea;
							}
						}
					}
				}
			}
			// With no same-lhs edge on the span, the edge is added normally, and a non-null result
			// marks the sweep as changed.
			ea = chart.addCompleteEdge(start, end, rule, gap, prec);
			if (ea != null)
			{
				changed = true;
			}
			return ea;
		}
		
		private Edge addIncompleteEdge(int start, int end, int rule, int gap, int prec)
		{
			Edge ea = chart.addUncompleteEdge(start, end, rule, gap, prec);
			if (ea != null)
			{
				changed = true;
			}
			return ea;
		}
		
		public override void  showStatistics()
		{
			Console.WriteLine(ticks);
			Console.WriteLine(" ms");
			Console.WriteLine("Ambiguities: " + ambiguities);
		}
		
		public override Chart getChart()
		{
			return chart;
		}
		
		public override Tokens getTokens()
		{
			return this.tokens;
		}
		
		public override ParserResult getResultTree()
		{
			return new ParserResult(getChart(), g, g.categories[goal].name, getTokens());
		}
		
		public override Grammar getGrammar()
		{
			return g;
		}
		
		public override int getGoal()
		{
			return goal;
		}

		int counter;
		public override int getNIterations()
		{
			return counter;
		}
	}
}
