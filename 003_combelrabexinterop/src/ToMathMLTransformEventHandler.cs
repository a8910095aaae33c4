/*
 * Tidies the MathML token list each chart-parse node produces, rewriting it when that node's
 * transformation ends. startNodeTransform and endChildrenTransform keep a stack of LaTeX style
 * levels (display, text, script, scriptscript), so parentStyleLevel holds the current node's level
 * while its children are transformed and the parent's level again when endNodeTransform runs.
 * endNodeTransform picks a rewrite from the first and last tokens: unwrapping single-element
 * mrows, splitting mtext around embedded math, moving mstyle attributes onto leaf elements,
 * turning limits into scripts outside display style, dropping default attributes and packing
 * colour components into a hex string. Every token carries a source span, and inserted or merged
 * tokens take their spans from neighbouring tokens.
 */
namespace com.belrabex.interop
{
	using com.belrabex.std;
	using ChartNode = com.belrabex.chartparsing.ChartNode;
	using TransformEventHandler = com.belrabex.chartparsing.TransformEventHandler;
	using TransformedToken = com.belrabex.chartparsing.TransformedToken;
	using Error = com.belrabex.std.Error;
	using ArrayInt = com.belrabex.std.ArrayInt;
	using Std = com.belrabex.std.Std;
	using StringBuf = com.belrabex.std.StringBuf;
	using StringTools = com.belrabex.std.StringTools;

	public class ToMathMLTransformEventHandler : TransformEventHandler
	{
		/// <summary>
		/// Used only by latex2mathml.
		/// </summary>
		private MathML2Latex m2l;
		/// <summary>
		/// Style level 0 to 3 as returned by getStyleLevel, starting at 0 (display style).
		/// </summary>
		private int parentStyleLevel = 0;

		/// <summary>
		/// Stack of saved parentStyleLevel values: one entry is pushed when a node starts and
		/// popped when its children are done.
		/// </summary>
		private ArrayInt aux = new ArrayInt();

		public ToMathMLTransformEventHandler(MathML2Latex m2l)
		{
			this.m2l = m2l;
		}

		public void startNodeTransform(ChartNode n)
		{
			// Saving before overwriting lets endChildrenTransform restore the parent's level,
			// while the children see this node's level as their parent level.
			aux.push(parentStyleLevel);
			parentStyleLevel = getStyleLevel(n);
		}

		public void endChildrenTransform(ChartNode n, Array<Array<TransformedToken>> childrenTransformation)
		{
			// Restoring here, before endNodeTransform runs, makes handleMstyle compare the node's
			// own level with its parent's rather than with itself.
			parentStyleLevel = aux.pop();

			// Each child of a colour node is collapsed into its first token holding the
			// concatenated text, so endNodeTransform later sees one token per colour component.
			if (n.isEqual("MATHCOLOR"))
			{
				for (int i = 0; i < childrenTransformation.Length; i++)
				{
					Array<TransformedToken> ts = childrenTransformation[i];
					StringBuf sb = new StringBuf();
					for (int j = 0; j < ts.Length; j++)
					{
						sb.add(ts[j].token.ToString());
					}
					while (ts.Length > 1)
					{
						ts.remove(ts[ts.Length - 1]);
					}
					ts[0].token = sb.ToString();
				}
			}
		}

