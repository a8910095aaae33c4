/*
 * Lays out, paints and serializes a long-division box in one of two layouts chosen by
 * longdivStyle. In the SHORT_STACKED_RIGHT_RIGHT layout, children 0, 1 and 2 are the short
 * dividend, the division and the divisor, with division and divisor stacked to the right of the
 * first column. Otherwise child 0 is the dividend and child 1 the division, set to the right of an
 * elliptic arc. onCalc stores the line and arc geometry in fields that onPaint reads, so it must
 * run first. trimChildren and onSerialize keep the child at index 0 (stacked) or 1 (otherwise) a
 * StackBox that carries the alignment settings.
 */
using System;
using System.Linq;
using com.belrabex.editor.draw;

namespace com.belrabex.editor.formula.box 
{
	public class LongDivBox : AbstractBox
	{
		public String longdivStyle;

		public String charAlign;

		public String charSpacing;

		public String stackalign;
		/// <summary>
		/// Gap between the first column and the division column; half of it (5) puts the vertical
		/// rule midway in that gap.
		/// </summary>
		private  static  readonly  int LINE_MARGIN = 10;
		private  static  readonly  int LEFT_PARENTHESIS_MARGIN = 2;
		public static readonly int RIGHT_PARENTHESIS_MARGIN = 3;

		
		/// <summary>
		/// These fields are written by onCalc and only read by onPaint; they stay zero until the
		/// first onCalc.
		/// </summary>
		private int leftPoint;
		private int firstRowHeight;
		private int secondRowHeight;
		private int preferredWidth;
		private double ellipseX;
		private double ellipseY;
		private double ellipseWidth;
		private double ellipseHeight;
		public LongDivBox()
		{
			longdivStyle = Styles.LEFT_TOP;
			charAlign = Styles.RIGHT;
			charSpacing = Styles.MEDIUM;
			stackalign = Styles.DECIMAL_POINT;
			leftPoint = 0;
			firstRowHeight = 0;
			secondRowHeight = 0;
			preferredWidth = 0;
			ellipseX = 0.0;
			ellipseY = 0.0;
			ellipseWidth = 0.0;
			ellipseHeight = 0.0;
		}
		
		public override void onCalc(GraphicsContext gc)
		{
			AbstractBox division;
			AbstractBox baselineBox;
			if (longdivStyle.Equals(Styles.SHORT_STACKED_RIGHT_RIGHT))
			{
				AbstractBox shortDividend = getChild(0);
				division = getChild(1);
				baselineBox = division;
				AbstractBox divisor = getChild(2);
				int shortDividendFirstCellWidth = shortDividend.getChild(0).width;
				int shortDividendSecondCellWidth = 0;
				{
					int i;
					int n;
					i = 1;
					n = shortDividend.getCount();
					while (i < n)
					{
						{
							TokensBox node = (TokensBox) shortDividend.getChild(i);
							if (node.type != TokensBox.MSCARRIES)
							{
								shortDividendSecondCellWidth = node.width;
								i = n;
							}
							else
							{
								i++;
							}
						}
					}
				}
				int firstColWidth = System.Math.Max(shortDividendFirstCellWidth, shortDividendSecondCellWidth);
				// Example: firstColWidth 40, division width 30 and divisor width 50 give 40 + 10 +
				// 50 + 5 = 105.
				preferredWidth = firstColWidth + LINE_MARGIN + (System.Math.Max(division.width, divisor.width) + LINE_MARGIN / 2);
				// width exceeds preferredWidth when the short dividend is wider, but the
				// horizontal rule in onPaint still ends at preferredWidth.
				width = System.Math.Max(preferredWidth, shortDividend.width);
				shortDividend.x = 0;
				division.x = firstColWidth + LINE_MARGIN;
				divisor.x = firstColWidth + LINE_MARGIN;
				shortDividend.y = 0;
				division.y = 0;
				divisor.y = division.height;
				firstRowHeight = division.height;
				// With firstColWidth 40, leftPoint is 45.
				leftPoint = firstColWidth + LINE_MARGIN / 2;
				height = Math.Max(shortDividend.height, division.height + divisor.height);

			}
			else
			{
				AbstractBox dividend = getChild(0);
				baselineBox = dividend;
				division = getChild(1);
				dividend.x = 0;
				leftPoint = dividend.width + LEFT_PARENTHESIS_MARGIN;
				// The first row is as tall as the division's first child, and the dividend sits
				// below it.
				firstRowHeight = division.getChild(0).height;
				dividend.y = firstRowHeight;
				// With a single division child, the second row uses the dividend height alone.
				secondRowHeight = division.getCount() < 2?dividend.height:System.Math.Max(dividend.height, division.getChild(1).height);
				double apGridSize = System.Math.Sqrt(2);
				int gridSize = gc.getLength(1.0);
				// The ellipse is centred at (leftPoint - gridSize/2, firstRowHeight +
				// secondRowHeight/2), with both axes scaled by sqrt 2 so that it passes through
				// the corners of the gridSize by secondRowHeight cell ending at leftPoint.
				// Example: gridSize 10, secondRowHeight 20, leftPoint 50 and firstRowHeight 15
				// give x 37.93, y 10.86, width 14.14 and height 28.28.
				ellipseX = leftPoint - gridSize * (apGridSize + 1) / 2;
				ellipseY = firstRowHeight - secondRowHeight * (apGridSize - 1) / 2;
				ellipseWidth = gridSize * apGridSize;
				ellipseHeight = secondRowHeight * apGridSize;
				// The ellipse's right edge lies gridSize*(sqrt 2 - 1)/2 past leftPoint (2.07,
				// rounded to 2, for gridSize 10), so the division starts after that bulge plus the
				// margin.
				int offsetX = (int)System.Math.Round(gridSize * (apGridSize - 1) / 2);
				division.x = leftPoint + offsetX + RIGHT_PARENTHESIS_MARGIN;
				width = leftPoint + offsetX + RIGHT_PARENTHESIS_MARGIN + division.width;
				height = System.Math.Max(firstRowHeight + dividend.height, division.height);

			}
			// The baseline follows the division in the stacked layout and the dividend otherwise.
			baseline = baselineBox.y + baselineBox.baseline;
		}
		
