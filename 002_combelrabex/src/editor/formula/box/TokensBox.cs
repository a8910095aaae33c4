/*
 * Lays out, edits and serializes a row of formula boxes; the type field picks the mrow, mphantom,
 * mstyle, msrow or mscarries tag. onCalc resets the padding slots, lets findAlignmentPos record
 * alignment points per line, then onCalcStd breaks the children into lines, places each line with
 * getStartingWidth and stacks the lines vertically through BoxUtils.onCalcHelper2. The caret and
 * selection code (getPointPosition, getSelectionRectangles) reads state left by that layout: child
 * positions, caretPos, emptyHeight and the stack caret displacement. Inside a stack,
 * setStackLayout places the children on the column grid, and the msline setters invalidate this
 * box and re-run the parent StackBox layout.
 */
using System;
using com.belrabex.util.xml;
using com.belrabex.util.graphics;
using com.belrabex.common;
using com.belrabex.settings;
namespace com.belrabex.editor.formula.box
{
	public class TokensBox : com.belrabex.editor.formula.box.SelectableBox
	{
		/// <summary>
		/// New boxes start as mrow with carry location "n", three zeroed padding slots and
		/// trimeable set, so a parent's trimChildren may flatten them.
		/// </summary>
		public TokensBox() : base()
		{
			// onCalc overwrites this from the styles, falling back to the same large value.
			maxWidth = 100000000;
			type = com.belrabex.editor.formula.box.TokensBox.MROW;
			location = "n";
			// Holds half-widths: slot 0 for the alignment mark, slot 1 for the decimal point, slot
			// 2 for the relation character.
			padding = new int [3];
			mslinePosition = 0;
			mslineLength = 0;
			verticalDisplacement = 0;
			trimeable = true;
		}
		
		/// <summary>
		/// Wraps the given box as the only child of a new mrow box.
		/// </summary>
		public static com.belrabex.editor.formula.box.TokensBox newTokensBox0(com.belrabex.editor.formula.box.AbstractBox b)
		{
			com.belrabex.editor.formula.box.TokensBox t = new com.belrabex.editor.formula.box.TokensBox();
			t.appendBox(b);
			return t;
		}
		
		/// <summary>
		/// In visualization mode an empty box paints nothing, because onPaintWithMode draws only in
		/// the edit and icon modes.
		/// </summary>
		public override void  onPaint(com.belrabex.editor.GraphicsContext gc)
		{
			onPaintWithMode(gc, com.belrabex.editor.formula.FormulaModel.VISUALIZATION_MODE);
		}
		
		
		/// <summary>
		/// Draws only the placeholder rectangle of an empty box; when there are children this
		/// method draws nothing.
		/// </summary>
		public override void  onPaintWithMode(com.belrabex.editor.GraphicsContext gc, int mode)
		{
			if (this.getCount() == 0)
			{
				if (mode == com.belrabex.editor.formula.FormulaModel.EDIT_MODE || mode == com.belrabex.editor.formula.FormulaModel.ICONS_MODE)
				{
					com.belrabex.editor.formula.box.BoxUtils.drawBoxRectangle(gc, this, 0, gc.getLength(0.2), 0, gc.getLength(0.05), true, false);
				}
				else if (mode == com.belrabex.editor.formula.FormulaModel.FULL_ICONS_MODE)
				{
					// Same geometry as the edit/icons branch; only the last flag passed to
					// drawBoxRectangle differs.
					com.belrabex.editor.formula.box.BoxUtils.drawBoxRectangle(gc, this, 0, gc.getLength(0.2), 0, gc.getLength(0.05), true, true);
				}
			}
		}
		
		public override void  onCalc(com.belrabex.editor.GraphicsContext gc)
		{
			this.maxWidth = com.belrabex.editor.formula.Styles.sizeToReal(gc, this.actualStyles.getMaxWidth(), 100000000);
			// The slots must be cleared on every layout, because isAlignmentPos and
			// findAlignmentPos fill a slot only while it is still 0; old values would otherwise
			// survive.
			this.padding[0] = 0;
			this.padding[1] = 0;
			this.padding[2] = 0;
			if (getCount() == 0)
			{
				// An empty box takes the size and baseline of an "x" in the current context.
				this.width = gc.getWidth("x");
				this.height = gc.getHeight("x");
				this.baseline = gc.getBaseline("x");
				// When the platform setting asks for it, an even width loses one pixel, e.g. 8
				// becomes 7; odd widths stay unchanged.
				if (width > 0 && width % 2 == 0 && com.belrabex.settings.PlatformSettings.evenTokensBoxWidth())
				{
					width--;
				}
			}
			else
			{
				// lastAlignPos[0] will hold the largest alignment offset and lastAlignPos[1] its
				// line, both -1 when no alignment point exists.
				int[] lastAlignPos = new int[2];
				com.belrabex.std.ArrayInt alignOffsets = new com.belrabex.std.ArrayInt();
				// Each position indicates the offset for the alignment of that line.
				findAlignmentPos(lastAlignPos, alignOffsets);
				onCalcStd(gc, lastAlignPos, alignOffsets);
			}
			// An explicit width style is only a minimum: the box keeps its computed width when
			// that is larger.
			if (this.styles.isFlagMask(BoxStyle.WIDTH_FLAG))
			{
				this.width = WInteger.max(com.belrabex.editor.formula.Styles.sizeToReal(gc, this.styles.getWidth(), 0), width);
			}
			// setStackLayoutForCarries subtracts this value when placing carries above a row, so
			// it is reset on every layout.
			this.verticalDisplacement = 0;
		}
		
		
		
