/*
 * Rewrites the token output of a chart-parse transform for accessible text. It replaces the
 * grammar's "minus" wording with its "unaryminus" wording where a minus has no left operand, and
 * it strips style content under a math node. endChildrenTransform edits the per-child token lists
 * and endNodeTransform edits the node's combined list. The constructor's token array is indexed by
 * node start positions to read source text.
 */
using System;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.chartparsing;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.interop
{
	public class MathMLToAccessibleTextTransformHandler : TransformEventHandler
	{
		private String negative;
		private String minus;
		private Array<Object> tokens;
		private bool parseMinus;
		/// <summary>
		/// Opening brackets, including floor and ceiling; a minus that directly follows one of
		/// these is read as negation.
		/// </summary>
		static private String[] opens = new String[]{"(", "[", "{", Utf8.uchr(WCharacterBase.LEFT_FLOOR),
		 Utf8.uchr(WCharacterBase.LEFT_CEILING) };

		public MathMLToAccessibleTextTransformHandler(GrammarIdentsBuilder g, Array<Object> tokens)
		{
			this.minus = g.getTranslation("minus");
			this.negative = g.getTranslation("unaryminus");
			this.tokens = tokens;
			// When both translations are the same word, rewriting would change nothing, so every
			// minus check in both hooks is skipped.
			this.parseMinus = !minus.Equals(negative);
		}

		public void startNodeTransform(ChartNode n)
		{
		}

		public void endChildrenTransform(ChartNode n, Array<Array<TransformedToken>> childrenTransformation)
		{
			if (!n.isTerminal && n.isEqual("math") && n.children.Length > 4 && n.children[1].isEqual("style"))
			{
				// The fifth child's token list is emptied in place, so that child adds no tokens.
				Arrays.clear(childrenTransformation[4]);
			}
			// The case is a two-child SEQ2 whose second child produced exactly one token, and that
			// token reads as the minus word.
			if (parseMinus && n.isEqual("SEQ2") && n.children.Length == 2 && childrenTransformation[1].Length == 1)
			{
				TransformedToken t = childrenTransformation[1][0];
				if (t.token.ToString().Equals(minus))
				{
					bool allOpens = false;
					ChartNode node = n.children[0];
					// Step to the rightmost child of the preceding operand, then down any chain of
					// single-child nodes.
					node = node.children[node.children.Length - 1];
					while (node.children.Length == 1)
					{
						node = node.children[0];
					}
					if (node.children[0].isEqual("MO"))
					{
						node = node.children[1];
						// Only an operator spanning exactly one source token is checked, and its
						// text is read from the token array at the node's start.
						if (node.end - node.start == 1)
						{
							String s = (String)tokens[node.start];
							if (Utf8.getLength(s) == 1)
							{
								int c = Utf8.charCodeAt(s, 0);
								// For example, an operand ending in "(" or in any single character
								// that isOp accepts turns the following minus into the negative
								// word.
								if (WCharacterBase.isOp(c))
								{
									allOpens = true;
								}
								for (int i = 0; i < opens.Length; ++i)
								{
									if (s.Equals(opens[i]))
									{
										allOpens = true;
									}
								}
							}
						}
					}
					if (allOpens)
					{
						t.token = negative;
					}
				}
			}
		}

		public void endNodeTransform(ChartNode n, Array<TransformedToken> transformation)
		{
			if (n.isEqual("math") && transformation.Length > 0)
			{
				String t = transformation[0].token.ToString();
				if (t.Equals("style"))
				{
					transformation.splice(0, 1);
				}
			}
			// A SEQ whose output starts with the minus word and has more tokens after it begins
			// with a leading minus, so that token becomes the negative word.
			if (parseMinus && n.isEqual("SEQ") && n.children.Length > 0 && transformation.Length > 1)
			{
				TransformedToken t = transformation[0];
				if (t.token.ToString().Equals(minus))
				{
					t.token = negative;
				}
			}
		}
	}
}
