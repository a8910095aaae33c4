/*
 * Turns grammar text written in a BNF-like form into this builder's categories and rules. load
 * parses the text with a top-down parser against a small built-in grammar of rules, rule lists and
 * variable lists, and throws the parser's exception if the parse did not finish. It then walks the
 * resulting tree twice: once to collect left-hand names as categories, and once to build one rule
 * per parsed rule. Categories are packed before the rules are built, and the rules are packed
 * last.
 */
using System;
using com.belrabex.tokens;
using com.belrabex.std;
namespace com.belrabex.chartparsing {
	public class GrammarBNFBuilder : GrammarBuilder {
		private Grammar grammarGrammar;
		public GrammarBNFBuilder() {
		}
		/// <summary>
		/// Both rule_list and variable_list are defined left-recursively, one item at a time, and
		/// the grammar's start category is "grammar".
		/// </summary>
		private void initGrammar() {
			GrammarBuilder builder = new GrammarBuilder();
			GrammarBuilder categoriesTarget = builder;
			Category[] cats = new Category[4];
			cats[0] = new Category("grammar");
			cats[1] = new Category("rule");
			cats[2] = new Category("rule_list");
			cats[3] = new Category("variable_list");
			categoriesTarget.categories = cats;
			builder.packCategories();
			GrammarBuilder rulesTarget = builder;
			Rule[] ruleArray = new Rule[6];
			ruleArray[0] = builder.newRule7("grammar", "rule_list");
			ruleArray[1] = builder.newRule7("rule_list", "rule");
			ruleArray[2] = builder.newRule8("rule_list", "rule_list", "rule");
			// A rule is a variable, the "::=" token and a variable list; findRules relies on these
			// positions, reading the name from child 0 and the right-hand side from child 2.
			ruleArray[3] = builder.newRule9("rule", "variable", "::=", "variable_list");
			ruleArray[4] = builder.newRule7("variable_list", "variable");
			ruleArray[5] = builder.newRule8("variable_list", "variable_list", "variable");
			rulesTarget.rules = ruleArray;
			builder.packRules();
			this.grammarGrammar = builder;
		}
		public void load(string str) {
			this.load(PlainTokens.newPlainTokens(str));
		}
		public void load(Tokens p) {
			// Called on every load, so each parse uses a freshly built grammar.
			this.initGrammar();
			TopDownParser tdp = TopDownParser.newTopDownParser(this.grammarGrammar, "grammar");
			tdp.parse(p);
			ParserResult r = new ParserResult(tdp.getChart(), tdp.getGrammar(), "grammar", tdp.getTokens());
			if(!r.parserFinished()) {
				throw r.getException();
			}
			ChartNode tree = r.getTree();
			VectorSet<string> vnt = new VectorSet<string>();
			Array<string> nt = vnt.getVector();
			// Names are added in order of first appearance and skipped if already present, so the
			// category order follows the input text.
			this.findNonTerminals(tree, tdp.getTokens().getVector(), nt);
			this.categories = new Category[nt.Length];
			{
				int next = 0;
				int count = this.categories.Length;
				while(next < count) {
					int i = next++;
					this.categories[i] = new Category(nt[i]);
				}
			}
			this.packCategories();
			Array<object> rules = new Array<object>();
			this.findRules(tree, tdp.getTokens().getVector(), rules);
			this.rules = new Rule[rules.Length];
			{
				int next1 = 0;
				int count1 = this.rules.Length;
				while(next1 < count1) {
					int i1 = next1++;
					this.rules[i1] = (Rule)rules[i1];
				}
			}
			this.packRules();
			this.showRightRecursion();
		}
		/// <summary>
		/// A rule node contributes the token at its first child's start. The walk does not descend
		/// below rule nodes, so names used only on right-hand sides do not become categories here.
		/// </summary>
		private void findNonTerminals(ChartNode node, Array<object> tokens, Array<string> nonTerminals) {
			if(node.isEqual("grammar")) {
				this.findNonTerminals(node.children[0], tokens, nonTerminals);
			}
			if(node.isEqual("rule_list")) {
				int next = 0;
				int count = node.children.Length;
				while(next < count) {
					int i = next++;
					this.findNonTerminals(node.children[i], tokens, nonTerminals);
				}
			}
			if(node.isEqual("rule")) {
				ChartNode v_node = node.children[0];
				string v = (string)tokens[v_node.start];
				if(!nonTerminals.contains(v)) { nonTerminals.push(v); }
			}
		}
		private void findRules(ChartNode node, Array<object> tokens, Array<object> rules) {
			if(node.isEqual("grammar")) {
				this.findRules(node.children[0], tokens, rules);
			}
			if(node.isEqual("rule_list")) {
				int next = 0;
				int count = node.children.Length;
				while(next < count) {
					int i = next++;
					this.findRules(node.children[i], tokens, rules);
				}
			}
			// For tokens a, ::=, b, c this yields one rule with left side "a" and right side "b",
			// "c".
			if(node.isEqual("rule")) {
				ChartNode v_node = node.children[0];
				string v = (string)tokens[v_node.start];
				Array<object> rhs = new Array<object>();
				this.findRhs(node.children[2], tokens, rhs);
				string[] srhs = new string[rhs.Length];
				rhs.copyInto(srhs);
				rules.push(this.newRule6(v, srhs));
			}
		}
		/// <summary>
		/// Collects variable tokens left to right through the nested lists, reading each one at its
		/// node's start position.
		/// </summary>
		private void findRhs(ChartNode node, Array<object> tokens, Array<object> rhs) {
			if(node.isEqual("variable_list")) {
				int next = 0;
				int count = node.children.Length;
				while(next < count) {
					int i = next++;
					this.findRhs(node.children[i], tokens, rhs);
				}
			}
			if(node.isEqual("variable")) {
				string v = (string)tokens[node.start];
				rhs.push(v);
			}
		}
	}
}
