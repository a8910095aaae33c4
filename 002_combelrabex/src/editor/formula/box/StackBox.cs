/*
 * Lays out stacked arithmetic as a grid in which each child is a row (a TokensBox of type MSROW or
 * MSCARRIES) and each digit of numeric text takes its own column. calcLayout must run after the
 * children change, because it sets numberOfRows and numberOfColumns, which onCalc uses to size its
 * row and column arrays; trimChildren normalises the children and then calls calcLayout. onCalc
 * measures column widths and row heights, places each row by its starting column, and passes the
 * shared arrays to each row through setStackLayout. The other members map carets and selections
 * onto rows, serialize the box as an mstack or msgroup tag, and forward alignment changes to a
 * LongDivBox parent.
 */
using System;

using com.belrabex.util.type;

namespace com.belrabex.editor.formula.box {
	public class StackBox : SelectableBox {
		
        /// <summary>
        /// Holds TYPE_MSTACK or TYPE_MSGROUP; onSerialize exchanges the alignment attributes only
        /// for TYPE_MSTACK.
        /// </summary>
        public int type;
        public String charAlign;
        public String charSpacing;
        public String stackalign;
        public int numberOfColumns;
        public int numberOfRows;
        /// <summary>
        /// The widest row among rows that have no line; calcLayout uses it to decide which
        /// trimmable lines stretch to the full width.
        /// </summary>
        public int numberOfColumnsWithoutLines;
        /// <summary>
        /// The smallest row count that trimChildren enforces by padding with empty rows.
        /// </summary>
        public int minRows;
		
		public StackBox() {
			type = TYPE_MSTACK;
			
			charAlign = Styles.RIGHT;
			charSpacing = Styles.MEDIUM;
			stackalign = Styles.DECIMAL_POINT;
			
			numberOfColumns = 0;
			numberOfRows = 0;
			numberOfColumnsWithoutLines = 0;
			minRows = 1;
		}
		