		/// <summary>
		/// Runs in three passes. The first splits the children into lines and records each line's
		/// first child and width. The second gives every child its x from getStartingWidth and
		/// closes each line through onCalcHelper2, moving currentBase down by the line height plus
		/// leading. The third shifts the non-prime boxes down on lines that contain primes. Height
		/// is the final currentBase.
		/// </summary>
		private void  onCalcStd(com.belrabex.editor.GraphicsContext gc, int[] lastAlignPos, com.belrabex.std.ArrayInt alignOffsets)
		{
			// Height of each line
			int[] lineHeight = new int[this.getCount()];
			// Temporary value returned by onCalcHelper.
			int[] x1 = new int[2];
			
			int k;
			int minh = 0;
			int currentBase = 0;
			int current_x = 0;
			this.width = 0;
			
			// The leading defaults to gc.getLength(0.25) when no "line-leading" value is set; -1
			// marks "limit-linespace" as unset.
			int line_spacing = gc.getDefaultStyles().getSpaceLength("line-leading", gc.getLength(0.25), gc);
			int min_linespace = gc.getDefaultStyles().getSpaceLength("limit-linespace", - 1, gc);
			
			// When this row is the over or under part of an UnderOverBox, a set "limit-linespace"
			// replaces the normal leading.
			if (getParent().isUnderOver())
			{
				com.belrabex.editor.formula.box.UnderOverBox aux_box = (com.belrabex.editor.formula.box.UnderOverBox) getParent();
				if (aux_box.isOverUnder(this))
				{
					if (!(min_linespace == - 1))
						line_spacing = min_linespace;
				}
			}
			
			int char_spacing1 = gc.getDefaultStyles().getSpaceLength("space-adjust", 0, gc);
			int char_spacing2 = gc.getDefaultStyles().getSpaceLength("minimum-gap", 0, gc);
			// The gap is added after every child and subtracted once per line later, so it only
			// separates neighbours.
			innerBoxGap = WInteger.max(char_spacing1, char_spacing2);
			int prime_height = gc.getDefaultStyles().getSpaceLength("prime-height", 0, gc);
			
			bool multiline = false;
			int currentLine = 0;
			int currentLineWidth = 0;
			int maxLine = 0;
			com.belrabex.std.ArrayInt lineStartTokens = new com.belrabex.std.ArrayInt();
			com.belrabex.std.ArrayInt lineWidths = new com.belrabex.std.ArrayInt();
			for (k = 0; k < getCount(); k++)
				lineHeight[k] = 0;
			
			lineStartTokens[0] = 0;
			lineWidths[0] = 0;
			for (k = 0; k < getCount(); k++)
			{
				// A newline child ends the current line. The next line starts after it, or at -1
				// when the newline is the last child, so that the second pass does not walk an
				// empty line. Its height is added after the loops.
				if (isNewLine(k))
				{
					lineWidths[currentLine] = currentLineWidth;
					
					multiline = true;
					currentLine++;
					currentLineWidth = 0;
					if (k + 1 < getCount())
					{
						lineStartTokens[currentLine] = k + 1;
					}
					else
					{
						// If the last child is a new line, the line start is -1 so that it is not
						// counted later in the iterations.
						lineStartTokens[currentLine] = - 1;
					}
					continue;
				}
				
				// If the box doesn't fit in the remaining space of the formula. Start a new line.
				AbstractBox child = getChild(k);
				AbstractBox prevChild = k > 0?getChild(k - 1):null;
				// Text box newlines will be counted one step later.
				bool shouldBreak = (child.isTextBox() && ((TextBox) child).getLineCount() > 1) || (prevChild != null && prevChild.isTextBox() && ((TextBox) prevChild).getLineCount() > 1);
				if ((currentLineWidth + child.width > this.maxWidth || shouldBreak) && (lineStartTokens[currentLine] != k))
				{
					multiline = true;
					currentLine++;
					currentLineWidth = getChild(k).width + this.innerBoxGap;
					if (k < getCount())
					{
						lineStartTokens[currentLine] = k;
					}
					else
					{
						lineStartTokens[currentLine] = - 1;
					}
				}
				else
				{
					currentLineWidth += getChild(k).width + this.innerBoxGap;
				}
				
				lineWidths[currentLine] = currentLineWidth;
				// The box width follows the widest line seen so far, with the trailing gaps still
				// included.
				width = WInteger.max(lineWidths[currentLine], width);
			}
			
			this.width = WInteger.max(0, width - this.innerBoxGap);
			// Takes each line's trailing gap off. maxLine becomes the widest line with no
			// alignment point; the guard skips lines that have no entry in alignOffsets.
			for (int l = 0; l < lineWidths.Length; l++)
			{
				// Removes last innerbox gap
				lineWidths[l] = WInteger.max(0, lineWidths[l] - this.innerBoxGap);
				if (l < alignOffsets.Length && alignOffsets[l] == - 1)
				{
					maxLine = WInteger.max(lineWidths[l], maxLine);
				}
			}
			
			currentLine = 0;
			currentLineWidth = lineWidths[currentLine];
			// Calculate cursor position.
			current_x = getStartingWidth(currentLine, lineWidths[currentLine], lastAlignPos, alignOffsets, maxLine);
			bool hasPrimes = false;
			
			// Each line runs from its first child to the first child of the next line; a newline
			// child belongs to the line it ends.
			for (; currentLine < lineStartTokens.Length; )
			{
				int endToken = lineStartTokens[currentLine];
				
				// Each element in the line array indicates which is the first element of the line.
				k = endToken;
				int nextEndToken;
				
				if (currentLine + 1 < lineStartTokens.Length)
					nextEndToken = lineStartTokens[currentLine + 1];
				else
					nextEndToken = - 1;
				
				while (k < this.getCount() && k != nextEndToken)
				{
					// An alignment mark is placed half its width left of the caret (padding[0])
					// and does not move current_x, since findAlignmentPos set its width to 0.
					if (isAlignmentPos(getChild(k)))
					{
						getChild(k).x = current_x - padding[0];
					}
					else
					{
						getChild(k).x = current_x;
						current_x = current_x + getChild(k).width + this.innerBoxGap;
						
						// Aligned lines are shifted, so they can end right of the first-pass
						// width; newline children do not count toward the width.
						if (!isNewLine(k) && lastAlignPos[0] != - 1)
							width = WInteger.max(width, current_x - innerBoxGap);
						
						if (isPrime(getChild(k)))
						{
							hasPrimes = true;
							// Primes are made taller by prime_height; hasPrimes starts the third
							// pass below.
							getChild(k).height = getChild(k).height + prime_height;
						}
					}
					
					// At the last child of a line: onCalcHelper2 lays out children minh..k
					// vertically from currentBase. x1[0] is then the line height, which moves
					// currentBase down together with the leading, and x1[1] later becomes the
					// baseline of a single-line box.
					if (k + 1 == nextEndToken)
					{
						lineHeight[k] = 0;
						
						BoxUtils.onCalcHelper2(gc, this, lineHeight, minh, k + 1, currentBase, x1);
						
						minh = k + 1;
						currentBase += x1[0] + line_spacing;
						this.emptyHeight = gc.getHeight("x");
						currentLine++;
						// If there is an alignment position and the line is empty don't enter this if or the
						// width gets higher than it should.
						if (lastAlignPos[0] != - 1 && k > - 1)
							width = WInteger.max(width, current_x - getChild(k).width - this.innerBoxGap);

						current_x = getStartingWidth(currentLine, lineWidths[currentLine], lastAlignPos, alignOffsets, maxLine);
					}
					k++;
				}
				
				// The last line has no next start, so its inner loop only stops at the end of the
				// children; the counter must be advanced here or the outer loop would not end.
				if (nextEndToken == - 1)
				{
					currentLine++;
				}
			}
			
			// Finds last text length in the last line.
			if (lastAlignPos[0] != - 1 && k > 0)
			{
				width = WInteger.max(width, current_x - getChild(k - 1).width - this.innerBoxGap);
			}
			
			// Closes the last line, which the inner loop never closes because its k + 1 never
			// equals -1.
			BoxUtils.onCalcHelper2(gc, this, lineHeight, minh, getCount(), currentBase, x1);
			
			currentBase += x1[0];
			// TokensBox with a new line at the end are divided in two lines. If it is so
			// we must add the high of the last incomplete one.
			if (lineStartTokens[(lineStartTokens.Length - 1)] == - 1)
			{
				this.emptyHeight = gc.getHeight("x");
				currentBase += this.emptyHeight + line_spacing;
			}
			// Children on the same line as a prime move down by prime_height, matching the extra
			// height given to the primes in the second pass.
			if (hasPrimes && prime_height != 0)
			{
				currentLine = 0;
				bool has = false;
				
				for (; currentLine < lineStartTokens.Length; )
				{
					has = false;
					int endToken = lineStartTokens[currentLine];
					
					// Each index of this line array, indicates which is the first element of the line.
					k = endToken;
					int nextEndToken;
					
					if (currentLine + 1 < lineStartTokens.Length)
						nextEndToken = lineStartTokens[currentLine + 1];
					else
						nextEndToken = - 1;
					
					while (k < getCount() && k != nextEndToken && !has)
					{
						if (isPrime(getChild(k)))
							has = true;
						k++;
					}
					
					if (has)
					{
						k = endToken;
						while (k < getCount() && k != nextEndToken)
						{
							if (!isPrime(getChild(k)))
								getChild(k).y += prime_height;
							k++;
						}
					}
					
					currentLine++;
				}
			}
			
			this.height = currentBase;
			
			// A box with several lines is centred on its baseline; a single line uses the baseline
			// returned for it by onCalcHelper2.
			if (multiline)
			{
				this.baseline = this.height / 2;
			}
			else
			{
				this.baseline = x1[1];
			}
		}
		
		
		/// <summary>
		/// There is a caret slot before each child and one after the last, so n children give n + 1
		/// positions.
		/// </summary>
		public override int getLocalPositions()
		{
			return getCount() + 1;
		}
		
		public override int getLocalPositionsBefore(int n)
		{
			return n + 1;
		}
		
		public override com.belrabex.editor.formula.box.AbstractSelection getSelection(int x0, int x1, com.belrabex.editor.formula.box.AbstractSelection left, com.belrabex.editor.formula.box.AbstractSelection right)
		{
			return com.belrabex.editor.formula.box.TokensSelection.newTokensSelection0(this, x0, x1, left, right);
		}
		
		/// <summary>
		/// Position x lies between children x - 1 and x. It is refused when either neighbour is an
		/// argument action box, and every position is refused when the style is not positionable.
		/// Example: [a, ARG, b] allows positions 0 and 3 only.
		/// </summary>
		public override bool isEditableLocalPosition(int x, bool selection)
		{
            if ((actualStyles != null) && !actualStyles.isFlag(BoxStyle.POSITIONABLE_FLAG))
            {
                return false;
            }

			int leng = getCount();
			if (leng == 0)
			{
				return true;
			}
			// Inside always if argument:
			else if (x == 0)
			{
				return !isArgument(0);
			}
			else if (x == leng)
			{
				return !isArgument(leng - 1);
			}
			else
			{
				return !isArgument(x - 1) && !isArgument(x);
			}
		}
		
