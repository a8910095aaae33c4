/*
 * Post-processes LaTeX tokens produced from a MathML chart parse. It pads mtable column specs,
 * drops braces around a single symbol, removes empty \text groups and picks a style command from
 * the nesting depth. It also drops \nolimits in nested styles and turns a hex mathcolor into
 * \color[rgb]. styleLevel is raised in startNodeTransform and lowered by the same amount at the
 * end of endNodeTransform. So during a node's endNodeTransform it includes the node's own change
 * and all of its ancestors' changes.
 */
using System;
using com.belrabex.chartparsing;
using com.belrabex.std;
using com.belrabex.system;

namespace com.belrabex.interop
{
	public class ToLatexTransformEventHandler : TransformEventHandler
	{
		private int styleLevel = 0;

		public void startNodeTransform(ChartNode n)
		{
			styleLevel += styleLevelInc(n);
		}

		public void endChildrenTransform(ChartNode n, Array<Array<TransformedToken>> childrenTransformation)
		{
		}

		public void endNodeTransform(ChartNode n, Array<TransformedToken> transformation)
		{
			if (!n.isTerminal && n.children[0].isTerminal)
			{
				String t0 = n.children[0].terminal.ToString();
				if (t0.StartsWith("<mtable"))
				{
					// Number of columns
					ChartNode last = n.children[n.children.Length - 2];
					// Each step down the children[len-2] chain of the row before the closing tag
					// adds one column, ending at a node with a single child.
					ChartNode firstColumn = last.children[last.children.Length - 2];
					int numberOfColumns = 1;
					while (firstColumn.children.Length > 1)
					{
						numberOfColumns++;
						firstColumn = firstColumn.children[firstColumn.children.Length - 2];
					}
					int offset = 0;
					int index = -1;
					// The loop counts the r, c and l letters from position 5 until the "}" token.
					// It assumes that "}" is present.
					do
					{
						++index;
						String val = transformation[5 + index].token.ToString();
						if (val.Equals("r") || val.Equals("c") || val.Equals("l"))
						{
							offset += 1;
						}
					}
					while (!transformation[5 + index].token.ToString().Equals("}"));

					// Add columns
					String str = "";
					for (int j = offset; j < numberOfColumns; ++j)
						str = str + "c";

					// The token just before "}" receives the padding. Example: with three columns
					// and spec tokens "l", "}", offset is 1, so "l" becomes "lcc". A trailing "|"
					// or ":" gets "cc" in front of it instead.
					String hlines = transformation[4 + index].token.ToString();
					if (hlines.Equals("|") || hlines.Equals(":"))
						hlines = str + hlines;
					else
						hlines = hlines + str;

					transformation[4 + index].token = hlines;
				}
			}

			if (transformation.Length >= 2)
			{
				String father = transformation[0].token.ToString();
				String last_ = transformation[(transformation.Length - 1)].token.ToString();

				if (transformation.Length == 3 && father.Equals("{") && last_.Equals("}"))
				{
					String func = transformation[1].token.ToString();
					// Only a single character or a backslash followed by letters qualifies, as in
					// {x} or {\alpha}; {\,} keeps its braces.
					if (func.Length == 1)
					{
						transformation.remove(2);
						transformation.remove(0);
					}
					else if (func.Length > 1 && func[0] == '\\')
					{
						bool isFunction = true;
						for (int i = 1; i < func.Length; ++i)
						{
							char c = func[i];
							if (!(c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z'))
							{
								isFunction = false;
								break;
							}
						}
						if (isFunction)
						{
							transformation.remove(2);
							transformation.remove(0);
						}
					}
				}
				else if (transformation.Length == 3 && (father.Equals("\\textrm") || father.Equals("\\text")) && transformation[1].token.ToString().Equals("{") && last_.Equals("}"))
				{
					transformation.clear();
				}
				else if ((father.Equals("\\displaystyle") || father.Equals("\\textstyle")) && !n.isTerminal && n.children[0].isTerminal && n.children[0].terminal.ToString().StartsWith("<mstyle"))
				{
					String[] styles = new String[]{"displaystyle", "textstyle", "scriptstyle", "scriptscriptstyle"};
					// The clamped depth selects the style: 0 gives displaystyle, 1 textstyle, 2
					// scriptstyle, and 3 or more scriptscriptstyle.
					int s = styleLevel;
					if (s < 0)
						s = 0;
					if (s >= styles.Length)
						s = styles.Length - 1;
					transformation[0].token = "\\" + styles[s];
				}
				// Inside a non-display style, limits already sit beside the operator in LaTeX, so
				// a trailing \nolimits adds nothing.
				if (styleLevel > 0 && n.isEqual("subsupop") && last_.Equals(@"\nolimits"))
				{
					transformation.pop();
				}
			}
			if (n.isEqual("MATHCOLOR"))
			{
				String v = transformation[2].token.ToString();
				if (v.Equals("\\#"))
				{
					StringBuf buf = new StringBuf();
					for (int i = 3; i < transformation.Length - 1; ++i)
						buf.add(transformation[i].token.ToString());
					String color = buf.ToString();

					StringBuf res = new StringBuf();
					for (int i = 0; i < 3; ++i)
					{
						// Each pair of hex digits is scaled to 0–1 and rounded to two decimals.
						// For example, "ff8000" gives "1.0, 0.5, 0.0": 255 becomes "1" and gets
						// ".0" added, and 128 gives 50.2, which rounds to 0.5. This requires at
						// least six hex characters.
						String cf = color.Substring(2 * i, 2);
						cf = "" + (int)Math.Round(100.0 * Std.parseInt("0x" + cf) / 255.0) / 100.0;
						// A culture that formats decimals with a comma would otherwise produce
						// "0,5".
						cf = cf.Replace(",", ".");
						if (cf.IndexOf(".") == -1)
							cf += ".0";
						if (i > 0)
							res.add(", ");
						res.add(cf);
					}
					transformation[2].token = res.ToString();
					transformation[0].token = "\\color[rgb]";
					// The loop keeps the command, token 1, the rgb value and the final token.
					while (transformation.Length > 4)
						transformation.remove(transformation[3]);
				}
			}

			styleLevel -= styleLevelInc(n);
		}

		private bool depthCategory(ChartNode n, String cat)
		{
			if (!n.isTerminal)
			{
				if (!(n.category == null || !n.category.name.Equals(cat)))
					return true;
				if (n.children.Length == 1)
				{
					return depthCategory(n.children[0], cat);
				}
				else
				{
					return false;
				}
			}
			else
			{
				return n.terminal.ToString().Equals(cat);
			}
		}

		private int styleLevelInc(ChartNode n)
		{
			if (!n.isTerminal && n.children[0].isTerminal && n.children[0].terminal.ToString().StartsWith("<mstyle"))
			{
				int i = 1;
				while (i + 3 < n.children.Length)
				{
					// This finds a displaystyle attribute whose value is three children later.
					// "true" lowers the level by one and "false" raises it by one; any other value
					// makes no change.
					if (n.children[i].isTerminal && n.children[i].terminal.ToString().Equals("displaystyle") && n.children[(i + 3)].isTerminal)
					{
						String val = n.children[(i + 3)].terminal.ToString();
						if (val.Equals("true"))
						{
							return -1;
						}
						else if (val.Equals("false"))
						{
							return 1;
						}
						else
							break;
					}
					++i;
				}
			}
			else if (!n.isTerminal && n.children[0].isTerminal && n.children[0].terminal.ToString().StartsWith("<mfrac"))
			{
				// An mfrac always moves its content one level toward script size.
				return 1;
			}
			return 0;
		}
	}
}
