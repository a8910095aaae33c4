/*
 * Lays out and edits a MathML table whose cells are its children in row order, each a tokens box.
 * The editing methods change the cell children and keep the per-row and per-column attribute lists
 * in step through spliceEntries; they hold noTrim during bulk changes and call updatePositions
 * afterwards. The row count files is derived from the child count in trimChildren. onCalc measures
 * the cells into rowY, rowH, colX and colW, which onPaint and getSelectionRectangles read
 * afterwards. onSerialize exchanges the attributes in every mode and the mtr and mtd children in
 * read and write modes.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.css;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Layout for mtable. The cells are the children, row by row: cell (r, c) is child
	/// r * columnes + c, a tokens box holding the content of the mtd. Row and column attributes
	/// are lists whose last entry repeats, as in MathML; decimal and relation column alignments
	/// and partial frames go to wrs: attributes.
	///
	/// The local positions sit before each cell and after the last one. A selection from x0 to
	/// x1 covers the rectangle from cell x0 to cell x1 - 1; selectRow and selectColumn build such
	/// rectangles with mode 1 (rows) and mode 2 (columns). An empty selection marks the row
	/// x0 / columnes in mode 1 and the column x0 in mode 2.
	/// </summary>
	public class MatrixBox : SelectableBox
	{
		/// <summary>
		/// Bits of frame; SIDES index i names bit 1 &lt;&lt; i, so ALL is all four sides.
		/// </summary>
		public const int TOP = 1;
		public const int BOTTOM = 2;
		public const int LEFT = 4;
		public const int RIGHT = 8;
		public const int ALL = 15;
		private static readonly string[] SIDES = new string[] {"top", "bottom", "left", "right"};

		/// <summary>
		/// files is the row count and columnes the column count; cell (r, c) is child r * columnes
		/// + c.
		/// </summary>
		public int files;
		public int columnes;
		/// <summary>
		/// Attribute lists: null means every entry takes its default, and getEntry repeats the last
		/// entry past the end.
		/// </summary>
		private Array<string> rowAlignment;
		private Array<string> columnAlignment;
		private Array<string> rowSpacing;
		private Array<string> columnSpacing;
		private Array<string> rowLines;
		private Array<string> columnLines;
		private Array<string> decimalSeparators;
		/// <summary>
		/// Bitmask of TOP, BOTTOM, LEFT and RIGHT; any set bit also adds padding in onCalc.
		/// </summary>
		private int frame;
		/// <summary>
		/// Type used for new lines and for the frame, which has no list of its own.
		/// </summary>
		private string lineType;
		private string lineColor;
		private bool equalRows;
		private bool equalColumns;
		/// <summary>
		/// Set by onCalc and null before it; getSelectionRectangles checks rowY for that case.
		/// </summary>
		private int[] rowY;
		private int[] rowH;
		private int[] colX;
		private int[] colW;

		public MatrixBox()
		{
			files = 0;
			columnes = 0;
			frame = 0;
			lineType = "solid";
			lineColor = null;
		}

		/// <summary>
		/// No bounds check: with 3 columns, cell (1, 2) is child 5.
		/// </summary>
		public AbstractBox getCell(int r, int c)
		{
			return getChild(r * columnes + c);
		}

		/// <summary>
		/// Returns {matrix, row, column} for the innermost matrix around the caret, or null.
		/// </summary>
		public static object[] findMatrix(AbstractBox root, int caret)
		{
			// Climbing out, cell becomes the child index of the box just left, so at the matrix it
			// is the cell holding the caret; with 3 columns, cell 4 gives row 1, column 1.
			BoxPosition pos = BoxUtils.findBoxPosition(root, caret);
			if (pos == null) return null;
			AbstractBox b = pos.b;
			int cell = pos.x;
			while (b != null && !(b is MatrixBox))
			{
				cell = b.childPos;
				b = b.getParent();
			}
			if (b == null || b.getCount() == 0) return null;
			MatrixBox m = (MatrixBox) b;
			// A caret directly in the matrix can be at the position after the last cell, which
			// equals getCount, so it is clamped to the last cell.
			cell = Math.Min(cell, m.getCount() - 1);
			return new object[] {m, cell / m.columnes, cell % m.columnes};
		}

		/// <summary>An empty matrix of rows x cols cells.</summary>
		public AbstractBox newBox(int rows, int cols, FormulaModel fm)
		{
			// Only columnes is set on the new matrix; files stays 0 here until trimChildren
			// derives it.
			MatrixBox m = new MatrixBox();
			m.columnes = cols;
			for (int i = 0; i < rows * cols; i++) m.appendBox(new TokensBox());
			return m;
		}

		public AbstractSelection selectRow(int r, int n)
		{
			// With 3 columns, r = 1 and n = 1 give 3..6, whose rectangle is cells 3 to 5, the
			// whole of row 1.
			return MatrixSelection.newMatrixSelection0(this, r * columnes, (r + n) * columnes, 1, null, null);
		}

		public AbstractSelection selectColumn(int c, int n)
		{
			// The end is the position after the cell of column c + n - 1 in the last row; with 2
			// rows of 3, c = 1 and n = 1 give 1..5, column 1 of both rows. n = 0 gives the empty
			// selection that marks column c.
			return MatrixSelection.newMatrixSelection0(this, c, n == 0 ? c : (files - 1) * columnes + c + n, 2, null, null);
		}

		/// <summary>{first row, first column, end row, end column} of the selection x0..x1.</summary>
		private int[] rectangle(int x0, int x1)
		{
			// Cells x0 and x1 - 1 are opposite corners, in either order; with 3 columns, 2..4 uses
			// cells (0, 2) and (1, 0) and gives rows 0..2 and columns 0..3, ends exclusive.
			int a = x0, b = x1 - 1;
			return new int[] {Math.Min(a / columnes, b / columnes), Math.Min(a % columnes, b % columnes), Math.Max(a / columnes, b / columnes) + 1, Math.Max(a % columnes, b % columnes) + 1};
		}

		public void deleteRow(int r, int n)
		{
			// A row is columnes consecutive children, so one delete removes the rows and columnes
			// stays as it is.
			delete(r * columnes, n * columnes);
			rowAlignment = spliceEntries(rowAlignment, r, n, false);
			rowSpacing = spliceEntries(rowSpacing, r, n, false);
			rowLines = spliceEntries(rowLines, r, n, false);
		}

		public void deleteColumn(int c, int n)
		{
			noTrim = true;
			// Rows go from last to first so that the index r * columnes + c, computed with the old
			// width, still points at the right cells of the rows not yet shortened.
			for (int r = files - 1; r >= 0; r--) delete(r * columnes + c, n);
			// Reduced only after every row is shortened, since the loop relies on the old width.
			columnes -= n;
			noTrim = false;
			updatePositions();
			columnAlignment = spliceEntries(columnAlignment, c, n, false);
			columnSpacing = spliceEntries(columnSpacing, c, n, false);
			columnLines = spliceEntries(columnLines, c, n, false);
			decimalSeparators = spliceEntries(decimalSeparators, c, n, false);
		}

		/// <summary>
		/// Rows and columns are deleted in modes 1 and 2 (never all of them), and other selections
		/// empty their cells. Returns -1 when nothing changes, -2 / -3 after deleting rows /
		/// columns, and otherwise the end of the selection.
		/// </summary>
		public int deleteFromPositions(int x0, int x1, int mode, bool beforeInsert)
		{
			if (x1 <= x0) return -1;
			int[] q = rectangle(x0, x1);
			if (mode == 1)
			{
				// Deleting every row is refused with -1, so this path never leaves the table
				// without rows; the column case below does the same.
				if (q[2] - q[0] >= files) return -1;
				deleteRow(q[0], q[2] - q[0]);
				return -2;
			}
			if (mode == 2)
			{
				if (q[3] - q[1] >= columnes) return -1;
				deleteColumn(q[1], q[3] - q[1]);
				return -3;
			}
			// Other modes keep the shape and put a fresh empty cell in each selected place.
			for (int r = q[0]; r < q[2]; r++)
			{
				for (int c = q[1]; c < q[3]; c++) replace(r * columnes + c, new TokensBox());
			}
			return x1;
		}

		/// <summary>
		/// Inserts the rows (mode 1) or columns (mode 2) of m at the selection, or else writes its
		/// cells over the selected cells. Returns the end of the selection of the new cells.
		/// </summary>
		public int insertSubmatrix(int x0, int x1, int mode, MatrixBox m)
		{
			noTrim = true;
			int end;
			if (mode == 1)
			{
				// Mode 1: m's rows go in before row r; cells past this table's width are dropped
				// and missing ones are empty, so inserting a 1x2 matrix into 3 columns adds
				// m(0,0), m(0,1) and an empty cell.
				int r = x0 / columnes;
				for (int i = 0; i < m.files; i++)
				{
					for (int c = 0; c < columnes; c++) insertBox((r + i) * columnes + c, c < m.columnes ? m.getCell(i, c) : new TokensBox());
				}
				// With insert set, the new rows copy the attributes of row r.
				rowAlignment = spliceEntries(rowAlignment, r, m.files, true);
				rowSpacing = spliceEntries(rowSpacing, r, m.files, true);
				rowLines = spliceEntries(rowLines, r, m.files, true);
				end = (r + m.files) * columnes;
			}
			else if (mode == 2)
			{
				// A non-empty selection gives its column from x0; an empty selection in mode 2
				// already holds the column number.
				int c = x1 > x0 ? x0 % columnes : x0;
				// Rows above r are already widened, so indices use the new width: adding one
				// column at 1 to a 2x2 table inserts at 1 in row 0 and 4 in row 1.
				int cols = columnes + m.columnes;
				for (int r = 0; r < files; r++)
				{
					// Rows of m past this table's height are dropped, and rows past m's height get
					// empty cells.
					for (int j = 0; j < m.columnes; j++) insertBox(r * cols + c + j, r < m.files ? m.getCell(r, j) : new TokensBox());
				}
				columnes = cols;
				columnAlignment = spliceEntries(columnAlignment, c, m.columnes, true);
				columnSpacing = spliceEntries(columnSpacing, c, m.columnes, true);
				columnLines = spliceEntries(columnLines, c, m.columnes, true);
				decimalSeparators = spliceEntries(decimalSeparators, c, m.columnes, true);
				// Same form as the end built by selectColumn, so the new columns can be selected.
				end = (files - 1) * columnes + c + m.columnes;
			}
			else
			{
				// Only the cells of the selection are written, so that undo can restore them.
				int[] q = rectangle(x0, Math.Max(x1, x0 + 1));
				// Stays x0 if no cell is written.
				end = x0;
				// An empty selection was widened to its one cell at x0, so only m(0,0) is written;
				// otherwise writing stops at the smaller of the selection and m.
				for (int r = q[0]; r < q[2] && r - q[0] < m.files; r++)
				{
					for (int c = q[1]; c < q[3] && c - q[1] < m.columnes; c++)
					{
						end = r * columnes + c;
						// end moves to the position after the cell just written.
						replace(end++, m.getCell(r - q[0], c - q[1]));
					}
				}
			}
			noTrim = false;
			updatePositions();
			return end;
		}

		public AbstractBox getSelectionBox(int x0, int x1, DefaultStylesProvider dsp)
		{
			// An empty selection yields a matrix with no cells and 0 columns; otherwise the
			// rectangle's cells are cloned in row order.
			MatrixBox m = new MatrixBox();
			if (x1 > x0)
			{
				int[] q = rectangle(x0, x1);
				m.columnes = q[3] - q[1];
				for (int r = q[0]; r < q[2]; r++)
				{
					for (int c = q[1]; c < q[3]; c++) m.appendBox(getCell(r, c).cloneBox());
				}
			}
			BoxUtils.copyStyles(this, m);
			return m;
		}

		public void addBorder(int side)
		{
			// Sides accumulate; removeBorder clears all of them at once.
			frame |= side;
			invalidateCalc();
		}

		public void removeBorder()
		{
			frame = 0;
			invalidateCalc();
		}

		/// <summary>Below the last row the line is the bottom side of the frame.</summary>
		public void addLineBelow(int r)
		{
			// Earlier rows are spelled out with "none" so they do not pick up the line.
			if (r >= files - 1) addBorder(BOTTOM);
			else rowLines = setEntry(rowLines, r, lineType, "none");
		}

		public void removeLineBelow(int r)
		{
			// Only the bottom bit is cleared; other sides of the frame stay.
			if (r >= files - 1) frame &= ~BOTTOM;
			else rowLines = setEntry(rowLines, r, "none", "none");
		}

		public void addLineRight(int c)
		{
			if (c >= columnes - 1) addBorder(RIGHT);
			else columnLines = setEntry(columnLines, c, lineType, "none");
		}

		public void removeLineRight(int c)
		{
			if (c >= columnes - 1) frame &= ~RIGHT;
			else columnLines = setEntry(columnLines, c, "none", "none");
		}

		/// <summary>The type of the new lines and of every line already drawn.</summary>
		public void setLineType(string type)
		{
			lineType = type;
			// Every drawn line is rewritten, so all lines share one type; the frame reads lineType
			// directly.
			for (int i = 0; rowLines != null && i < rowLines.Length; i++) if (!"none".Equals(rowLines[i])) rowLines[i] = type;
			for (int i = 0; columnLines != null && i < columnLines.Length; i++) if (!"none".Equals(columnLines[i])) columnLines[i] = type;
		}

		public void setLineColor(string css)
		{
			lineColor = css;
		}

		public void columnAlign(int c, string align)
		{
			// The default fills any entries before c that the list did not have.
			columnAlignment = setEntry(columnAlignment, c, align, Styles.CENTER);
			invalidateCalc();
		}

		public void rowAlign(int r, string align)
		{
			rowAlignment = setEntry(rowAlignment, r, align, Styles.BASELINE);
			invalidateCalc();
		}

		public void toggleEqualColumns()
		{
			equalColumns = !equalColumns;
			invalidateCalc();
		}

		public void toggleEqualRows()
		{
			equalRows = !equalRows;
			invalidateCalc();
		}

		public void setColumnSpacing(int c, string spacing)
		{
			// Defaults match those onCalc uses for a missing entry.
			columnSpacing = setEntry(columnSpacing, c, spacing, "0.8em");
			invalidateCalc();
		}

		public void setRowSpacing(int r, string spacing)
		{
			rowSpacing = setEntry(rowSpacing, r, spacing, "1.0ex");
			invalidateCalc();
		}

		public void setColumnDecimalAlign(int c, string symbol)
		{
			// alignPoint maps "dot" to "." and "comma" to ","; any other value is searched for
			// literally.
			decimalSeparators = setEntry(decimalSeparators, c, symbol, "dot");
			invalidateCalc();
		}

		public override void onCalc(GraphicsContext gc)
		{
			// An empty table takes the size of an "x".
			if (getCount() == 0)
			{
				width = gc.getWidth("x");
				height = gc.getHeight("x");
				baseline = gc.getBaseline("x");
				return;
			}
			rowY = new int[files];
			rowH = new int[files];
			colX = new int[columnes];
			colW = new int[columnes];
			int[] ascent = new int[files];
			int[] descent = new int[files];
			int[] left = new int[columnes];
			int[] right = new int[columnes];
			int[] point = new int[getCount()];
			for (int r = 0; r < files; r++)
			{
				// Baselined rows collect ascent and descent so their cells share one baseline; the
				// row is then at least ascent + descent tall, which may exceed its tallest cell.
				bool baselined = isBaselined(r);
				for (int c = 0; c < columnes; c++)
				{
					AbstractBox cell = getCell(r, c);
					if (baselined)
					{
						ascent[r] = Math.Max(ascent[r], cell.baseline);
						descent[r] = Math.Max(descent[r], cell.height - cell.baseline);
					}
					rowH[r] = Math.Max(rowH[r], Math.Max(cell.height, ascent[r] + descent[r]));
					string align = getEntry(columnAlignment, c, Styles.CENTER);
					// Decimal and relation columns collect the widest extent on each side of the
					// align point; points 10 in a 30-wide cell and 20 in a 25-wide one give left
					// 20, right 20 and a column at least 40 wide.
					if (Styles.DECIMAL.Equals(align) || Styles.RELATION.Equals(align))
					{
						int p = point[r * columnes + c] = alignPoint(cell, align, getEntry(decimalSeparators, c, "dot"));
						left[c] = Math.Max(left[c], p);
						right[c] = Math.Max(right[c], cell.width - p);
					}
					colW[c] = Math.Max(colW[c], Math.Max(cell.width, left[c] + right[c]));
				}
			}
			int maxH = 0, maxW = 0;
			for (int r = 0; r < files; r++) maxH = Math.Max(maxH, rowH[r]);
			for (int c = 0; c < columnes; c++) maxW = Math.Max(maxW, colW[c]);
			// Padding surrounds the cells only when some frame side is set, and it takes the place
			// of spacing after the last column or row.
			int hPad = frame != 0 ? gc.getLength(0.4) : 0;
			int vPad = frame != 0 ? gc.getLength(0.25) : 0;
			int x = hPad;
			for (int c = 0; c < columnes; c++)
			{
				// maxW was taken before this loop, so every column gets the widest natural width.
				if (equalColumns) colW[c] = maxW;
				colX[c] = x;
				x += colW[c] + (c < columnes - 1 ? getSpacing(gc, columnSpacing, c, "0.8em") : hPad);
			}
			int y = vPad;
			for (int r = 0; r < files; r++)
			{
				if (equalRows) rowH[r] = maxH;
				rowY[r] = y;
				y += rowH[r] + (r < files - 1 ? getSpacing(gc, rowSpacing, r, "1.0ex") : vPad);
			}
			// x and y already include the trailing padding.
			width = x;
			height = y;
			for (int r = 0; r < files; r++)
			{
				string valign = getEntry(rowAlignment, r, Styles.BASELINE);
				for (int c = 0; c < columnes; c++)
				{
					AbstractBox cell = getCell(r, c);
					string align = getEntry(columnAlignment, c, Styles.CENTER);
					// For decimal alignment the aligned block of width left + right is centred in
					// the column; colW 40, left 20, right 20 and a point at 10 put the cell at
					// colX + 10.
					if (Styles.LEFT.Equals(align)) cell.x = colX[c];
					else if (Styles.RIGHT.Equals(align)) cell.x = colX[c] + colW[c] - cell.width;
					else if (Styles.DECIMAL.Equals(align) || Styles.RELATION.Equals(align)) cell.x = colX[c] + (colW[c] - left[c] - right[c]) / 2 + left[c] - point[r * columnes + c];
					else cell.x = colX[c] + (colW[c] - cell.width) / 2;
					// The last branch covers the baselined values: the ascent + descent block is
					// centred in the row and each cell's baseline lands at its ascent.
					if (Styles.TOP.Equals(valign)) cell.y = rowY[r];
					else if (Styles.BOTTOM.Equals(valign)) cell.y = rowY[r] + rowH[r] - cell.height;
					else if (Styles.CENTER.Equals(valign)) cell.y = rowY[r] + (rowH[r] - cell.height) / 2;
					else cell.y = rowY[r] + (rowH[r] - ascent[r] - descent[r]) / 2 + ascent[r] - cell.baseline;
				}
			}
			// The table is centred on the math axis.
			baseline = height / 2 + gc.getMiddle();
		}

		private bool isBaselined(int r)
		{
			// Axis and auto rows are measured the same way as baseline rows.
			string valign = getEntry(rowAlignment, r, Styles.BASELINE);
			return Styles.BASELINE.Equals(valign) || Styles.AXIS.Equals(valign) || Styles.AUTO.Equals(valign);
		}

		private static int getSpacing(GraphicsContext gc, Array<string> list, int i, string dflt)
		{
			// "default" stands for the built-in spacing given as dflt.
			string s = getEntry(list, i, dflt);
			return Styles.sizeToReal(gc, "default".Equals(s) ? dflt : s, 0);
		}

		/// <summary>
		/// The x where a cell is aligned: the decimal separator, or the end of the first number,
		/// or the first relation operator.
		/// </summary>
		private static int alignPoint(AbstractBox cell, string align, string separator)
		{
			// Only the first number in the cell is searched; the point is the width up to the
			// separator, or the number's right edge when there is no separator.
			string sep = "dot".Equals(separator) ? "." : "comma".Equals(separator) ? "," : separator;
			for (int i = 0; i < cell.getCount(); i++)
			{
				AbstractBox b = cell.getChild(i);
				if (Styles.RELATION.Equals(align))
				{
					if (BoxUtils.isRelationCharacter(b)) return b.x;
				}
				else if (b.isTextBox() && ((TextBox) b).type == TextBox.TEXT_MN)
				{
					int k = ((TextBox) b).getText().IndexOf(sep);
					return b.x + (k >= 0 ? ((TextBox) b).getWidth(k, false) : b.width);
				}
			}
			// Without a match a relation cell aligns on its centre and a decimal cell on its right
			// edge.
			return Styles.RELATION.Equals(align) ? cell.width / 2 : cell.width;
		}

		public override void onPaint(GraphicsContext gc)
		{
			// Reads the arrays from onCalc, so it needs a calculated box.
			if (getCount() == 0) return;
			int color = gc.getColor();
			// The previous colour is kept and restored at the end.
			if (lineColor != null) gc.setColor(CSSUtils.colorToInt(lineColor));
			for (int r = 0; r < files - 1; r++)
			{
				// Lines sit in the middle of the gap between rows: rowY 0, rowH 20 and the next
				// rowY 30 give y 25.
				drawLine(gc, true, 0, (rowY[r] + rowH[r] + rowY[r + 1]) / 2, width, getEntry(rowLines, r, "none"));
			}
			for (int c = 0; c < columnes - 1; c++)
			{
				drawLine(gc, false, (colX[c] + colW[c] + colX[c + 1]) / 2, 0, height, getEntry(columnLines, c, "none"));
			}
			int line = gc.getLineWidth();
			// Frame lines are inset by half the line width so they stay inside the box; a width of
			// 3 gives floor 1 and ceil 2.
			int floor = line / 2, ceil = line - line / 2;
			if ((frame & TOP) != 0) drawLine(gc, true, 0, floor, width, lineType);
			if ((frame & BOTTOM) != 0) drawLine(gc, true, 0, height - ceil, width, lineType);
			if ((frame & LEFT) != 0) drawLine(gc, false, floor, 0, height, lineType);
			if ((frame & RIGHT) != 0) drawLine(gc, false, width - ceil, 0, height, lineType);
			if (lineColor != null) gc.setColor(color);
		}

		/// <summary>A thick line is two solid lines side by side.</summary>
		private static void drawLine(GraphicsContext gc, bool horizontal, int x, int y, int length, string type)
		{
			// The second line of a thick line is shifted by one line width.
			if ("none".Equals(type)) return;
			bool thick = Styles.LINETYPE_THICK.Equals(type);
			for (int i = 0; i < (thick ? 2 : 1); i++)
			{
				int d = i * gc.getLineWidth();
				if (horizontal) gc.drawHorizontalLineWithType(0, x, y + d, length, thick ? "solid" : type);
				else gc.drawVerticalLineWithType(0, x + d, y, length, thick ? "solid" : type);
			}
		}

		public override int getLocalPositions()
		{
			return getCount() + 1;
		}

		public override int getLocalPositionsBefore(int n)
		{
			return n + 1;
		}

		public override AbstractSelection getSelection(int x0, int x1, AbstractSelection left, AbstractSelection right)
		{
			// Mode 0 is a plain cell selection; selectRow and selectColumn use 1 and 2.
			return MatrixSelection.newMatrixSelection0(this, x0, x1, 0, left, right);
		}

		public override Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse)
		{
			Array<Rectangle> result = new Array<Rectangle>();
			// An empty selection, or one before onCalc, becomes a caret 1 wide at the left edge of
			// cell x0, or at the right edge of the last cell for the position after it.
			if (x1 <= x0 || rowY == null)
			{
				AbstractBox cell = getChild(Math.Min(x0, getCount() - 1));
				if (cell == null) result.push(Rectangle.newRectangle0(0, 0, 1, height));
				else result.push(Rectangle.newRectangle0(x0 < getCount() ? cell.x : cell.x + cell.width, cell.y, 1, cell.height));
				return result;
			}
			int[] q = rectangle(x0, x1);
			int x = colX[q[1]];
			int w = colX[q[3] - 1] + colW[q[3] - 1] - x;
			// In right-to-left text the rectangle is mirrored across the table.
			if (styles.isFlag(BoxStyle.RTL_FLAG)) x = width - x - w;
			// Spans from the top of the first selected row to the bottom of the last.
			result.push(Rectangle.newRectangle0(x, rowY[q[0]], w, rowY[q[2] - 1] + rowH[q[2] - 1] - rowY[q[0]]));
			return result;
		}

		public override void trimChildren()
		{
			BoxUtils.ensureTokensBox(this);
			// Integer division drops a partial last row: 7 cells in 3 columns give 2 rows.
			files = columnes > 0 ? getCount() / columnes : 0;
		}

		public override AbstractBox cloneBox()
		{
			MatrixBox b = new MatrixBox();
			b.columnes = columnes;
			onCloneBox(b);
			return b;
		}

		/// <summary>
		/// The attributes travel in every mode; mtr and mtd are written and read only in the
		/// XML modes. Styles of an mtr or mtd go to the cell.
		/// </summary>
		public override void onSerialize(Serializer s)
		{
			// Every step below runs in both reading and writing, each exchange returning the value
			// read or the one passed in.
			s.beginTag(this, "mtable");
			columnes = s.exchangeInteger("#columns", columnes, 0);
			rowAlignment = exchangeList(s, "rowalign", rowAlignment);
			Array<string> standard = null;
			Array<string> extended = null;
			// Plain columnalign gets right for decimal and center for relation; the full list goes
			// to wrs:columnalign only when such an entry exists, and a read prefers it.
			if (columnAlignment != null)
			{
				standard = new Array<string>();
				for (int i = 0; i < columnAlignment.Length; i++)
				{
					string a = columnAlignment[i];
					if (Styles.DECIMAL.Equals(a) || Styles.RELATION.Equals(a)) extended = columnAlignment;
					standard.push(Styles.DECIMAL.Equals(a) ? Styles.RIGHT : Styles.RELATION.Equals(a) ? Styles.CENTER : a);
				}
			}
			standard = exchangeList(s, "columnalign", standard);
			extended = exchangeList(s, "wrs:columnalign", extended);
			columnAlignment = extended != null ? extended : standard;
			rowSpacing = exchangeList(s, "rowspacing", rowSpacing);
			columnSpacing = exchangeList(s, "columnspacing", columnSpacing);
			rowLines = exchangeList(s, "rowlines", rowLines);
			columnLines = exchangeList(s, "columnlines", columnLines);
			// The frame attribute carries lineType only when all four sides are set; otherwise the
			// set sides go to wrs:frame by name.
			string full = s.exchangeString("frame", frame == ALL ? lineType : null, null);
			Array<string> sides = null;
			for (int i = 0; i < 4 && frame != ALL; i++)
			{
				if ((frame & (1 << i)) != 0)
				{
					if (sides == null) sides = new Array<string>();
					sides.push(SIDES[i]);
				}
			}
			sides = exchangeList(s, "wrs:frame", sides);
			// Rebuilt from what was exchanged: any frame value other than none sets all sides,
			// then named sides are ORed in.
			frame = full != null && !"none".Equals(full) ? ALL : 0;
			for (int i = 0; sides != null && i < sides.Length; i++)
			{
				for (int k = 0; k < 4; k++) if (SIDES[k].Equals(sides[i])) frame |= 1 << k;
			}
			equalRows = s.exchangeBoolean("equalrows", equalRows, false);
			equalColumns = s.exchangeBoolean("equalcolumns", equalColumns, false);
			decimalSeparators = exchangeList(s, "wrs:decimalseparators", decimalSeparators);
			lineColor = s.exchangeString("wrs:linecolor", lineColor, null);
			lineType = s.exchangeString("#currentlinetype", lineType, "solid");
			if (s.getMode() == Serializer.READ_MODE)
			{
				// The line type is taken from the first drawn line: the frame, else the first row
				// line, else the first column line.
				string first = frame == ALL ? full : !"none".Equals(getEntry(rowLines, 0, "none")) ? rowLines[0] : getEntry(columnLines, 0, "none");
				if (!"none".Equals(first)) lineType = first;
				noTrim = true;
				// row and holder collect the attributes and styles of mtr and mtd while their
				// children are read.
				TokensBox row = new TokensBox();
				TokensBox holder = new TokensBox();
				while (s.beginQTag(row, "mtr"))
				{
					int c = 0;
					while (s.beginQTag(holder, "mtd"))
					{
						s.serializeChildren(holder);
						AbstractBox cell = holder;
						// An mtd holding one tokens box is unwrapped, that box taking the row, mtd
						// and its own styles in that order; otherwise the mtd box itself is the
						// cell.
						if (holder.getCount() == 1 && holder.getChild(0).isTokensBox())
						{
							cell = holder.delete(0, 1)[0];
							cell.styles = BoxStyle.join(BoxStyle.join(row.styles, holder.styles), cell.styles);
						}
						else holder.styles = BoxStyle.join(row.styles, holder.styles);
						appendBox(cell);
						// A fresh holder is needed because the old one may now be a cell of the
						// table.
						holder = new TokensBox();
						s.endTag("mtd");
						c++;
					}
					s.endTag("mtr");
					row = new TokensBox();
					// columnes grows to the widest row read.
					columnes = Math.Max(columnes, c);
				}
				noTrim = false;
				updatePositions();
			}
			else if (s.getMode() == Serializer.WRITE_MODE || s.getMode() == Serializer.GET_NTH_BOX)
			{
				// Each cell is written inside its own mtr and mtd tags.
				for (int r = 0; r < files; r++)
				{
					s.beginTag(this, "mtr");
					for (int c = 0; c < columnes; c++)
					{
						s.beginTag(this, "mtd");
						s.serializeBox(getCell(r, c));
						s.endTag("mtd");
					}
					s.endTag("mtr");
				}
			}
			s.endTag("mtable");
		}

		private static Array<string> exchangeList(Serializer s, string name, Array<string> list)
		{
			// Lists travel as space-separated strings; a missing or empty attribute gives null.
			string[] a = Serializer.split(s.exchangeString(name, list == null ? null : list.join(" "), null));
			return a == null || a.Length == 0 ? null : new Array<string>(a);
		}

		private static string getEntry(Array<string> list, int i, string dflt)
		{
			// Past the end the last entry repeats: ["left", "right"] at index 5 gives "right".
			if (list == null || list.Length == 0) return dflt;
			return list[Math.Min(i, list.Length - 1)];
		}

		/// <summary>
		/// A copy of the list with entry i set, the entries before it and the one after it spelled
		/// out, so that the last entry's repetition does not carry v on.
		/// </summary>
		private static Array<string> setEntry(Array<string> list, int i, string v, string dflt)
		{
			// ["left"] with i = 2 and v "right" gives left, left, right, left, so columns past 2
			// keep left.
			Array<string> a = new Array<string>();
			int n = Math.Max(i + 2, list == null ? 0 : list.Length);
			for (int k = 0; k < n; k++) a.push(k == i ? v : getEntry(list, k, dflt));
			return a;
		}

		/// <summary>Inserts n copies of entry i, or deletes n entries from i.</summary>
		private static Array<string> spliceEntries(Array<string> list, int i, int n, bool insert)
		{
			// Past the end every index already reads the repeated last entry, so the list needs no
			// change.
			if (list == null || i >= list.Length) return list;
			// The entry after the deleted ones is spelled out, so it is not lost with them.
			if (!insert) list = setEntry(list, i + n, getEntry(list, i + n, null), null);
			Array<string> a = new Array<string>();
			for (int k = 0; k < list.Length; k++)
			{
				// The copies go just before entry i: ["a", "b"] with i = 1 and n = 2 becomes a, b,
				// b, b.
				for (int j = 0; insert && k == i && j < n; j++) a.push(list[i]);
				if (insert || k < i || k >= i + n) a.push(list[k]);
			}
			// An emptied list becomes null, meaning defaults everywhere.
			return a.Length == 0 ? null : a;
		}
	}
}