		/// <summary>
		/// A child counts as an argument only when it is an ActionBox whose action type equals
		/// ACTIONTYPE_ARGUMENT.
		/// </summary>
		private bool isArgument(int x)
		{
			com.belrabex.editor.formula.box.AbstractBox box = getChild(x);
			if (box is com.belrabex.editor.formula.box.ActionBox)
			{
				com.belrabex.editor.formula.box.ActionBox a = (com.belrabex.editor.formula.box.ActionBox) box;
				return a.actiontype.Equals(com.belrabex.editor.formula.box.ActionBox.ACTIONTYPE_ARGUMENT);
			}
			return false;
		}
		
		/// <summary>
		/// Gives the caret anchor: the left edge and baseline of the child at x0, the bottom-left
		/// corner after a trailing newline, or the right edge of the last child.
		/// </summary>
		public override com.belrabex.editor.Point getPointPosition(int x0)
		{
			int x;
			int y;
			// Example: for a width of 7, Ceiling(3.5) - 1 puts the caret at x 3.
			if (x0 == 0 && this.allPositions == 1)
			{
				// When empty put the caret in the middle.
                x = (int)System.Math.Ceiling(width / 2.0) - 1;
				y = this.baseline;
			}
			else if (x0 < getCount())
			{
				x = getChild(x0).x;
				y = getChild(x0).y + getChild(x0).baseline;
			}
			else if (isNewLine(x0 - 1))
			{
				x = 0;
				y = this.height;
			}
			else
			{
				x = getChild(x0 - 1).x + getChild(x0 - 1).width;
				y = getChild(x0 - 1).y + getChild(x0 - 1).baseline;
			}
			return com.belrabex.editor.Point.newPoint0(x, y);
		}
		
		/// <summary>
		/// Returns the selection rectangles between the positions x0 and x1. When
		/// both positions are equal a single caret rectangle of width 1 is returned.
		/// </summary>
		public override com.belrabex.std.Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse)
		{
            com.belrabex.std.Array<Rectangle> rectangleList = new com.belrabex.std.Array<Rectangle>();
            // The caret of an empty box uses the same centred x as getPointPosition and spans from
            // y 2 to one pixel above the bottom; for height 20 that is y 2 with height 17.
            if (x0 == x1 && x0 == 0 && allPositions == 1)
            {
                int x = (int)System.Math.Ceiling(width / 2.0) - 1;
                rectangleList.push(Rectangle.newRectangle0(x, 2,  1, height - 3));
                return rectangleList;
			}

			int rectWidth, rectX;
			int rectHeight, rectY;
			BoxStyle styles = this.styles;
			bool rtl = styles.isFlag(BoxStyle.RTL_FLAG);
			if (x0 == x1)
			{
				// Caret before the first child. In stack rows without an msline a negative stack
				// displacement, set by setStackLayout for right-aligned stacks, moves the caret
				// left of the row. For a text box the caret is shifted by its getWidth(0,
				// inverse), and a multi-line text box gives its first line's offset and height.
				if (x0 == 0 && x0 < getCount())
				{
					AbstractBox child = getChild(x0);
					rectY = child.y;
					rectHeight = child.height;
					rectX = child.x;

					if ((type == MSROW || type == MSCARRIES) && !containsMSLine() && stackCaretPositionDisplacement < 0)
					{
						rectX = stackCaretPositionDisplacement;
					}
					else if (child.isTextBox())
					{
						TextBox textbox = (TextBox)child;
						rectX += textbox.getWidth(0, inverse);

						if (textbox.getLineCount() > 1)
						{
							rectY = textbox.getVerticalOffset(0);
							rectHeight = textbox.getHeight(0);
						}
					}
					else if (rtl)
                    {
                        rectX += child.width;
                    }
				}
				else if (isNewLine(x0 - 1))
				{
					// At the very end, after a trailing newline, the caret sits on the empty last
					// line: x is caretPos from getStartingWidth, or the box width in RTL, and the
					// height is emptyHeight at the bottom.
					if (x0 == getCount())
					{
						if (rtl)
						{
							rectX = this.width;
						}
						else
						{
							rectX = caretPos;
						}
						rectY = this.height - this.emptyHeight;
						rectHeight = this.emptyHeight;
					}
					else
					{
						AbstractBox child = getChild(x0);
						rectX = child.x;

						if (child.isTextBox())
						{
							TextBox textbox = (TextBox)child;
							rectX += textbox.getWidth(0, inverse);
						}
						else if (rtl)
						{
							rectX += child.width;
						}

						rectY = child.y;
						rectHeight = child.height;
					}
				}
				else
				{
					AbstractBox child = getChild(x0 - 1);
					// At the end of a stack row without an msline, a positive displacement, set
					// for left-aligned stacks, puts the caret right of the row.
					if (x0 == getCount() && (type == MSROW || type == MSCARRIES) && !containsMSLine() && stackCaretPositionDisplacement > 0)
					{
						rectX = width + stackCaretPositionDisplacement;
						rectY = child.y;
						rectHeight = child.height;
					}
					else
					{
						if (rtl)
						{
							rectX = child.x;
							if (child.isTextBox())
							{
								TextBox textbox = (TextBox)child;
								rectX += textbox.getWidth(-1, inverse);
							}
						}
						else
						{
							rectX = child.x + child.width;
						}
						// In inverse mode the caret moves by the next text box's leading width
						// when that text runs in the other direction than the box.
						if (inverse)
						{
							if (x0 < getCount())
							{
								AbstractBox nextChild = getChild(x0);
								if (nextChild.isTextBox())
								{
									TextBox textbox = (TextBox)nextChild;
									if (rtl != FontHelper2.isRTL(textbox.getText(), !rtl))
									{
										rectX += textbox.getWidth(0, inverse);
										// Return the selection to the
										// initial position.
										if (rtl)
										{
											rectX -= textbox.width;
										}
									}
								}
							}
						}
						// For multi-line mtext the caret follows the end of its last line.
						if (child.isTextBox())
						{
							TextBox textbox = (TextBox)child;
							if (textbox.type == TextBox.TEXT_MTEXT && textbox.getLineCount() > 1)
							{
								rectX = textbox.x + textbox.getWidth(-1, inverse);
							}
						}
						// Make the cursor go to the right when change occures
						// when writing letters.
						if (child.isTextBox())
						{
							TextBox textbox = (TextBox)child;
							if (rtl != FontHelper2.isRTL(textbox.getText(), !rtl))
							{
								rectX = textbox.x + textbox.getWidth(-1, inverse);
							}
						}

						// We use std sub/sup implementation.
						if (child is com.belrabex.editor.formula.box.SubSupBox && x0 > 1)
						{
							AbstractBox secondChild = getChild(x0 - 2);
							if (secondChild.isTextBox() && ((TextBox) secondChild).isNewLine())
							{
								rectY = child.y;
								rectHeight = child.height;
							}
							else
							{
								rectY = System.Math.Min(child.y, secondChild.y) / 1;
								rectHeight = System.Math.Max(child.y + child.height, secondChild.y + secondChild.height) - rectY;
							}
						}
						else
						{
							rectY = child.y;
							rectHeight = child.height;
						}
						if (child.isTextBox())
						{
							TextBox textbox = (TextBox)child;
							if (textbox.type == TextBox.TEXT_MTEXT)
							{
								if (textbox.getLineCount() > 1)
								{
									rectY += textbox.getVerticalOffset(-1);
									rectHeight = textbox.getHeight(-1);
								}
							}
						}
					}
				}
				rectangleList.push(Rectangle.newRectangle0(rectX, rectY, 1, rectHeight));
				return rectangleList;
			}
			else
			{
				// A range gives one rectangle per child in [x0, x1); when x0 > x1 the list stays
				// empty.
				for (int i = x0; i < x1; i++)
				{
                    rectX = getChild(i).x;
                    rectWidth = getChild(i).width;
                    rectY = getChild(i).y;
                    rectHeight = getChild(i).height;
                    rectangleList.push(Rectangle.newRectangle0(rectX, rectY, rectWidth, rectHeight));
                }
				return rectangleList;
			}
		}
		
