/*
 * Builds one of three expression grammars in a GrammarBuilder and runs a top-down chart parse over
 * a fixed sample input. Each init method replaces the builder and always works in the same order:
 * assign the categories, pack them, then build the rules and pack them. The entry point uses the
 * third grammar with "expression" as the goal. It prints parser statistics and the tree for an
 * "expression" edge spanning the whole chart. Any exception is only printed.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
using com.belrabex.tokens.misc;
using com.belrabex.chartparsing;
namespace com.belrabex.chartparsing
{
	public class Main
	{		
		/// <summary>
		/// Holds the builder made by the last init method called; main passes this builder straight
		/// to the parser as its grammar.
		/// </summary>
		GrammarBuilder m;
		
		public void initGrammar()
		{
			m=new GrammarBuilder();
			// Only nonterminal names are declared; symbols such as "+", "(", "integer" and
			// "variable" appear only on the right-hand sides of rules.
			m.categories=new Category[]{
			new Category("expression"),
			new Category("plus"),
			new Category("times"),
			new Category("atom"),
			new Category("app"),
			};
			m.packCategories();
			// Each rule is written as a left side followed by its right-side symbols; the factory
			// variant used differs with the number of symbols and with whether a trailing integer
			// is passed.
			m.rules=new Rule[]{
			m.newRule7("expression", "plus"),
			m.newRule9("plus", "times", "+", "plus"),
			m.newRule7("plus", "times"),
			m.newRule9("times", "app", "*", "times"),
			m.newRule7("times", "app"),
			m.newRule8("app","atom","app"),
			m.newRule7("app","atom"),
			m.newRule9("atom", "(", "expression", ")"),
			m.newRule7("atom", "integer"),
			m.newRule7("atom", "variable"),
			m.newRule5("atom", "integer", "atom", "+", "atom",2) // left-associativity
			};
			m.packRules();		
		}	
		
		/// <summary>
		/// Single-category grammar: the binary operators, unary minus, juxtaposition, parentheses,
		/// integers and variables all rewrite to "expr".
		/// </summary>
		public void initGrammar2()
		{
			m=new GrammarBuilder();
			m.categories=new Category[]{
			new Category("expr"),
			};
			m.packCategories();
			m.rules=new Rule[]{
			m.newRule9("expr", "expr", "+", "expr"),
			m.newRule9("expr", "expr", "-", "expr"),
			m.newRule9("expr", "expr", "*", "expr"),
			m.newRule9("expr", "expr", "/", "expr"),
			m.newRule9("expr", "(", "expr", ")"),
			m.newRule8("expr", "-", "expr"),
			m.newRule8("expr","expr","expr"),
			m.newRule7("expr", "integer"),
			m.newRule7("expr", "variable"),
			};
			m.packRules();		
		}

		/// <summary>
		/// Adds division, subtraction, powers, functions, units and measures to the first grammar,
		/// plus a parallel "c-" chain whose atoms are only parenthesised c-expressions or integers.
		/// </summary>
		public void initGrammar3()
		{
			m=new GrammarBuilder();
			m.categories=new Category[]{
			new Category("expression"),
			new Category("plus"),
			new Category("times"),
			new Category("atom"),
			new Category("app"),
			new Category("power"),
			new Category("function"),
			new Category("magnitude"),
			new Category("unit"),
			new Category("measure"),

/*c*/		new Category("c-expression"),
			new Category("c-plus"),
			new Category("c-times"),
			new Category("c-atom"),
			new Category("c-power"),
			new Category("c-app"),
			};
			m.packCategories();
			m.rules=new Rule[]{
			m.newRule7("expression", "plus"),
			m.newRule2("expression", "c-expression",2),
			m.newRule4("plus", "times", "-", "plus",2),
			m.newRule9("plus", "times", "+", "plus"),
			m.newRule7("plus", "times"),
			m.newRule9("times", "power", "/", "times"),
			m.newRule9("times", "power", "*", "times"),
			m.newRule8("times","power", "times"),
			m.newRule7("times", "power"),
			m.newRule9("power", "app", "^", "power"),
			m.newRule8("power", "-", "power"),
			m.newRule7("power", "app"),
			m.newRule3("app","function","atom",2),
			m.newRule7("app","atom"),
			m.newRule9("atom", "(", "expression", ")"),
			m.newRule7("atom", "integer"),
			m.newRule7("atom", "variable"),
			m.newRule7("atom", "function"),
			m.newRule7("atom", "unit"),
			m.newRule7("atom", "measure"),
			m.newRule7("function", "sin"),
			m.newRule7("function", "cos"),
			m.newRule7("magnitude","m"),
			m.newRule7("magnitude","km"),
			m.newRule7("magnitude","s"),
			m.newRule3("unit","unit","magnitude",3),
			m.newRule7("unit", "magnitude"),
			m.newRule3("measure","c-expression","unit",3),
			m.newRule3("measure","measure","measure",3),

/*c*/		m.newRule7("c-expression", "c-plus"),
			m.newRule4("c-plus", "c-times", "-", "c-plus",2), // WARNING: left-associative (val=2)
/*c*/		m.newRule9("c-plus", "c-times", "+", "c-plus"),
/*c*/		m.newRule7("c-plus", "c-times"),
/*c*/		m.newRule9("c-times", "c-power", "/", "c-times"),
/*c*/		m.newRule9("c-times", "c-power", "*", "c-times"),
/*c*/		m.newRule8("c-times","c-power", "c-times"),
/*c*/		m.newRule7("c-times", "c-power"),
/*c*/		m.newRule9("c-power", "c-app", "^", "c-power"),
/*c*/		m.newRule8("c-power", "-", "c-power"),
/*c*/		m.newRule7("c-power", "c-app"),
/*c*/		m.newRule8("c-app","function","c-atom"),
/*c*/		m.newRule7("c-app","c-atom"),
/*c*/		m.newRule9("c-atom", "(", "c-expression", ")"),
/*c*/		m.newRule7("c-atom", "integer"),
			};
			m.packRules();		
		}	

		public static void main(String[] args)
		{
		
			try
			{
			Main m=new Main();
			m.initGrammar3();
			m.m.show();
	
			// The factory returns the concrete parser; the base TopDownParser methods called below
			// would only throw.
			TopDownParser tp=TopDownParser.newTopDownParser(m.m, "expression");
			tp.parse(PlainTokens.newPlainTokens("sin ( x ) ^ 2"));
			tp.showStatistics();
			
			// Built after parse so that it reads the chart the parser has just filled, with the
			// same grammar and goal.
			ChartTree ct=new ChartTree(tp.getGrammar(), tp.getGoal(), tp.getChart());
			ChartNode n=null;
			// Asking for vertices 0 to getNVertices()-1 selects an edge covering the whole chart
			// rather than a prefix of the input.
			Edge e=tp.getChart().findEdgeWithCategory(0, tp.getChart().getNVertices()-1, 
				tp.getGrammar().getCategoryByName("expression"));
			n=ct.getTree(e);
			Console.WriteLine(ChartTree.toString2(n, tp.getTokens()));
			}catch(Exception ex){
				Console.WriteLine(ex.ToString());
			}
		}
	}
}
