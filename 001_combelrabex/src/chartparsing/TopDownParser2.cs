/*
 * Top-down chart parser driven by an agenda. Lexical lookup adds the terminals, rules for the goal
 * are predicted at position 0, and then pending edges are popped one at a time and combined with
 * edges already in the chart. Because DELAY_ADD is set, an edge reaches the chart only when
 * popped, in addEdgeImpl, where duplicates and competing parses of the same span are settled by
 * precedence or by dependency. Each prediction for a (position, category) pair happens once, and
 * each rule's filter verdict is cached for the run. The CHECK flags cross-check every edge against
 * a TopDownParserClassic chart.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
using com.belrabex.util.type;
using System.Runtime;
namespace com.belrabex.chartparsing
{
	public class TopDownParser2 : TopDownParser
	{
		private Grammar g;
		private int goal;
		private Chart2 chart;
		private int maxEdges;
		private Tokens tokens;
		private int ambiguities;
		private int nIterations;
		private long ticks;
		private Array<Edge> pending;
		private String sgoal;
		private Chart chartClassic;
		//SubCharts
		private int[] filterRules;//in SubCharts
		
		public override void  parse(Tokens p)
		{
			Date t0 = Date.now();
			// Per-rule filter cache: UNKNOWN not yet asked, ACCEPT allowed, IGNORE rejected.
			filterRules = Arrays.newIntArray(g.rules.Length, Constants.UNKNOWN);
			
			this.tokens = p;
			Array<Object> vp = p.getVector();
			
			// Builds the reference chart used by checkComplete, checkUncomplete and addPending
			// when the check flags are on.
			if (CHECK_DURING || CHECK_AT_END)
			{
				TopDownParser otdp = new TopDownParserClassic(g, sgoal);
				otdp.parse(new TokensVector(vp));
				chartClassic = otdp.getChart();
			}
			
			chart = new Chart2(g, vp.Length);
			pending = new Array<Edge>();
			// maxEdges stays -1 from the constructor unless setEdgeLimit is called, and only a
			// positive value sets a chart limit.
			if (maxEdges > 0)
			{
				this.chart.setEdgeLimit(maxEdges);
			}
			try
			{
				lexicalLookup(p);
				topDown(goal, 0);
				
				counter = 0;
				// The agenda is a stack, so the most recently queued edge is processed first
				// unless SORT_PENDING reorders it.
				while (pending.Length > 0)
				{
					counter++;
					Edge e = pending.pop();
					
					process(e);
				}
			}
			catch (ChartParsingException cpe)
			{
				// A parse failure is kept on the chart instead of propagating, so callers must
				// look at chart.lastError.
				this.chart.lastError = cpe;
			}
			Date t1 = Date.now();
			this.milli = t1.getTime() - t0.getTime();
		}
		
		public void  parseString(String str)
		{
			PlainTokens p = PlainTokens.newPlainTokens(str);
			parse(p);
		}
		
		/// <summary>
		/// When an edge is complete, it advances every incomplete edge at its start that waits for
		/// its category. When it is incomplete, it is advanced over the complete edges of its dot
		/// symbol that start at its end, and that symbol is predicted there.
		/// </summary>
		public void  process(Edge e)
		{
			if (DELAY_ADD)
			{
				// A null means the edge was a duplicate or lost against an existing edge, so it
				// produces nothing.
				e = addEdgeImpl(e);
				if (e == null)
					return ;
			}
			
			if (e.isComplete(g))
			{
				int Bi = e.getLhs(g);
				EdgeArray waiting = chart.getUncompleteWithGap2(e.start, Bi);
				Edge e2 = e;
				for (int i = 0; i < waiting.n; i++)
				{
					Edge e1 = waiting.array[i];
					fundamentalRule(e1, e2);
				}
			}
			else
			{
				int Bi = e.getDotSymbol(g);
				EdgeArray va = chart.getCompleteWithStart(e.stop, Bi);
				Edge e1 = e;
				for (int i = 0; i < va.n; i++)
				{
					Edge e2 = va.array[i];
					fundamentalRule(e1, e2);
				}
				// The guard returns true only the first time a (position, category) pair is seen,
				// which stops left-recursive rules from predicting forever.
				if (topDownExpandCondition(e.stop, Bi))
					topDown(Bi, e.stop);
			}
		}
		
		private void  fundamentalRule(Edge e1, Edge e2)
		{
			int prec = e1.precedence;
			Rule rule = g.rules[e1.rule];
			// A unit rule with no precedence of its own takes the precedence of its single child.
			if (prec == 0 && rule.rhs.Length == 1)
				prec = e2.precedence;
			if (DELAY_ADD)
			{
				// The new edge spans e1.start..e2.stop with the dot moved one step. The
				// back-pointers record both children for building the tree and for depends.
				Edge e = new Edge(e1.start, e2.stop, e1.rule, e1.dot + 1, prec);
				if (e != null)
				{
					e.start0 = e1.start;
					e.end0 = e1.stop;
					e.edge0 = e1.id;
					
					e.start1 = e2.start;
					e.end1 = e2.stop;
					e.edge1 = e2.id;
					
					e.update();
				}
				addPending(e);
			}
			else
			{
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
				}
			}
		}
		
		public override void  addTerminal(int i, int j, int category)
		{
			chart.addTerminal(i, j, category);
		}
		
		private Edge addEdge(int start, int end, int rule, int gap, int prec)
		{
			Edge e = new Edge(start, end, rule, gap, prec);
			return addEdgeImpl(e);
		}

		/// <summary>
		/// Returns the edge that was stored, or null when it was dropped. For a complete edge, any
		/// stored edge with the same lhs and the same span is compared first.
		/// </summary>
		private Edge addEdgeImpl(Edge e)
		{
			if (e.isComplete(g))
			{
				int lhs = e.getLhs(g);
				EdgeArray sameStart = chart.getCompleteWithStart(e.start, lhs);
				if (sameStart != null)
				{
					for (int i = 0; i < sameStart.n; i++)
					{
						Edge e0 = sameStart.array[i];
						if (e0.stop == e.stop)
						{
							if (e.isEqual(e0))
							{
								// do nothing
								return null;
							}
							else
							{
								// On GREATER, the new edge replaces the old one unless it depends
								// on the old one. On LOWER it is dropped. On a tie, the dependency
								// between the two edges decides, and when neither depends on the
								// other an ambiguity error is thrown.
								int cmp = disambiguate(e, e0);
								if (cmp == Constants.GREATER)
								{
									if (depends(e, e0))
									{
										Chart.staticShow(g, e);
										Chart.staticShow(g, e0);
										return null;
									}
									if (CHECK_DURING)
										checkComplete(e);
									
									// Replacing in place and notifying the chart lets edges that
									// point to e0's id resolve to the new edge.
									sameStart.array[i] = e;
									chart.changeNotify(e0.id, e);
									return e;
								}
								else if (cmp == Constants.LOWER)
								{
									// do nothing
									return null;
								}
								else
								{
									if (depends(e, e0))
									{
										// do nothing
										return null;
									}
									else
									{
										if (depends(e0, e))
										{
											// replace
											sameStart.array[i] = e;
											chart.changeNotify(e0.id, e);
											return e;
										}
										else
										{
											throw SyntaxErrorException.newSyntaxErrorException("Ambiguity found. " + Chart.toString2(g, e, 0) + " width " + Chart.toString2(g, e0, 0), e.start, e.stop);
										}
									}
								}
							}
						}
					}
				}
				
				if (CHECK_DURING)
					checkComplete(e);
				
				e = chart.addCompleteWithStart(lhs, e);
			}
			else
			{
				int Bi = e.getDotSymbol(g);
				
				if (CHECK_DURING)
					checkUncomplete(e);
				
				e = chart.addUncompleteWithGap(Bi, e);
			}
			
			// With DELAY_ADD, the edge came from the agenda, so pushing it again would process it
			// twice.
			if (!DELAY_ADD)
			{
				if (e != null)
					addPending(e);
			}
			return e;
		}
		
		public override void  showStatistics()
		{
			Logger.finest("" + (ticks));
			Logger.finestln(" ms");
			Logger.finestln(("Ambiguities: " + (ambiguities)));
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
			// A goal of -1 means the goal name was not found, and the result then has no goal
			// name.
			String sgoal = (goal != - 1)?g.categories[goal].name:null;
			return new ParserResult(getChart(), g, sgoal, getTokens());
		}
		
		public bool topDownExpandCondition(int i, int B)
		{
			bool cond = chart.isConsidered(i, B);
			if (!cond)
				chart.setConsidering(i, B, true);
			return !cond;
		}
		
		public override Grammar getGrammar()
		{
			return g;
		}
		
		public override int getGoal()
		{
			return goal;
		}
		
		public void  showPending()
		{
			Logger.finestln("Pending:");
			for (int i = 0; i < pending.Length; i++)
			{
				Edge e = pending[i];
				Chart.staticShow(g, e);
			}
		}
		
		private void  addPending(Edge e)
		{
			if (CHECK_DURING)
			{
				EdgeArray vc = chartClassic.getComplete(e.start, e.stop);
				EdgeArray vu = chartClassic.getUncomplete(e.start, e.stop);
				
				if (!(check(e, vc) || check(e, vu)))
					throw new Error("Edge not found.");
			}
			
			// Inserts e after the last queued edge, counting from the end, whose stop is not below
			// e.stop, so that edges ending earlier are popped first. For example, stops [5,3,1]
			// with e.stop 4 become [5,4,3,1].
			if (SORT_PENDING)
			{
				int p = pending.Length - 1;
				if (p >= 0)
				{
					Edge e0 = pending[p];
					
					while (p >= 0 && e0.stop < e.stop)
					{
						p--;
						if (p >= 0)
							e0 = pending[p];
					}
				}
				p++;
				pending.insert(p, e);
			}
			else
			{
				pending.push(e);
			}
		}
		
		private void  checkComplete(Edge e)
		{
			EdgeArray vc = chartClassic.getComplete(e.start, e.stop);
			if (!check(e, vc))
				throw new Error("Edge not found.");
		}
		
		private void  checkUncomplete(Edge e)
		{
			EdgeArray vc = chartClassic.getUncomplete(e.start, e.stop);
			if (!check(e, vc))
				throw new Error("Edge not found.");
		}
		
		private bool check(Edge e, EdgeArray ea)
		{
			if (ea != null)
			{
				for (int i = 0; i < ea.n; i++)
				{
					Edge e0 = ea.array[i];
					
					if (equalsEdge(e0, e))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Stricter than isEqual because the spans of the children must also match.
		/// </summary>
		private bool equalsEdge(Edge e1, Edge e2)
		{
			if (!e1.isEqual(e2))
				return false;
			if(e1.start0!=e2.start0 || e1.start1!=e2.start1 || e1.end0!=e2.end0 || e1.end1!=e2.end1)
				return false;
			return true;
		}
		
		private void  topDown(int B, int stop)
		{
			// Terminals have no rules to predict.
			if (B >= Grammar.FIRST_TERMINAL_ID)
				return ;
			Rule[] vRules = g.ruleByCategory[B];
			for (int run = 0; run < vRules.Length; run++)
			{
				Rule rule = vRules[run];
				int res = filterRules[rule.id];
				if (res == Constants.UNKNOWN)
				{
					res = filter(rule) ? Constants.ACCEPT : Constants.IGNORE;
					filterRules[rule.id] = res;
				}
				if (res == Constants.ACCEPT)
				{
					if (DELAY_ADD)
					{
						// A prediction is an empty edge at stop with the dot at 0. It is queued
						// and goes into the chart only when popped.
						Edge e = new Edge(stop, stop, rule.id, 0, rule.precedence);
						this.addPending(e);
					}
					else
					{
						this.addEdge(stop, stop, rule.id, 0, rule.precedence);
					}
				}
			}
		}
		
		/// <summary>
		/// Walks e's chain of right-child (edge1) links and returns true if it reaches the exact
		/// object e0. The walk ends on the first edge equal to one already visited. For example, if
		/// e's right child is e0, the second step returns true.
		/// </summary>
		public bool depends(Edge e, Edge e0)
		{
			Array<Edge> vse = new Array<Edge>();
			bool revisited;
			Edge e1 = e;
			do
			{
				revisited = true;
				bool found = false;

				for (int i = 0; i < vse.Length && !found; i++){
					if (e1.isEqual(vse[i])){
						found = true;
					}
				}
				
				// NOTE: this is the main candidate to provoke infinite loops.
				if (!found)
				{
					if (e1 == e0)
					{
						return true;
					}
					else
					{
						revisited = false;
						vse.push(e1);
					}
				}
				e1 = this.chart.getEdge(e1.edge1);
			}
			while (!revisited);
			return false;
		}
		
		public override String tokensToString()
		{
			StringBuf c = new StringBuf();
			if (this.tokens == null)
				return "";
			Array<Object> vts = this.tokens.getVector();
			if (vts == null)
				return "";
			for (int i = 0; i < vts.Length; i++)
			{
				c.add("(" + i + "," + (i + 1) + ") ");
				c.add(vts[i]);
				c.add("\n");
			}
			return c.ToString();
		}
		
		public override void  setEdgeLimit(int chartEdgeLimit)
		{
			this.maxEdges = chartEdgeLimit;
		}

		/// <summary>
		/// Reads tokens and chart, so it must be called after parse.
		/// </summary>
		public String profileInfo()
		{
			StringBuf c = new StringBuf();
			c.add("=== Grammar info ===\r\n");
			c.add("Number of rules: " + this.g.rules.Length + "\r\n");
			c.add("Number of categories: " + this.g.categories.Length + "\r\n");
			c.add("Number of terminal symbols: " + this.g.terminal.Length + "\r\n");
			c.add("=== Chart info ===\r\n");
			c.add("Number of tokens: " + this.tokens.getVector().Length + "\r\n");
			c.add("Parse time: "+this.milli+" ms\r\n");
			c.add("Number of iterations: "+this.counter+"\r\n");
			c.add("Number of complete edges: " + this.chart.count(true) + "\r\n");
			c.add("Number of uncomplete edges: " + this.chart.count(false) + "\r\n");
			c.add("=== Grammar ===\r\n");
			c.add(g);
			c.add("=== Grammar (right recursions) ===\r\n");
			c.add(g.getRightRecursions());
			c.add("=== Chart ===\r\n");
			c.add( this.chart.ToString() );
			return c.ToString();
		}
		public override int getNIterations()
		{
			return counter;
		}
		
		private bool withPrecedence = true;
		
		public TopDownParser2(Grammar g, String goal_category)
		{
			pending = new Array<Edge>();
			this.g = g;
			this.sgoal = goal_category;
			goal = g.getCategoryByName(goal_category);
			maxEdges = - 1;
		}
		
		//=== Some parse tuning attributes ===

		private static readonly bool DELAY_ADD = true;
		private static readonly bool CHECK_DURING = false;
		private static readonly bool CHECK_AT_END = false;
		private static readonly bool SORT_PENDING = false;

		/// <summary>
		/// Number of agenda pops in the last parse, reported as the number of iterations.
		/// </summary>
		int counter;

		private double milli;
	}
}