		/// <summary>
		/// Flattens suitable tokens-box children into this box: each child is removed, its children
		/// are inserted in its place with its styles joined into theirs, and the scan continues at
		/// the first inserted child so that nested rows flatten too.
		/// </summary>
		public override void  trimChildren()
		{
			int n = getCount();
			int i = 0;
			// For msrow and mscarries only children that are msrow or mscarries themselves may be
			// flattened.
			bool multiline = type == MSROW || type == MSCARRIES;
			while (i < n)
			{
				AbstractBox box = getChild(i);
				bool isTokensBox = box.isTokensBox();
				bool isTrimeable = true;
				// True only for a tokens box for which TextBox.containsPotentialStretchyChars
				// returns false; other children are never flattened.
				bool stretchyChars = isTokensBox && !TextBox.containsPotentialStretchyChars(box);
				bool msstyle = false;
				bool allTokensMsstyle = false;
				bool hasClass = !box.styles.getClassType().Equals("");
				bool hasAlign = box.styles.isFlagMask(BoxStyle.ALIGN_FLAG);
				bool hasPositionable = box.styles.isFlagMask(BoxStyle.POSITIONABLE_FLAG);
				
				bool boxIsMultiline = false;
				if (isTokensBox)
				{
					TokensBox tokensbox = (TokensBox)box;
					isTrimeable = tokensbox.trimeable;
					boxIsMultiline = tokensbox.type == TokensBox.MSROW || tokensbox.type == TokensBox.MSCARRIES;
					// An mstyle carrying size, font family or display style blocks flattening,
					// unless it is the only child.
					msstyle = tokensbox.type == TokensBox.MSTYLE && (box.styles.isFlagMask(BoxStyle.PIXELS_SIZE_FLAG) || box.styles.isFlagMask(BoxStyle.FONT_FAMILY_FLAG) || box.styles.isFlagMask(BoxStyle.DISPLAY_STYLE_FLAG));
					if (n == 1 && tokensbox.type == TokensBox.MSTYLE)
					{
						allTokensMsstyle = true;
					}
				}
				
				// Flattening also needs a child without a class, without align (unless it is the
				// only child) and without the positionable flag.
				if (isTrimeable && (!multiline || boxIsMultiline) && (stretchyChars && !hasClass) && (n == 1 || !hasAlign) && (!msstyle || allTokensMsstyle) && !hasPositionable)
				{
					// Change style reference for the box:
					if (allTokensMsstyle)
					{
						type = MSTYLE;
						styles = BoxStyle.join(box.styles, styles);
					}
					else if (hasAlign)
					{
						// The only child's alignment moves up to this box and is removed from the
						// child.
						styles.setAlign(box.styles.getAlign());
						box.styles.removeFromFlag(BoxStyle.ALIGN_FLAG);
					}
					
					notifyStylesChanged();
					
					delete(i, 1);
					int m = box.getCount();
					for (int j = 0; j < m; j++)
					{
						AbstractBox child = box.getChild(j);
						if (!allTokensMsstyle)
						{
							child.styles = BoxStyle.join(box.styles, child.styles);
							child.notifyStylesChanged();
						}
						insertBox(i + j, child);
					}
					// Example: three children whose middle one holds four gives n = 3 - 1 + 4 = 6,
					// and i-- makes the loop look at the first inserted child again.
					n += - 1 + m;
					i--;
				}
				i++;
			}
			// Stack rows ask their parent to trim as well after their own children have changed.
			if (parent != null && (type == MSROW || type == MSCARRIES))
			{
				parent.trimChildren();
			}
		}
		
		public override void  onSerialize(com.belrabex.editor.formula.Serializer s)
		{
			s.beginTagQFirst();
			// Each beginTagQ call returns the type to keep for the given tag name and constant;
			// beginTagQLast closes the choice.
			type = s.beginTagQ(this, "mrow", type, MROW);
			type = s.beginTagQ(this, "mphantom", type, MPHANTOM);
			type = s.beginTagQ(this, "mstyle", type, MSTYLE);
			type = s.beginTagQ(this, "msrow", type, MSROW);
			type = s.beginTagQ(this, "mscarries", type, MSCARRIES);
			s.beginTagQLast(this);
			
			// Carry location is exchanged only for mscarries, the msline length and position only
			// for msrow, with the defaults "n" and 0.
			if (type == MSCARRIES)
			{
				location = s.exchangeString("location", location, "n");
			}
			
			if (type == MSROW)
			{
				mslineLength = s.exchangeInteger("length", mslineLength, 0);
				mslinePosition = s.exchangeInteger("position", mslinePosition, 0);
			}
			
			s.serializeChildren(this);
			s.endTagQ();
		}
		
		public override com.belrabex.editor.formula.box.AbstractBox cloneBox()
		{
			// Copies type and trimeable, then hands the rest of the copy to onCloneBox.
			TokensBox box = new TokensBox();
			box.type = type;
			box.trimeable = trimeable;
			onCloneBox(box);
			return box;
		}
		
		public override int getBoxOffset(com.belrabex.editor.GraphicsContext gc, int bd)
		{
			int r, k, aux;
			if (getCount() > 0)
			{
				// Script offsets come from the last child, where the scripts attach.
				if (bd == AbstractBox.BOX_DIMENSION_X_SUP || bd == AbstractBox.BOX_DIMENSION_Y_SUP || bd == AbstractBox.BOX_DIMENSION_X_SUB || bd == AbstractBox.BOX_DIMENSION_Y_SUB)
				{
					return getChild(getCount() - 1).getBoxOffset(gc, bd);
				}
				else if (bd == AbstractBox.BOX_DIMENSION_Y_OVER)
				{
					// The over offset is the smallest over offset of all children; this large
					// start value is replaced by the first child's.
					r = 1073741824;
					for (k = 0; k < getCount(); k++)
					{
						aux = getChild(k).getBoxOffset(gc, bd);
						if (aux < r)
							r = aux;
					}
					return r;
				}
				else if (bd == AbstractBox.BOX_DIMENSION_Y_UNDER)
				{
					// The under offset is the largest under offset of all children.
					r = - 1073741824;
					for (k = 0; k < getCount(); k++)
					{
						aux = getChild(k).getBoxOffset(gc, bd);
						if (aux > r)
							r = aux;
					}
					return r;
				}
			}
			else
			{
				// An empty box reports gc.getLength(0.1) above and the negative of that below;
				// other dimensions give 0.
				if (bd == AbstractBox.BOX_DIMENSION_Y_OVER)
				{
					
					return gc.getLength(0.1);
				}
				else if (bd == AbstractBox.BOX_DIMENSION_Y_UNDER)
				{
					return - gc.getLength(0.1);
				}
			}
			return 0;
		}
		
		public override com.belrabex.editor.formula.box.AbstractBox getChildMaxDimensionBox(int dimension, int position)
		{
			// A single child asked about at position 0 defers to the parent with this box's own
			// position, unless the parent answers with this box.
			if (getCount() == 1 && position == 0)
			{
				// Transfer implementation to parent.
				AbstractBox result = getParent().getChildMaxDimensionBox(dimension, childPos);
				if (!(result == this))
				{
					return result;
				}
			}
			if (dimension == com.belrabex.editor.formula.box.AbstractBox.HEIGHT || dimension == com.belrabex.editor.formula.box.AbstractBox.BASELINE)
			{
				if (getCount() == 1 && position == 0)
				{
					return this;
				}
				else
				{
					// Returns the tallest laid-out child on the same line as position, excluding
					// that position itself. A newline before it clears the candidate, and the
					// first newline at or after it ends the scan. Example: [a 10, b 20, newline, c
					// 15, d] at position 4 returns c.
					int i = 0;
					int n = getCount();
					com.belrabex.editor.formula.box.AbstractBox target = null;
					while (i < n)
					{
						AbstractBox child = getChild(i);
						if (child.isTextBox() && ((com.belrabex.editor.formula.box.TextBox) child).isNewLine())
						{
							if (!(i < position))
							{
								break;
							}
							target = null;
						}
						else if (position != i && child.isCalcValid && (target == null || child.height > target.height))
						{
							target = child;
						}
						i++;
					}
					return target;
				}
			}
			else
			return base.getChildMaxDimensionBox(dimension, position);
		}
		
		public override int getChildMaxDimension(int dimension, int position, com.belrabex.editor.GraphicsContext gc)
		{
			// As above, a box with one child lets the parent answer for position 0.
			if (getCount() == 1 && position == 0)
			{
				return getParent().getChildMaxDimension(dimension, childPos, gc);
			}
			else
				return base.getChildMaxDimension(dimension, position, gc);
		}
		
		public override bool isAccentPosition(int position)
		{
            if (getCount() == 1 && position == 0)
            {
                return getParent().isAccentPosition(childPos);
            }
            else
                return base.isAccentPosition(position);
		}
		
		/// <summary>
		/// Only a text box that reports a newline counts; other boxes never break a line.
		/// </summary>
		private bool isNewLine(int position)
		{
			AbstractBox box = this.getChild(position);
			if (box.isTextBox())
			{
				TextBox t = (TextBox) box;
				return t.isNewLine();
			}
			return false;
		}
		