		/// <summary>
		/// Builds a stack of empty MSROW rows: one row, plus one more for each of onBegin and onEnd
		/// that is false, so (false, false) gives three rows.
		/// </summary>
		public static StackBox newRowInstance(bool onBegin, bool onEnd) {
			StackBox stack = new StackBox();
			int initialLength = 0;
			int finalLength = 1;
			if (!onBegin) {
				finalLength++;
			}
			if (!onEnd) {
				finalLength++;
			}
			while (initialLength < finalLength) {
				TokensBox tokensBox = new TokensBox();
				tokensBox.type = TokensBox.MSROW;
				stack.appendBox(tokensBox);
				initialLength++;
			}
			return stack;
		}
        /**
         * Calculate variables numberOfColumns, numberOfRows, numberOfColumnsWithoutLines and length of msline
         */
        public void calcLayout() {
            int i = 0;
            int length = this.getCount();
            this.numberOfRows = length;
            this.numberOfColumns = 1;
            this.numberOfColumnsWithoutLines = 1;
            // The column count is the maximum over all rows, starting from 1. A line of length 0
            // reports the running maximum, so it never widens the stack by itself.
            while (i < length) {
                AbstractBox child = this.getChild(i);
                int numChildColumns = StackBox.getColumnCount(child, this.numberOfColumns);
                this.numberOfColumns = IntegerTools.max(this.numberOfColumns, numChildColumns);
                if (!((TokensBox)child).containsMSLine()) {
                    this.numberOfColumnsWithoutLines = IntegerTools.max(this.numberOfColumnsWithoutLines, numChildColumns);
                }
                i++;
            }
            i = 0;
            while (i < length) {
                TokensBox tokensChild = (TokensBox)this.getChild(i);
                // A trimmable line that starts at column 0 and is exactly as long as the widest
                // row without a line gets length 0. getColumnCount reads length 0 as spanning
                // every column, so the line follows the stack's width.
                if (tokensChild.trimeable && tokensChild.containsMSLine() && tokensChild.getMSLineLength() == this.numberOfColumnsWithoutLines && tokensChild.getMSLinePosition() == 0) {
                    tokensChild.setMSLineLength(0);
                }
                tokensChild.numberOfColumns = getColumnCount(tokensChild, this.numberOfColumns);
                i++;
            }
        }
		public override void onCalc(GraphicsContext gc) {
			// Sets the gap added between adjacent columns: named spacings map to fixed values, and
			// any other value is converted by Styles.sizeToReal.
			int separationWidth = 0;
            if (Styles.LOOSE.Equals(charSpacing)) {
                separationWidth = 6;
            } else if (Styles.MEDIUM.Equals(charSpacing)) {
                separationWidth = 3;
            } else if (Styles.TIGHT.Equals(charSpacing)) {
                separationWidth = 0;
            } else {
                separationWidth = Styles.sizeToReal(gc, charSpacing, 0);
            }
			this.height = 0;
			this.width = 0;
			int[] rowHeights = new int[this.numberOfRows];
			int[] columnWidths = new int[this.numberOfColumns];
            int rowCount, columnCount;
            int childrenCount = this.getCount();
			// A value of -1 marks a column that no row has measured; such columns later get the
			// width of the digit 0.
			for (rowCount = 0; rowCount < this.numberOfColumns; rowCount++) {
				columnWidths[rowCount] = -1;
			}
			for (rowCount = 0; rowCount < this.numberOfRows; rowCount++) {
				rowHeights[rowCount] = 0;
			}
			for (rowCount = 0; rowCount < childrenCount; rowCount++) {
				TokensBox child = (TokensBox)this.getChild(rowCount);
				rowHeights[rowCount] += child.height;
				if (child.type == TokensBox.MSROW) {
					int tempColumnCount;
                    // Finds the row's first column. Left-aligned stacks start at the line position
                    // or at column 0, and every other alignment right-aligns: with 5 columns, a
                    // row of 3 digits starts at column 2 and fills columns 2 to 4.
                    if (Styles.LEFT.Equals(this.stackalign)) {
                        if (child.containsMSLine() && child.getMSLineLength() != 0) {
                            tempColumnCount = child.getMSLinePosition();
                        } else {
                            tempColumnCount = 0;
                        }
                    } else {
                        if (child.containsMSLine() && child.getMSLineLength() != 0) {
                            tempColumnCount = this.numberOfColumns - child.getMSLineLength() - child.getMSLinePosition();
                        } else {
                            tempColumnCount = this.numberOfColumns - StackBox.getColumnCount(child, this.numberOfColumns);
                        }
                    }

                    int childCount = child.getCount();
                    // An empty row still reserves its own width in its start column.
                    if (childCount == 0) {
                        columnWidths[tempColumnCount] = IntegerTools.max(columnWidths[tempColumnCount], child.width);
                    } else {
                        bool treatEmptySpace = false;
                        for (columnCount = 0; columnCount < childCount; columnCount++) {
                            AbstractBox grandchild = child.getChild(columnCount);
                            if (grandchild.isTextBox()) {
                                TextBox grandchildTextBox = (TextBox)grandchild;
                                // Each digit of a number gets its own column and is measured one
                                // character at a time.
                                if (grandchildTextBox.type == TextBox.TEXT_MN) {
                                    for (int i = 0; i < grandchildTextBox.getTextLength(); i++) {
                                        String text = grandchildTextBox.getText().Substring(i, 1);

                                        int width = gc.getWidth(text);
                                        columnWidths[tempColumnCount] = IntegerTools.max(columnWidths[tempColumnCount], width);
                                        ++tempColumnCount;
                                    }
                                } else {
                                    // For a line row, the row height becomes the line's height
                                    // instead of the accumulated value. The flag later stretches
                                    // every cell of the row to that height.
                                    if (grandchildTextBox.type == TextBox.TEXT_MSLINE) {
                                        rowHeights[rowCount] = grandchild.height;
                                        treatEmptySpace = true;
                                    } else {
                                        if (grandchildTextBox.isSpace()) {
                                            ++tempColumnCount;
                                        } else {
                                            columnWidths[tempColumnCount] = IntegerTools.max(columnWidths[tempColumnCount], grandchild.width);
                                            ++tempColumnCount;
                                        }
                                    }
                                }
                            } else {
                                columnWidths[tempColumnCount] = IntegerTools.max(columnWidths[tempColumnCount], grandchild.width);
                                ++tempColumnCount;
                            }
                        }
                        if (treatEmptySpace) {
                            child.height = rowHeights[rowCount];
                            for (columnCount = 0; columnCount < childCount; columnCount++) {
                                AbstractBox grandchild = child.getChild(columnCount);
                                grandchild.y = 0;
                                grandchild.height = rowHeights[rowCount];
                            }
                        }
                    }
				} else if (child.type == TokensBox.MSCARRIES && rowCount < childrenCount - 1 && !((TokensBox)this.getChild(rowCount + 1)).containsMSLine()) {
                    int[] carryPosition = TokensBox.getCarryPosition(child.location);
                    double displacement = carryPosition[0] == 1 ? TokensBox.VERTICAL_CARRY_DISPLACEMENT : TokensBox.DIAGONAL_VERTICAL_CARRY_DISPLACEMENT;
                    bool isNextRow = false;
                    if (carryPosition[1] == 0) {
						rowHeights[rowCount] = (int)(rowHeights[rowCount] * displacement);
					} else if (carryPosition[1] == 1) {
						isNextRow = true;
					} else {
						isNextRow = true;
                        int extra_height = (int)(rowHeights[rowCount] * displacement);
                        rowHeights[rowCount + 1] += extra_height;
                        ((TokensBox)this.getChild(rowCount + 1)).verticalDisplacement = extra_height;
					}
					if (isNextRow) {
						if (rowCount == 0 || ((TokensBox)this.getChild(rowCount - 1)).type != TokensBox.MSCARRIES) {
							rowHeights[rowCount] = 0;
						}
					}
				}
				this.height += rowHeights[rowCount];
			}
			this.baseline = (int) Math.Round(this.height / 2.0);
			for (rowCount = 0; rowCount < this.numberOfColumns; rowCount++) {
				if (columnWidths[rowCount] == -1) {
					columnWidths[rowCount] = gc.getWidth("0");
				}
				this.width += columnWidths[rowCount];
			}
			// Example: column widths 7, 9 and 7 with medium spacing 3 give 23 + 3 * 2 = 29.
			this.width += separationWidth * (this.numberOfColumns - 1);
			rowCount = 0;
			int accumulatedHeight = 0;
			while (rowCount < childrenCount) {
				TokensBox child = (TokensBox)getChild(rowCount);
				child.y = accumulatedHeight;
				accumulatedHeight += rowHeights[rowCount];
				rowCount++;
			}

			// Column displacements
			for (rowCount = childrenCount - 1; rowCount >= 0; --rowCount) {
				TokensBox child = (TokensBox)getChild(rowCount);
				child.x = 0;
				int childColumnWidth;
				if (Styles.LEFT.Equals(this.stackalign)) {
					if (child.containsMSLine() && child.getMSLineLength() != 0) {
						childColumnWidth = child.getMSLinePosition();
					} else {
						childColumnWidth = 0;
					}
				} else {
					if (child.containsMSLine() && child.getMSLineLength() != 0) {
						childColumnWidth = this.numberOfColumns - child.getMSLineLength() - child.getMSLinePosition();
					} else {
						childColumnWidth = this.numberOfColumns - StackBox.getColumnCount(child, this.numberOfColumns);
					}
				}
				// The start column is recomputed as in the measuring pass, and x adds each earlier
				// column plus its gap: with start column 2, widths 7 and 9 and spacing 3, x is 22.
				for (columnCount = 0; columnCount < childColumnWidth; columnCount++) {
					child.x += columnWidths[columnCount] + separationWidth;
				}
				// Each row receives the shared row heights and column widths together with its own
				// index and start column, so it can place its cells.
				child.setStackLayout(rowHeights, columnWidths, rowCount, childColumnWidth, charAlign, separationWidth, stackalign);
				child.markDependency(child, this);
			}
		}
		