		public override void onPaint(GraphicsContext gc)
		{
			if (longdivStyle.Equals(Styles.SHORT_STACKED_RIGHT_RIGHT))
			{
				// Vertical line.
				gc.drawVerticalLine(0, leftPoint, 0, firstRowHeight);
				// Horizontal line.
				gc.drawHorizontalLine(1, leftPoint, firstRowHeight, preferredWidth - leftPoint);
			}
			else
			{
				
				int x = (int)System.Math.Round(ellipseX) + 1;
				int y = (int)System.Math.Round(ellipseY) + 1;
				int w = (int)System.Math.Round(ellipseWidth);
				int h = (int)System.Math.Round(ellipseHeight);
				gc.drawArc(x, y, w, h, 315, 90);
				// This rule runs over the division from leftPoint to the full box width.
				gc.drawHorizontalLine(1, leftPoint, firstRowHeight, width - leftPoint);
			}

		}
		
		public override void onSerialize(Serializer s)
		{
			s.beginTag(this, "mlongdiv");
			// Each attribute goes through exchangeString with its default, and the returned value
			// replaces the field.
			longdivStyle = s.exchangeString("longdivstyle", longdivStyle, Styles.LEFT_TOP);
			charAlign = s.exchangeString("charalign", charAlign, Styles.RIGHT);
			charSpacing = s.exchangeString("charspacing", charSpacing, Styles.MEDIUM);
			stackalign = s.exchangeString("stackalign", stackalign, Styles.DECIMAL_POINT);
			// DECIMAL_POINT does not survive serialization; it becomes LEFT before being copied
			// into the stack.
			if (stackalign.Equals(Styles.DECIMAL_POINT))
			{
				stackalign = Styles.LEFT;
			}
			s.serializeChildren(this);
			int divisor = -1;
			int firstChildDivisorMinRows = 3;
			if (longdivStyle.Equals(Styles.SHORT_STACKED_RIGHT_RIGHT))
			{
				divisor = 0;
			}
			else
			{
				divisor = 1;
				firstChildDivisorMinRows = 2;
			}
			// Settings reach the StackBox only when the child count is exactly 3 (stacked) or 2
			// (otherwise); the child at that index must be a StackBox or the cast throws.
			if (getCount() == firstChildDivisorMinRows)
			{
				StackBox stack = (StackBox) getChild(divisor);
				stack.charAlign = charAlign;
				stack.charSpacing = charSpacing;
				stack.stackalign = stackalign;
			}
			s.endTag("mlongdiv");
		}
		
		public override void trimChildren()
		{
			int divisor;
			int firstChildDivisorMinRows = 1;
			if (longdivStyle.Equals(Styles.SHORT_STACKED_RIGHT_RIGHT))
			{
				BoxUtils.ensureTokensBoxImpl(this, 1, getCount());
				divisor = 0;
			}
			else
			{
				BoxUtils.ensureTokensBoxImpl(this, 0, 1);
				divisor = 1;
				firstChildDivisorMinRows = 2;
			}
			// The child at index divisor becomes an MSGROUP StackBox with at least 1 row (stacked)
			// or 2 rows (otherwise); nothing happens when that index is past the last child.
			if (divisor < getCount())
			{
				AbstractBox firstChildInstance = getChild(divisor);
				if (firstChildInstance is StackBox)
				{
					StackBox stack = (StackBox) firstChildInstance;
					stack.type = StackBox.TYPE_MSGROUP;
					stack.setMinRows(firstChildDivisorMinRows);
				}
				else
				{
					// A non-stack child is removed, wrapped in a new stack and reinserted at the
					// same index, so sibling order is kept.
					delete(divisor, 1);
					StackBox stack = new StackBox();
					stack.type = StackBox.TYPE_MSGROUP;
					stack.appendBox(firstChildInstance);
					stack.setMinRows(firstChildDivisorMinRows);
					insertBox(divisor, stack);
				}
			}
			
		}
		
		public override AbstractBox cloneBox()
		{
			LongDivBox c = new LongDivBox();
			onCloneBox(c);
			return c;
		}
		
		/// <summary>
		/// These setters change only this box; the StackBox child receives the values during
		/// onSerialize.
		/// </summary>
		public void setCharAlign(String charAlign)
		{
			this.charAlign = charAlign;
		}
		
		public void setStackAlign(String align)
		{
			stackalign = align;
		}
		
		public void setCharSpacing(String charSpacing)
		{
			this.charSpacing = charSpacing;
		}
	}
}