		public override bool isTokensBox()
		{
			// All types except mphantom count as tokens boxes.
			return type == com.belrabex.editor.formula.box.TokensBox.MROW || type == com.belrabex.editor.formula.box.TokensBox.MSTYLE || type == com.belrabex.editor.formula.box.TokensBox.MSROW || type == com.belrabex.editor.formula.box.TokensBox.MSCARRIES;
		}
		
		public override bool isLargeOp(com.belrabex.editor.formula.DefaultStylesProvider dsp)
		{
			// A row is a large operator only through its single child.
			if (getCount() != 1)
			{
				return false;
			}
			return getChild(0).isLargeOp(dsp);
		}
		
		public override bool isMovableLimits(com.belrabex.editor.formula.DefaultStylesProvider dsp)
		{
			// maphantom special case
			return (getCount() == 1 && getChild(0).isMovableLimits(dsp));
		}
		
		//
		// Align
		//
		private bool isAlignAuto()
		{
			return actualStyles.getAlign() == BoxStyle.AUTO_ALIGN;
		}
		
		private bool isAlignLeft()
		{
			return actualStyles.getAlign() == BoxStyle.LEFT_ALIGN;
		}
		
		private bool isAlignCenter()
		{
			return actualStyles.getAlign() == BoxStyle.CENTER_ALIGN;
		}
		
		private bool isAlignRight()
		{
			return actualStyles.getAlign() == BoxStyle.RIGHT_ALIGN;
		}
		
		private bool isAlignDecimal()
		{
			return actualStyles.getAlign() == BoxStyle.DECIMAL_ALIGN;
		}
		
		private bool isAlignRelation()
		{
			return actualStyles.getAlign() == BoxStyle.RELATION_ALIGN;
		}
		
		/// <summary>
		/// Recognizes an mo holding the single alignment-mark character. As a side effect the first
		/// mark sets padding[0] to half its width; Math.Round rounds halves to even, so width 7
		/// gives 4 and width 5 gives 2.
		/// </summary>
		private bool isAlignmentPos(AbstractBox box)
		{
			bool isAlignment = false;
			if (box.isTextBox())
			{
				com.belrabex.editor.formula.box.TextBox text = (com.belrabex.editor.formula.box.TextBox) box;
				isAlignment = text.type == TextBox.TEXT_MO && text.getTextLength() == 1 && text.getText()[0] == com.belrabex.util.xml.WCharacterBase.ALIGNMENT_MARK;
				if (isAlignment && this.padding[0] == 0)
						this.padding[0] = (int)System.Math.Round((double)(box.width) / 2);
			}
			return isAlignment;
		}
		
		/// <summary>
		/// Walks the lines split by newline children, adding child widths without gaps. An
		/// alignment mark, a decimal point under decimal alignment or a relation character under
		/// relation alignment records the offset at that child's right edge. Decimal and relation
		/// alignment turn width wrapping off by setting the large maxWidth.
		/// </summary>
		private void  findAlignmentPos(int[] lastAlignPos, com.belrabex.std.ArrayInt alignOffsets)
		{
			if (isAlignDecimal() || isAlignRelation())
				this.maxWidth = 100000000;
			
			bool hasAlignmentMark = false;
			int currentLine = 0;
			int currentLineWidth = 0;
			lastAlignPos[0] = - 1;
			lastAlignPos[1] = - 1;
			alignOffsets.push(- 1);
			for (int i = 0; i < getCount(); ++i)
			{
				AbstractBox box = this.getChild(i);
				if (isNewLine(i))
				{
					currentLine++;
					currentLineWidth = 0;
					// Each new line gets -1, meaning "no alignment point yet".
					alignOffsets.push(- 1);
					hasAlignmentMark = false;
				}
				else
				{
					currentLineWidth += box.width;
					if (isAlignmentPos(box))
					{
						setAlignmentParams(lastAlignPos, alignOffsets, currentLine, currentLineWidth);
						hasAlignmentMark = true;
						// The mark is counted in the offset and then takes no horizontal space in
						// the layout.
						box.width = 0;
					}
					else if (isAlignDecimal() && com.belrabex.editor.formula.box.BoxUtils.isDecimalPoint(box))
					{
						if (this.padding[1] == 0)
						{
							this.padding[1] = (int)System.Math.Round((double)(box.width) / 2);
						}
						// A line with an explicit mark ignores later decimal or relation points.
						if (!hasAlignmentMark)
						{
							setAlignmentParams(lastAlignPos, alignOffsets, currentLine, currentLineWidth);
						}
					}
					else if (isAlignRelation() && com.belrabex.editor.formula.box.BoxUtils.isRelationCharacter(box))
					{
						if (this.padding[2] == 0)
						{
							this.padding[2] = (int)System.Math.Round((double)(box.width) / 2);
						}
						if (!hasAlignmentMark)
						{
							setAlignmentParams(lastAlignPos, alignOffsets, currentLine, currentLineWidth);
						}
					}
				}
			}
		}
		
		private void  setAlignmentParams(int[] lastAlignPos, com.belrabex.std.ArrayInt alignOffsets, int currentLine, int currentLineWidth)
		{
			// Do not set the align params twice or it could overflow the width with
			// the size of the InnerBoxGap.
			if (alignOffsets[currentLine] != - 1)
				return;
			// The first alignment point turns width wrapping off.
			if (lastAlignPos[0] == - 1)
			{
				this.maxWidth = 100000000;
			}
			
			if (currentLineWidth > lastAlignPos[0])
			{
				lastAlignPos[0] = currentLineWidth;
				lastAlignPos[1] = currentLine;
			}
			alignOffsets[currentLine] = WInteger.max(alignOffsets[currentLine], currentLineWidth);
		}
		
		/// <summary>
		/// Returns a line's starting x and stores the matching caret x in caretPos. Right alignment
		/// in LTR (and left in RTL) plus decimal or relation alignment form three groups with
		/// centre. With alignment points, every line puts its point at a common column: in the left
		/// group offsets 50 and 30 start at 0 and 20. Without points, right lines end at the box
		/// width, centred lines split the spare width, and left lines start at 0.
		/// </summary>
		private int getStartingWidth(int currentLine, int currentLineWidth, int[] lastAlignPos, com.belrabex.std.ArrayInt alignOffsets, int maxLine)
		{
			int x = 0;
			bool rtl = styles.isFlag(BoxStyle.RTL_FLAG);
			if (!rtl && (isAlignRight() || isAlignDecimal()) || rtl && (isAlignLeft() || isAlignRelation()))
			{
				if (lastAlignPos[0] != - 1)
				{
					if (alignOffsets[currentLine] != - 1)
					{
						// The common column is the larger of the widest unaligned line and the
						// largest alignment offset.
						x = WInteger.max(maxLine, lastAlignPos[0]) - alignOffsets[currentLine];
					}
					else
					{
						x = WInteger.max(maxLine, lastAlignPos[0]) - currentLineWidth;
					}
					this.caretPos = WInteger.max(maxLine, lastAlignPos[0]);
				}
				else
				{
					caretPos = this.width;
					x = this.width - currentLineWidth;
				}
			}
			else if (isAlignCenter())
			{
				if (lastAlignPos[0] != - 1)
				{
					int maxLineCenter = (int)System.Math.Round((double) (maxLine) / 2);
					if (alignOffsets[currentLine] != - 1)
					{
						x = WInteger.max(maxLineCenter, lastAlignPos[0]) - alignOffsets[currentLine];
					}
					else
					{
						// For a centred line without an alignment point: example lastAlignPos 50,
						// maxLine 80 and width 30 give 35 and 25, so the line starts at 35 and
						// caretPos is 50.
						int noAlign = (int) System.Math.Round(lastAlignPos[0] - currentLineWidth / 2.0);
						int noAlignCenter = (int) System.Math.Round(maxLineCenter - currentLineWidth / 2.0);
						if (noAlign > noAlignCenter)
						{
							caretPos = lastAlignPos[0];
						}
						else
						{
							caretPos = maxLineCenter;
						}
						x = WInteger.max(noAlign, noAlignCenter);
					}
				}
				else
				{
					// Example: width 100 and a line of 60 start at 20, with caretPos 50.
					caretPos = (int) System.Math.Round(this.width / (double) (2));
					x = (int) System.Math.Round((this.width - (double) currentLineWidth) / 2);
				}
			}
			else if (!rtl && (isAlignLeft() || isAlignRelation() || isAlignAuto()) || rtl && (isAlignRight() || isAlignDecimal() || isAlignAuto()))
			{
				if (lastAlignPos[0] != - 1)
				{
					if (alignOffsets[currentLine] != - 1)
					{
						x = lastAlignPos[0] - alignOffsets[currentLine];
					}
					else
					{
						x = lastAlignPos[0];
					}
					this.caretPos = lastAlignPos[0];
				}
				else
				{
					caretPos = 0;
					x = 0;
				}
			}
			return x;
		}
		
