/*
 * Reads a BNF grammar in which a name may carry a label after an unescaped colon, such as
 * "expr:sum". The builder strips that label before the base builder sees it and keeps it on the
 * resulting Rule as lhsname and rhsnames. Separately, addTranslation gathers text elements from
 * XML, keyed by their id, and translate later swaps each labelled rule's "transformation" property
 * for the tokenised translation text. findRules and findRhs share the childNames and name fields,
 * so findRhs must run while a rule is being built. addTranslation must be called before translate.
 */
using System;
using com.belrabex.std;
using com.belrabex.tokens;
using com.belrabex.util.xml;
namespace com.belrabex.chartparsing
{
	public class GrammarBNFTransformIdentsBuilder : GrammarBNFTransformBuilder, GrammarIdentsBuilder
	{
		/// <summary>
		/// Maps a text element's id to its reformatted text, which is the key a rule's lhsname is
		/// looked up by.
		/// </summary>
		private Hash<String> translation;
		/// <summary>
		/// Labels of the variable2 items of the rule being built, in order, with null for
		/// unlabelled ones. It is null outside findRules.
		/// </summary>
		private Array<Object> childNames;
		private String name;
		
		public GrammarBNFTransformIdentsBuilder()
		{
			translation = new Hash<String>();
		}
		
		public string getTranslation(string id)
		{
			return translation.get(id);
		}
		
		/// <summary>
		/// Documents and elements other than "text" are only descended into, so text elements are
		/// found at any depth. A text element with no child maps its id to an empty string.
		/// </summary>
		public void  addTranslation(Xml n)
		{
			if (n.nodeType == Xml.Document || (n.nodeType == Xml.Element && n.nodeName != "text"))
			{
				Iterator<Xml> it = n.iterator();
				while (it.hasNext())
				{
					addTranslation(it.next());
				}
			}
			else if (n.nodeType == Xml.Element && n.nodeName == "text")
			{
				string id = n.get("id");
				Xml child = n.firstChild();
				string text = (child != null)?WXmlUtils.getNodeValue(child):"";
				text = reformatText(text);
				translation.set(id, text);
			}
		}
		
		public override void  findNonTerminals(ChartNode node, Array<Object> tokens, Array<string> nonTerminals)
		{
			base.findNonTerminals(node, tokens, nonTerminals);
			if (node.isEqual("rule"))
			{
				// Only the name part of the last collected non-terminal is kept, so labels never
				// appear among the grammar's categories.
				String[] arr = this.splitName(nonTerminals.pop());
				nonTerminals.push(arr[0]);
			}
		}
		
		/// <summary>
		/// Looks for the first colon not preceded by a backslash, then unescapes "\:" in both
		/// halves. For example, "a\:b:c" skips the escaped colon at index 2 and splits at index 4,
		/// giving ["a:b", "c"]. A colon at index 0, or no usable colon, gives one element.
		/// </summary>
		private String[] splitName(String str)
		{
			string[] arr;
			int pos = -1;
			do
			{
				pos = str.IndexOf(":", pos + 1);
			}while (pos > 0 && str[pos - 1] == '\\');
			if (pos > 0)
			{
				arr = new string[2];
				arr[0] = str.Substring(0, (pos) - (0));
				arr[1] = str.Substring(pos + 1);
			}
			else
			{
				arr = new string[]{str};
			}
			for (int i = 0; i < arr.Length; i++)
			{
				arr[i] = StringTools.replace(arr[i], "\\:", ":");
			}
			return arr;
		}
		
		/// <summary>
		/// The first child's token is rewritten to the bare name before the base call, so the base
		/// builder sees no label. If there is no label after a colon, the name falls back to a
		/// four-child rule's third child, followed down single-child nodes to a terminal.
		/// </summary>
		public override void  findRules(ChartNode node, Array<Object> tokens, Array<Object> rules, Hash<Object> attrs)
		{
			if (node.isEqual("rule"))
			{
				childNames = new Array<Object>();
				ChartNode n = node.children[0];
				String fulltext = (string) tokens[n.start];
				String[] arr = splitName(fulltext);
				tokens[n.start] = arr[0];
				if (arr.Length == 2)
				{
					name = arr[1];
				}
				else if (node.children.Length == 4)
				{
					// there's a variable2 in the left part
					n = node.children[2];
					while (n.isTerminal == false && n.children.Length == 1)
					{
						n = n.children[0];
					}
					if (n.isTerminal)
					{
						name = (string) tokens[n.start];
					}
				}
			}
			
			base.findRules(node, tokens, rules, attrs);
			
			if (node.isEqual("rule"))
			{
				// The newest rule is taken to be the one just built for this node. Resetting name
				// and childNames afterwards stops labels leaking into the next rule.
				Rule rule = (Rule) rules.peek();
				rule.lhsname = name;
				rule.rhsnames = new String[childNames.Length];
				Std.copyInto(childNames, rule.rhsnames);
				name = null;
				childNames = null;
			}
		}
		
		public override void  findRhs(ChartNode node, Array<Object> tokens, Array<Object> rhs, Hash<int> i2p)
		{
			String cname = null;
			if (node.isEqual("variable2"))
			{
				ChartNode n = node.children[0];
				String fulltext = (string) tokens[n.start];
				String[] arr = splitName(fulltext);
				tokens[n.start] = arr[0];
				if (arr.Length == 2)
				{
					cname = arr[1];
				}
			}
			base.findRhs(node, tokens, rhs, i2p);
			if (node.isEqual("variable2"))
			{
				// A null is pushed for an unlabelled variable, which keeps rhsnames aligned with
				// the positions of the variable2 items.
				childNames.push(cname);
			}
		}

		/// <summary>
		/// Turns "${word}" into "$word" and puts a backslash before "(", ")" and "," when they
		/// follow a space, so GrammarTokens reads them literally. For example, "f ${x} (" becomes
		/// "f $x \(".
		/// </summary>
		private String reformatText(String text)
		{
			EReg lvar = new EReg("\\$\\{(\\w+)\\}", "g");
			text = lvar.replace(text, "$$$1");
			text = text.Replace(" (", " \\(");
			text = text.Replace(" )", " \\)");
			text = text.Replace(" ,", " \\,");
			return text;
		}

		public void  translate()
		{
			for (int i = 0; i < rules.Length; i++)
			{
				Rule rule = rules[i];
				// A rule is only rewritten when it has a label, that label has a translation, and
				// the rule already has a transformation property.
				if (rule.lhsname != null) if (translation.exists(rule.lhsname)) if(rule.getProperty("transformation")!=null){
					string text = translation.get(rule.lhsname);
			
					Tokens parser = GrammarTokens.newGrammarTokens(text);
					Array<Object> tv = parser.getVector();
					object[] tv2 = new object[tv.Length];
					tv.copyInto(tv2);
					rule.setProperty("transformation", tv2);
				}
			}
		}
	}
}
