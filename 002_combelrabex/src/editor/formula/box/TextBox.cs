/*
 * Represents one run of formula text (an identifier, number, operator, mtext, plain span or stack
 * line) as a box that measures, paints, selects, edits and serializes it. setText picks the type
 * from the first character and normalizes whitespace. onCalcWithMode then measures the text: for
 * operators it looks up dictionary attributes, stretches against the tallest or widest sibling,
 * and applies accent sizes and spacing, then passes the string to a TextBoxLayout whose result can
 * override width, height and baseline. Line painting and caret and selection queries read the
 * lines and caret offsets that layout holds, so they depend on the last calc. Static helpers move
 * letters between plain A–Z and mathematical alphabet code points, which updateMathvariant uses to
 * switch between a mathvariant style and literal characters.
 */
using System;






using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.xml;
using com.belrabex.util.type;
using com.belrabex.util.graphics;
using com.belrabex.editor.formula.box.layout;
namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Holds the text and its type, the operator attributes, the stretch and accent state found
	/// during calc, and the layout whose lines and caret offsets serve painting, caret placement
	/// and selection.
	/// </summary>
	public class TextBox : SelectableBox
	{
		/// <summary>
		/// Type codes stored in the public type field; onSerialize maps each one to a tag name: mi,
		/// mn, mo, mtext, span, msline.
		/// </summary>
		public const int TEXT_MI = 0;
		public const int TEXT_MN = 1;
		public const int TEXT_MO = 2;
		public const int TEXT_MTEXT = 3;
		public const int TEXT_PLAIN = 4;
		public const int TEXT_MSLINE = 5;
		/// <summary>
		/// Alias names for three of the type codes; they share the same values, so either name can
		/// be compared with type.
		/// </summary>
		public const int CI_TYPE = TEXT_MI;
		public const int TEXT_TYPE = TEXT_MN;
		public const int OP_TYPE = TEXT_MO;
		public const int MTEXT_TYPE = TEXT_MTEXT;
		// No element is read as an antiscript placeholder, so no box has this type.
		public const int ANTISCRIPT_TYPE = 6;
		/// <summary>
		/// Code points of the operators that, when they sit alone in an mo without margins, are
		/// widened to the width of "0" and centered in onCalcWithMode.
		/// </summary>
		private static readonly ArrayInt BASIC_OPERATORS = Arrays.toIntArray(Arrays.fromCSV("43,45,215,247"));
		private static readonly string INVISIBLE_OPERATOR_LINESTYLE = "dotted";
		/// <summary>
		/// Content string after updateText has collapsed whitespace; it stays null until setText or
		/// deserialization sets it, which is why getTextLength checks for null.
		/// </summary>
		private string text;
		public int type;
		/// <summary>
		/// Owns line breaking and per-caret x offsets; recalc in onCalcWithMode rebuilds it and
		/// setStackLayout rewrites its caret offsets.
		/// </summary>
		private TextBoxLayout layout;
		/// <summary>
		/// Horizontal shift used when painting without operator margins; set to center basic
		/// operators inside the width of "0".
		/// </summary>
		private int horizontalDisplacement;
		/// <summary>
		/// charOpAtts is the operator dictionary entry for the text and form; opAtts starts as a
		/// copy of it with explicit attributes applied on top. Both are reset to null whenever the
		/// text changes.
		/// </summary>
		private OperatorAttributes opAtts;
		private OperatorAttributes charOpAtts;
		/// <summary>
		/// Raw attribute strings read from markup (stretchy, largeop, accent, lspace, rspace); null
		/// means the attribute was absent. updateOpAtts applies each non-null one over the
		/// dictionary values.
		/// </summary>
		private string stretchyAtt;
		private string largeopAtt;
		private string accentAtt;
		private string lspaceAtt;
		private string rspaceAtt;
		/// <summary>
		/// Stretch directions chosen in the last calc; painting draws the glyph through
		/// StretchyChar when either is set.
		/// </summary>
		private bool stretchyHorizontal;
		private bool stretchyVertical;
		private bool accent;
		/// <summary>
		/// Per-character x positions for digits laid out in a stack; it is cleared at the start of
		/// every calc and filled only by setStackLayout.
		/// </summary>
		public ArrayInt stackPositions;
		/// <summary>
		/// Extra vertical gap added to an accent's height, read from the default styles on each
		/// calc and taken off again when a stretchy accent is drawn.
		/// </summary>
		private int accentGap;
		/// <summary>
		/// Flag serialized as wrs:reserved, and only for mi boxes.
		/// </summary>
		private bool reserved;


		/// <summary>
		/// A new box starts as an identifier with no text, no displacement and an empty layout.
		/// </summary>
		public TextBox()
		{
			setType(TEXT_MI);
			horizontalDisplacement = 0;
			reserved = false;
			layout = new TextBoxLayout();
		}

		/// <summary>
		/// Factory that runs setText, so the type is inferred from the text.
		/// </summary>
		public static TextBox newTextBox0(string text)
		{
			TextBox this1 = new TextBox();
			this1.setText(text);
			return this1;
		}
		
		/// <summary>
		/// True only for a one-character operator whose code point StretchyChar can stretch
		/// vertically or horizontally; the operator attributes are not consulted.
		/// </summary>
		public bool isStretchy() {
			if(type == TEXT_MO && getTextLength()==1) {
				StretchyChar stretchy = new StretchyChar();
				int charCode = Utf8.charCodeAt(text,0);
				return stretchy.canStretch(charCode,StretchyChar.VERTICAL) || stretchy.canStretch(charCode,StretchyChar.HORIZONTAL);
			} else {
				return false;
			}
		}

		

		/// <summary>
		/// Computes width, height and baseline. The order matters: base metrics from the font, then
		/// operator adjustments (largeop, stretch, accent, margins), then layout overrides, and the
		/// italic extra space is added last so the layout cannot overwrite it. Whenever a value
		/// depends on a sibling or on a parent not yet computed, the box records the dependency and
		/// keeps its provisional size.
		/// </summary>
		public override void onCalcWithMode(GraphicsContext gc, int mode)
		{
			// Stack positions belong to one layout pass, so they are dropped here and only
			// setStackLayout fills them again.
			stackPositions = null;
			if (type==TEXT_MSLINE) // msline
			{
				// A stack line has no width of its own (setStackLayout gives it one) and a fixed
				// thickness of 0.35 in the context's length unit.
				width = 0;
				height = gc.getLength(0.35);
				baseline = 0;
			}
			else
			{
				string t = text;
				accentGap = gc.getDefaultStyles().getSpaceLength("accent-gap",0,gc);
				// Measurement uses the display form of the text, for example the substitute
				// characters shown in edit mode, so widths match what onPaintWithMode draws.
				t = convertSpecialCases(t, mode);
				
				// Digits measured by the client graphics context get width 0 here and layout mode
				// 1 below, which leaves the width to the layout.
				bool RTLDigits = type==TEXT_MN && gc is ClientGraphicsContextImpl && WCharacterBase.isLTRNumber(t);				
				width=RTLDigits? 0 : gc.getWidth(t);
				height = gc.getHeight(t);
				baseline = gc.getBaseline(t);

				if (type==TEXT_MO)
				{
					// Attributes are cleared on every text change, so they are rebuilt lazily
					// here. They are rebuilt again when the parent is computed and the stored form
					// (first, middle or last) no longer matches the current position.
					if (opAtts == null || charOpAtts == null)
					{
						updateOpAtts(gc.getDefaultStyles());
					}

					if (getParent().isCalcValid)
					{
						if (!(opAtts.form == getForm()))
						{
							updateOpAtts(gc.getDefaultStyles());
						}
					}
					else
					{
						// Position in the parent is not reliable yet, so this box asks to be
						// recalculated after its parent.
						dependsOnParent = true;
					}

					if (opAtts.largeop)
					{
						// A large operator with no measurable glyph gets a fallback box of 0.5 by
						// 1.0 with baseline 0.85. Outside the stix font family its baseline is
						// lowered by 0.1, and onPaintWithMode adds that 0.1 back while drawing.
						if (width == 0)
						{
							width = gc.getLength(0.5);
							height = gc.getLength(1.0);
							baseline = gc.getLength(0.85);
						}
						if(!"stix".Equals(gc.getStyle().getFontFamily())) {
							baseline -= gc.getLength(0.1);
						}
					}

					//: stretch parenthesis if necessary
					stretchyHorizontal = false;
					AbstractBox par = getParent();
					AbstractBox heighter = par.getChildMaxDimensionBox(AbstractBox.HEIGHT, childPos);
					AbstractBox wider = par.getChildMaxDimensionBox(AbstractBox.WIDTH, childPos);
					// An operator stretches only in a direction where some other sibling, not
					// itself, holds the maximum; if it is already the tallest or widest, it keeps
					// its natural size.
					stretchyHorizontal = opAtts.stretchy && !(wider == this);
					stretchyVertical = opAtts.stretchy && !(heighter == this);
					if (stretchyVertical)
					{
						// Let it grow!
						StretchyChar stretchy = new StretchyChar();
						int charCode = Utf8.charCodeAt(t,0);
						if (stretchy.canStretch(charCode,StretchyChar.VERTICAL))
						{
							// With no taller sibling the operator falls back to the height of "x".
							// If the tallest sibling is still stale, markDependency postpones the
							// fit until that sibling is computed.
							if (heighter == null)
							{
								height = gc.getHeight("x");
							}
							else if (heighter.isCalcValid) {
								int heigth = par.getChildMaxDimension(AbstractBox.HEIGHT, childPos, gc);
								height = stretchy.getFitHeight(gc, width, heigth, charCode, StretchyChar.FLOOR);
								baseline = par.getChildMaxDimension(AbstractBox.BASELINE, childPos, gc);
								// Centers the fitted glyph on the siblings' extent: if the
								// siblings reach 20 and the fitted height is 24, the baseline
								// moves down by (24-20)>>1 = 2.
								baseline += (height - heigth) >> 1;
								// The width is taken from the bracket widths at the new height,
								// because a stretched glyph is usually wider than the single
								// character.
								width = BracketsBox.getParenthesiWidth(gc, BracketsBox.getParenthesiWidths(gc, t, height));
							}
							else {
								markDependency(this, heighter);
							}
						}
						else
						{
							stretchyVertical = false;
						}
					}

					if (stretchyHorizontal)
					{
						StretchyChar stretchy = new StretchyChar();
						int charCode = Utf8.charCodeAt(t,0);
						if (stretchy.canStretch(charCode,StretchyChar.HORIZONTAL))
						{
							if (wider.isCalcValid)
							{
								width = par.getChildMaxDimension(AbstractBox.WIDTH, childPos, gc);
								// Accents fit with FLOOR so they do not overshoot the content
								// below them; other horizontal stretchy operators use CEIL and
								// cover at least the widest sibling.
								width = stretchy.getFitWidth(gc, width, height, charCode, accent ? StretchyChar.FLOOR : StretchyChar.CEIL);
							}
							else
							{
								markDependency(this, wider);
							}
						}
						else
						{
							stretchyHorizontal = false;
						}
					}
					
					// Accent margins:
					accent = opAtts.accent && getParent().isAccentPosition(childPos);
					if (accent)
					{
						baseline = (int) Math.Round((gc.getWidth("m") / 4.0));
						height = (int) Math.Round(gc.getWidth("m") * 0.4166015625);
						height+=accentGap;
					}

					//: center other operators with width 0 in 0
					horizontalDisplacement=0;
					
					// Margins and centering are mutually exclusive. With margins the lspace and
					// rspace are added to the width. Without them, a lone basic operator is
					// centered in the width of "0": a glyph of width 6 against "0" of width 10
					// gives a displacement of (10-6)/2 = 2.
					if (applyMOMargins())
					{
						width += getActualSpace(gc, opAtts.lspace);
						width += getActualSpace(gc, opAtts.rspace);
					}
					else if (type == TEXT_MO && Utf8.getLength(text)==1 && BASIC_OPERATORS.contains(text[0]))
					{
						int width2 = width;
						width = gc.getWidth("0");
						horizontalDisplacement = (width - width2)/2;
					}					
				}

				int italicExtraSpace = 0;
				// An italic run gets extra trailing space only when the next box is missing or not
				// italic, so consecutive italic boxes do not leave gaps between them.
				if (actualStyles.isFlag(BoxStyle.ITALIC_FLAG)) {
					if (getParent().isCalcValid) {
						AbstractBox next = getBrother(1);
						if (next == null || !next.actualStyles.isFlag(BoxStyle.ITALIC_FLAG)) {
							italicExtraSpace = gc.getLength(gc.getItalicExtraSpace());
						}
					} else {
						dependsOnParent = true;
					}
				}

				// A max width of 100000000 stands for "no limit"; only mtext boxes with a smaller
				// max width switch the layout to wrapping mode 2 with that line width.
				int mMaxWidth = Styles.sizeToReal(gc, this.actualStyles.getMaxWidth(), 100000000);
				bool hasMaxWidth = type == TEXT_MTEXT && mMaxWidth < 100000000;

				if(RTLDigits) {
					layout.setLayoutMode(1);
				} else if(hasMaxWidth) {
					layout.setLayoutMode(2);
					layout.setMaxLineWidth(mMaxWidth);
				} else {
					layout.setLayoutMode(0);
				}	
				TextBoxLayoutInfoInterface layoutInfo = layout.recalc(gc, t);
				// The layout replaces only the metrics it flags, so the operator sizes computed
				// above survive whenever it leaves them unset.
				applyLayoutInfo(layoutInfo);							

				width += italicExtraSpace;

			}
		}

		/// <summary>
		/// Copies width, height and baseline from the layout result only where its shouldUse flags
		/// are set.
		/// </summary>
		private void applyLayoutInfo(TextBoxLayoutInfoInterface layoutInfo) {
			if (layoutInfo.shouldUseWidth()) {
				width = layoutInfo.getWidth();
			}
			if (layoutInfo.shouldUseHeight()) {
				height = layoutInfo.getHeight();
			}
			if (layoutInfo.shouldUseBaseline()) {
				baseline = layoutInfo.getBaseline();
			}
		}

		/// <summary>
		/// Painting without an explicit mode draws in visualization mode, so no placeholder or
		/// invisible-operator marks are shown.
		/// </summary>
		public override void onPaint(GraphicsContext gc)
		{
			onPaintWithMode(gc, FormulaModel.VISUALIZATION_MODE);
		}
		
		public override void onPaintWithMode(GraphicsContext gc,int mode)
		{
			// A stack line is drawn as a horizontal rule across the width, at half the thickness
			// computed in calc.
			if (type==TEXT_MSLINE) // msline
			{
				gc.drawHorizontalLine(0, 0, (int) Math.Round((height/2.0)), width);
			}
			else
			{
				// The baseline is changed temporarily for drawing (the largeop shift and the
				// accent shift) and restored at the end, so calc results stay intact for later
				// queries.
				int oldBaseline = baseline;
			
				if (type == TEXT_MO && opAtts.largeop && !"stix".Equals(gc.getStyle().getFontFamily())) baseline += gc.getLength(0.1);
				// Empty text shows a placeholder rectangle, but only in edit and icon modes; in
				// other modes nothing is drawn.
				if (Utf8.getLength(text) == 0)
				{
					if (mode == FormulaModel.EDIT_MODE || mode == FormulaModel.ICONS_MODE)
					{
						BoxUtils.drawBoxRectangle(gc, this, 0, gc.getLength(0.1), 0, 0, true, false);
					}	
				}
				else
				{
					// An operator with margins is drawn after its lspace; any other box uses the
					// centering displacement found in calc.
					int displacement = (type == TEXT_MO && applyMOMargins()) ? getActualSpace(gc, opAtts.lspace) : horizontalDisplacement;
					
					if(type == TEXT_MO && accent) {
						if(WCharacterBase.isHorizontalOperator(Utf8.charCodeAt(text,0))) {
							baseline += (int) Math.Round(gc.getWidth("m") * 0.333203125);
						}
					}
					if (type == TEXT_MO && (stretchyHorizontal || stretchyVertical))
					{
						StretchyChar stretchy = new StretchyChar();
						int w = width;
						// When the operator stretches only vertically, calc added lspace and
						// rspace to its width, so they are removed again to give the glyph its own
						// width.
						if (!stretchyHorizontal) w += -getActualSpace(gc, opAtts.lspace) - getActualSpace(gc, opAtts.rspace);
						stretchy.draw(gc, Utf8.charCodeAt(text,0), displacement, 0, baseline, w, height - accentGap);
					}
					else
					{
						Iterator<TextBoxLine> linesIterator = layout.getLines();
						int totalLineLength = 0;
						while(linesIterator.hasNext()) {
							TextBoxLine line = linesIterator.next();
							// Each layout line is converted again for the current paint mode,
							// which may differ from the mode used in calc.
							string cline = convertSpecialCases(line.text, mode);
							// Stacked digits are drawn one character at a time at the x positions
							// set by setStackLayout instead of as one string.
							if (stackPositions != null)
							{
								for (int i = 0; i < cline.Length; i++)
								{
									gc.drawText2(0, cline.Substring(i,1), stackPositions[i], line.verticalOffset, baseline);
								}
							}
							else
							{
								gc.drawText2(0, cline, displacement, line.verticalOffset, baseline);
							}

							if(mode == FormulaModel.EDIT_MODE) {
								// totalLineLength moves through the raw text, advancing one extra
								// character between lines, so each line's unconverted characters
								// can be checked for invisible operators.
								string lineText = text.Substring(totalLineLength, cline.Length);
								paintInvisibleRectangles(gc, line, lineText);
							}
							totalLineLength += cline.Length + 1;
						}
					}
				}
				baseline = oldBaseline;
			}
		}

		private void paintInvisibleRectangles(GraphicsContext gc, TextBoxLine line, string t) {
			int i = 0, limit = Utf8.getLength(t);
			while(i < limit) {
				if(isInvisibleOperator(t[i])) {
					BoxUtils.drawTextBoxRectangleAtLineWithStyle(gc, this, line, line.caretStart + i, false, INVISIBLE_OPERATOR_LINESTYLE);
				}
				i++;
			}
		}

		/// <summary>
		/// Keeps type in step with the mtext style flag: setting the flag makes the box mtext, and
		/// clearing it turns an mtext box back into an identifier.
		/// </summary>
		public override void onStyle()
		{
			base.onStyle();
			if (styles.isFlag(BoxStyle.MTEXT_FLAG))
			{
				setType(TextBox.TEXT_MTEXT);
			}
			else if (type == TextBox.TEXT_MTEXT)
			{
				setType(TextBox.TEXT_MI);
			}
		}

		/**
		 * Sets both content text and type
		 *
		 * @param t right content text
		 */
		public void setText(string t)
		{
			// Any text change invalidates the calc. An mtext box, and a large operator that
			// already has attributes, keep their type. Otherwise the first character decides: a
			// digit gives mn, an identifier character gives mi, anything else gives mo, so "3x"
			// becomes mn. Empty text always gives mi.
			invalidate();

			//Decide type
			if (t.Length > 0)
			{
				int ch = Utf8.charCodeAt(t,0);

				//Type is set and can not change
				if (type == TEXT_MO && opAtts != null && opAtts.largeop)
				{
					//Keep this type
					setType(TEXT_MO);
				}
				else if (!(type == TEXT_MTEXT))
				{
					if (WCharacterBase.isDigit(ch)) setType(TEXT_MN);
					else if (WCharacterBase.isIdentifier(ch))
					{
						setType(TEXT_MI);
					}
					else
					{
						setType(TEXT_MO);
					}
				}
				//else type is Text
			}
			else
			{
				setType(TEXT_MI);
			}
			// updateText collapses whitespace and clears the operator attributes, so a later calc
			// or query rebuilds them for the new text.
			updateText(t);
			notifyStylesChanged();
		}
		
		
		/// <summary>
		/// Caret positions run from -1 (before the first character) to length-1, so the count of
		/// local positions is the length minus one; a stack line has none.
		/// </summary>
		public override int getLocalPositions()
		{
			if (type == TEXT_MSLINE)
			{
				return 0;
			}
			else return Utf8.getLength(text) - 1;
		}
					
		public override AbstractSelection getSelection(int x0, int x1,AbstractSelection left, AbstractSelection right)
		{
			return TextSelection.newTextSelection0(this, x0, x1, left, right);
		}
		
		/// <summary>
		/// Only positionable boxes accept editing, and then only at caret positions from 0 up to
		/// length-2.
		/// </summary>
		public override bool isEditableLocalPosition(int x, bool selection)
		{
			if (!actualStyles.isFlag(BoxStyle.POSITIONABLE_FLAG))
			{
				return false;
			}
			else return x >= 0 && x < Utf8.getLength(text) - 1;
		}

		/// <summary>
		/// Converts a caret position to a point: x comes from the layout caret offset at x0+1.
		/// mtext, which can wrap, uses the baseline and vertical offset of the caret's own line,
		/// and other types use the box baseline.
		/// </summary>
		public override Point getPointPosition(int x0)
		{
			int px = getWidth(x0 + 1, false);
			int baseline;
			if (type == TextBox.TEXT_MTEXT)
			{
				baseline = getBaseline(x0+1) + getVerticalOffset(x0+1);
			}
			else
			{
				baseline = this.baseline;
			}
			
			return Point.newPoint0(px, baseline);
		}
		
		/// <summary>
		/// Caret positions are shifted by one to layout indexes and put in order. The range is then
		/// split into runs of the same direction, and each run becomes one rectangle per line it
		/// covers. Only the final run can be inverted, when its direction differs from the box's
		/// RTL flag.
		/// </summary>
		public override Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse)
		{
			x0++;
			x1++;
			if (x0 > x1)
			{
				int aux = x1;
				x1 = x0;
				x0 = aux;
			}
				
			Array<Rectangle> rectangles = new Array<Rectangle>();
			
			int left = x0;	// Caret position
			bool lastRTL = WCharacterBase.isRTL(Utf8.charCodeAt(text, left));
			int begin = left;
			while (left < x1)
			{
				bool RTL = WCharacterBase.isRTL(Utf8.charCodeAt(text, left));
				if (lastRTL != RTL)
				{
					getSimpleSelectionRectangle(begin, left, false, false, rectangles);
					lastRTL = RTL;
					begin = left;
				}
				left++;
			}
			bool firstInverse = inverse;
			
			if (left!=begin || rectangles.Length>0) {
				firstInverse = (lastRTL != (styles.isFlag(BoxStyle.RTL_FLAG)));
			}
			getSimpleSelectionRectangle(begin, left, firstInverse, firstInverse, rectangles);
			
			return rectangles;
		}

		private void getSimpleSelectionRectangle(int x0, int x1, bool firstInverse, bool lastInverse, Array<Rectangle> output) {
			// Takes the lines that hold both ends, so a selection spanning a wrap gives one
			// rectangle for each line from the first to the last.
			int lineStart = layout.getLineForCaretPosition(x0);
			int lineEnd = layout.getLineForCaretPosition(x1);

			for(int l = lineStart; l <= lineEnd; l++) {
				getSimpleSelectionLineRectangle(layout.getLine(l), x0, x1, firstInverse, lastInverse, output);
			}
		}

		private void getSimpleSelectionLineRectangle(TextBoxLine line, int caretStart, int caretEnd, bool firstInverse, bool lastInverse, Array<Rectangle> output) {
			int realCaretStart = caretStart, realCaretEnd = caretEnd;
			// Clamps the selection to this line: an end outside it is replaced by the line's own
			// start or end, and a line fully inside the selection is covered from start to end.
			if(!line.caretInRange(caretStart) || !line.caretInRange(caretEnd)) {
				if(caretStart >= line.caretStart ) {
					realCaretEnd = line.caretEnd;
				} else if(caretEnd <= line.caretEnd) {
					realCaretStart = line.caretStart;
				} else {
					realCaretStart = line.caretStart;
					realCaretEnd = line.caretEnd;
				}
			}

			int left = getWidth(realCaretStart,firstInverse);
			int right = getWidth(realCaretEnd,lastInverse);
			if (left > right)
			{
				int aux = left;
				left = right;
				right = aux;
			}
			else if (left == right)
			{
				// A zero-width selection is widened to 1 so a collapsed range stays visible.
				right++;
			}

			Rectangle r = Rectangle.newRectangle0(left, line.verticalOffset, right - left, line.height);
			output.push(r);
		}

		/// <summary>
		/// Returns the x offset of layout caret index i; a negative index counts from the end, so
		/// -1 is the last caret position. A stack line only has a start (0) and an end (width).
		/// </summary>
		public int getWidth(int i, bool inverse) 
		{
			if (type == TextBox.TEXT_MSLINE)
			{
				if (i == 0)
				{
					return 0;
				}
				else return width;
			} 
			else 
			{
				if (i < 0)
				{
					i += layout.getNumCaretPositions();
				}

				checkPosition(i);

				return layout.getCaretOffset(i, inverse);
			}
		}

		/// <summary>
		/// These three accessors return a property of the layout line holding caret index i, with
		/// the same negative-index rule as getWidth.
		/// </summary>
		public int getVerticalOffset(int i) {
			if (i < 0) {
				i += layout.getNumCaretPositions();
			}
			int lineIndex = layout.getLineForCaretPosition(i);
			return layout.getLine(lineIndex).verticalOffset;
		}

		public int getHeight(int i) {
			if (i < 0) {
				i += layout.getNumCaretPositions();
			}
			int lineIndex = layout.getLineForCaretPosition(i);
			return layout.getLine(lineIndex).height;
		}

		public int getBaseline(int i) {
			if (i < 0) {
				i += layout.getNumCaretPositions();
			}
			int lineIndex = layout.getLineForCaretPosition(i);
			return layout.getLine(lineIndex).baseline;
		}

		private void checkPosition(int x)
		{
		}

		public int getCharacterWidth(int index) {
			return layout.getCharacterWidth(index);
		}

		/// <summary>
		/// Builds the displayed form of the text. Outside mtext it replaces hyphens with code point
		/// 8722 and code point 729 with a period; inside mtext spaces become code point 160. In
		/// edit mode only, the four invisible operators 8289–8292 are shown as visible characters.
		/// </summary>
		private string convertSpecialCases(string candidate, int mode)
		{
			if (type != TextBox.TEXT_MTEXT)
			{
				candidate = candidate.Replace("-", Std.fromCharCode(8722));
				candidate = candidate.Replace(Std.fromCharCode(729), ".");
			}
			else
			{
				candidate = candidate.Replace(" ", Std.fromCharCode(160));
			}

			if (mode == FormulaModel.EDIT_MODE)
			{
				candidate = candidate.Replace(Std.fromCharCode(8289), Std.fromCharCode(8728));
				candidate = candidate.Replace(Std.fromCharCode(8290), Std.fromCharCode(183));
				candidate = candidate.Replace(Std.fromCharCode(8291), ",");
				candidate = candidate.Replace(Std.fromCharCode(8292), "+");
			}
			return candidate;
		}

		/// <summary>
		/// Normalizes text. A single newline is kept as is (isNewLine tests for it); otherwise each
		/// newline becomes a space, runs of spaces collapse to one, and text longer than one
		/// character is trimmed, so "a  \n b" becomes "a b". Null is stored unchanged.
		/// </summary>
		private void updateText(string t)
		{
			if (t != null)
			{
				if (t.Length != 1 || t[0] != '\n')
				{
					int i = 0;
					bool space = false;
					string tmp = "";
					while (i < t.Length)
					{
						string c = t.Substring(i,1);
						if (c[0] == '\n')
						{
							c = " ";
						}
						if (!space)
						{
							tmp += c;
							if (c.Equals(" "))
							{
								space = true;
							}
						}
						else if (! c.Equals(" "))
						{
							tmp += c;
							space = false;
						}
						++i;
					}

					if (tmp.Length > 1)
					{
						tmp = StringTools.Trim(tmp);
					}
					t = tmp;
				}
			}

			text = t;
			charOpAtts = null;
			opAtts = null;
		}

		/// <summary>
		/// Reconciles literal styled letters with the mathvariant style in three steps. With an
		/// italic flag, or a bold flag on double-struck, the letters are turned into Unicode
		/// alphabet characters and the mathvariant style is removed. Without italic, styled
		/// characters become A–Z and the font moves into the style, either from the first styled
		/// character found or from the existing style. The double-struck pass uses the font read at
		/// the start, not the one set here.
		/// </summary>
		public void updateMathvariant(DefaultStylesProvider dsp) {
			bool italicFlag = this.actualStyles.isFlag(BoxStyle.ITALIC_FLAG);
			bool boldFlag = this.actualStyles.isFlag(BoxStyle.BOLD_FLAG);
			string font = this.actualStyles.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG) ? this.actualStyles.getMathVariantFont() : null;

			// If we have an italic or bold flag... we composite it with mathvariant flag.
			if (font != null && (italicFlag || boldFlag && font.Equals("double-struck"))) {
			    // Styles are updated through the provider after setStyles so the new flags take
			    // effect before listeners are told.
			    this.text = TextBox.azMathvariantFontToUnicode(this.text, font);
				BoxStyle s = new BoxStyle();
				s.setFlag(BoxStyle.REMOVE_MATHVARIANT_FONT_FLAG, true);
				this.setStyles(s, true, false);
				dsp.updateStyles(this);
				notifyStylesChanged();
			}
			// If there are no italic or bold flags... and there are no mathvariant flags.
			// Look if we must add it>.
			if (!italicFlag) {
				if (!this.actualStyles.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG)) {
					string newMathVariantFont = TextBox.findFirstMathvariantFontOccurrence(this.text, boldFlag);
					if (newMathVariantFont != null) {
					    this.text = TextBox.unicodeMathvariantFontToAZ(this.text, newMathVariantFont);
						BoxStyle s = new BoxStyle();
						s.setMathVariantFont(newMathVariantFont);
						this.setStyles(s, true, false);
						dsp.updateStyles(this);
						notifyStylesChanged();
					}
				} else {
					this.text = TextBox.unicodeMathvariantFontToAZ(this.text, font);
				}
			}

			// Mathvariant double-struck, it is used in integers, variables and Rout.
			if ("double-struck".Equals(font)) {
				// Re-encodes double-struck text, converting only the characters whose shifted code
				// point WCharacterBase.isRequiredByQuizzes accepts and keeping the plain letter
				// otherwise.
				int i = 0;
				int limit = Utf8.getLength(this.text);
				StringBuf buf = new StringBuf();
				while (i < limit) {
					int charCode = Utf8.charCodeAt(this.text, i);
					int displacement = TextBox.charCodeToMathvariantFontShift(charCode, font, null);
					// Because in LaTeX unicode does not store doubleStruck letters.
					if (WCharacterBase.isRequiredByQuizzes(charCode + displacement)) {
						buf.add(Utf8.uchr(charCode + displacement));
					} else {
						buf.add(Utf8.uchr(charCode));
					}
					i++;
				}
				this.text = buf.ToString();
			}
		}

		/// <summary>
		/// Scans left to right and returns the font of the first matching character, checking
		/// fraktur, then double-struck (skipped when bold), then script; returns null if nothing
		/// matches.
		/// </summary>
		public static string findFirstMathvariantFontOccurrence(string t, bool isBold) {
			string font = null;
			int i = 0, limit = Utf8.getLength(t);
			while (font == null && i < limit) {
				int charCode = Utf8.charCodeAt(t, i);
				if (WCharacterBase.isFraktur(charCode)) {
					return "fraktur";
				} else if (!isBold && WCharacterBase.isDoubleStruck(charCode)) {
					return "double-struck";
				} else if (WCharacterBase.isScript(charCode)) {
					return "script";
				}
				i++;
			}
			return null;
		}

		/// <summary>
		/// Returns the offset that moves one A–Z or a–z letter into the given mathematical
		/// alphabet; anything else, or an unknown font, gives 0. Most letters use one shared
		/// offset, and the letters listed in the comments get a direct code point instead. For
		/// example fraktur "A" is 65 + 0x1D4C3 = 0x1D504. When fontRef is given, its first entry
		/// receives the font, which is "math1" for some exceptions.
		/// </summary>
		public static int charCodeToMathvariantFontShift(int codePoint, string mathvariantFont, Array<string> fontRef) {
			int shift = 0;
			string font = mathvariantFont;
			if (codePoint >= 65 && codePoint <= 90) // Fraktur: C, H, I, R, Z missing.
			{ // upper case
				if (mathvariantFont.Equals("fraktur")) {
					if (codePoint == 67) {
						shift = 0x212D - codePoint;
					} else if (codePoint == 72) {
						shift = 0x210C - codePoint;
					} else if (codePoint == 73) {
						font = "math1";
						shift = 0x2111 - codePoint;
					} else if (codePoint == 82) {
						font = "math1";
						shift = 0x211C - codePoint;
					} else if (codePoint == 90) {
						shift = 0x2128 - codePoint;
					} else {
						shift = 0x1D4C3;
					}
				} else if (mathvariantFont.Equals("double-struck")) {
					if (codePoint == 67) {
						font = "math1";
						shift = 0x2102 - codePoint;
					} else if (codePoint == 72) {
						shift = 0x210D - codePoint;
					} else if (codePoint == 73) {
						font = "math1";
						shift = 0x1D540 - codePoint;
					} else if (codePoint == 78) {
						font = "math1";
						shift = 0x2115 - codePoint;
					} else if (codePoint == 80) {
						font = "math1";
						shift = 0x2119 - codePoint;
					} else if (codePoint == 81) {
						font = "math1";
						shift = 0x211A - codePoint;
					} else if (codePoint == 82) {
						font = "math1";
						shift = 0x211D - codePoint;
					} else if (codePoint == 90) {
						font = "math1";
						shift = 0x2124 - codePoint;
					} else {
						shift = 0x1D4F7;
					}
				} else if (mathvariantFont.Equals("script")) { // Script: B, E, F, H, I, L, M, R missing.
					if (codePoint == 66) {
						shift = 0x212C - codePoint;
					} else if (codePoint == 69) {
						shift = 0x2130 - codePoint;
					} else if (codePoint == 70) {
						font = "math1";
						shift = 0x2131 - codePoint;
					} else if (codePoint == 72) {
						shift = 0x210B - codePoint;
					} else if (codePoint == 73) {
						shift = 0x2110 - codePoint;
					} else if (codePoint == 76) {
						font = "math1";
						shift = 0x2112 - codePoint;
					} else if (codePoint == 77) {
						shift = 0x2133 - codePoint;
					} else if (codePoint == 82) {
						shift = 0x211B - codePoint;
					} else {
						shift = 0x1D45B;
					}
				}
			} else if (codePoint >= 97 && codePoint <= 122) // a and z
			{
				if (mathvariantFont.Equals("fraktur")) {
					shift = 0x1D4BD;
				} else if (mathvariantFont.Equals("double-struck")) {
					shift = 0x1D4F1;
				} else if (mathvariantFont.Equals("script")) {
					if (codePoint == 101) {
						shift = 0x212F - codePoint;
					} else if (codePoint == 103) {
						shift = 0x210A - codePoint;
					} else if (codePoint == 111) {
						shift = 0x2134 - codePoint;
					} else {
						shift = 0x1D455;
					}
				}
			}
			if (fontRef != null) {
				fontRef[0] = font;
			}
			return shift;
		}

		/// <summary>
		/// Applies the shift to every character with no further checks; digits and symbols pass
		/// through unchanged because their shift is 0.
		/// </summary>
		public static string azMathvariantFontToUnicode(string t, string mathvariantFont) {
			StringBuf buf = new StringBuf();
			int i = 0, limit = Utf8.getLength(t);
			while (i < limit) {
				int charCode = Utf8.charCodeAt(t, i);
				// Because we want to know the font on the conversion unicode it has no reference.
				int displacement = TextBox.charCodeToMathvariantFontShift(charCode, mathvariantFont, null);
				buf.add(Utf8.uchr(charCode + displacement));
				i++;
			}
			return buf.ToString();
		}

		/// <summary>
		/// Inverse of the shift. Only characters that belong to the named alphabet are mapped back,
		/// and everything else, including text for an unknown font, passes through. For example
		/// 0x1D504 (120068) minus 120003 gives 65, undoing the fraktur shift.
		/// </summary>
		public static string unicodeMathvariantFontToAZ(string t, string mathvariantFont) {
			StringBuf buf = new StringBuf();
			int i = 0, limit = Utf8.getLength(t);
			bool isFraktur = false, isDoubleStruck = false, isScript = false;
			if ("fraktur".Equals(mathvariantFont)) {
				isFraktur = true;
			} else if ("double-struck".Equals(mathvariantFont)) {
				isDoubleStruck = true;
			} else if ("script".Equals(mathvariantFont)) {
				isScript = true;
			}
			while (i < limit) {
				int charCode = Utf8.charCodeAt(t, i);
				if (isFraktur && WCharacterBase.isFraktur(charCode)) {
					if (charCode >= 0x1D504 && charCode <= 0x1D51C) {
						charCode -= 120003;
					} else if (charCode == 0x212D) {
						charCode = 67;
					} else if (charCode == 0x210C) {
						charCode = 72;
					} else if (charCode == 0x2111) {
						charCode = 73;
					} else if (charCode == 0x211C) {
						charCode = 82;
					} else if (charCode == 0x2128) {
						charCode = 90;
					} else if (charCode >= 0x1D51E && charCode <= 0x1D537) {
						charCode -= 119997;
					}
				} else if (isDoubleStruck && WCharacterBase.isDoubleStruck(charCode)) {
					if (charCode >= 0x1D538 && charCode <= 0x1D550) {
						charCode -= 120055;
					} else if (charCode == 0x2102) {
						charCode = 67;
					} else if (charCode == 0x210D) {
						charCode = 72;
					} else if (charCode == 0x1D540) {
						charCode = 73;
					} else if (charCode == 0x2115) {
						charCode = 78;
					} else if (charCode == 0x2119) {
						charCode = 80;
					} else if (charCode == 0x211A) {
						charCode = 81;
					} else if (charCode == 0x211D) {
						charCode = 82;
					} else if (charCode == 0x2124) {
						charCode = 90;
					} else if (charCode >= 0x1D552 && charCode <= 0x1D56B) {
						charCode -= 120049;
					}
				} else if (isScript && WCharacterBase.isScript(charCode)) {
					if (charCode >= 0x1D49C && charCode <= 0x1D4B5) {
						charCode -= 119899;
					} else if (charCode == 0x212C) {
						charCode = 66;
					} else if (charCode == 0x2130) {
						charCode = 69;
					} else if (charCode == 0x2131) {
						charCode = 70;
					} else if (charCode == 0x210B) {
						charCode = 72;
					} else if (charCode == 0x2110) {
						charCode = 73;
					} else if (charCode == 0x2112) {
						charCode = 76;
					} else if (charCode == 0x2133) {
						charCode = 77;
					} else if (charCode == 0x211B) {
						charCode = 82;
					} else if (charCode >= 0x1D4B6 && charCode <= 0x1D4CF) {
						charCode -= 119893;
					}
					// Exceptions.
					else if (charCode == 0x212F) { // bscrlowere
						charCode = 101;
					} else if (charCode == 0x210A) { // scrg
						charCode = 103;
					} else if (charCode == 0x2134) { // scro
						charCode = 111;
					}
				}
				buf.add(Utf8.uchr(charCode));
				i++;
			}
			return buf.ToString();
		}

		/**
		 * Updates operator attributes from the default operator dictionary
		 */
		public void updateOpAtts(DefaultStylesProvider dsp)
		{
			// Looks up the dictionary entry for the current text and form. Any earlier attributes
			// are passed to merge with the new copy, and the explicit markup attributes are
			// applied last, so they override both.
			OperatorDictionary d = new OperatorDictionary(dsp);
			OperatorAttributes newCharOpAtts = d.getAttributes(text, getForm());
			OperatorAttributes newOpAtts = new OperatorAttributes(newCharOpAtts);
			if (charOpAtts != null)
				newOpAtts.merge(charOpAtts, opAtts);

			charOpAtts = newCharOpAtts;
			opAtts = newOpAtts;

			if (stretchyAtt != null) opAtts.setStretchy(stretchyAtt);
			if (largeopAtt != null) opAtts.setLargeop(largeopAtt);
			if (accentAtt != null) opAtts.setAccent(accentAtt);
			if (lspaceAtt != null) opAtts.setLspace(lspaceAtt);
			if (rspaceAtt != null) opAtts.setRspace(rspaceAtt);
		}

		/// <summary>
		/// Form code from the position in the parent: 0 for the first child or a box without a
		/// parent, 2 for the last, 1 otherwise. An only child is 0.
		/// </summary>
		private int getForm()
		{
			if (childPos == 0 || getParent() == null) return 0;
			else if (childPos == getParent().getCount() - 1) return 2;
			else return 1;
		}

		public override void onSerialize(Serializer s)
		{
			// Each beginTagQ pairs a tag name with a type code, and the type it returns is the
			// code for the tag in use; #type is then exchanged with mi as its default.
			s.beginTagQFirst();
			type = s.beginTagQ(this, "mtext", type, TEXT_MTEXT);
			type = s.beginTagQ(this, "mi", type, TEXT_MI);
			type = s.beginTagQ(this, "mn", type, TEXT_MN);
			type = s.beginTagQ(this, "mo", type, TEXT_MO);
			type = s.beginTagQ(this, "span", type, TEXT_PLAIN);
			type = s.beginTagQ(this, "msline", type, TEXT_MSLINE);
			s.beginTagQLast(this);

			type = s.exchangeInteger("#type", type, TEXT_MI);
			setType(type);
			if (type == TEXT_MTEXT)
			{
				styles.setFlag(BoxStyle.MTEXT_FLAG, true);
			}

			// A stack line carries fixed content " " and never exchanges text. On read, the text
			// goes through updateText directly, so the type from the tag is kept and no inference
			// is done.
			string newContent = type == TextBox.TEXT_MSLINE ? " " : s.exchangeText(text, "");

			if (s.getMode() == Serializer.READ_MODE || s.getMode() == Serializer.DEFAULT_READ_MODE || s.getMode() == Serializer.INIT_READ_MODE)
			{
				updateText(newContent);
			}
			
			if(type==TEXT_MTEXT) {
				// mtext writes dir="rtl" only when the text has right-to-left characters and the
				// box is not already flagged RTL.
				s.exchangeString("dir",isRTL() && !styles.isFlag(BoxStyle.RTL_FLAG) ? "rtl" : "", "");
			}

			if (type == TEXT_MO)
			{
				// On write the dictionary attributes are refreshed first, because each
				// exchangeString below receives the dictionary value as its default; in read modes
				// that default is null.
				if (s.getMode() == Serializer.WRITE_MODE)
				{
					updateOpAtts(s.getDefaultStyles());
				}

				stretchyAtt = s.exchangeString("stretchy", stretchyAtt, s.getMode() == Serializer.WRITE_MODE ? charOpAtts.getStretchy() : null);
				largeopAtt = s.exchangeString("largeop", largeopAtt, s.getMode() == Serializer.WRITE_MODE ? charOpAtts.getLargeop() : null);
				accentAtt = s.exchangeString("accent", accentAtt, s.getMode() == Serializer.WRITE_MODE ? charOpAtts.getAccent() : null);
				lspaceAtt = s.exchangeString("lspace", lspaceAtt, s.getMode() == Serializer.WRITE_MODE ? charOpAtts.getLspace() : null);
				rspaceAtt = s.exchangeString("rspace", rspaceAtt, s.getMode() == Serializer.WRITE_MODE ? charOpAtts.getRspace() : null);
			}

			if (type == TEXT_MI)
			{
				reserved = s.exchangeBoolean("wrs:reserved", reserved, false);
			}

			s.endTagQ();
		}

		public override AbstractBox cloneBox()
		{
			TextBox ret = new TextBox();
			onCloneBox(ret);
			return ret;
		}

		/// <summary>
		/// Gives small corrections, in the context's length unit, for where scripts and limits
		/// attach, depending on type, dimension and the characters in the text. Every combination
		/// not listed returns 0.
		/// </summary>
		public override int getBoxOffset(GraphicsContext gc, int boxDimension)
		{
			int charCode;
			
			if (type == TEXT_MO && Utf8.getLength(text) > 0)
			{
				if (opAtts.largeop) {
					if (WCharacterBase.isVeryLarge(Utf8.charCodeAt(text, 0)))
					{
						if (boxDimension == AbstractBox.BOX_DIMENSION_X_SUB)
						{
							// A lone integral sign in the stix font family moves its subscript 0.4
							// left instead of the usual 0.3.
							if (Std.fromCharCode(0x222B).Equals(text) && "stix".Equals(gc.getStyle().getFontFamily()))
							{
								return - gc.getLength(0.4);

							}
							return - gc.getLength(0.3);
						}
						else if (boxDimension == AbstractBox.BOX_DIMENSION_X_SUP)
							return gc.getLength(0.1);
						else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_SUB)
							return gc.getLength(0.3);
					}
					else
					{
						if (boxDimension == AbstractBox.BOX_DIMENSION_Y_UNDER)
							return -gc.getLength(0.15);
						else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_OVER)
							return gc.getLength(0.1);
						charCode = Utf8.charCodeAt(text,Utf8.getLength(text)-1);
						if (!(WCharacterBase.isDigit(charCode) || WCharacterBase.isIdentifier(charCode)))
						{
							if (boxDimension == AbstractBox.BOX_DIMENSION_X_SUB)
								return - gc.getLength(0.1);
							else if (boxDimension == AbstractBox.BOX_DIMENSION_X_SUP)
								return - gc.getLength(0.1);
						}
					}
				}
				else if (charOpAtts.accent)
				{
					if (boxDimension == AbstractBox.BOX_DIMENSION_Y_OVER)
					{
						if (WCharacterBase.isTallAccent(Utf8.charCodeAt(text, 0)))
						{
							return gc.getLength(0.25);
						}
						else
							return gc.getLength(0.35);
					} else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_UNDER)
					{
						return - gc.getLength(0.2);
					}
				}
				else {
					if (boxDimension == AbstractBox.BOX_DIMENSION_Y_UNDER)
						return - gc.getLength(0.1);
				}
			}
			else if (type == TEXT_MI && Utf8.getLength(text) > 0)
			{
				// The flag stays true only when no character passes the tall-letter test (or the
				// long-letter test for under), and that case gives the larger over offset and no
				// under offset.
				bool tall = true;
				if (boxDimension == AbstractBox.BOX_DIMENSION_Y_OVER)
				{
					int size = Utf8.getLength(text);
					for (int i = 0; i < size; i++)
					{
						charCode = Utf8.charCodeAt(text,i);
						tall = tall && (!WCharacterBase.isTallLetter(charCode));
					}

					if (tall && gc.getDefaultStyles().isHandwritten())
					{
						return gc.getLength(0.0);
					}

					return gc.getLength(tall ? 0.30 : 0.1);

					
				} else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_UNDER)
				{
					int size = Utf8.getLength(text);
					for (int i = 0; i < size; i++)
					{
						charCode = Utf8.charCodeAt(text,i);
						tall = tall && (!WCharacterBase.isLongLetter(charCode));
					}
					return tall ? 0 : gc.getLength(0.1);
				} else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_SUP)
				{
					if (gc.getDefaultStyles().isHandwritten())
					{
						int size = Utf8.getLength(text);
						for (int i = 0; i < size; i++)
						{
							charCode = Utf8.charCodeAt(text,i);
							tall = tall && (!WCharacterBase.isTallLetter(charCode));
						}
						return gc.getLength(tall ? -0.20 : 0.25);
					}
				}
			}
			else if (type == TEXT_MN && Utf8.getLength(text) > 0)
			{
				if (boxDimension == AbstractBox.BOX_DIMENSION_Y_OVER)
				{
					return gc.getLength(0.1);
				} else if (boxDimension == AbstractBox.BOX_DIMENSION_Y_UNDER)
				{
					return - gc.getLength(0.1);
				}
			}
			return 0;	
		}

		/// <summary>
		/// Gets text uptil caret position x0 included and -1 replaced by ''
		/// (i. e. caret position -1 is going to get us '')</summary>
		public string leftText(int x0)
		{
			if (Utf8.getLength(text) == 0) return "";
			else return Utf8.sub(text,0,x0+1);
		}

		/// <summary>
		/// return text after caret position x0 </summary>
		public string rightText(int x0)
		{
			if (Utf8.getLength(text) == 0) return "";
			else {
				int l = Utf8.getLength(text);
				return l > x0 + 1 ? Utf8.sub(text,x0+1, l - (x0+1)) : "";
			}
		}

		public string midText(int x0, int x1)
		{
			if (Utf8.getLength(text) == 0) return "";
			else return Utf8.sub(text,x0+1, x1 - x0);
		}

		public string getText()
		{
			return text;
		}
		
		public int getTextLength()
		{
			if (text == null)
			{
				return 0;
			}
			else return Utf8.getLength(text);
		}

		/// <summary>
		/// Converts a space in eighteenths of an em, with the em taken as half the width of "m". A
		/// space of 5 with "m" 20 wide gives round(5/18 × 20 × 0.5) = 3.
		/// </summary>
		private int getActualSpace(GraphicsContext gc, int space)
		{
			double em = space / 18.0;
			int width = gc.getWidth("m");
			return (int) Math.Round(em * width * 0.5);
		}

		private AbstractBox getBrother(int i)
		{
			if (childPos + i < getParent().getCount() && childPos + i >= 0)
			{
				return getParent().getChild(childPos + 1);
			}
			else return null;
		}	
		
		/// <summary>
		/// With no styles provider it reports the cached attributes, which are false when none
		/// exist; with one it rebuilds them, but only for operators.
		/// </summary>
		public override bool isLargeOp(DefaultStylesProvider dsp)
		{
			if (dsp == null)
			{
				return opAtts != null && opAtts.largeop;
			}
			else if (type == TEXT_MO)
			{
				updateOpAtts(dsp);
				return opAtts.largeop;
			}
			else
			{
				return false;
			}
		}

		public bool isForcedLargeOpProperty()
		{
			return !(largeopAtt == null);
		}

		public bool isRTL()
		{
			if (text == null)
			{
				return false;
			}
			else
			{
				for (int i = 0, limit = Utf8.getLength(text); i < limit; i++)
				{
					if (WCharacterBase.isRTL(Utf8.charCodeAt(text, i))) return true;
				}
				return false;
			}
		}
		
		public bool isNewLine()
		{
			return Utf8.getLength(text) == 1 && Utf8.charCodeAt(text,0) == 10;
		}		

		// For the moment type must be recalculated outside.
		private void setType(int type)
		{
			this.type = type;
		}
		
		/// <summary>
		/// Rebuilds the attributes on every call, then reports movable limits only for operators.
		/// </summary>
		public override bool isMovableLimits(DefaultStylesProvider dsp)
		{
			updateOpAtts(dsp);
			return type == TextBox.TEXT_MO && opAtts.movablelimits;
		}

		public override bool isTextBox()
		{
			return true;
		}

		public bool isAccent()
		{
			return type == TextBox.TEXT_MO && accent;
		}

		/// <summary>
		/// Rebuilds the attributes before returning them, so callers see the current text and form.
		/// </summary>
		public OperatorAttributes getOpAtts(DefaultStylesProvider dsp)
		{
			updateOpAtts(dsp);
			return opAtts;
		}
		public bool isPotentialStretchyChar()
		{
			if (type == TextBox.TEXT_MO)
			{
				return OperatorDictionary.isPotentialStretchyChar(text, getForm());
			}
			else return false;
		}

		/// <summary>
		/// The explicit stretchy attribute is stored only for characters the dictionary lists as
		/// possibly stretchy; otherwise the call is ignored.
		/// </summary>
		public void setStretchyAtt(string b)
		{
			if (isPotentialStretchyChar())
			{
				stretchyAtt = b;
			}
		}

		/// <summary>
		/// Boxes with fewer than two children give false, because a stretchy operator needs a
		/// sibling to stretch against.
		/// </summary>
		public static bool containsPotentialStretchyChars(AbstractBox b)
		{
			int n = b.getCount();
			if (!(n > 1)) return false;
			else
			{
				for (int i = 0; i < n; i++)
				{
					AbstractBox child = b.getChild(i);
					if (child.isTextBox())
					{
						TextBox t = (TextBox) child;
						if (t.isPotentialStretchyChar()) return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Lays the box into stack grid cells. A stack line spans length columns: widths 10 and 12
		/// with spacing 2 give 10+2+12+2-2 = 24. A number puts one digit in each column, aligned by
		/// charAlign, and records the x of each digit. A space takes its cell's size.
		/// </summary>
		public void setStackLayout(int[] rowHeights, int[] columnWidths, int rowIndex, int columnIndex, int length, string charAlign, int charSpacing)
		{
			if (type == TextBox.TEXT_MSLINE)
			{
				width = 0;
				length += columnIndex;
				while (columnIndex < length)
				{
					width += columnWidths[columnIndex] + charSpacing;
					columnIndex++;
				}
				width-=charSpacing;
			}
			else if (type == TextBox.TEXT_MN)
			{
				int nl = layout.getNumCaretPositions();
				int offset = columnWidths[columnIndex];
				if (nl > 1)
				{
					// With two or more caret positions, the first digit is aligned inside the
					// first column: left sets the offset to 0, center to half the free space,
					// right to all of it. The box's x is moved by that offset.
					if (Styles.LEFT.Equals(charAlign))
					{
						offset = 0;
					}
					else if (Styles.CENTER.Equals(charAlign))
					{
						offset = (offset - layout.getCaretOffset(1, false)) / 2;
					}
					else
					{ //RIGHT
						offset = offset - layout.getCaretOffset(1, false);
					}
				}
				x += offset;
				layout.updateCaretOffset(0, false, 0);
				layout.updateCaretOffset(0, true, 0);
				stackPositions = new ArrayInt();

				//Do the spaces
				int counter = 1;
				int separation = -offset;
				int originalOffset = 0;
				// Worked case, right aligned, columns 10 wide, digits 6 wide, spacing 0, three
				// caret positions: offset 4, the first digit is placed at 0 and the second at 10,
				// caret offsets become 6 and 16, and the width is 16.
				while (counter < nl)
				{
					int caretOffset = layout.getCaretOffset(counter, false);
					int wrapSpace = caretOffset - originalOffset;
					originalOffset = caretOffset;
					separation = separation + columnWidths[columnIndex];
					int newOffset = separation;
					if (Styles.LEFT.Equals(charAlign))
					{
						newOffset = newOffset - columnWidths[columnIndex] + wrapSpace;
					}
					else if (Styles.CENTER.Equals(charAlign))
					{
						newOffset += (wrapSpace - columnWidths[columnIndex]) / 2;
					}
					stackPositions.push(newOffset - wrapSpace);
					layout.updateCaretOffset(counter, false, newOffset);
					layout.updateCaretOffset(counter, true, newOffset);
					columnIndex++;
					counter++;
					separation = separation + charSpacing;
				}
				width = separation - charSpacing;

			}
			else if (isSpace())
			{
				width = columnWidths[columnIndex];
				height = rowHeights[rowIndex];
			}
		}

		public int getLineCount() {
			return layout.getLineCount();
		}

		public bool isSpace()
		{
			if (getTextLength() == 0)
			{
				return false;
			}
			else return type == TEXT_MO && getText()[0] == 160;
		}
		
		/// <summary>
		/// Margins are skipped for large operators, horizontally stretched ones, accents, and
		/// operators whose grandparent is a stack.
		/// </summary>
		public bool applyMOMargins() {
			return !opAtts.largeop && !stretchyHorizontal && !accent && !(parent != null && parent.parent != null && parent.parent is StackBox);
		}
		
		public void setReserved(bool reserved) {
			this.reserved = reserved;
		}
		
		public bool isReserved() {
			return reserved;
		}

		/// <summary>
		/// True for code points 0x2061 through 0x2064, the invisible operators marked in edit mode.
		/// </summary>
		private bool isInvisibleOperator(int codePoint) {
			return codePoint >= 0x2061 && codePoint <= 0x2064;
		}
	}
}