		private bool isPrime(com.belrabex.editor.formula.box.AbstractBox box)
		{
			bool isPrime = false;
			
			if (box.isTextBox())
			{
				com.belrabex.editor.formula.box.TextBox text = (com.belrabex.editor.formula.box.TextBox) box;
				if (text.type == TextBox.TEXT_MO)
				{
					// A prime is an mo of one, two or three apostrophes, or the single character
					// with code 8245.
					isPrime = text.getTextLength() == 1 && text.getText().Equals("'");
					isPrime = isPrime || text.getTextLength() == 2 && text.getText().Equals("''");
					isPrime = isPrime || text.getTextLength() == 3 && text.getText().Equals("'''");
					isPrime = isPrime || text.getTextLength() == 1 && text.getText()[0] == 8245;
				}
			}
			return isPrime;
		}
		
		public bool isMultiLine()
		{
			// True when any child is a newline or a text box with more than one line.
			int i = getCount() - 1;
			while (i >= 0)
			{
				AbstractBox box = getChild(i);
				if (box.isTextBox())
				{
					com.belrabex.editor.formula.box.TextBox text = (com.belrabex.editor.formula.box.TextBox) box;
					if (text.isNewLine() || text.getLineCount() > 1)
					{
						return true;
					}
				}
				i--;
			}
			return false;
		}
		
		/// <summary>
		/// Called by the stack layout with its row heights and column widths. It sets the caret
		/// displacement used at the row edges: right stacks move half of the previous column plus
		/// the spacing to the left (column 10, spacing 2 give -7), left stacks move right by the
		/// next column. It then dispatches to the carries, msline or plain row layout.
		/// </summary>
		public void  setStackLayout(int[] rowHeights, int[] columnWidths, int rowIndex, int columnIndex, string charAlign, int charSpacing, string stackAlign)
		{
			if (Styles.RIGHT.Equals(stackAlign) && columnIndex > 0)
			{
				stackCaretPositionDisplacement = - (int)System.Math.Round((double) (columnWidths[columnIndex - 1]) / 2) - charSpacing;
			}
			else if (Styles.LEFT.Equals(stackAlign) && columnIndex + numberOfColumns < columnWidths.Length)
			{
				stackCaretPositionDisplacement = (int)System.Math.Round((double) (columnWidths[columnIndex + 1]) / 2) + charSpacing;
			}
			else
			{
				stackCaretPositionDisplacement = 0;
			}
			
			if (type == MSCARRIES)
			{
				setStackLayoutForCarries(rowHeights, columnWidths, rowIndex, columnIndex, charAlign, charSpacing, stackAlign);
			}
			else if (containsMSLine())
			{
				setStackLayoutForLines(rowHeights, columnWidths, rowIndex, columnIndex, charAlign, charSpacing, stackAlign);
			}
			else
			{
				setStackLayoutForRows(rowHeights, columnWidths, rowIndex, columnIndex, charAlign, charSpacing, stackAlign);
			}
		}
		
