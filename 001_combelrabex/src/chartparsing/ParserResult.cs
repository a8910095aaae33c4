/*
 * Holds the outcome of one chart parse and turns a failure into a readable error. The constructor
 * resolves the goal category and looks for an edge with that category from the first vertex to the
 * last; finding one means success. When there is none, getFurtherToken scans the vertices
 * backwards for uncompleted edges and measures how far their remaining terminals match the tokens.
 * getExpected, getTopPositions and the error builders all work from that position.
 * getNiceErrorImpl writes a message and follows the chain of parent Tokens, mapping the span
 * outward at each level and recording each span in a trace list. getException picks between the
 * chart's own error and a newly built syntax error.
 */
using System;
using com.belrabex.std;
using StringBuf = com.belrabex.std.StringBuf;
using Tokens=com.belrabex.tokens.Tokens;

namespace com.belrabex.chartparsing
{	
	/// public class ParserResult
	/// 
	/// Gives result for one parsed text example
	/// A <code>ParserResult</code> object has been initialized with a <code>Grammar</code> object, a <code>Chart</code> object and a String specifying a name of a syntactic category.
	/// This string is the name of a category used as axiom to the grammar to be used.
	public class ParserResult
	{		
		private String goalCategory;
		private Chart chart;
		private Grammar grammar;
		private Edge resultEdge;
		private ChartTree ct;
		/// <summary>
		/// Category id of goalCategory, used both for tree building and for the result edge lookup.
		/// </summary>
		private int goal;
		private Tokens tokens;
		
		public ParserResult(Chart chart, Grammar grammar, String goalCategory, Tokens tokens)
		{
			this.goalCategory=goalCategory;
			this.chart=chart;
			this.grammar=grammar;
			this.tokens=tokens;
			this.goal=grammar.getCategoryByName(goalCategory);
			ct=new ChartTree(grammar,goal,chart);
			// Only an edge from vertex 0 to the last vertex, which covers every token, counts as a
			// result; it stays null when the chart has none.
			resultEdge=chart.findEdgeWithCategory(0,chart.getNVertices()-1,goal);			
		}
		
		
		
		public ChartNode getTree()
		{
			ChartNode tree = ct.getTree(resultEdge);			
			return tree;
		}
		
		public bool parserFinished()
		{
		  // Success needs both a full-span goal edge and no error recorded by the chart.
		  return resultEdge!=null && chart.getLastError()==null;
		}
		
		/// Index of furthest token which could be accepted by any of active edges.
		public int getFurtherToken()
		{
			// On success the answer is the last vertex, which is the token count.
			if(parserFinished())return chart.getNVertices()-1;

			Array<object> v=this.tokens.getVector();
			int i;
			int r= chart.getNVertices()-1;
			// The highest vertex holding uncompleted edges wins. The result is that vertex plus
			// the longest run of tokens matched by the terminals after the dot. For example, at
			// vertex 3 with remaining symbols 'x' 'y' and tokens x then z from 3, k reaches 1 and
			// the result is 4. Category symbols in the remainder are passed over without using a
			// token.
			for(i=r;i>0;i--)
			{
				EdgeArray ea= chart.getUncompleteWithGap(i);
				if(ea!=null && ea.n>0){
					int max_k=0;
					for(int j=0;j<ea.n;j++)
					{
						Edge edge=ea.array[j];
						Rule rr=grammar.rules[edge.rule];
						int k=0;
						for(int d=edge.dot;d<rr.rhs.Length;d++)
						{
							if(grammar.isTerminalCategory(rr.rhs[d]))
							{
								Terminal tt=grammar.getTerminal(rr.rhs[d]);
								Object tok=v[i+k];
								if(tt.isValueEqual(tok))
								{
									k++;
									if(max_k<k)max_k=k;
								}else break;
							}
						}
					}
					return i+max_k;
				}
			}
		
		  // When no vertex above 0 has such edges, the loop ends with i at 0.
		  return i;
		}
		
		/// array of expected terminals. If it is not null, it should have length greater than zero, else it should be null.
		public string[] getExpected()
		{
			// Null on success; otherwise the chart's expected terminals are used.
			if(parserFinished())return null;
			VectorSet<String> vv=chart.getExpectedTerminals();
			// With Chart2.OPTIMIZATION1 off, the chart's set is replaced by one built from the
			// uncompleted edges at the furthest token. Each edge whose symbol after the dot is a
			// terminal adds that terminal, single-quoted for strings and double-quoted for other
			// values.
			if(!Chart2.OPTIMIZATION1){
				vv = new VectorSet<String>();
	
				int i=getFurtherToken();
				EdgeArray ea= chart.getUncompleteWithGap(i);
				if(ea!=null)
				for(int j=0;j<ea.n;j++)
				{
					Edge edge=ea.array[j];
					Rule r=grammar.rules[edge.rule];
					int rhsEdge=r.rhs[edge.dot];
					if(rhsEdge<Grammar.FIRST_TERMINAL_ID)continue;
					Terminal t=grammar.terminal[rhsEdge-Grammar.FIRST_TERMINAL_ID];
					if(t.value is String)vv.push("'"+t+"'"); else vv.push("\""+t+"\""); 
				}
			}
			Array<String> v=vv.getVector();
			String[] exp=new String[v.Length];
			v.copyInto(exp);
			return exp;
		}


