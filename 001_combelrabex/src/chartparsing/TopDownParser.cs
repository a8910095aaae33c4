/*
 * Base parser that keeps a CategoryChooser and chains of ambiguity and rule-filter handlers, and
 * leaves the chart work to a subclass. Its virtual accessors, parse and addTerminal throw until
 * overridden, and newTopDownParser returns a TopDownParser2. lexicalLookup turns input tokens into
 * terminal edges through the chooser and addTerminal. disambiguate and filter ask the handlers in
 * turn and stop at the first one that decides.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
namespace com.belrabex.chartparsing
{
	public class TopDownParser
	{
		/// <summary>
		/// Ordered newest handler first, because the setters insert at index 0.
		/// </summary>
		public Array<AmbiguitiesHandler> ambiguitiesHandlerChain;
		public Array<RuleFilterHandler> ruleFilterHandlerChain;
		
		/// <summary>
		/// Maps a token to grammar category indexes during lexicalLookup; setCategoryChooser
		/// replaces it.
		/// </summary>
		public CategoryChooser cc;
		
		public TopDownParser()
		{
			ambiguitiesHandlerChain = new Array<AmbiguitiesHandler>();
			ruleFilterHandlerChain = new Array<RuleFilterHandler>();
			cc = new CategoryChooser();
		}
		
		public  virtual Chart getChart(){
			  throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public  virtual Tokens getTokens(){
			 throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public  virtual ParserResult getResultTree(){
			 throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public  virtual Grammar getGrammar()
		{
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public  virtual void parse(Tokens t)
		{
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public  virtual int getGoal()
		{
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual int getNIterations(){
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual void showStatistics(){
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}
		
		public virtual void addTerminal(int i, int j, int category){
			throw new com.belrabex.std.Error("This method is abstract. It must be implemented.");
		}

	  /// <summary>
	  /// Adds one terminal edge from vertex i to i+1 for every category the chooser returns for
	  /// token i. A null result raises a syntax error spanning that token, while an empty array
	  /// adds no edge and raises no error. If the grammar has an "empty" category, a zero-width
	  /// edge is added at every vertex, including the one after the last token: three tokens give
	  /// empty edges at 0, 1, 2 and 3.
	  /// </summary>
	  public void lexicalLookup(Tokens tokens)
	  {
		Array<Object> v=tokens.getVector();
		Object oi;		
		Grammar g = getGrammar();
		// A negative index is taken to mean the grammar has no such category.
		int cempty=g.getCategoryByName("empty");
		for(int i=0;i<v.Length;i++)
		{
			oi=v[i];
			int[] categories=cc.getCategories(oi, g);
			if(categories==null) throw SyntaxErrorException.newSyntaxErrorException("No category found for token \"" + oi + "\".", i, i+1);
			else
			{
				for(int j=0;j<categories.Length;j++)
				{
					addTerminal(i, i+1, categories[j]);
				}
			}
			if(cempty>=0) addTerminal(i, i, cempty);
		}
		if(cempty>=0) addTerminal(v.Length, v.Length, cempty);
	  }

	  public static TopDownParser newTopDownParser(Grammar g, string goal)
	  {
		return new TopDownParser2(g, goal);
	  }


/**
* It sets a ne ambigueties handler. Ambiguities handlers are chaind and each time an ambiguity
* is decided and handler is called until one of them decide.
*
*/
	  public void setAmbiguitiesHandler(AmbiguitiesHandler handler)
	  {
			// Inserting at the front means a handler added later is asked before the earlier ones.
			ambiguitiesHandlerChain.insert(0, handler);
	  }
	  
	   public void setRuleFilterHandler(RuleFilterHandler handler)
	  {
			ruleFilterHandlerChain.insert(0,handler);
	  }


	  public void setCategoryChooser(CategoryChooser cc)
	  {
			this.cc=cc;
	  }
	  
	  /// <summary>
	  /// Only a subclass can support an edge limit; this base version always throws.
	  /// </summary>
	  public  virtual void setEdgeLimit(int chartEdgeLimit)
	  {
		throw new com.belrabex.std.Error("Not implemented.");
	  }


/**
Calls a chain of ambiguities handler in order to disambiguate between two edges.
*/

public int disambiguate(Edge e0, Edge e1)
{
	// The first handler returning anything other than Constants.UNKNOWN decides; with no handlers,
	// or none deciding, UNKNOWN is returned.
	int n=ambiguitiesHandlerChain.Length;
	for(int i=0;i<n;i++)
	{
	  AmbiguitiesHandler ah=ambiguitiesHandlerChain[i];
	  int r=ah.disambiguate(e0, e1, this);
	  if(r!=Constants.UNKNOWN) return r;
	}
	return Constants.UNKNOWN;
}

public bool filter(Rule r)
{
	// Uses the same first-decider walk as disambiguate, applied to a single rule.
	int n=ruleFilterHandlerChain.Length;
	for(int i=0;i<n;i++)
	{
	 	RuleFilterHandler rh=ruleFilterHandlerChain[i];
	  	int f=rh.filter(r, this);
	  	// A decided filter result of ACCEPT keeps the rule and anything else drops it; when no
	  	// handler decides, the rule is kept.
	  	if(f!=Constants.UNKNOWN) return f==Constants.ACCEPT;
	}
	return true;
}

/// <summary>
/// Lists each token with its span, one per line, e.g. "(0,1) sin" for a first token "sin"; a
/// missing token source or list yields an empty string.
/// </summary>
public virtual string tokensToString()
{
	StringBuf buf=new StringBuf();
	Tokens ts=getTokens();
	if(ts==null) return "";
	Array<Object> tokens=ts.getVector();
	if(tokens==null) return "";
	for(int i=0;i<tokens.Length;i++){
		buf.add("("+i+","+(i+1)+") ");
		buf.add(tokens[i]);
		buf.add("\n");
	} 
	return buf.ToString();
}
	}
	
}