		private void  setStackLayoutForCarries(int[] rowHeights, int[] columnWidths, int rowIndex, int columnIndex, string charAlign, int charSpacing, string stackAlign)
		{
			// Carries on the last row or above an msline have no digits to follow, so they are
			// simply centred in consecutive columns.
			if (rowIndex == rowHeights.Length - 1 || ((TokensBox) parent.getChild(childPos + 1)).containsMSLine())
			{
				int c = getCount();
				if (c > 0)
				{
					int temp_x = 0;
					for (int i = 0; i < c; i++)
					{
						AbstractBox box = getChild(i);
						box.x = temp_x + (columnWidths[columnIndex + i] - box.width) / 2;
						box.y = 0;
						
						temp_x += columnWidths[columnIndex + i] + charSpacing;
					}
					width = temp_x-charSpacing;
				}
				else
				{
					// An empty carries box is centred in its own column.
					x = (columnWidths[columnIndex] - width) / 2;
				}
			}
			else
			{
				TokensBox row = (TokensBox)parent.getChild(childPos + 1);
				int temp_column;
				// The row below starts at column 0 for left stacks, otherwise at the column where
				// its right-aligned digits begin.
				if (Styles.LEFT.Equals(stackAlign))
				{
					temp_column = 0;
				}
				else
				{
					temp_column = columnWidths.Length - StackBox.getColumnCount(row, columnWidths.Length);
				}
				
				int tokenIndex = 0, boxIndex = 0, lineTokenIndex = 0, drawnLineLength = 0, totalDistanceOffset = 0;
				int rowCount = row.getCount();
				int boxCount = getCount();
				TextBox lineIndicatedFromRow = null;
				
				int[] position = getCarryPosition(location);

				// The horizontal fraction is 0.9 only for carries at middle height (west or east),
				// otherwise 0.5; the vertical fraction is 0.9 only for horizontally centred
				// carries, otherwise 0.75. Example: position {0, 0}, carry 10 wide and 8 high at
				// stack position 40 and offset 100 give x 35 and y 92 minus verticalDisplacement.
				double horizontalDisplacement = position[1] == 1 ? HORIZONTAL_CARRY_DISPLACEMENT : DIAGONAL_HORIZONTAL_CARRY_DISPLACEMENT;
				double verticalDisplacement = position[0] == 1 ? VERTICAL_CARRY_DISPLACEMENT : DIAGONAL_VERTICAL_CARRY_DISPLACEMENT;
				
				AbstractBox boxToCalc;
				
				if (!Styles.LEFT.Equals(stackAlign))
				{
					// Carries in columns left of the row below have no digit under them and are
					// placed by column widths alone.
					while (columnIndex < temp_column)
					{
						boxToCalc = getChild(boxIndex);
						
						if (position[0] == 0)
						{
							boxToCalc.x = totalDistanceOffset - (int)(boxToCalc.width * horizontalDisplacement);
						} 
						else if (position[0] == 1)
						{
							boxToCalc.x = totalDistanceOffset + ((columnWidths[columnIndex] - boxToCalc.width) / 2);
						} 
						else
						{
							boxToCalc.x = totalDistanceOffset + columnWidths[columnIndex] - (int)(boxToCalc.width * (1 - horizontalDisplacement));
						}
						
						if (position[1] == 0)
						{
							boxToCalc.y = rowHeights[rowIndex] - (int)(boxToCalc.height * verticalDisplacement) - this.verticalDisplacement;
						}
						else if (position[1] == 1)
						{
							boxToCalc.y = rowHeights[rowIndex] + (row.height - boxToCalc.height) / 2;
						}
						else
						{
							boxToCalc.y = rowHeights[rowIndex] + row.height - (int)(boxToCalc.height * (1 - verticalDisplacement));
						}
						
						totalDistanceOffset += columnWidths[columnIndex] + charSpacing;
						columnIndex++;
						boxIndex++;
					}
					// Walks the row below up to the carries' current column: each digit of an mn
					// text uses one column, every other token one column.
					while (temp_column < columnIndex)
					{
						if (lineIndicatedFromRow == null)
						{
							AbstractBox tokenBox = row.getChild(tokenIndex);
							if (row.type == TokensBox.MSROW && tokenBox.isTextBox())
							{
								TextBox textbox = (TextBox)tokenBox;
								if (textbox.type == TextBox.TEXT_MN)
								{
									lineIndicatedFromRow = textbox;
									lineTokenIndex = 0;
								}
							}
							if (lineIndicatedFromRow == null)
							{
								drawnLineLength += columnWidths[temp_column] + charSpacing;
								tokenIndex++;
								temp_column++;
							}
						}
						
						if (lineIndicatedFromRow != null)
						{
							drawnLineLength += columnWidths[temp_column] + charSpacing;
							temp_column++;
							lineTokenIndex++;
							if (lineTokenIndex == lineIndicatedFromRow.getTextLength())
							{
								lineIndicatedFromRow = null;
								tokenIndex++;
							}
						}
					}
				}
				// Pairs each carry with the next column of the row below and finds that column's
				// left edge, top and size. An empty row or an empty carries box is set to -1 after
				// the first pass, so the loop runs exactly once for it.
				while ((tokenIndex < rowCount || rowCount == 0) && (boxIndex < boxCount || boxCount == 0) )
				{
					bool isSpace = false;
					int stackPosition = 0;
					int offset = 0;
					int currentWidth = 0;
					int currentHeight = 0;
					if (lineIndicatedFromRow == null)
					{
						AbstractBox rowToken = rowCount == 0 ? null : row.getChild(tokenIndex);
						if (rowToken != null && row.type == TokensBox.MSROW && rowToken.isTextBox())
						{
							TextBox textbox = (TextBox)rowToken;
							if (textbox.type == TextBox.TEXT_MN)
							{
								lineIndicatedFromRow = textbox;
								lineTokenIndex = 0;
							}
							else if (textbox.isSpace())
							{
								isSpace = true;
							}
						}
						
						if (lineIndicatedFromRow == null)
						{
							if (row.type == TokensBox.MSCARRIES) //isCarry
							{
								if (rowCount == 0)
								{
									for (int j = 0; j < temp_column; j++)
									{
										stackPosition += columnWidths[j] + charSpacing;
									}
								}
								else
								{
									stackPosition = row.x + drawnLineLength;
								}

								offset = y + rowHeights[rowIndex];
								currentWidth = columnWidths[temp_column];
								currentHeight = row.height;
							}
							else if (row.containsMSLine())
							{
								stackPosition = row.x + drawnLineLength;
								offset = row.y;
								currentWidth = columnWidths[temp_column];
								currentHeight = row.height;
							}
							else if (rowCount == 0)
							{
								stackPosition = row.x;
								offset = row.y;
								currentWidth = row.width;
								currentHeight = row.height;
							}
							else if (row.type == TokensBox.MSROW)
							{
								stackPosition = row.x + rowToken.x;
								offset = row.y + rowToken.y;
								if (isSpace)
								{
									currentWidth = columnWidths[temp_column];
									currentHeight = row.height;
								}
								else
								{
									currentWidth = rowToken.width;
									currentHeight = rowToken.height;
								}
							}
							tokenIndex++;
						}
					}
					
					if (lineIndicatedFromRow != null)
					{
						// A digit inside an mn text is located through the text's per-character
						// stack positions.
						stackPosition = row.x + lineIndicatedFromRow.x + lineIndicatedFromRow.stackPositions[lineTokenIndex];
						offset = row.y + lineIndicatedFromRow.y;
						currentWidth = lineIndicatedFromRow.getCharacterWidth(lineTokenIndex);
						currentHeight = lineIndicatedFromRow.height;
						lineTokenIndex++;
						if (lineTokenIndex == lineIndicatedFromRow.getTextLength())
						{
							lineIndicatedFromRow = null;
							tokenIndex++;
						}
					}
					// With no carries the box itself is placed; otherwise the child position is
					// made relative to this box by subtracting its x and y.
					if (boxCount == 0)
					{
						boxToCalc = this;
					}
					else
					{
						boxToCalc = getChild(boxIndex);
						stackPosition -= x;
						offset -= y;
						boxIndex++;
					}
						
					if (position[0] == 0)
					{
						boxToCalc.x = stackPosition - (int)(boxToCalc.width * horizontalDisplacement);
					} 
					else if (position[0] == 1)
					{
						boxToCalc.x = stackPosition + ((currentWidth - boxToCalc.width) / 2);
					} 
					else
					{
						boxToCalc.x = stackPosition + currentWidth - (int)(boxToCalc.width * (1 - horizontalDisplacement));
					}
					
					if (position[1] == 0)
					{
						boxToCalc.y = offset - (int)(boxToCalc.height * verticalDisplacement) - this.verticalDisplacement;
					}
					else if (position[1] == 1)
					{
						boxToCalc.y = offset + ((currentHeight - boxToCalc.height) / 2);
					}
					else
					{
						boxToCalc.y = offset + currentHeight - (int)(boxToCalc.height * (1 - verticalDisplacement));
					}
					
					totalDistanceOffset += columnWidths[temp_column] + charSpacing;
					drawnLineLength += columnWidths[temp_column] + charSpacing;
					temp_column++;
					columnIndex++;
					
					if (boxCount == 0)
					{
						boxCount = -1;
					}
					if (rowCount == 0)
					{
						rowCount = -1;
					}
				}
				if (Styles.LEFT.Equals(stackAlign))
				{
					// In left stacks, carries beyond the end of the row below are placed by column
					// widths alone.
					while (boxIndex < boxCount)
					{
						boxToCalc = getChild(boxIndex);
						
						if (position[0] == 0)
						{
							boxToCalc.x = totalDistanceOffset - (int)(boxToCalc.width * horizontalDisplacement);
						} 
						else if (position[0] == 1)
						{
							boxToCalc.x = totalDistanceOffset + ((columnWidths[columnIndex] - boxToCalc.width) / 2);
						} 
						else
						{
							boxToCalc.x = totalDistanceOffset + columnWidths[columnIndex] - (int)(boxToCalc.width * (1 - horizontalDisplacement));
						}
						
						if (position[1] == 0)
						{
							boxToCalc.y = rowHeights[rowIndex] - (int)(boxToCalc.height * verticalDisplacement) - this.verticalDisplacement;
						}
						else if (position[1] == 1)
						{
							boxToCalc.y = rowHeights[rowIndex] + (row.height - boxToCalc.height) / 2;
						}
						else
						{
							boxToCalc.y = rowHeights[rowIndex] + row.height - (int)(boxToCalc.height * (1 - verticalDisplacement));
						}
						
						totalDistanceOffset += columnWidths[columnIndex] + charSpacing;
						columnIndex++;
						boxIndex++;
					}
				}
				if (getCount() > 0)
				{
					// The width drops the spacing added after the last column.
					width = totalDistanceOffset - charSpacing;
				}
			}
		}
		
		private void  setStackLayoutForLines(int[] rowHeights, int[] columnWidths, int rowIndex, int columnIndex, string charAlign, int charSpacing, string stackAlign)
		{
			// A length of 0 means the msline spans all columns.
			int numberOfColumns = mslineLength == 0 ? columnWidths.Length : mslineLength;
			TextBox msline = (TextBox) getChild(0);
			msline.setStackLayout(rowHeights, columnWidths, rowIndex, columnIndex, numberOfColumns, charAlign, charSpacing);
			// Registers the msline's layout as depending on this row.
			msline.markDependency(msline, this);
			width = msline.width;
		}
		
		private void  setStackLayoutForRows(int[] rowHeights, int[] columnWidths, int rowIndex, int columnIndex, string charAlign, int charSpacing, string stackAlign)
		{
			int n = getCount();
			if (n == 0)
			{
				// An empty row moves within its column: by half the free space when centred, by
				// all of it when not left-aligned.
				if (Styles.CENTER.Equals(charAlign))
				{
					x = x + (columnWidths[columnIndex] - width) / 2;
				}
				else if (!Styles.LEFT.Equals(charAlign))
				{
					x = x + (columnWidths[columnIndex] - width);
				}
			}
			else
			{
				int temp_x = 0;
				for (int i = 0; i < n; i++)
				{
					AbstractBox box = getChild(i);
					bool textColumnsHandled = false;
					if (box.isTextBox())
					{
						TextBox text = (TextBox) box;
						// An mn number takes one column per digit, laid out by the text itself
						// from the current x.
						if (text.type == TextBox.TEXT_MN)
						{
							textColumnsHandled = true;
							text.x = temp_x;
							text.setStackLayout(rowHeights, columnWidths, rowIndex, columnIndex, - 1, charAlign, charSpacing);
							box.markDependency(box, this);
							int charCount = text.getTextLength();
							for (int j = 0; j < charCount; j++)
							{
								temp_x += columnWidths[columnIndex + j] + charSpacing;
							}
							columnIndex += charCount;
						}
						else
						{
							text.setStackLayout(rowHeights, columnWidths, rowIndex, columnIndex, - 1, charAlign, charSpacing);
							box.markDependency(box, this);
						}
					}
					if (!textColumnsHandled)
					{
						// Any other child fills one column, aligned by charAlign: centred, for
						// example, a box of 12 in a column of 20 moves by 4.
						if (Styles.LEFT.Equals(charAlign))
						{
							box.x = temp_x;
						}
						else if (Styles.CENTER.Equals(charAlign))
						{
							box.x = temp_x + (columnWidths[columnIndex] - box.width) / 2;
						}
						else
						{
							box.x = temp_x + columnWidths[columnIndex] - box.width;
						}
						temp_x += columnWidths[columnIndex] + charSpacing;
						columnIndex++;
					}
				}
				width = temp_x - charSpacing;
			}
		}
		
