/*
 * Adjusts the content-MathML token output built from a presentation-MathML chart parse.
 * Arabic-Indic digits inside INT nodes are turned into ASCII digits, and nested products that use
 * the same times terminal are flattened. A set with a condition gets a bvar block when the
 * condition names exactly one ci. xref ids from XMLIdToken source tokens are copied onto the first
 * output tag of the node that directly covers them. The constructor's token array is indexed by
 * chart positions to find those id tokens.
 */
using System;
using com.belrabex.chartparsing;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.xml;
using com.belrabex.tokens;

namespace com.belrabex.interop
{
	public class PresentationToContentTransformHandler : TransformEventHandler
	{
		private Array<Object> tokens;
		private Grammar g;

		public PresentationToContentTransformHandler(Array<Object> tokens)
		{
			this.tokens = tokens;
		}

		public void startNodeTransform(ChartNode n)
		{
		}

		public void endChildrenTransform(ChartNode n, Array<Array<TransformedToken>> childrenTransformation)
		{
			// Digits
			if (n.isEqual("INT"))
			{
				// The digits come from the first token of the INT node's second child.
				TransformedToken t = childrenTransformation[1][0];
				String s = (String)t.token;
				int l = Utf8.getLength(s);
				for (int i = 0; i < l; ++i)
				{
					int c = Utf8.charCodeAt(s, i);
					// Both Arabic-Indic ranges keep the digit value in the low four bits: 0x0663 %
					// 16 = 3 gives '3', and 0x06F5 % 16 = 5 gives '5'.
					if (c >= 0x0660 && c <= 0x0669 || c >= 0x06F0 && c <= 0x06F9)
					{
						// Arabic-indic digits
						int d = (c % 16) + '0';
						String ns = Utf8.uchr(d);
						// The string is rebuilt around position i with one character replaced by
						// one character, so the length l and the later indices stay valid.
						if (i > 0) ns = Utf8.sub(s, 0, i) + ns;
						if (i + 1 < l) ns = ns + Utf8.sub(s, i + 1, l - (i + 1));
						s = ns;
						t.token = ns;
					}
				}
			}
			// Removing tautology 'times'
			if (isTimes(n) && isTimes(n.children[0]) && timesTerminal(n) == timesTerminal(n.children[0]))
			{
				if (childrenTransformation[0][1].token.ToString().Equals("<times>"))
				{
					// The first three tokens and the last token of the left operand's output are
					// removed, leaving its operands to join the outer product. Removing from the
					// highest index downward keeps the lower indices valid between calls.
					childrenTransformation[0].remove(childrenTransformation[0][childrenTransformation[0].Length - 1]);
					childrenTransformation[0].remove(childrenTransformation[0][2]);
					childrenTransformation[0].remove(childrenTransformation[0][1]);
					childrenTransformation[0].remove(childrenTransformation[0][0]);
				}
			}
		}

		private bool isTimes(ChartNode n)
		{
			return n.isEqual("E0") && n.children != null && n.children.Length == 5 && n.children[2].isEqual("TIMES_DIVIDE_OP") && n.children[2].children != null && n.children[2].children.Length > 0 && n.children[2].children[0].isEqual("TIMES_OP");
		}

		private int timesTerminal(ChartNode n)
		{
			// This is the terminal id of the leaf under TIMES_OP, the symbol actually used for the
			// product.
			return n.children[2].children[0].children[0].terminal.id;
		}

		public void endNodeTransform(ChartNode n, Array<TransformedToken> transformation)
		{
			// Conditions
			if (transformation.Length > 1 && transformation[0].token.ToString().Equals("<set>") && transformation[1].token.ToString().Equals("<condition>"))
			{
				Array<String> v = new Array<String>();
				int i = 1;
				bool enter = false;
				String t;
				do
				{
					++i;
					t = transformation[i].token.ToString();
					if (enter)
					{
						bool exists = false;
						for (int j = 0; j < v.Length; ++j)
						{
							if (v[j].Equals(t))
							{
								exists = true;
							}
						}
						if (!exists)
						{
							v.push(t);
						}
						enter = false;
					}
					if (t.StartsWith("<ci"))
					{
						enter = true;
					}
				}
				while (!t.Equals("</condition>"));


				// Exactly one distinct name makes it the bound variable, for example
				// <set><bvar><ci>x</ci></bvar><condition>… for a condition only on x. With zero
				// names or several names the set is left unchanged.
				if (v.Length == 1)
				{
					// Each inserted token takes both of its positions from the set token's start.
					transformation.insert(1, new TransformedToken("<bvar>", transformation[0].start, transformation[0].start));
					transformation.insert(2, new TransformedToken("<ci>", transformation[0].start, transformation[0].start));
					transformation.insert(3, new TransformedToken(v[0], transformation[0].start, transformation[0].start));
					transformation.insert(4, new TransformedToken("</ci>", transformation[0].start, transformation[0].start));
					transformation.insert(5, new TransformedToken("</bvar>", transformation[0].start, transformation[0].start));
				}
			}

			// propagateId only visits the gaps between non-terminal children, so ids inside a
			// child's span are left to that child's own call and each id lands on the innermost
			// node covering it.
			int start = n.start;
			for (int i = 0; i < n.children.Length; ++i)
			{
				if (!n.children[i].isTerminal)
				{
					propagateId(start, n.children[i].start, transformation);
					start = n.children[i].end;
				}

			}
			propagateId(start, n.end, transformation);
		}

		private void propagateId(int start, int end, Array<TransformedToken> transformation)
		{
			for (int i = start; i < end; ++i)
			{
				if (this.tokens[i] is XMLIdToken)
				{
					XMLIdToken t = (XMLIdToken)this.tokens[i];
					String id = " xref=\"" + t.id + "\"";
					TransformedToken tt = transformation[0];
					String tts = tt.token.ToString();
					// If e1 matches, the attribute goes in before the tag's final ">" (for example
					// <apply> becomes <apply xref="…">); if only e2 matches, the attribute is
					// appended as is.
					if (GreedyXMLConverter.e1.match(tts))
					{
						tt.token = tts.Substring(0, tts.Length - 1) + id + ">";
					}
					else if (GreedyXMLConverter.e2.match(tts))
					{
						tt.token = tts + id;
					}
				}
			}
		}
	}
}