		/// <summary>
		/// Returns the columns a row needs. Carries rows count their cells, with a minimum of 1. A
		/// line of length 0 takes currentTotalColumns; any other line ends at position plus length.
		/// A plain row counts every character of numeric text and 1 for each other child, so the
		/// number 12 followed by one operator gives 3, and an empty row gives 1.
		/// </summary>
		public static int getColumnCount(AbstractBox child, int currentTotalColumns) {
			TokensBox childTokens = (TokensBox)child;
			if (childTokens.type == TokensBox.MSCARRIES) {
				return Math.Max(child.getCount(), 1);
			} else {
				if (childTokens.containsMSLine()) 
					if (childTokens.getMSLineLength() == 0) 
						return currentTotalColumns;
					else 
						return childTokens.getMSLinePosition() + childTokens.getMSLineLength();
				else {
					int textLength = 0;
					int currentChild = 0;
					int childCount = child.getCount();
					while (currentChild < childCount) {
						AbstractBox tempBox;
						tempBox = child.getChild(currentChild);
						if (tempBox.isTextBox()) {
							TextBox tempBoxText = (TextBox)tempBox;
							if (tempBoxText.type == TextBox.TEXT_MN) {
								textLength += tempBoxText.getTextLength();
							} else {
								textLength += 1;
							}
						} else {
							textLength += 1;
						}
						currentChild++;
					}
					if (textLength == 0) {
						return 1;
					} else {
						return textLength;
					}
				}
			}
		}
		