		public void endNodeTransform(ChartNode n, Array<TransformedToken> transformation)
		{
			// Single-token results are kept, except a lone null token, which is removed below.
			if (transformation.Length >= 2)
			{
				TransformedToken t0 = transformation[0];
				TransformedToken t1 = transformation[transformation.Length - 1];

				if (t0.token.ToString().Equals("<mrow>") && t1.token.ToString().Equals("</mrow>"))
				{
					handleMrow(n, transformation);
				}
				else if (StringTools.StartsWith(t0.token.ToString(), "<mtext") && t1.token.ToString().Equals("</mtext>"))
				{
					// Math cannot stay inside mtext: each <math> token becomes a closing </mtext>,
					// and each </math> becomes a copy of the leading tokens up to the first one
					// ending in '>', the opening mtext tag, so the text resumes after the formula.
					for (int i = 0; i < transformation.Length; i++)
					{
							TransformedToken t = transformation[i];
							if (t.token.Equals("<math>"))
							{
									transformation.remove(t);
									transformation.insert(i, new TransformedToken(t1.token, t.start, t.end));
							}
							if (t.token.Equals("</math>"))
							{
									transformation.remove(t);
									int j = 0;
									string s;
									do
									{
											s = transformation[j].token.ToString();
											transformation.insert(i + j, new TransformedToken(s, t.start, t.end));
											j++;
									} while (!StringTools.EndsWith(s, ">") && j < transformation.Length);
									// Skips the copied tag tokens so they are not scanned again.
									i += j - 1;
							}
					}
					// This pass drops mtext elements left empty by the split, meaning an opening
					// tag directly followed by </mtext>.
					for (int i = 0; i < transformation.Length; i++)
					{
						string s = transformation[i].token.ToString();
						if (s.StartsWith("<mtext"))
						{
							int end = i;
							while (!s.EndsWith(">"))
							{
								end++;
								s = transformation[end].token.ToString();
							}
							end++;
							s = transformation[end].token.ToString();
							if (s.Equals("</mtext>"))
							{
								for (int j2 = i; j2 <= end; j2++)
								{
									transformation.remove(i);
								}
							}
						}
					}
				}
				else if (t0.token.ToString().Equals("<mstyle") && t1.token.ToString().Equals("</mstyle>"))
				{
					handleMstyle(n, transformation);
				}
				else if (t0.token.ToString().Equals("<mover>") && t1.token.ToString().Equals("</mover>") || t0.token.ToString().Equals("<munder>") && t1.token.ToString().Equals("</munder>") || t0.token.ToString().Equals("<munderover>") && t1.token.ToString().Equals("</munderover>"))
				{
					handleUnderOver(n, transformation);
				}
				else if (n.isEqual("align"))
				{
					// If every token repeats the first, they collapse into one token spanning from
					// the first start to the last end, so three identical tokens become one;
					// otherwise each later token gets a leading space.
					string mt0 = t0.token.ToString();
					bool allTheSame = true;
					for (int s = 0; s < transformation.Length; s++)
					{
						if (!transformation[s].token.ToString().Equals(mt0))
						{
								allTheSame = false;
								break;
						}
					}
					if (allTheSame)
					{
						t0.end = t1.end;
						for (int s = transformation.Length - 1; s > 0; s--)
						{
							transformation.remove(s);
						}
					}
					else
					{
						for (int s = transformation.Length - 1; s > 0; s--)
						{
							TransformedToken ts = transformation[s];
							ts.token = " " + ts.token.ToString();
						}
					}
				}
				else if (t0.token.ToString().Equals("<mtable"))
				{
					// Only an mtable opening tag that carries attributes reaches this branch,
					// since a bare tag is the single token '<mtable>'.
					deleteDefaultAttribute(transformation, "columnalign", "center");
				}
				else if (n.isEqual("MATHCOLOR") && transformation.Length == 3)
				{
					// Each component is a fraction scaled to 0 to 255 and written as two hex
					// digits. For example 1, 0.5 and 0 give 255, 128 (Math.Round rounds 127.5 to
					// even) and 0, so the result is '#' followed by ff, 80 and 00.
					string sb = "#";
					for (int s = 0; s < 3; s++)
					{
						TransformedToken ts = transformation[s];
						string si = ts.token.ToString();
						int color = (int) System.Math.Round(255d * Std.parseFloat(si));
						sb += StringTools.hex(color, 2);
					}
					transformation.remove(transformation[2]);
					transformation.remove(transformation[1]);

					transformation[0].token = sb;
				}
			}
			else if (transformation.Length == 1 && transformation[0] == null)
			{
					transformation.clear();
			}
		}

