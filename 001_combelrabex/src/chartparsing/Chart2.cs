/*
 * Stores the edges of a chart parser, indexed by vertex and grammar category, and numbers each
 * stored edge in one global list. Each vertex row of sn has one slot per nonterminal category,
 * addressed by the category id itself, followed by one slot per terminal added at that vertex; ts
 * lists those terminals in the same order, so a terminal's slot is posTerminal plus its index in
 * ts. Complete edges are filed at their start vertex and uncomplete ones at their stop vertex, and
 * every accepted add goes through addNotify, which gives the edge its id and enforces the edge
 * limit. With OPTIMIZATION1 set, uncomplete edges only reach terminal slots that addTerminal
 * created; other wanted terminals are collected as expected terminals for the furthest vertex.
 */
using System;
namespace com.belrabex.chartparsing
{
	public class Chart2 : Chart
	{
		public static readonly Boolean OPTIMIZATION1 = true;
		public int n_vertices;
		private int posTerminal;
		/// <summary>
		/// Invariant: sn[i].Length equals posTerminal + ts[i].Length, because addTerminalImpl grows
		/// both by one together; the scanning loops below rely on it.
		/// </summary>
		private SymbolNode[][] sn;
		private int[][] ts;
		private com.belrabex.std.Array<Edge> edges;
		public ChartParsingException lastError = null;
		/// <summary>
		/// Terminals wanted at vertex tExpected, the furthest vertex for which expectedTerminals
		/// has been called.
		/// </summary>
		private com.belrabex.std.Array<int> expected;
		private int tExpected;
		private int edgeLimit;
		private static readonly int DEFAULT_EDGE_LIMIT = 600000;
		public override EdgeArray getComplete(int start, int stop)
		{
			EdgeArray complete = new EdgeArray();
			// Scans every slot at start, nonterminal and terminal alike, and keeps only the
			// complete edges that end at stop.
			for (int i = 0; i < posTerminal + ts[start].Length; i++)
			{
				SymbolNode s = sn[start][i];
				if (s != null)
				{
					EdgeArray c = s.complete;
					for (int j = 0; j < c.n; j++)
					{
						if (c.array[j].stop == stop)
							complete.add(c.array[j]);
					}
				}
			}
			return complete;
		}
		public override EdgeArray getUncompleteWithGap(int end)
		{
			EdgeArray unc = new EdgeArray();
			// Collects all uncomplete edges filed at vertex end, whatever their start.
			for (int i = 0; i < posTerminal + ts[end].Length; i++)
			{
				SymbolNode s = sn[end][i];
				if (s != null)
				{
					EdgeArray a = s.uncomplete;
					unc.addAll(a);
				}
			}
			return unc;
		}
		public override EdgeArray getUncomplete(int start, int end)
		{
			EdgeArray unc = new EdgeArray();
			for (int i = 0; i < posTerminal + ts[end].Length; i++)
			{
				SymbolNode s = sn[end][i];
				if (s != null)
				{
					EdgeArray a = s.uncomplete;
					for (int j = 0; j < a.n; j++)
					{
						if (a.array[j].start == start)
							unc.add(a.array[j]);
					}
				}
			}
			return unc;
		}
		public EdgeArray getCompleteWithStart(int start, int category)
		{
			return getEdge2(true, start, category);
		}
		public EdgeArray getUncompleteWithGap2(int stop, int category)
		{
			return getEdge2(false, stop, category);
		}
		public override Edge getEdge(int id)
		{
			return edges[id];
		}
		/// <summary>
		/// Returns the node's own EdgeArray, not a new one, so later additions show through; null
		/// when the terminal has no slot at i or the slot has no node.
		/// </summary>
		private EdgeArray getEdge2(Boolean complete, int i, int category)
		{
			SymbolNode edge;
			if (Rule.isNonTerminal(category))
			{
				edge = sn[i][category];
			}
			else
			{
				int j = findTerminal(i, category);
				if (j < 0)
					return null;
				edge = sn[i][posTerminal + j];
			}
			if (edge == null)
				return null;
			else
			{
				if (complete)
					return edge.complete;
				else
					return edge.uncomplete;
			}
		}
		/// <summary>
		/// n is the token count, so n + 1 vertices are built, 0 through n; three tokens give
		/// vertices 0..3. Rows start with only the nonterminal slots, all null.
		/// </summary>
		public Chart2(Grammar g, int n)
			: base(g)
		{
			edges = new com.belrabex.std.Array<Edge>();
			setEdgeLimit(DEFAULT_EDGE_LIMIT);
			n++;
			n_vertices = n;
			posTerminal = g.categories.Length;
			sn = new SymbolNode[n_vertices][];
			for (int i = 0; i < n_vertices; i++)
			{
				sn[i] = new SymbolNode[posTerminal];
				for (int j = 0; j < posTerminal; j++)
				{
					sn[i][j] = null;
				}
			}
			ts = new int[n_vertices][];
			for (int i = 0; i < n_vertices; i++)
			{
				ts[i] = new int[0];
			}
			if (OPTIMIZATION1)
			{
				tExpected = 0;
				expected = new com.belrabex.std.Array<int>();
			}
		}
		public Edge addCompleteWithStart(int lhs, Edge e)
		{
			if (add(true, lhs, e))
				return e;
			return null;
		}
		public Edge addUncompleteWithGap(int lhs, Edge e)
		{
			if (add(false, lhs, e))
				return e;
			return null;
		}
		/// <summary>
		/// For a terminal under OPTIMIZATION1 this records B as expected at i and reports true
		/// without touching any slot; otherwise a missing terminal slot is created and the node's
		/// flag read.
		/// </summary>
		public Boolean isConsidered(int i, int B)
		{
			SymbolNode[] edges = sn[i];
			if (grammar.isTerminalCategory(B))
			{
				if (OPTIMIZATION1)
				{
					expectedTerminals(i, B);
					return true;
				}
				int j = findTerminal(i, B);
				if (j < 0)
					j = addTerminalImpl(i, B);
				B = posTerminal + j;
			}
			SymbolNode a = edges[B];
			if (a != null)
				return a.considered;
			return false;
		}
		/// <summary>
		/// Creates the node on demand so the flag can be set before any edge exists; terminal
		/// categories are rejected under OPTIMIZATION1.
		/// </summary>
		public void setConsidering(int i, int B, Boolean b)
		{
			SymbolNode[] edges = sn[i];
			if (grammar.isTerminalCategory(B))
			{
				if (OPTIMIZATION1)
				{
					throw new com.belrabex.std.Error("Expected non terminal symbol.");
				}
				int j = findTerminal(i, B);
				B = posTerminal + j;
			}
			if (edges[B] == null)
				edges[B] = new SymbolNode();
			edges[B].considered = b;
		}
		/// <summary>
		/// Requires a node at sn[start][lhs]; returns the first complete edge there ending at stop,
		/// or null.
		/// </summary>
		public Edge getCompleteWithCategory(int start, int stop, int lhs)
		{
			EdgeArray c = sn[start][lhs].complete;
			for (int i = 0; i < c.n; i++)
			{
				if (c.array[i].stop == stop)
					return c.array[i];
			}
			return null;
		}
		private Boolean add(Boolean isComplete, int lhs, Edge e)
		{
			Boolean result;
			if (isComplete)
			{
				if (sn[e.start][lhs] == null)
					sn[e.start][lhs] = new SymbolNode();
				EdgeArray a = sn[e.start][lhs].complete;
				result = a.add(e);
			}
			else
			{
				// Uncomplete edges keyed by a terminal go to that terminal's slot at e.stop.
				// Example: stop 4 and a terminal not yet added at vertex 4 records the terminal as
				// expected at 4 and returns false, so the edge is neither stored nor numbered.
				if (grammar.isTerminalCategory(lhs))
				{
					int j = findTerminal(e.stop, lhs);
					if (j < 0)
					{
						if (OPTIMIZATION1)
						{
							expectedTerminals(e.stop, lhs);
							return false;
						}
						else
						{
							j = addTerminalImpl(e.stop, lhs);
							lhs = j + posTerminal;
						}
					}
					else
					{
						lhs = j + posTerminal;
					}
				}
				if (sn[e.stop][lhs] == null)
					sn[e.stop][lhs] = new SymbolNode();
				EdgeArray a = sn[e.stop][lhs].uncomplete;
				result = a.add(e);
			}
			// Only edges the array accepted are numbered, so each id equals the edge's index in
			// edges.
			if (result)
			{
				addNotify(e);
			}
			return result;
		}
		/// <summary>
		/// The edge is numbered and stored before the limit check; with the default 600000 the edge
		/// with id 600001 is stored and then the exception is thrown.
		/// </summary>
		public void addNotify(Edge e)
		{
			e.id = edges.Length;
			edges.push(e);
			if (e.id > edgeLimit)
			{
				throw new ChartParsingMemoryException("Input data is too big. Stop excecution because reached edge limit.");
			}
		}
		/// <summary>
		/// Puts e under an existing id, replacing the edge held there.
		/// </summary>
		public void changeNotify(int id, Edge e)
		{
			e.id = id;
			edges[id] = e;
		}
		/// <summary>
		/// Appends a new terminal slot at i and files the token's complete edge from i to j there,
		/// numbering it directly rather than through add; the first terminal at a vertex lands in
		/// slot posTerminal + 0.
		/// </summary>
		public void addTerminal(int i, int j, int terminal)
		{
			int pos = addTerminalImpl(i, terminal);
			Edge e = new Edge(i, j, terminal, 1, 0);
			EdgeArray a = sn[i][posTerminal + pos].complete;
			a.add(e);
			addNotify(e);
		}
		/// <summary>
		/// Copies the row into an array one longer and puts a fresh empty node in the new last
		/// slot, keeping sn[i] aligned with ts[i]; returns the terminal's index in ts[i].
		/// </summary>
		private int addTerminalImpl(int i, int terminal)
		{
			int terminalPos = addTerminalImpl2(ts, i, terminal);
			int n = sn[i].Length;
			SymbolNode s = new SymbolNode();
			SymbolNode[] nsn = new SymbolNode[n + 1];
			Array.Copy(sn[i], 0, nsn, 0, n);
			sn[i] = nsn;
			sn[i][n] = s;
			return terminalPos;
		}
		private int addTerminalImpl2(int[][] ts, int i, int terminal)
		{
			int n = ts[i].Length;
			int[] nts = new int[n + 1];
			Array.Copy(ts[i], 0, nts, 0, n);
			ts[i] = nts;
			ts[i][n] = terminal;
			return n;
		}
		public override void show()
		{
			Logger.finestln(this.ToString());
		}
		public override String ToString()
		{
			com.belrabex.std.StringBuf buffer = new com.belrabex.std.StringBuf();
			buffer.add("-----------------\n");
			buffer.add("Complete\n");
			buffer.add(toStringImpl(grammar, true));
			buffer.add("Uncomplete\n");
			buffer.add(toStringImpl(grammar, false));
			return buffer.ToString();
		}
		public override void showCount()
		{
			Logger.finestln("-----------------");
			Logger.finestln("Complete: " + count(true));
			Logger.finestln("Uncomplete: " + count(false));
		}
		private String toStringImpl(Grammar g, Boolean complete)
		{
			com.belrabex.std.StringBuf buffer = new com.belrabex.std.StringBuf();
			for (int i = 0; i < n_vertices; i++)
			{
				SymbolNode[] t = sn[i];
				// Walks the full row, so terminal slots are printed along with nonterminal ones.
				for (int j = 0; j < t.Length; j++)
				{
					SymbolNode s = t[j];
					if (s != null)
					{
						EdgeArray a;
						if (complete)
							a = s.complete;
						else
							a = s.uncomplete;
						if (a != null)
						{
							for (int x = 0; x < a.n; x++)
							{
								Edge e = a.array[x];
								buffer.add(toString2(g, e, edges.Length));
								buffer.add("\n");
							}
						}
					}
				}
			}
			return buffer.ToString();
		}
		public int count(Boolean complete)
		{
			int r = 0;
			for (int i = 0; i < n_vertices; i++)
			{
				SymbolNode[] t = sn[i];
				for (int j = 0; j < t.Length; j++)
				{
					SymbolNode s = t[j];
					if (s != null)
					{
						if (complete)
							r += s.complete.n;
						else
							r += s.uncomplete.n;
					}
				}
			}
			return r;
		}
		public override int getNVertices()
		{
			return n_vertices;
		}
		/// <summary>
		/// Linear search returning the first index j with ts[i][j] == terminal, or -1.
		/// </summary>
		private int findTerminal(int i, int terminal)
		{
			int[] a = ts[i];
			int n = a.Length;
			for (int j = 0; j < n; j++)
			{
				if (a[j] == terminal)
					return j;
			}
			return -1;
		}
		public override ChartParsingException getLastError()
		{
			return lastError;
		}
		/// <summary>
		/// Keeps only the furthest vertex: a larger i clears the list, an equal i adds B once, a
		/// smaller i is ignored. Calls (3,A), (5,B), (5,C), (4,D) leave tExpected 5 and the list B,
		/// C.
		/// </summary>
		public void expectedTerminals(int i, int B)
		{
			if (OPTIMIZATION1)
			{
				if (i > tExpected)
				{
					com.belrabex.util.type.Arrays.clear(expected);
					expected.push(B);
					tExpected = i;
				}
				else if (i == tExpected)
				{
					if (!expected.contains(B))
						expected.push(B);
				}
			}
		}
		public override VectorSet<String> getExpectedTerminals()
		{
			VectorSet<String> t = new VectorSet<String>();
			if (OPTIMIZATION1)
			{
				for (int i = 0; i < expected.Length; i++)
				{
					// Terminal ids start at Grammar.FIRST_TERMINAL_ID, so subtracting it indexes
					// grammar.terminal; string values are wrapped in single quotes, others in
					// double, using the terminal's ToString.
					Terminal n = grammar.terminal[expected[i] - Grammar.FIRST_TERMINAL_ID];
					if (n.value is String)
						t.push("'" + n + "'");
					else
						t.push("\"" + n + "\"");
				}
			}
			return t;
		}
		public void setEdgeLimit(int edgeLimit)
		{
			this.edgeLimit = edgeLimit;
		}
		public override int getNEdges()
		{
			return edges.Length;
		}
	}
}