		public override void onSerialize(Serializer s) {
		    s.beginTagQFirst();
		    type = s.beginTagQ(this, "mstack", type, TYPE_MSTACK);
		    type = s.beginTagQ(this, "msgroup", type, TYPE_MSGROUP);
			s.beginTagQLast(this);
		    
			// When reading, the tag name picks the type. Only mstack exchanges the alignment
			// attributes, and a decimal point stackalign is replaced by right, which onCalc treats
			// like any alignment other than left.
			type = s.exchangeInteger("#type", type, TYPE_MSTACK);
			if (type == TYPE_MSTACK) {
				charAlign = s.exchangeString("charalign", charAlign, Styles.RIGHT);
				charSpacing = s.exchangeString("charspacing", charSpacing, Styles.MEDIUM);
				stackalign = s.exchangeString("stackalign", stackalign, Styles.DECIMAL_POINT);
				if (stackalign.Equals(Styles.DECIMAL_POINT)) {
					stackalign = Styles.RIGHT;
				}
			}
			s.serializeChildren(this);
		    s.endTagQ();
		}
		public override void trimChildren() {
			// Pads the stack to minRows, wraps any child that is not a TokensBox in a new MSROW,
			// and sets every row that is not a carries row to MSROW, so the casts in calcLayout
			// and onCalc hold. The padding rows are converted too, because length is read after
			// padding.
			while (getCount() < minRows) {
				appendBox(new TokensBox());
			}
			int length = getCount();
			int i = 0;
			while (i < length) {
				AbstractBox box = getChild(i);
				if (!box.isTokensBox()) {
					com.belrabex.std.Array<AbstractBox> s = delete(i, 1);
					TokensBox tokensBox = new TokensBox();
					tokensBox.type = TokensBox.MSROW;
					tokensBox.insertBox(0, s[0]);
					insertBox(i, tokensBox);
				} else {
					TokensBox tokensBox = (TokensBox)box;
					if (!(tokensBox.type == TokensBox.MSCARRIES)) {
						tokensBox.type = TokensBox.MSROW;
					}
				}
				++i;
			}
			calcLayout();
		}
		public override AbstractBox cloneBox() {
			StackBox box = new StackBox();
			onCloneBox(box);
			box.type = type;
			return box;
		}
		public override AbstractBox getChildMaxDimensionBox(int dimension, int position) {
			if (dimension == AbstractBox.WIDTH) {
				return this;
			} else {
				return base.getChildMaxDimensionBox(dimension, position);
			}
		}