		/// <summary>
		/// Removes the outer mrow tags when they wrap exactly one element: either a lone
		/// self-closing token, or an element whose matching close tag sits just before
		/// &lt;/mrow&gt;. For [&lt;mrow&gt;, &lt;mi&gt;, x, &lt;/mi&gt;, &lt;/mrow&gt;], mi closes
		/// at index 3 and i ends at 4, which equals Length-1, so the mrow is dropped; with
		/// &lt;mo&gt;+&lt;/mo&gt; added after &lt;/mi&gt;, i stops at 4 of 7 and the mrow stays.
		/// </summary>
		private void handleMrow(ChartNode n, Array<TransformedToken> transformation)
		{
			bool isOK = false;
			if (transformation.Length >= 3)
			{
				string t = transformation[1].token.ToString();
				if (t.StartsWith("<"))
				{
					if (t.EndsWith("/>"))
					{
						isOK = transformation.Length == 3;
					}
					else
					{
						// Both '<mi>' and '<mi' give the tag name 'mi'. tagcount tracks nested
						// elements of the same name so that only the matching close tag ends the
						// scan.
						string tagname = t.Substring(1);
						if (tagname.EndsWith(">"))
						{
							tagname = tagname.Substring(0, tagname.Length - 1);
						}
						int i = 2;
						int tagcount = 1;
						string ti;
						do
						{
								ti = transformation[i].token.ToString();
								if (ti.Equals("<" + tagname + ">"))
								{
										tagcount++;
								}
								if (ti.Equals("</" + tagname + ">"))
								{
										tagcount--;
								}
								i++;
						} while (i < transformation.Length - 1 && !(ti.Equals("</" + tagname + ">") && tagcount == 0));
						isOK = i == transformation.Length - 1 && tagcount == 0;
					}
				}
				if (isOK)
				{
					transformation.remove(transformation.Length - 1);
					transformation.remove(0);
				}
			}
		}
		/// <summary>
		/// Removes attribute="def" from an element's opening tag, scanning only up to the first
		/// token ending in '&gt;'. The removed span goes to the previous token, or to the next one
		/// when the attribute comes first. For example [&lt;mtable, columnalign, =, ", center, ",
		/// &gt;] becomes [&lt;mtable, &gt;] and then the single token &lt;mtable&gt;.
		/// </summary>
		private void deleteDefaultAttribute(Array<TransformedToken> transformation, string attribute, string def)
		{
			for (int i = 0; i < transformation.Length; i++)
			{
				string s = transformation[i].token.ToString();
				if (s.EndsWith(">"))
				{
					return;
				}
				if (s.Equals(attribute) && i + 3 < transformation.Length)
				{
					string eq = transformation[i + 1].token.ToString();
					string qt = transformation[i + 2].token.ToString();

					if (eq.Equals("=") && qt.Equals("\""))
					{
							StringBuf sb = new StringBuf();
							for (int j = i + 3; j < transformation.Length; j++)
							{
									string s1 = transformation[j].token.ToString();
									if (s1.Equals("\""))
									{
											// Trim lets whitespace around the value still match
											// the default.
											if (sb.ToString().Trim().Equals(def))
											{
													if (i > 0)
													{
															transformation[i - 1].end = transformation[j].end;
													}
													else if (j + 1 < transformation.Length)
													{
															transformation[j + 1].start = transformation[i].start;
													}
													for (int k = j; k >= i; k--)
													{
															transformation.remove(k);
													}
													// A tag left without attributes, such as '<mtable'
													// followed by '>', is merged into one token covering
													// both spans.
													if (i - 1 >= 0 && i < transformation.Length)
													{
															TransformedToken t0 = transformation[i - 1];
															TransformedToken t1 = transformation[i];
															if (t1.token.ToString().EndsWith(">") && t0.token.ToString().StartsWith("<"))
															{
																	t0.end = t1.end;
																	t0.token = t0.token.ToString() + t1.token.ToString();
																	transformation.remove(i);
																	i--;
															}
													}
											}
											break;
									}
									sb.add(s1);
							}
					}
				}
			}
		}