		public bool containsMSLine()
		{
			// True only when the single child is an msline text box.
			if (getCount() == 1)
			{
				AbstractBox child = getChild(0);
				if (child.isTextBox() && ((TextBox) child).type == TextBox.TEXT_MSLINE)
				{
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Returns the placement of a carry for the given location: index 0 holds the
		/// horizontal place (0 left, 1 centre, 2 right) and index 1 the vertical
		/// place (0 top, 1 middle, 2 bottom).
		/// </summary>
		public static int[] getCarryPosition(string location)
		{
			// A location matched by no branch below keeps {1, 0}: centred, on top.
			int[] ret = new int[2];
			ret[0] = 1;
			ret[1] = 0;
			if (Styles.WEST.Equals(location))
			{
				ret[0] = 0;
				ret[1] = 1;
			}
			else if (Styles.NORTH_WEST.Equals(location))
			{
				ret[0] = 0;
			}
			else if (Styles.NORTH_EAST.Equals(location))
			{
				ret[0] = 2;
			}
			else if (Styles.EAST.Equals(location))
			{
				ret[0] = 2;
				ret[1] = 1;
			}
			else if (Styles.SOUTH_EAST.Equals(location))
			{
				ret[0] = 2;
				ret[1] = 2;
			}
			else if (Styles.SOUTH.Equals(location))
			{
				ret[0] = 1;
				ret[1] = 2;
			}
			else if (Styles.SOUTH_WEST.Equals(location))
			{
				ret[0] = 0;
				ret[1] = 2;
			}
			return ret;
		}
		
		/// <summary>
		/// Returns the box of type MSCARRIES or MSROW that the caret is inside of (but shallowest).
		/// </summary>
		public static TokensBox findRowOrCarry(AbstractBox top, int c)
		{
			// Returns the first matching box met while walking up the parent links from the box
			// findBoxPosition gives for c, or null when there is none.
			BoxPosition resp = BoxUtils.findBoxPosition(top, c);
			AbstractBox current = resp.b;
			while (current != null)
			{
				if (current.isTokensBox() && (((TokensBox) current).type == MSCARRIES || ((TokensBox) current).type == MSROW))
				{
					return (TokensBox) current;
				}
				current = current.getParent();
			}
			return null;
		}
		
		/// <summary>
		/// Returns the carry box that the caret is inside of (but shallowest).
		/// </summary>
		public static TokensBox findCarry(AbstractBox top, int c)
		{
			// Same walk as findRowOrCarry, matching mscarries only.
			BoxPosition resp = BoxUtils.findBoxPosition(top, c);
			AbstractBox current = resp.b;
			while (current != null)
			{
				if (current.isTokensBox() && ((TokensBox) current).type == MSCARRIES)
				{
					return (TokensBox) current;
				}
				current = current.getParent();
			}
			return null;
		}
		
		public void setCarryLocation(string location)
		{
			this.location = location;
			// Invalidation makes the next layout place the carries at the new location.
			this.invalidate();
		}
		
		/// <summary>
		/// On the side that matches the stack alignment, the line is shortened by one and its
		/// position moves by one; on the other side it is only shortened. A length of 0 (all
		/// columns) first becomes the column count minus one, at least 1, e.g. 5 columns give 4. A
		/// length of 1 stays as it is and no layout is redone. The parent must be a StackBox.
		/// </summary>
		public void insertLinePadding(bool atLeft)
		{
			if (((com.belrabex.editor.formula.box.StackBox) parent).stackalign.Equals(Styles.LEFT) == atLeft)
			{
				if (mslineLength == 0)
				{
					mslineLength = System.Math.Max(((com.belrabex.editor.formula.box.StackBox) parent).numberOfColumns - 1, 1);
				}
				else
				{
					if (mslineLength - 1 == 0)
					{
						return;
					}
					mslineLength--;
				}
				this.mslinePosition ++;
			}
			else if (mslineLength == 0)
			{
				mslineLength = System.Math.Max(((com.belrabex.editor.formula.box.StackBox) parent).numberOfColumns - 1, 1);
			}
			else
			{
				if (mslineLength - 1 == 0)
				{
					return;
				}
				mslineLength--;
			}
			this.invalidate();
			((com.belrabex.editor.formula.box.StackBox) parent).calcLayout();
		}
		
		/// <summary>
		/// Mirrors insertLinePadding: the line grows by one, and on the matching side its position
		/// moves back by one. A length of 0 becomes the column count plus one.
		/// </summary>
		public void removeLinePadding(bool atLeft)
		{
			if (((com.belrabex.editor.formula.box.StackBox) parent).stackalign.Equals(Styles.LEFT) == atLeft)
			{
				if (mslineLength == 0)
				{
					mslineLength = ((com.belrabex.editor.formula.box.StackBox) parent).numberOfColumns + 1;
				}
				else
				{
					mslineLength++;
				}
				this.mslinePosition--;
			}
			else if (mslineLength == 0)
			{
				mslineLength = ((com.belrabex.editor.formula.box.StackBox) parent).numberOfColumns + 1;
			}
			else
			{
				mslineLength++;
			}
			this.invalidate();
			((com.belrabex.editor.formula.box.StackBox) parent).calcLayout();
		}
		
		/// <summary>
		/// Each of these steps goes through the setters, which redo the parent stack layout.
		/// </summary>
		public void  increaseMSLineLength()
		{
			setMSLineLength(this.mslineLength + 1);
		}
		
		public void  decreaseMSLineLength()
		{
			setMSLineLength(this.mslineLength - 1);
		}
		
		public void  increasePosition()
		{
			setMSLinePosition(this.mslinePosition + 1);
		}
		
		public void  decreasePosition()
		{
			setMSLinePosition(this.mslinePosition - 1);
		}
		public int getMSLineLength()
		{
			return this.mslineLength;
		}
		
		public int getMSLinePosition()
		{
			return this.mslinePosition;
		}
		
		/// <summary>
		/// Invalidates this box and re-runs the parent StackBox layout, which must be the parent.
		/// </summary>
		public void setMSLineLength(int x)
		{
			this.mslineLength = x;
			this.invalidate();
			((com.belrabex.editor.formula.box.StackBox) parent).calcLayout();
		}
		
		public void setMSLinePosition(int x)
		{
			this.mslinePosition = x;
			this.invalidate();
			((com.belrabex.editor.formula.box.StackBox) parent).calcLayout();
		}
		/// <summary>
		/// Width at which onCalcStd wraps a line, taken from the styles on each layout.
		/// </summary>
		public int maxWidth;
		/// <summary>
		/// Height of an "x", used for the empty line that a trailing newline creates and for the
		/// caret on it.
		/// </summary>
		public int emptyHeight;
		public int type;
		/// <summary>
		/// Caret x for the line computed last by getStartingWidth, read when the caret sits after a
		/// trailing newline.
		/// </summary>
		private int caretPos;
		private int[] padding;
		/// <summary>
		/// Spacing added after each child in onCalcStd, the larger of "space-adjust" and
		/// "minimum-gap".
		/// </summary>
		private int innerBoxGap;
		public string location;
		public int numberOfColumns;
		/// <summary>
		/// Negative for right stacks, positive for left stacks, 0 otherwise; moves the caret past
		/// the row edges of stack rows.
		/// </summary>
		private int stackCaretPositionDisplacement;
		private int mslinePosition;
		/// <summary>
		/// Together with mslinePosition, exchanged as "length" and "position" when an msrow is
		/// serialized.
		/// </summary>
		private int mslineLength;
		public static int MROW = 0, MPHANTOM = 1, MSTYLE = 2, MSROW = 3, MSCARRIES = 4;
		public int verticalDisplacement;
		/// <summary>
		/// Fractions of a carry's size by which it is shifted toward its location; the diagonal
		/// values apply to corner positions.
		/// </summary>
		public static readonly double VERTICAL_CARRY_DISPLACEMENT = 0.9;
		public static readonly double HORIZONTAL_CARRY_DISPLACEMENT = 0.9;
		public static readonly double DIAGONAL_VERTICAL_CARRY_DISPLACEMENT = 0.75;
		public static readonly double DIAGONAL_HORIZONTAL_CARRY_DISPLACEMENT = 0.5;
		/// <summary>
		/// Copied by cloneBox; when false, a parent's trimChildren keeps this box instead of
		/// flattening it.
		/// </summary>
		public bool trimeable;
	}
}