		/// <summary>
		/// A stack of n rows has n + 1 caret positions: one before each row and one after the last.
		/// </summary>
		public override int getLocalPositions() {
			return getCount() + 1;
		}
		public override int getLocalPositionsBefore(int n) {
			return n + 1;
		}
		public override AbstractSelection getSelection(int x0, int x1, AbstractSelection left, AbstractSelection right) {
			return StackSelection.newStackSelection0(this, x0, x1, left, right);
		}
		public AbstractSelection getSelectionWithoutImprovements(int x0, int x1, AbstractSelection left, AbstractSelection right) {
			return StackSelection.newStackSelection1(this, x0, x1, left, right);
		}
		public override com.belrabex.std.Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse) {
			com.belrabex.std.Array<Rectangle> result = new com.belrabex.std.Array<Rectangle>();
			// With a single position, the caret is a 1-pixel line at the horizontal middle,
			// starting at y 2 and 3 shorter than the box: width 20 gives x = 10 - 1 = 9.
			if (x0 == x1 && x0 == 0 && allPositions == 1) {
				int ww = (int) Math.Ceiling(width / 2.0) - 1;
				result.push(Rectangle.newRectangle0(ww, 2, 1, height - 3));
				return result;
			}
			int wx;
			int wy;
			int ww2;
			int wh;
			bool rtlFlag = styles.isFlag(com.belrabex.util.graphics.BoxStyle.RTL_FLAG);
			// A caret at 0 sits on the first row's leading edge; any other caret sits on the
			// trailing edge of row x0 - 1. The edges swap for right-to-left styles.
			if (x0 == x1) {
				if (x0 == 0 && x0 < getCount()) {
					AbstractBox child = getChild(x0);
					wx = child.x;
					if (rtlFlag) {
						wx += child.width;
					}
					wy = child.y;
					wh = child.height;
				} else {
					AbstractBox child = getChild(x0 - 1);
					if (rtlFlag) {
						wx = child.x;
					} else {
						wx = child.x + child.width;
					}
					wy = child.y;
					wh = child.height;
				}
				result.push(Rectangle.newRectangle0(wx, wy, 1, wh));
				return result;
			} else {
				// A range gives one full-width band per row, from x0 up to but not including x1. A
				// non-empty carries row is narrowed vertically to the span of its cells.
				for (int pos = x0; pos < x1; ++pos) {
					wx = 0;
					ww2 = width;
					TokensBox child = (TokensBox)getChild(pos);
					if (child.type == TokensBox.MSCARRIES && child.getCount() > 0) {
						int minHeight = -1;
						int maxHeight = -1;
						int i = 0;
						int length = child.getCount();
						while (i < length) {
							AbstractBox box = child.getChild(i);
							if (i == 0) {
								minHeight = box.y;
								maxHeight = box.y + box.height;
							} else {
								if (box.y < minHeight) {
									minHeight = box.y;
								}
								if (box.y + box.height > maxHeight) {
									maxHeight = box.y + box.height;
								}
							}
							++i;
						}
						wy = child.y + minHeight;
						wh = maxHeight - minHeight;
					} else {
						wy = child.y;
						wh = child.height;
					}
					result.push(Rectangle.newRectangle0(wx, wy, ww2, wh));
				}
				return result;
			}
		}
		
		/// <summary>
		/// Finds the box at position c under top, then climbs parent links to the nearest enclosing
		/// StackBox; returns null if there is none.
		/// </summary>
		public static StackBox findStack(AbstractBox top, int c) {
			BoxPosition pos = BoxUtils.findBoxPosition(top, c);
			AbstractBox box = pos.b;
			int childpos = 0;
			while (box != null) {
				if (box is StackBox) {
					return (StackBox) box;
				}
				childpos = box.childPos;
				box = box.getParent();
			}
			return null;
		}
        
        public void setCharAlign(String charAlign) {
			// An msgroup inside a LongDivBox also passes the value to that parent before storing
			// it here; invalidateCalc then forces a new layout.
			if (type == TYPE_MSGROUP && parent is LongDivBox) {
				((LongDivBox) parent).setCharAlign(charAlign);
			}
			this.charAlign = charAlign;
			this.invalidateCalc();
		}

		public void setStackAlign(String align) {
			if (type == TYPE_MSGROUP && parent is LongDivBox) {
				((LongDivBox) parent).setStackAlign(align);
			}
			this.stackalign = align;
			this.invalidateCalc();
		}

		public void setCharSpacing(String charSpacing) {
			if (type == TYPE_MSGROUP && parent is LongDivBox) {
				((LongDivBox) parent).setCharSpacing(charSpacing);
			}
			this.charSpacing = charSpacing;
			this.invalidateCalc();
		}
		
		public void setMinRows(int minRows) {
			// Takes effect only at the next trimChildren, because nothing here invalidates the
			// layout.
			this.minRows = minRows;
		}

		public static readonly int TYPE_MSTACK = 0;
		public static readonly int TYPE_MSGROUP = 1;
	}
}