		/// <summary>
		/// Scans the attribute tokens of the opening mstyle tag from index 1 up to '&gt;'. A
		/// mathvariant attribute is removed and copied onto the token elements up to
		/// &lt;/mstyle&gt;, which ends the scan; a displaystyle value is rewritten from the style
		/// levels. When only '&lt;mstyle' and '&gt;' remain, the mstyle wrapper is removed and its
		/// content stands alone.
		/// </summary>
		private void handleMstyle(ChartNode n, Array<TransformedToken> transformation)
		{
			int i = 1;
			string s;
			do
			{
				s = transformation[i].token.ToString();

				// Removes the name, '=' and the opening quote, then collects value tokens up to
				// the closing quote, removing those as well.
				if (s.Equals("mathvariant") && transformation.Length > i + 3)
				{
					transformation.remove(i);
					transformation.remove(i);
					transformation.remove(i);
					StringBuf sb = new StringBuf();
					string si = transformation[i].token.ToString();
					do
					{
						sb.add(si);
						transformation.remove(i);
						si = transformation[i].token.ToString();
					} while(!si.Equals("\""));
					transformation.remove(i);
					string attValue = sb.ToString();
					int j;
					for (j = i; j < transformation.Length; j++)
					{
						if (transformation[j].token.ToString().Equals(">"))
							break;
					}
					int end;
					for (end = j + 1; end < transformation.Length; end++)
					{
						if (transformation[end].token.ToString().Equals("</mstyle>"))
							break;
					}
					setTokensAttribute("mathvariant", attValue, transformation, j + 1, end);
					break;
				}
				else if (s.Equals("displaystyle"))
				{
					// Moves past the name, '=' and the quote to reach the value token.
					i += 3;
					int styleLevel = getStyleLevel(n);
					// The value becomes 'false' when the node's level is higher than the parent's
					// and 'true' when it is lower; when the levels are equal it stays as written.
					if (styleLevel > parentStyleLevel)
					{
						transformation[i].token = "false";
					}
					else if (styleLevel < parentStyleLevel)
					{
						transformation[i].token = "true";
					}
				}
				i++;
			} while(!s.Equals(">") && i < transformation.Length);

			if (transformation[1].token.ToString().Equals(">"))
			{
				transformation.remove(0);
				transformation.remove(0);
				transformation.remove(transformation.Length - 1);
			}
		}

		/// <summary>
		/// Adds attName="attValue" to each mi, mo, mn, mtext or ms opening tag in [start, end). A
		/// bare tag is split, so [&lt;mi&gt;, x, &lt;/mi&gt;] becomes [&lt;mi, mathvariant, =, ",
		/// bold, ", &gt;, x, &lt;/mi&gt;]. An opening tag that already has attributes gets the new
		/// one inserted before its '&gt;', unless attName is already present. end grows with each
		/// insertion so the range still covers the original tokens.
		/// </summary>
		private void setTokensAttribute(string attName, string attValue, Array<TransformedToken> transformation, int start, int end)
		{
			string[] tags = new string[] {"mi", "mo", "mn", "mtext", "ms"};
			string[] attributeTokens = new string[] {attName, "=", "\"", attValue, "\""};
			for (int i = start; i < end; i++)
			{
				string s = transformation[i].token.ToString();
				for (int j = 0; j < tags.Length; j++)
				{
					if (s.Equals("<" + tags[j] + ">"))
					{
						transformation[i].token = "<" + tags[j];
						insertTokens(transformation, attributeTokens, i + 1);
						insertToken(transformation, ">", i + 6);
						i += attributeTokens.Length + 1;
						end += attributeTokens.Length + 1;
					}
					else if (s.Equals("<" + tags[j]))
					{
						i++;
						bool hasAttribute = false;
						do
						{
							s = transformation[i].token.ToString();
							if (s.Equals(attName))
							{
								hasAttribute = true;
								break;
							}
							if (!s.Equals(">"))
							{
								i++;
							}
						} while (!s.Equals(">"));
						if (!hasAttribute)
						{
							insertTokens(transformation, attributeTokens, i);
							i += attributeTokens.Length;
							end += attributeTokens.Length;
						}
					}
				}
			}
		}