		private String getNiceError(Array<long[]> trace)
		{
			if(tokens!=null){
				// The error span is the single token at the furthest position, from pos to pos+1.
				int pos=getFurtherToken();
				long pos0=pos;
				long pos1=pos+1;
				String[] exp=getExpected();
				return getNiceErrorImpl(trace,tokens,pos0,pos1,null,exp);
			}else
				return "Syntax error.";
		}
			
		/// <code>trace</code> is an initial trace. <code>tokens</code> is the Tokens object. <code>errorMessage</code> can be null. <code>expectedTokens</code> can be null.
		public static String getNiceErrorImpl(Array<long[]> trace, com.belrabex.tokens.Tokens tokens, long a, long b, string errorMessage, string[] expected)
		{
			com.belrabex.tokens.Tokens t=tokens;
			bool top=true;
			{
				// Each pass of the loop handles one Tokens level, starting with the innermost and
				// moving to its parent, with a and b already mapped into that level's positions.
				StringBuf sb=new StringBuf();
				while(t!=null)
				{
					Tokens parent=t.getParent();
					if(sb.ToString().Length>0)sb.add("\n");
					// Only the innermost level gets the main message: the optional errorMessage,
					// then the expected list or the unexpected symbol. The offending token is
					// quoted unless a points past the last token.
					if(top){
						top=false;
						int i=(int)a;
						// The first span pushed is the innermost one, so the trace runs from the
						// inner level outward.
						trace.push(new long[]{a,b});
						if(errorMessage!=null){
							sb.add(errorMessage);
						}
						String s=null;
						if(i!=t.getVector().Length)
						{
							Object o=t.getVector()[i];
							if(o is String)s="'"+o+"'"; else s="\""+o+"\"";
						}
						if(expected!=null)
						{
							sb.add("Expected any of ");
							for(int j=0;j<expected.Length;j++)
							{
								if(j>0)sb.add(", ");
								sb.add(expected[j]);
							}

							if(s!=null){
								sb.add(" but found symbol "+s);
							}
						}else{
							if(s!=null)sb.add("Unexpected symbol "+s);
						}
						sb.add(".");
						if(parent==null)
						{
							// So, this was the last parser.
							if(i==t.getVector().Length)
							{
								sb.add(" By the end of input.");
							}else{
								sb.add(" At "+t.toStringPosition(a,b));
							}

						}else{							
							// At a nested level the whole token string is printed with markers.
							// For tokens x + y and a=1, b=2 this gives "x >>>>>>>> + <<<<<<<< y".
							int count=t.getVector().Length;
							sb.add(" At string: ");
							for(int j=0;j<count;j++)
							{
								if(j>0)sb.add(" ");
								if(j==a)sb.add(">>>>>>>> ");
								if(j==b)sb.add("<<<<<<<< ");

								sb.add(t.getVector()[j]);
							}
						}
					}else{
						// Outer levels add only a location line, or "end of input" when a equals
						// their token count.
						sb.add("Error at ");
						if(a==t.getVector().Length){
							sb.add("end of input.");
						}else{
							sb.add(t.toStringPosition(a,b));
						}
					}
					// Maps the span into the parent's positions for the next pass and records it.
					// If the mapping returns null, the old a and b carry over.
					long[] ii = t.getParentPositions(a,b);
					if(ii!=null)
					{
						a=ii[0];
						b=ii[1];
						trace.push(new long[]{a,b});
					}
					t=parent;
				}
				return sb.ToString();
			}
		}

		public long[] getTopPositions()
		{
			Tokens t=this.tokens;
			int pos=getFurtherToken();
			long[] ii=new long[2]{pos,pos+1};
			while(t!=null)
			{
				// The mapping is also applied at the outermost level, whose parent is null, so the
				// result is in that level's own outer positions, for example character offsets in
				// LaTeXTokens.
				ii = t.getParentPositions(ii[0],ii[1]);
				t=t.getParent();
			}
			return ii;
		}
		
		public Transformer getTransformer()
		{
			return new Transformer(this.tokens,grammar,getTree());
		}
			
		/// public ChartParsingException getException()
		public ChartParsingException getException()
		{
			// Collects the spans recorded by getNiceErrorImpl for the returned exception.
			Array<long[]> vec=new Array<long[]>();
			ChartParsingException ex=chart.getLastError();
			// A syntax error from the chart is rebuilt from its top positions, without an expected
			// list. Any other chart error is returned unchanged. With no chart error, a new syntax
			// error is built from the furthest token.
			if(ex!=null && ex is SyntaxErrorException)
			{
				SyntaxErrorException sex=(SyntaxErrorException)ex;
				long[] ii=sex.getTopPositions();
				Console.WriteLine(ex.Message);
				String err=getNiceErrorImpl(vec,this.tokens,ii[0],ii[1],null,null);
				return new SyntaxErrorException(err,vec);
			}else if(ex!=null) return ex;
			else return new SyntaxErrorException(getNiceError(vec),vec);
		}
		
		/// It calls <code>ChartTree.toString2(ChartNode cn, Tokens tokens)</code>
		/// 
		/// 	public String toString(ChartNode <code>cn</code>)
		public String ToString(ChartNode cn){
			return ChartTree.toString2(cn, this.tokens);
		}
		
		public String toString2(ChartNode cn){
			return ct.toString3(cn, this.tokens, 0);
		}

		public Edge getResultEdge()
		{
			return resultEdge;
		}

	}
}