		/// <summary>
		/// All inserted tokens share the span of the gap between their neighbours: from the
		/// previous token's end to the next token's start. At either edge the one neighbour
		/// supplies both values, and in an empty list the span is 0 to 0.
		/// </summary>
		private void insertTokens(Array<TransformedToken> transformation, string[] tokens, int i)
		{
			long start = 0;
			long end = 0;
			if (i > 0)
			{
				start = transformation[i - 1].end;
			}
			else if (i < transformation.Length)
			{
				start = transformation[i].start;
			}
			if (i < transformation.Length)
			{
				end = transformation[i].start;
			}
			else if (i > 0)
			{
				end = transformation[i - 1].end;
			}
			for (int j = 0; j < tokens.Length; j++)
			{
				transformation.insert(i + j, new TransformedToken(tokens[j], start, end));
			}
		}

		private void insertToken(Array<TransformedToken> transformation, string token, int i)
		{
			string[] tokens = new string[]{token};
			insertTokens(transformation, tokens, i);
		}

		/// <returns> 0 if displaystyle, 1 if textstyle, 2 if scriptstyle, 3 if scriptscriptstyle </returns>
		private int getStyleLevel(ChartNode n)
		{
			// A first terminal child naming a style command sets the level to its index in styles.
			// \frac raises the parent's level by one, so a \frac inside display style gives 1 and
			// a nested \frac gives 2; any other node inherits parentStyleLevel.
			if (!n.isTerminal && n.children[0].isTerminal)
			{
				string s = n.children[0].terminal.ToString();
				string[] styles = new string[] {"\\displaystyle", "\\textstyle", "\\scriptstyle", "\\scriptscriptstyle"};
				for (int i = 0; i < styles.Length; i++)
				{
						if (s.Equals(styles[i]))
						{
								return i;
						}
				}

				if (s.Equals("\\frac"))
				{
					return parentStyleLevel + 1;
				}
			}
			return parentStyleLevel;
		}

		/// <summary>
		/// Outside display style, the limits of an underoverop node become scripts: munderover,
		/// munder and mover turn into msubsup, msub and msup, with only the outer tags renamed.
		/// </summary>
		private void handleUnderOver(ChartNode n, Array<TransformedToken> transformation)
		{
			ChartNode n0 = n.children[0];
			if (!n0.isTerminal && n0.category != null && n0.category.name.Equals("underoverop") && getStyleLevel(n) > 0)
			{
				string s = transformation[0].token.ToString();
				string mmlOp = null;
				if (s.Equals("<munderover>"))
				{
					mmlOp = "msubsup";
				}
				else if (s.Equals("<munder>"))
				{
					mmlOp = "msub";
				}
				else if (s.Equals("<mover>"))
				{
					mmlOp = "msup";
				}
				transformation[0].token = "<" + mmlOp + ">";
				transformation[transformation.Length - 1].token = "</" + mmlOp + ">";
			}
		}

		/// <summary>
		/// Converts the LaTeX through m2l and strips an outer math element by cutting after its
		/// first '&gt;' and before its last '&lt;', keeping only the content. Any exception is
		/// rethrown wrapped in Error.
		/// </summary>
		private string latex2mathml(string latex)
		{
			try
			{
				string latex2MathML = m2l.latex2MathML(latex, false);
				if (latex2MathML.StartsWith("<math"))
				{
					int endTagMath = latex2MathML.IndexOf(">");
					latex2MathML = latex2MathML.Substring(endTagMath + 1);
					endTagMath = latex2MathML.LastIndexOf("<");
					latex2MathML = latex2MathML.Substring(0, endTagMath);
				}
				return latex2MathML;
			}
			catch (System.Exception e)
			{
				throw new Error(e);
			}
		}
	}
}
