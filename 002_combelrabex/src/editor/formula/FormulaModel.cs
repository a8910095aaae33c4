/*
 * Holds a formula as a tree of boxes rooted at a TopBox and turns caret moves, typing, styling,
 * clipboard, undo and redo, and MathML import and export into changes on that tree. A caret is a
 * linear position plus a signed length over the whole tree. Each edit rebuilds a selection from it
 * with BoxUtils, changes the tree through InsertBox or the selection's own delete, restyles with
 * updateStyles and snaps the caret back onto editable positions. Edits push UndoItems, and calls
 * bracketed by beginModificationGroup and endModificationGroup compose into one undo step.
 * Geometry queries such as getWidth, caret rectangles and hit tests throw until recalc has made
 * the root calc-valid, and paint reads the same layout afterwards. Flags such as contentChanged
 * and caretPositionChanged build up until resetStates, for the host to poll.
 */
using System;
using com.belrabex.editor.formula.box;
using com.belrabex.util.css;
using com.belrabex.util.graphics;
using com.belrabex.util.type;
using com.belrabex.util.xml;
using com.belrabex.system;
using com.belrabex.editor.util;
using com.belrabex.common.type;

namespace com.belrabex.editor.formula
{
	using Arrays = com.belrabex.util.type.Arrays;
	using IntegerTools = com.belrabex.util.type.IntegerTools;
	using com.belrabex.std;
	using StringTools = com.belrabex.std.StringTools;
	using Std = com.belrabex.std.Std;
	using WCharacterBase = com.belrabex.util.xml.WCharacterBase;
	using WInteger = com.belrabex.common.WInteger;

	/// <summary>
	/// This class is the core of the editor. It is responsible of manage the box
	/// hierarchy and provide functionality to manipulate it. It also provides to
	/// the user interface layer with the functions to obtain the boxes displayed
	/// to the user. The swing or flex implementation could be considered the
	/// FormulaModel graphic representation.
	/// </summary>
	public class FormulaModel : DefaultStylesProvider, Comparator<string>
	{
		/// <summary>
		/// Undo type for the insert box operation - box has been added at non-empty selection.
		/// </summary>
		public static readonly int INSERT_REASON = 0;

		/// <summary>
		/// Undo type for delete box operation - selection has been deleted.
		/// </summary>
		public static readonly int DELETE_REASON = 1;

		/// <summary>
		/// Undo type for styles box operation - some selection's style has been modified.
		/// </summary>
		public static readonly int STYLES_REASON = 2;

		/// <summary>
		/// Undo type for paste box operation - some MathML has been pasted.
		/// </summary>
		public static readonly int PASTE_REASON = 3;

		/// <summary>
		/// Undo type for undo/redo operation - editor content has been undone/redone.
		/// </summary>
		public static readonly int UNDO_REASON = 4;

		/// <summary>
		/// Edit mode constant - normal edit mode.
		/// </summary>
		public const int READ_WRITE = 0;

		/// <summary>
		/// Edit mode constant - normal edit mode reached by a transition from READ_ONLY mode.
		/// </summary>
		public const int READ_WRITE_TRANSIENT = 1;

		/// <summary>
		/// Edit mode constant - read-only mode reached by a transition from READ_WRITE mode.
		/// </summary>
		public const int READ_ONLY_TRANSIENT = 2;

		/// <summary>
		/// Edit mode constant - read-only mode where the editor can only display formulas and
		///              the caret navigates between editable portions of the editor's
		///              content.
		/// </summary>
		public const int READ_ONLY = 3;

		/// <summary>
		/// Initial values for emptyScriptBoxColor and emptyBoxColor, passed through the setters by
		/// the constructor. getDefaultStyle paints empty TokensBoxes with them, using the script
		/// one for empty boxes in script positions, except in FULL_ICONS_MODE.
		/// </summary>
		private static int EMPTY_INNER_BOX_COLOR = 6988906;
		private static int EMPTY_BOX_COLOR = 25600;

		/// <summary>
		/// Starting value of textArgumentsColor; getDefaultStyle gives this color to maction boxes
		/// whose isTextArgument() is true.
		/// </summary>
		public static int TEXT_ARGUMENT_COLOR = 1805709;

		/// <summary>
		/// Indicates what highlighted words are enabled
		/// </summary>
		public static readonly string ALL_HIGHLIGHT_MODES = "words,tokens,roots,brackets,encloses,underovers";

		public static readonly string DEFAULT_HIGHLIGHT_MODES = "";

		/// <summary>
		/// Display mode constant - edition panel will adapt its size to display the formula without breaking lines.
		/// </summary>
		public static readonly int DISPLAY_BLOCK = 0;

		/// <summary>
		/// Display mode constant - edition panel will adapt its size to display the formula breaking lines.
		/// </summary>
		public static readonly int DISPLAY_INLINE = 1;
		/// <summary>
		/// Mode constant for edition.
		/// </summary>
		public static readonly int EDIT_MODE = 0;

		/// <summary>
		/// Constant for numbers arabic "0",...,"9".
		/// </summary>
		public static int EUROPEAN_NUMBERS = 0;

		/// <summary>
		/// Constant for numbers arabic indic "٠",...,"٩".
		/// </summary>
		public static int ARABIC_INDIC_NUMBERS = 2;

		/// <summary>
		/// Constant for numbers eastern arabic indic eastern "۰",...,"۹".
		/// </summary>
		public static int EASTERN_ARABIC_INDIC_NUMBERS = 3;

		/// <summary>
		/// Join modes for digit separators, stored by setDigitSeparatorJoinMode and handed to
		/// StandardMathML. DISABLED is also the value that a repeated non-forced call falls back
		/// to.
		/// </summary>
		public static readonly int DIGIT_SEPARATOR_JOIN_DISABLED = 0;

		public static readonly int DIGIT_SEPARATOR_JOIN_AUTO = 1;

		public static readonly int DIGIT_SEPARATOR_JOIN_ALL = 2;

		/// <summary>
		/// Mode constant for non editable formula using characters.
		/// </summary>
		public static readonly int VISUALIZATION_MODE = 1;

		/// <summary>
		/// Mode constant for non editable formula using simple icons.
		/// </summary>
		public static readonly int ICONS_MODE = 2;

		/// <summary>
		/// Mode constant for non editable formula using advanced icons.
		/// </summary>
		public static readonly int FULL_ICONS_MODE = 3;

		/// <summary>
		/// Decoration colors that paintBox draws only in EDIT_MODE: the mtext outline when
		/// showMtextBorder is set, and the marker drawn under space text boxes inside msrow and
		/// mscarries rows.
		/// </summary>
		public static readonly int MTEXT_BORDER_COLOR = 0xa2e8;
		public static readonly int SPACE_COLOR = 0xdddddd;

		/// <summary>
		/// Outline color for every LongDivBox and for a StackBox that is not the direct child of a
		/// LongDivBox, also drawn only in EDIT_MODE.
		/// </summary>
		public static readonly int ELEMENTARY_BORDER_COLOR = 0xcddce3;

		/*
		 * Must be ordered so that users only have to adapt opening delimiters
		 * consistently with AUTOFORMAT_CLOSERS. The system supports using the same
		 * character for opening and closing is needed.
		 */
		public static readonly string AUTOFORMAT_CLOSERS = "@)@]@[@}@";

		/// <summary>
		/// Single-character operators wrapped in "@", the form isAutoformatCharacter expects.
		/// isSpecialFracStop uses this list so that, during selectCurrentAtom, a fraction reached
		/// right after one of these operators ends the scan. Here the operator is the no-break
		/// space, which insertChar also produces for a typed space.
		/// </summary>
		public static string AUTOFORMAT_SPECIAL_FRAC_OPERATORS = "@\u00a0@";

		/// It is necessary to surround characters with some delimiters, if not some
		/// operator word such as "add" will be understood as a "d" operator and
		/// replaced in that way.
		public static readonly string AUTOFORMAT_IGNORED_OPERATORS = "@.@" + Std.fromCharCode(160) +"@";

		/// <summary>
		/// CSV read in pairs by setAutoformatDelimiters, which yields openers "(", "[", "]", "{"
		/// and closers ")", "]", "[", "}". insertTextAutoformatted and handleDelimiters check
		/// openers first, so a typed "]" is treated as an opener paired with "[".
		/// </summary>
		private static readonly string DEFAULT_AUTOFORMAT_DELIMITERS = "(,),[,],],[,{,}";

		/// <summary>
		/// Hash table used to store default spacing values in case of nonmathml
		/// properties are not used (for exemple using mathml or exporting mathml
		/// expressions). The keys of this table are different for each type of space
		/// that must be taken into account. For exemple if the related property of
		/// space is "fraction-sep" the key is "fraction-sep".
		/// </summary>
		private Hash<string> spacings;

		/// <summary>
		/// Map from selector strings to styles, set by setStyleSheet. Keys are looked up as literal
		/// strings such as "mi", ".name", "mi:greek" or ":scriptlevel(2)". It stays null until set,
		/// and getDefaultStyle only reads it when it is non-null.
		/// </summary>
		private Hash<BoxStyle> styleSheet;

		private bool defaultStretchy;

		private bool rightToLeftInStacks;

		private bool greekTyping;
		public bool globalStylesEnabled;

		private bool showMtextBorder;

		/// <summary>
		/// Mode names from setHighlightModes, split on commas; highlightEnabled tests membership
		/// for the rules in setCaret.
		/// </summary>
		private Array<string> highlightModes;

		/// <summary>
		/// Autoformat state read by insertText and the atom scan. The opener and closer lists are
		/// parallel, so the same index pairs a delimiter with its partner.
		/// autoformatIgnoredOperators keeps the "@"-wrapped form.
		/// </summary>
		private bool autoformat;
		private Array<string> autoformatOpeners;
		private Array<string> autoformatClosers;
		private string autoformatIgnoredOperators;
		private Array<string> autoformatFracIgnoredWords;

		private bool keyboardNudging;

		/// <summary>
		/// Attributes of the root math element that TopBox does not support. setXml captures them
		/// and getXml writes them back, so they survive a load and save; setNamespace renames the
		/// keys of namespace declarations.
		/// </summary>
		private Hash<string> unknownTopAttributes;

		private string customFontAdjust;
		private bool autoItalicEnabled;
		private int digitSeparatorJoinMode;
		/// <summary>
		/// Prefix taken from a prefixed root element name in setXml, for example "m" from "m:math".
		/// When it is set, updateXmlNamespace applies it to the exported XML.
		/// </summary>
		private string customNamespace;
		private string customXmlns;
		private bool namespaceInAttributes;

		/// <summary>
		/// Root of the tree; setBoxImpl only ever stores a TopBox here and wraps any other box
		/// first.
		/// </summary>
		private AbstractBox box;

		/// <summary>
		/// The caret is a linear position over all positions of the tree plus a signed length. A
		/// negative length means the selection runs backward from caretBegin, which getSelection0
		/// turns into a reversed selection. caretMode is copied onto every selection that
		/// getSelection builds.
		/// </summary>
		private int caretBegin;
		private int caretLength;
		private int caretMode;

		private int mode;
		private int display;

		/// <summary>
		/// Nesting depth of beginModificationGroup calls. Only the outermost call records
		/// undoGroupPosition, which is the undo buffer length that pushUndo composes above.
		/// </summary>
		private int modificationGroupIndex;
		/// <summary>
		/// Undo and redo stacks of UndoItem; undoState decides which one receives new items, see
		/// getUndoBuffer.
		/// </summary>
		private Array<UndoItem> undoBuffer;
		private Array<UndoItem> redoBuffer;
		private int undoGroupPosition;
		private UndoState undoState;

		/// <summary>
		/// Internal clipboard holding the MathML string of the last copy or setClipboard; null
		/// means there is nothing to paste.
		/// </summary>
		private string copyBuffer;

		/// <summary>
		/// Notification flags set by the raise methods and cleared only together, by resetStates,
		/// so a host can poll them after each batch of calls.
		/// </summary>
		private bool contentChanged;
		private bool caretPositionChanged;
		private bool clipboardChanged;
		private bool styleChanged;
		private bool renderingFinished;

		private StandardMathML standardMathML;

		/// <summary>
		/// defaultStyles is the sparse editor-wide style that getDefaultStyle starts from.
		/// originalDefaultStyles is fully populated and is the style used by clearStyles and
		/// returned by getDesiredDefaultStyles.
		/// </summary>
		private BoxStyle defaultStyles;
		private BoxStyle originalDefaultStyles;

		/// <summary>
		/// Lazily rebuilt cache of the style the next inserted box gets at the caret. It is set to
		/// null whenever the caret really moves or styles change.
		/// </summary>
		private BoxStyle currentStyles;
		private BoxStyle currentActualStyles;

		private int emptyBoxColor;
		private int emptyScriptBoxColor;

		/// <summary>
		/// Selectable box under the collapsed caret after the last setCaret with highlight modes
		/// on. It is kept even when not highlighted, so the next call can clear its flag.
		/// </summary>
		private SelectableBox focusedBox;
		/// <summary>
		/// Range marked by setTransformationError; raiseContentChanged drops it.
		/// </summary>
		private AbstractSelection errorSelection;

		/// <summary>
		/// Sorted by length and deduplicated by setReservedWords; handed to every InsertBox.
		/// </summary>
		public Array<string> reservedWords;

		private bool forceReservedWords;
		private bool forceSplitNotReservedWords;
		private string reservedWordsColor;
		private int textArgumentsColor;
		private bool enableFormulaStrings; // If set to false, formula strings will be converted into mstyle > mo
		private int editMode;
		public int numberInputMode; //DEVICE feature: for each device we've to use a language.
		private bool allowInnerNewLines;

		/// <summary>
		/// Sets every option to its default, builds both default styles and ends with reset().
		/// reset needs editMode, the styles and the reserved words already in place, because it
		/// installs the first root and runs updateStyles on it.
		/// </summary>
		public FormulaModel()
		{

			// Serialising a fresh instance of each box type in init mode registers its tags with
			// the serializer before any document is read. The registry is static and read without
			// a lock, so it is filled once, by the first model, while other threads wait.
			Serializer s = new Serializer(this);

			s.setMode(Serializer.INIT_MODE);

			lock (Serializer.tag2Box)
			{
			// The presence of the "mi" tag serves as the mark that registration has already run.
			if (!Serializer.tag2Box.exists("mi"))
			{
			new FractionBox().onSerialize(s);
			new TextBox().onSerialize(s);
			new TokensBox().onSerialize(s);
			new TopBox().onSerialize(s);
			new SubSupBox().onSerialize(s);
			new RootBox().onSerialize(s);
			new BracketsBox().onSerialize(s);
			new MatrixBox().onSerialize(s);
			new StackBox().onSerialize(s);
			new LongDivBox().onSerialize(s);
			new UnderOverBox().onSerialize(s);
			new ActionBox().onSerialize(s);
			new EncloseBox().onSerialize(s);
			new MultiscriptBox().onSerialize(s);
			new ErrorBox().onSerialize(s);
			new SpaceBox().onSerialize(s);
			new ParagraphBox().onSerialize(s);
			new PaddedBox().onSerialize(s);
			}
			}

			// Five further comma-separated entries, built from code points, are appended after the
			// five Latin function names.
			string reservedWords = "";
			reservedWords += Std.fromCharCode(1580);
			reservedWords += Std.fromCharCode(1575);
			reservedWords += ",";
			reservedWords += Std.fromCharCode(1580);
			reservedWords += Std.fromCharCode(1578);
			reservedWords += Std.fromCharCode(1575);
			reservedWords += ",";
			reservedWords += Std.fromCharCode(1592);
			reservedWords += Std.fromCharCode(1604);
			reservedWords += ",";
			reservedWords += Std.fromCharCode(1604);
			reservedWords += Std.fromCharCode(1608);
			reservedWords += ",";
			reservedWords += Std.fromCharCode(1604);
			reservedWords += Std.fromCharCode(1591);
			// At this point this.box is still null, so setReservedWords skips its invalidateAll
			// branch. The forced-word setters it calls do nothing more, because both flags still
			// hold their default false.
			setReservedWords("sin,cos,tan,log,ln," + reservedWords);

			focusedBox = null;
			mode = EDIT_MODE;
			display = DISPLAY_BLOCK;
			setEmptyBoxColor(EMPTY_BOX_COLOR);
			setEmptyScriptBoxColor(EMPTY_INNER_BOX_COLOR);
			editMode = READ_WRITE;
			this.copyBuffer = null;
			forceReservedWords = false;
			forceSplitNotReservedWords = false;
			reservedWordsColor = "#0000ff";
			numberInputMode = EUROPEAN_NUMBERS;
			textArgumentsColor = TEXT_ARGUMENT_COLOR;
			allowInnerNewLines = false;
			autoformatFracIgnoredWords = new Array<string>();
			enableFormulaStrings = false;
			greekTyping = false;
			globalStylesEnabled = true;
			defaultStretchy = false;
			rightToLeftInStacks = false;
			showMtextBorder = true;
			setHighlightModes(DEFAULT_HIGHLIGHT_MODES);
			autoformat = false;
			setAutoformatDelimiters(DEFAULT_AUTOFORMAT_DELIMITERS);
			setAutoformatIgnoredOperators(AUTOFORMAT_IGNORED_OPERATORS);
			keyboardNudging = true;
			customFontAdjust = null;
			autoItalicEnabled = true;
			digitSeparatorJoinMode = DIGIT_SEPARATOR_JOIN_DISABLED;
			customNamespace = null;
			customXmlns = null;
			namespaceInAttributes = false;

			unknownTopAttributes = new Hash<string>();

			standardMathML = new StandardMathML();

			spacings = new Hash<string>();

			// defaultStyles starts with only the proportional size of 100 set; the remaining
			// defaults live in originalDefaultStyles.
			defaultStyles = new BoxStyle();
			defaultStyles.setP(100.0);
			originalDefaultStyles = new BoxStyle();
			originalDefaultStyles.setP(100.0);
			originalDefaultStyles.setFontSize(16);
			originalDefaultStyles.setLineWidth(1);
			originalDefaultStyles.setZoom(1.0);
			originalDefaultStyles.setColor(0x000000);
			originalDefaultStyles.setFontFamily("inherit");
			originalDefaultStyles.setFlag(BoxStyle.ITALIC_FLAG, false);
			originalDefaultStyles.setFlag(BoxStyle.BOLD_FLAG, false);
			originalDefaultStyles.setFlag(BoxStyle.MTEXT_FLAG, false);
			originalDefaultStyles.setFlag(BoxStyle.FORCED_LIGATURE_FLAG, false);
			originalDefaultStyles.setFlag(BoxStyle.INVISIBLE_FLAG, false);
			originalDefaultStyles.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, true);
			originalDefaultStyles.setFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG, false);
			originalDefaultStyles.setAlign(BoxStyle.AUTO_ALIGN);
			originalDefaultStyles.setFlag(BoxStyle.POSITIONABLE_FLAG, true);
			originalDefaultStyles.setClassType("");
			modificationGroupIndex = 0;
			// Installs an empty root and clears caret and undo state; this call has to come after
			// all the settings above.
			reset();
		}

		/// <summary>
		/// Paints a box and then its children inside a translation to the box origin, so children
		/// use coordinates relative to their parent. An invisible box returns before translating,
		/// so its whole subtree is skipped. The order is edit-mode decorations, background, the
		/// box's own painting, then children, so children draw over their parent's background.
		/// </summary>
		public void paintBox(AbstractBox b, GraphicsContext gc)
		{
			if (b.actualStyles.isFlag(BoxStyle.INVISIBLE_FLAG))
			{
				return;
			}

			int n = b.getCount();
			gc.setStyle(b.actualStyles);
			gc.beginTranslate(b.x, b.y, b.width, b.height);
			if (mode == EDIT_MODE)
			{
				if (b.isTextBox())
				{
					TextBox tb = (TextBox)b;
					if (tb.type == TextBox.MTEXT_TYPE)
					{
						if (showMtextBorder)
						{
							// The previous color is saved and restored around each decoration, so
							// the box's own painting keeps the color from its style.
							int tp = gc.getColor();
							gc.setColor(MTEXT_BORDER_COLOR);
							BoxUtils.drawBoxRectangle(gc, b, 0, 0, 0, 0, false, false);
							gc.setColor(tp);
						}
					}
					else
					{
						if (tb.isSpace())
						{

							// Only spaces inside an msrow or mscarries row get the marker.
							if (b.parent != null && b.parent.isTokensBox() && (((TokensBox)b.parent).type == TokensBox.MSROW || ((TokensBox)b.parent).type == TokensBox.MSCARRIES))
							{
								int tp = gc.getColor();
								gc.setColor(SPACE_COLOR);
								// Marker height is the smaller of five sixths of the baseline and
								// the baseline minus one, rounded. Baseline 12 gives min(10, 11) =
								// 10, and baseline 3 gives min(2.5, 2) = 2. Lines are drawn at the
								// left edge, at width - 1 and along the baseline.
								int rectHei = (int) System.Math.Round(System.Math.Min(b.baseline * 5.0 / 6.0, b.baseline - 1));
								gc.drawVerticalLine(0, 0, rectHei, b.baseline - rectHei);
								gc.drawVerticalLine(0, b.width - 1, rectHei, b.baseline - rectHei);
								gc.drawHorizontalLine(0, 0, b.baseline, b.width);
								gc.setColor(tp);
							}
						}
					}
				}
				else if (b is LongDivBox || b is StackBox && (b.parent == null || !(b.parent is LongDivBox)))
				{
					int tp = gc.getColor();
					gc.setColor(ELEMENTARY_BORDER_COLOR);
					BoxUtils.drawBoxRectangle(gc, b, 0, 0, 0, 0, false, false);
					gc.setColor(tp);
				}
			}

			// Newline text boxes never fill a background.
			bool paintBgColor = !(b is TextBox) || !((TextBox)b).isNewLine();
			if (b.actualStyles.isFlagMask(BoxStyle.BACKGROUNDCOLOR_FLAG) && paintBgColor)
			{
				int tp = gc.getColor();
				gc.setColor(b.actualStyles.getBackgroundColor());
				int x = 0;
				int width = b.width;
				int y = 0;
				int height = b.height;
				// Inside a single-line TokensBox the fill starts at the row's top (y = -b.y in box
				// coordinates) and spans the row's height. Neighbouring backgrounds of different
				// heights therefore line up as one band.
				if (b.parent != null && b.parent.isTokensBox())
				{
					TokensBox tk = (TokensBox) b.parent;
					if (!tk.isMultiLine())
					{
						y = -b.y;
						height = tk.height;
					}
				}
				gc.fillRect(x, y, width, height);
				gc.setColor(tp);
			}

			b.onPaintWithMode(gc, mode);
			for (int i = 0; i < n; i++)
			{
				AbstractBox child = b.getChild(i);
				paintBox(child, gc);
			}
			gc.endTranslate(b.x, b.y, b.width, b.height);
		}

		/// <summary>
		/// Lays out the subtree, refreshes the cached insertion styles, then calls needsRecalc,
		/// which throws if the root is still not calc-valid.
		/// </summary>
		public void recalcBox(AbstractBox b, GraphicsContext gc)
		{
			updateCalc(b, gc);
			updateCurrentActualStyles();
			needsRecalc();
		}

		/// <summary>
		/// Painting reads the positions that updateCalc stored, so recalc must have run first;
		/// afterwards renderingFinished is set.
		/// </summary>
		public void paint(GraphicsContext graphicsContext)
		{
			graphicsContext.setStyle(getDefaultStyles());
			graphicsContext.setFormat(this);
			paintBox(getBox(), graphicsContext);
			raiseRenderingFinished();
		}

		public void paintClient(ClientGraphicsContext graphicsContext)
		{
			GraphicsContext a = new ClientGraphicsContextImpl(graphicsContext);
			paint(a);
		}

		/// <summary>
		/// The underline caret is refreshed after layout because it reads child positions and
		/// widths computed by updateCalc.
		/// </summary>
		public void recalc(GraphicsContext graphicsContext)
		{
			// Recursively
			graphicsContext.setStyle(getDefaultStyles());
			graphicsContext.setFormat(this);
			recalcBox(getBox(), graphicsContext);
			recalcUnderlineCaret();
		}

		public void recalcClient(ClientGraphicsContext graphicsContext)
		{
			GraphicsContext gc = new ClientGraphicsContextImpl(graphicsContext);
			recalc(gc);
		}

		/// <summary>
		/// Single instance that updateBoxUnderlineRectangle changes in place and
		/// getUnderlineCaretRectangle returns as it is; a zero rectangle means no underline.
		/// </summary>
		private Rectangle underlineCaretRectangle = Rectangle.newRectangle0(0, 0, 0, 0);

		/// <summary>
		/// Vertical gap in pixels between the lowest underline of the target and the underline
		/// caret.
		/// </summary>
		private static readonly int UNDERLINE_CARET_PADDING = 2;

		/// <summary>
		/// Chooses what the underline caret spans. Only a collapsed selection, with x0 equal to x1,
		/// has a target. Inside an mtext text box there is no underline. A text selection or an
		/// empty target underlines the whole target, and a caret next to a text box with several
		/// lines gets none. Otherwise the underline covers the run of children on the same visual
		/// line as the caret.
		/// </summary>
		private void recalcUnderlineCaret()
		{
			/* Recalcs the underline caret. */
			AbstractSelection currentSelection = getSelection();
			bool isTextSelection = currentSelection is TextSelection;
			AbstractBox underlineCaretTarget = null;

			if (currentSelection != null && currentSelection.x0 == currentSelection.x1)
			{
				AbstractBox target = currentSelection.getBox();
				underlineCaretTarget = target;
			}

			if (underlineCaretTarget != null)
			{
				if (isTextSelection && underlineCaretTarget.isTextBox() && ((TextBox)underlineCaretTarget).type == TextBox.MTEXT_TYPE)
				{
					updateBoxUnderlineRectangle(underlineCaretRectangle, null, -1, -1);
					return;
				}

				if (isTextSelection || underlineCaretTarget.getCount() == 0)
				{
					updateBoxUnderlineRectangle(underlineCaretRectangle, underlineCaretTarget, -1, -1);
				}
				else
				{
					if (underlineCaretTarget.isTokensBox() && currentSelection.x0 == currentSelection.x1)
					{
						int position = currentSelection.x0;
						if (isChildMultilineMtext(underlineCaretTarget, position - 1) || isChildMultilineMtext(underlineCaretTarget, position))
						{
							updateBoxUnderlineRectangle(underlineCaretRectangle, null, -1, -1);
							return;
						}
					}

					// The bounds are child indexes, left inclusive and right exclusive, found by
					// walking outward while the children keep laying out left to right.
					int left = getLeftmostLinePosition(currentSelection, underlineCaretTarget);
					int right = getRightmostLinePosition(currentSelection, underlineCaretTarget);
					updateBoxUnderlineRectangle(underlineCaretRectangle, underlineCaretTarget, left, right);
				}
			}
			else
			{
				updateBoxUnderlineRectangle(underlineCaretRectangle, null, -1, -1);
			}
		}

		/// <summary>
		/// Walks left from x0 while the previous child is not a newline and ends at or before the
		/// start of the next child. When left equals the child count there is no child to compare,
		/// so one step is always taken. With children at x 0, 10 and 20, each 10 wide, and x0 = 2
		/// the result is 0. If child 1 had wrapped to x 0 after child 0 at x 50, the walk would
		/// stop at 1.
		/// </summary>
		private int getLeftmostLinePosition(AbstractSelection selection, AbstractBox target)
		{
			int left = selection.x0;
			while (left > 0 && !BoxUtils.isNewline(target.getChild(left - 1)) && (left >= target.getCount() || isChildLeftwards(target, left - 1, left)))
			{
				left--;
			}
			return left;
		}

		/// <summary>
		/// Counterpart of getLeftmostLinePosition. The child at x0 is always included unless it is
		/// a newline, and further children are added while each starts at or after the end of the
		/// one before. The result is an exclusive end index.
		/// </summary>
		private int getRightmostLinePosition(AbstractSelection currentSelection, AbstractBox underlineCaretTarget)
		{
			int right = currentSelection.x0;
			while (right < underlineCaretTarget.getCount() && !BoxUtils.isNewline(underlineCaretTarget.getChild(right)) && (right == currentSelection.x0 || isChildLeftwards(underlineCaretTarget, right - 1, right)))
			{
				right++;
			}
			return right;
		}

		/// <summary>
		/// True when both indexes are in range and the left child ends at or before the right
		/// child's start. Any out-of-range index gives false, which ends the walks above.
		/// </summary>
		private bool isChildLeftwards(AbstractBox parent, int leftPosition, int rightPosition)
		{
			if (IntegerTools.inRange(leftPosition, 0, parent.getCount()) && IntegerTools.inRange(rightPosition, 0, parent.getCount()))
			{
				AbstractBox left = parent.getChild(leftPosition);
				AbstractBox right = parent.getChild(rightPosition);
				return left.x + left.width <= right.x && !(left.x > right.x);
			}
			return false;
		}

		/// <summary>
		/// Any text box with more than one line counts, whatever its type; invalid indexes and a
		/// null parent give false.
		/// </summary>
		private bool isChildMultilineMtext(AbstractBox parent, int childIndex)
		{
			if (parent != null && childIndex >= 0 && childIndex < parent.getCount())
			{
				AbstractBox candidate = parent.getChild(childIndex);
				return candidate.isTextBox() && ((TextBox)candidate).getLineCount() > 1;
			}
			return false;
		}

		/// <summary>
		/// With from and to at -1, the whole box is underlined at its lowest underline. Otherwise
		/// the width is the sum of the child widths from from up to to, starting at child from. In
		/// right-to-left layout the start moves by that child's width minus the total: children 8
		/// and 6 wide give width 14 and x shifted by 8 - 14 = -6. The line always sits
		/// UNDERLINE_CARET_PADDING below the lowest underline and is 1 pixel high.
		/// </summary>
		private void updateBoxUnderlineRectangle(Rectangle rectangle, AbstractBox box, int from, int to)
		{
			if (box != null)
			{
				int x;
				int width = 0;
				Point p = BoxUtils.getBoxPoint(null, box);
				if (from != -1 && to != -1)
				{
					int y = BoxUtils.getLowestUnderlineRange(box, from, to);
					for (int i = from; i < to; i++)
					{
						width += box.getChild(i).width;
					}

					// from equal to to gives a zero-width underline at the box origin.
					if (from == to)
					{
						x = p.x;
					}
					else
					{
						x = p.x + box.getChild(from).x;
						if (isRTL())
						{
							x += box.getChild(from).width - width;
						}
					}
					rectangle.x = x;
					rectangle.y = p.y + y + UNDERLINE_CARET_PADDING;
					rectangle.width = width;
					rectangle.height = 1;
				}
				else
				{
					x = p.x;
					int y = BoxUtils.getLowestUnderline(box);
					width = box.width;
					rectangle.x = x;
					rectangle.y = p.y + y + UNDERLINE_CARET_PADDING;
					rectangle.width = width;
					rectangle.height = 1;
				}
			}
			else
			{
				rectangle.set(0, 0, 0, 0);
			}
		}

		/// <summary>
		/// Marks invalid every child flagged dependsOnParent, and recursively the chain of
		/// dependants below it. It returns true when at least one direct child was invalidated,
		/// which tells updateCalc to run a second pass.
		/// </summary>
		private bool invalidateDependants(AbstractBox b)
		{
			bool ret = false;
			for (int c = b.getCount(), i = 0; i < c; i++)
			{
				AbstractBox child = b.getChild(i);
				if (child.dependsOnParent)
				{
					child.isCalcValid = false;
					ret = true;
					invalidateDependants(child);
				}
			}
			return ret;
		}

		/// <summary>
		/// Post-order layout: children are calculated before their parent, and boxes already
		/// calc-valid are skipped together with their subtree. For a box that does not depend on
		/// its parent, the dependants are invalidated and laid out once, and the parent is
		/// measured. They are then invalidated and laid out again, so they see the parent's new
		/// size, and the parent is calculated once more.
		/// </summary>
		private void updateCalc(AbstractBox b, GraphicsContext gc)
		{
			if (b.isCalcValid)
			{
				return;
			}
			int n = b.getCount();
			if (!b.dependsOnParent)
			{
				invalidateDependants(b);
			}
			for (int i = 0; i < n; i++)
			{
				updateCalc(b.getChild(i), gc);
			}
			gc.setStyle(b.actualStyles);
			b.onCalcWithMode(gc, mode);
			b.isCalcValid = true;
			if (!b.dependsOnParent && invalidateDependants(b))
			{
				for (int i = 0; i < n; i++)
				{
					updateCalc(b.getChild(i), gc);
				}
				gc.setStyle(b.actualStyles);
				b.onCalc(gc);
			}

			// Mirrors children for right-to-left boxes: child.x becomes width - x - child width,
			// so in a 100-wide box a child at 10 that is 20 wide moves to 70. This runs only when
			// the box was recalculated, since a valid box returns at the top, so positions are
			// never mirrored twice.
			if (b.styles.isFlag(BoxStyle.RTL_FLAG))
			{
				for (int i = 0; i < n; i++)
				{
					AbstractBox child = b.getChild(i);
					child.x = b.width - child.x - child.width;
				}
			}
		}

		/// <summary>
		/// Joins the default style for the box's tag and position with its own styles, then scales
		/// the proportional size by the parent's: parent P 75 and own P 100 give 75. With
		/// IGNORE_PROPORTIONAL_SIZE_FLAG set, the size is fixed at 100 and the parent is not
		/// consulted.
		/// </summary>
		public BoxStyle getActualStyle(BoxStyle styles, AbstractBox b, AbstractBox parent)
		{
			BoxStyle defaultStyle = getDefaultStyle(b);
			BoxStyle actualStyle = BoxStyle.join(defaultStyle, styles);

			if (b.styles.isFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG))
			{
				actualStyle.setP(100);
			}

			if (parent != null && !b.styles.isFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG))
			{
				actualStyle.setP(parent.actualStyles.getP() * actualStyle.getP() / 100);
			}

			return actualStyle;
		}


		public AbstractBox getBox()
		{
			return box;
		}

		public void setBox(AbstractBox b)
		{
			setBoxImpl(b, true);
		}

		/// <summary>
		/// With reset, the caret and undo history are cleared. Without it, the change is grouped
		/// and a style undo item holding a clone of the old root is recorded, so setting the box
		/// can be undone. A non-TopBox is wrapped in a new TopBox and the method recurses with the
		/// wrapper, which stores it; the outer call then repeats updateStyles and the
		/// notifications. Nothing happens in a read-only mode.
		/// </summary>
		public void setBoxImpl(AbstractBox b, bool reset)
		{
			if (isReadOnly())
			{
				return;
			}
			if (reset)
			{
				reset0();
			}
			else
			{
				beginModificationGroup();
				undoStyle(box);
			}
			if (!b.isTopBox())
			{
				TopBox tb = new TopBox();
				tb.insertBox(0, b);
				setBoxImpl(tb, reset);
			}
			else
			{
				b.trimChildren();
				box = b;
			}
			updateStyles(box);
			if (!reset)
			{
				endModificationGroup();
			}
			raiseContentChanged();
			raiseCaretPositionChanged();
		}

		/// <summary>
		/// Returns at once when the given box is valid. Otherwise it climbs to the root and
		/// restyles from there, so inherited values come from restyled ancestors.
		/// </summary>
		public void updateStyles(AbstractBox b)
		{
			if (b.isStylesValid)
			{
				return;
			}
			for (; b.getParent() != null; b = b.getParent())
			{
			}
			updateStylesRec(b, false);
		}

		/// <summary>
		/// A valid box stops the descent, and none of its children are visited. The flag is set
		/// first so the box is not restyled twice. For a changed box with a parent, the parent's
		/// styles are joined under its own. The class type, IGNORE_PROPORTIONAL_SIZE_FLAG,
		/// DISPLAY_STYLE_FLAG and BACKGROUNDCOLOR_FLAG keep only the box's own settings, so those
		/// four are never inherited this way.
		/// </summary>
		private void updateStylesRec(AbstractBox b, bool changed)
		{
			if (b.isStylesValid)
			{
				return;
			}

			b.isStylesValid = true;
			int n;
			if (b.isStylesChanged || changed)
			{
				AbstractBox p = b.getParent();

				if (p != null)
				{
					string classType = b.styles.getClassType();
					bool ignorePropSize = b.styles.isFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG);
					bool isDisplayStyle = b.styles.isFlagMask(BoxStyle.DISPLAY_STYLE_FLAG);
					bool isBackgroundColor = b.styles.isFlagMask(BoxStyle.BACKGROUNDCOLOR_FLAG);
					b.styles = BoxStyle.join(p.styles, b.styles);
					b.styles.setClassType(classType);
					b.styles.setFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG, ignorePropSize);
					if (!isDisplayStyle)
					{
						b.styles.removeFromFlag(BoxStyle.DISPLAY_STYLE_FLAG);
					}
					if (!isBackgroundColor)
					{
						b.styles.removeFromFlag(BoxStyle.BACKGROUNDCOLOR_FLAG);
					}
				}
				b.onStyle();
				b.actualStyles = getActualStyle(b.styles, b, b.getParent());

				if (b.isTextBox())
				{
					((TextBox)b).updateMathvariant(this);
				}
			}
			// Children are restyled when this box changed or an ancestor did; isStylesChanged is
			// cleared only after the loop that reads it.
			n = b.getCount();
			for (int i = 0; i < n; i++)
			{
				AbstractBox child = b.getChild(i);
				updateStylesRec(child, b.isStylesChanged ? true : changed);
			}
			b.isStylesChanged = false;
		}

		/// <summary>
		/// The size getters throw through needsRecalc until recalc has made the root valid.
		/// </summary>
		public int getWidth()
		{
			needsRecalc();
			return box.width;
		}


		public int getHeight()
		{
			needsRecalc();
			return box.height;
		}

		public int getBaseline()
		{
			needsRecalc();
			return box.baseline;
		}

		public int getCaret()
		{
			return caretBegin;
		}

		public int getCaretLength()
		{
			return caretLength;
		}


		private bool highlightEnabled(string mode)
		{
			return highlightModes.contains(mode);
		}

		/// <summary>
		/// Moves the caret with mode 0, then recomputes highlight state, and the previous focused
		/// box always loses its highlight. In EDIT_MODE the selectable box at the caret is
		/// highlighted when an enabled rule matches. "numbers" matches a TEXT_TYPE text not in an
		/// msrow, and "words" a CI_TYPE text longer than one character such as "sin". For a
		/// TokensBox with more than one local position, the "tokens", "roots", "brackets",
		/// "encloses" and "underovers" rules below apply.
		/// </summary>
		public void setCaret(int caretBegin, int length)
		{
			setCaretMode(caretBegin, length, 0);

			if (highlightModes.Length > 0)
			{

				int caret = getCaret();

				BoxPosition pos = BoxUtils.findBoxPosition(getBox(), caret);
				AbstractBox scriptBox = pos.b;

				if (focusedBox != null)
				{
					focusedBox.highlighted = false;
					focusedBox = null;
				}

				if (scriptBox != null)
				{
					SelectableBox sb = scriptBox.getSelectableBox();
					if (sb != null && sb.canBeHighlighted && mode == EDIT_MODE)
					{
						bool highlight = false;
						int alc = sb.getLocalPositions();

						if (sb.isTextBox())
						{
							TextBox tb = (TextBox)sb;

							if (highlightEnabled("numbers") && tb.type == TextBox.TEXT_TYPE && (!tb.parent.isTokensBox() || ((TokensBox)tb.parent).type != TokensBox.MSROW))
							{
								highlight = true;
							}
							else
							{
								if (highlightEnabled("words") && tb.type == TextBox.CI_TYPE && tb.getTextLength() > 1)
								{
									highlight = true;
								}
							}
						}
						else
						{
							if (sb.isTokensBox())
							{


								if (alc > 1)
								{
									if (highlightEnabled("tokens") && sb.getParent() is TokensBox)
									{
										highlight = true;
									}

									// The root rule matches only when the caret sits at the last
									// local position of the last child of a RootBox.
									if (highlightEnabled("roots") && pos.x == alc - 1 && sb.getParent() is RootBox && sb.childPos == sb.getParent().getCount() - 1)
									{
										highlight = true;
									}
									if (highlightEnabled("brackets") && sb.getParent() is BracketsBox)
									{
										BracketsBox bb = (BracketsBox)sb.getParent();
										// Brackets are highlighted only when the open or the close
										// string is null or empty.
										if (bb.open == null || bb.open.Length == 0 || bb.close == null || bb.close.Length == 0)
										{
											highlight = true;
										}
									}

									if (highlightEnabled("encloses") && sb.getParent() is EncloseBox)
									{
										EncloseBox eb = (EncloseBox)sb.getParent();
										// An enclose is highlighted at its start when no left-side
										// notation is set and at its end when no right-side
										// notation is set. It is highlighted at any position when
										// none of the top, bottom, box-like or strike notations is
										// set.
										if (pos.x == 0 && (eb.notationCode & (EncloseBox.LONGDIV_LEFT | EncloseBox.RADICAL_LEFT | EncloseBox.LEFT | EncloseBox.ROUNDED_BOX | EncloseBox.CIRCLE)) == 0)
										{
											highlight = true;
										}
										if (pos.x == alc - 1 && (eb.notationCode & (EncloseBox.RIGHT | EncloseBox.ROUNDED_BOX | EncloseBox.CIRCLE)) == 0)
										{
											highlight = true;
										}
										if ((eb.notationCode & (EncloseBox.TOP | EncloseBox.BOTTOM | EncloseBox.ROUNDED_BOX | EncloseBox.CIRCLE | EncloseBox.UP_DIAGONAL_STRIKE | EncloseBox.DOWN_DIAGONAL_STRIKE | EncloseBox.VERTICAL_STRIKE | EncloseBox.HORIZONTAL_STRIKE)) == 0)
										{
											highlight = true;
										}
									}

									if (highlightEnabled("underovers") && sb.getParent().isUnderOver())
									{
										UnderOverBox uob = (UnderOverBox)sb.getParent();
										// Matches the child in position 1 of an UNDER_OVER or OVER
										// box and the child in position 0 of an UNDER box; &&
										// binds before ||.
										if ((uob.type == UnderOverBox.UNDER_OVER || uob.type == UnderOverBox.OVER) && sb.childPos == 1 || uob.type == UnderOverBox.UNDER && sb.childPos == 0)
										{
											highlight = true;
										}
									}
								}
							}
						}
						if (highlight)
						{
							sb.highlighted = true;
						}

						// Stored even when not highlighted, so the next setCaret can clear it.
						focusedBox = sb;
					}
				}
			}
			// The underline caret is recomputed from the current layout on every caret move.
			recalcUnderlineCaret();
		}

		/// <summary>
		/// caretPositionChanged is always set. The cached current styles are discarded only when
		/// begin, length or mode actually differ, so repeated calls with the same caret keep the
		/// pending styles set by appendCurrentStyles.
		/// </summary>
		public void setCaretMode(int caretBegin, int length, int mode)
		{
			raiseCaretPositionChangedImpl(!(this.caretBegin == caretBegin && caretLength == length) || !(caretMode == mode));
			this.caretBegin = caretBegin;
			caretLength = length;
			caretMode = mode;
		}

		/// <summary>
		/// pos is a signed step count, and zero does nothing. Without shift the caret collapses at
		/// caretBegin + pos, snapped to an editable position in the direction of motion.
		/// </summary>
		public void moveCaret(int pos, bool shift)
		{
			if (pos == 0)
			{
				return;
			}

			if (!shift)
			{
				int allPositions = BoxUtils.getAllPositions(this.box);
				int inc = pos >= 0 ? 1 : -1;

				int x0 = caretBegin + pos;
				x0 = getEditablePosition(x0, allPositions, inc, shift);
				setCaret(x0, 0);
			}
			else
			{
				// With shift, the anchor x1 = caretBegin + caretLength is snapped against the
				// direction of motion, and x0 advances one position per pass. A step is kept only
				// while the selection width, measured after BoxUtils widens it to whole boxes, has
				// changed once from the original. The loop stops when the width changes again,
				// keeping the last step of the first change: widths 0, 0, 3, 3, 5 apply the two
				// steps at width 3 and stop without applying 5.
				int allPositions = BoxUtils.getAllPositions(this.box);
				int inc = pos >= 0 ? 1 : -1;

				int x0 = caretBegin + pos;
				int x1 = caretBegin + caretLength;

				x1 = getEditablePosition(x1, allPositions, -inc, shift);

				bool startedIncrease = false;
				bool finishedIncrease = false;

				AbstractSelection s = getSelection();

				int originalWidth = s.getEndPosition() - s.getBeginPosition();
				int lastWidth = -1;

				do
				{
					// Leaving the valid range snaps x0 back and applies it as the final selection.
					if (x0 < 0 || x0 >= allPositions)
					{
						// signal a limit is reached so that the selection does no
						// change anymore
						x0 = getEditablePosition(x0, allPositions, inc, shift);
						setCaret(x0, x1 - x0);
						break;
					}

					x0 = getEditablePosition(x0, allPositions, inc, shift);
					// setCaret rewrites caretBegin inside the loop, so this ends the loop when
					// snapping lands back on the position last applied.
					if (x0 == caretBegin)
					{
						break;
					}
					s = getSelection0(x0, x1 - x0);
					int newWidth = s.getEndPosition() - s.getBeginPosition();
					if (!startedIncrease && newWidth != originalWidth)
					{
						startedIncrease = true;
						lastWidth = newWidth;
					}
					if (startedIncrease && newWidth != lastWidth)
					{
						finishedIncrease = true;
					}
					if (startedIncrease && !finishedIncrease)
					{
						setCaret(x0, x1 - x0);
					}
					x0 += inc;
				} while (!finishedIncrease);
			}
		}

		/// <summary>
		/// Clamps pos into 0 .. allPositions - 1 and steps by inc until isEditable accepts it.
		/// Running out of range reverses the direction once, restarting from caretBegin plus the
		/// out-of-range value, clamped. With 10 positions and caretBegin 4, passing below 0
		/// restarts at 3 going right, and passing the end restarts at 9 going left. A second
		/// run-out returns caretBegin.
		/// </summary>
		public int getEditablePosition(int pos, int allPositions, int inc, bool selection)
		{
			pos = WInteger.min(WInteger.max(pos, 0), allPositions - 1);
			bool reversed = false;
			while (!isEditable(pos, selection))
			{
				pos += inc;
				if (pos < 0 || pos >= allPositions)
				{
					if (reversed)
					{
						pos = caretBegin;
						break;
					}
					inc = -inc;
					pos = caretBegin + pos;
					pos = WInteger.min(WInteger.max(pos, 0), allPositions - 1);
					reversed = true;
				}
			}
			return pos;
		}

		/// <summary>
		/// Resolves the linear position to a box and a local offset and asks that box; the
		/// selection flag is passed through unchanged.
		/// </summary>
		private bool isEditable(int x0, bool selection)
		{
			BoxPosition bp = BoxUtils.findBoxPosition(box, x0);
			return bp.b.isEditableLocalPosition(bp.x, selection);
		}

		public void selectWord(int position)
		{
			BoxPosition bp = BoxUtils.findBoxPosition(getBox(), position);
			SelectableBox sb = bp.b;
		}

		/// <summary>
		/// Null whenever there is a selection; nudgeSelection and selectCurrentBox use this to tell
		/// the caret case from the selection case.
		/// </summary>
		public SelectableBox getCurrentBox()
		{
			if (caretLength == 0)
			{
				return BoxUtils.findBoxPosition(getBox(), caretBegin).b;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A negative length is normalised: begin 7 with length -3 becomes a selection starting at
		/// 4 with length 3 and the reversed flag set.
		/// </summary>
		private AbstractSelection getSelection0(int begin, int length)
		{
			return length >= 0 ? BoxUtils.select0(this.box, begin, length, false) : BoxUtils.select0(this.box, begin + length, -length, true);
		}

		/// <summary>
		/// Builds a new selection from caretBegin and caretLength on every call, so it reflects the
		/// current tree and caret.
		/// </summary>
		public AbstractSelection getSelection()
		{
			AbstractSelection s = getSelection0(caretBegin, caretLength);
			s.setMode(caretMode);
			return s;
		}

		/// <summary>
		/// Stores the selection back as its begin plus end - begin, together with its mode.
		/// </summary>
		public void setSelection(AbstractSelection s)
		{
			int begin = s.getBeginPosition();
			setCaretMode(begin, s.getEndPosition() - begin, s.getMode());
		}

		/// <summary>
		/// Checks layout, then takes the caret rectangle at position n. A rectangle wider than one
		/// pixel is narrowed to one pixel at its rounded centre, so x 10 with width 6 becomes x 13
		/// with width 1.
		/// </summary>
		public Rectangle getPositionRectangle(int n, bool inverse)
		{
			AbstractSelection s = getSelection0(n, 0);
			needsRecalc();
			Rectangle l = s.getRectangles(inverse)[0];
			if (l.width > 1)
			{
				l = Rectangle.newRectangle0(l.x + (int) System.Math.Round((l.width / 2.0)), l.y, 1, l.height);
			}
			return l;
		}

		public Rectangle getUnderlineCaretRectangle()
		{
			needsRecalc();
			return underlineCaretRectangle;
		}

		/// <summary>
		/// Falls back to position 0 when the caret's rectangle is null. The result holds the caret
		/// first and the underline rectangle second, which may be all zeros.
		/// </summary>
		public Array<Rectangle> getCaretRectangles()
		{
			Rectangle rect = getPositionRectangle(caretBegin, false);
			if (rect == null)
			{
				rect = getPositionRectangle(0, false);
			}
			if (rect != null)
			{
				Array<Rectangle> a = new Array<Rectangle>();
				a.push(rect);
				Rectangle underline = getUnderlineCaretRectangle();
				if (underline != null)
				{
					a.push(underline);
				}
				return a;
			}
			return null;
		}

		public Rectangle getInverseCaretRectangle()
		{
			Rectangle rect = getPositionRectangle(caretBegin, true);
			if (rect == null)
			{
				return getPositionRectangle(0, true);
			}
			return rect;
		}

		/// <summary>
		/// Null when nothing is selected.
		/// </summary>
		public Array<Rectangle> getSelectionRectangles()
		{
			Array<Rectangle> rectangles = null;
			if (caretLength != 0)
			{
				AbstractSelection s = getSelection();
				needsRecalc();
				rectangles = s.getRectangles(false);
			}
			return rectangles;
		}

		/// <summary>
		/// Only a collapsed caret on a highlighted focused box yields a rectangle, placed at the
		/// box's offset from the root.
		/// </summary>
		public Array<Rectangle> getHighlightRectangles()
		{

			if (caretLength > 0 || focusedBox == null || !focusedBox.highlighted)
			{
				return null;
			}
			else
			{
				Array<Rectangle> rects = new Array<Rectangle>();
				Point p = BoxUtils.getBoxPoint(this.box, focusedBox);
				rects.push(Rectangle.newRectangle0(p.x, p.y, focusedBox.width, focusedBox.height));
				return rects;
			}
		}

		/// <summary>
		/// Inserts within one modification group using the pending current styles. Any exception is
		/// discarded, so the group counter is always decremented.
		/// </summary>
		public void insertBox(AbstractBox box, int reason, int caretOffset)
		{
			beginModificationGroup();
			try
			{
				insertBoxImpl(box, reason, caretOffset, getCurrentStyles(), null);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
		}

		/// <summary>
		/// setLast decides whether the caret ends after the inserted content. For STYLES_REASON it
		/// follows a backward selection; otherwise it holds when caretOffset is zero or less.
		/// Except for an mscarries TokensBox, the selection is removed first and kept in deleteBox.
		/// An mscarries box instead collapses the selection, a backward one at its begin and a
		/// forward one at its end.
		/// </summary>
		public void insertBoxImpl(AbstractBox box, int reason, int caretOffset, BoxStyle styles, BoxStyle selStyles)
		{
			AbstractBox deleteBox = null;
			bool setLast = reason == STYLES_REASON ? caretLength < 0 : caretOffset <= 0;

			if (box == null || !box.isTokensBox() || ((TokensBox)box).type != TokensBox.MSCARRIES)
			{
				AbstractSelection s = getSelection();
				// A selection that only touches box edges drops its deselection part before
				// deleting.
				if (BoxUtils.isSelectingBoxEdges(s))
				{
					s.deselection = null;
					setSelection(s);
				}
				deleteBox = deleteSelectionImpl(true);
			}
			else if (caretLength < 0)
			{
				caretLength = 0;
			}
			else if (caretLength > 0)
			{
				moveCaret(caretLength, false);
			}

			InsertBox ib = createInsertBox();

			// A failed insertion zeroes caretOffset, so the caret is not advanced past content
			// that was never placed.
			if (box != null && !insertBox1(box, setLast, styles, reason, ib))
			{
				caretOffset = 0;
			}

			// The caret moves caretOffset positions forward unless InsertBox already chose a
			// selection.
			if (caretOffset > 0 && ib.getDesiredSelection() == null)
			{
				AbstractSelection s = getSelection();
				SelectableBox selbox = s.getBox();
				bool skipPos = false;

				// With rightToLeftInStacks, the caret stays in place for non-mtext text that is
				// either not a CI_TYPE identifier or one without an explicit italic setting. This
				// applies when such text is typed into a right-aligned stack row without an
				// msline, or into a TEXT_TYPE text inside a row of such a stack.
				if (rightToLeftInStacks && box.isTextBox() && selbox.parent != null)
				{
					TextBox tb = (TextBox)box;
					bool mText = styles.isFlag(BoxStyle.MTEXT_FLAG);
					bool ci = tb.type == TextBox.CI_TYPE;
					bool italic = !styles.isFlagMask(BoxStyle.ITALIC_FLAG);

					if (!mText && (!ci || italic))
					{
						if (selbox.parent is StackBox && ((StackBox)selbox.parent).stackalign.Equals(Styles.RIGHT) && !((TokensBox)selbox).containsMSLine())
						{
							skipPos = true;
						}
						else
						{
							if (selbox.isTextBox() && ((TextBox)selbox).type == TextBox.TEXT_TYPE && selbox.parent.parent != null && selbox.parent.parent is StackBox && ((StackBox)selbox.parent.parent).stackalign.Equals(Styles.RIGHT))
							{
								skipPos = true;
							}
						}
					}
				}

				if (!skipPos)
				{
					moveCaret(caretOffset, false);
				}

			}

			// The removed selection is put back at the caret position the insertion left. For
			// STYLES_REASON it returns with selStyles, which is how setSelectionStyle restyles a
			// range with a null box. For INSERT_REASON it returns only when the inserted box has
			// at least one position.
			if (deleteBox != null && (reason == STYLES_REASON || (reason == INSERT_REASON && BoxUtils.getAllPositions(box) >= 1)))
			{
				insertBox0(deleteBox, setLast, selStyles, reason);
			}
		}

		/// <summary>
		/// Deletes the selection, clones it and maps each character of the clone's direct text
		/// children through greek2Latin or latin2Greek; deeper descendants are not visited. The
		/// clone is reinserted as a STYLES_REASON insertion, which keeps the range selected.
		/// </summary>
		public void insertLatinGreekBox(BoxStyle selStyles, string s)
		{
			AbstractBox deleteBox = null;
			bool setLast = caretLength < 0;

			deleteBox = deleteSelectionImpl(true);

			AbstractBox changedBox = deleteBox.cloneBox();

			// Cloning but changing the latin greek in mi, mo and mn
			for (int i = 0; i < changedBox.getCount(); i++)
			{
				if (changedBox.getChild(i).isTextBox())
				{
					TextBox tBox = (TextBox)changedBox.getChild(i);
					string letter = tBox.getText();
					string newLetter = "";
					int j;
					if (s.Equals("latin"))
					{
						for (j = 0; j < letter.Length; j++)
						{
							newLetter += Std.fromCharCode(WCharacterBase.greek2Latin(letter[j]));
						}
						letter = newLetter;
						newLetter = null;
					}
					else if (s.Equals("greek"))
					{
						for (j = 0; j < letter.Length; j++)
						{
							newLetter += Std.fromCharCode(WCharacterBase.latin2Greek(letter[j]));
						}
						letter = newLetter;
						newLetter = null;
					}
					tBox.setText(letter);
				}
			}

			if (deleteBox != null)
			{
				insertBox0(changedBox, setLast, selStyles, STYLES_REASON);
			}
		}

		/// <summary>
		/// Same delete-and-reinsert pattern. Each box of the clone gets the computed default style
		/// for its tag and position, which discards explicit formatting.
		/// </summary>
		public void clearFormatBox(BoxStyle selStyles)
		{
			AbstractBox deleteBox = null;
			bool setLast = caretLength <= 0;

			deleteBox = deleteSelectionImpl(true);

			AbstractBox changedBox = deleteBox.cloneBox();

			// Cloning and changing the style
			changedBox.styles = getDefaultStyle(changedBox);
			setDefaultChildrenStyle(changedBox);

			if (deleteBox != null)
			{
				insertBox0(changedBox, setLast, selStyles, STYLES_REASON);
			}
		}

		/// <summary>
		/// Gives the box and every descendant a BoxStyle built from originalDefaultStyles.
		/// </summary>
		public void clearStyleImpl(AbstractBox box)
		{
			box.styles = BoxStyle.newBoxStyle(originalDefaultStyles);

			int idx = 0;
			while (idx < box.getCount())
			{
				clearStyleImpl(box.getChild(idx));
				++idx;
			}
		}

		/// <summary>
		/// A new InsertBox is built for each operation, carrying the current reserved words and the
		/// inner-newline setting.
		/// </summary>
		private InsertBox createInsertBox()
		{
			return new InsertBox(this, reservedWords, allowInnerNewLines);
		}

		private bool insertBox0(AbstractBox box, bool setCaretAtEnd, BoxStyle styles, int reason)
		{
			return insertBox1(box, setCaretAtEnd, styles, reason, createInsertBox());
		}

		/// <summary>
		/// Returns false without any change in a read-only mode. InsertBox returns the inserted
		/// range, or null when nothing was placed. On success, text boxes are trimmed, the forced
		/// reserved-word and formula-string passes run, styles are refreshed and undo items are
		/// pushed.
		/// </summary>
		private bool insertBox1(AbstractBox box, bool setCaretAtEnd, BoxStyle styles, int reason, InsertBox ib)
		{

			if (isReadOnly())
			{
				return false;
			}
			AbstractSelection s;
			int startPos = 0;
			int endPos = 0;

			s = getSelection();

			// Cloning the box to be inserted to avoid later conflicts with
			// undo stack and forceSplitNotReservedWords and forceReservedWords.
			AbstractBox copyBox = box.cloneBox();

			s = ib.insertBox(s, getBox(), copyBox, styles, reason);

			AbstractBox insertUndoBox;
			if (s != null)
			{
				startPos = s.getBeginPosition();
				endPos = s.getEndPosition();
				ib.trimTextBox(getBox(), startPos, endPos, reason);

				if (forceSplitNotReservedWords)
				{
					ib.forceSplitNotReservedWords(s.getBox(), false);
				}
				if (forceReservedWords)
				{
					ib.forceReservedWords(s.getBox(), false);
				}

				if (enableFormulaStrings)
				{
					ib.forceFormulaStrings(getBox(), true);
					updateStyles(getBox());
				}

				updateStyles(s.getBox());
				insertUndoBox = ib.getInsertUndoBox();

				// Pushes two undo items: first an insert item restoring whatever InsertBox
				// displaced, then a delete item covering startPos .. endPos. pushUndo composes
				// them into the open group.
				if (insertUndoBox != null)
				{
					undoInsert(startPos, startPos, s.getMode(), insertUndoBox);
				}

				undoDelete(startPos, endPos, s.getMode());

				raiseContentChanged();
			}

			AbstractSelection ins = ib.getDesiredSelection();
			int desiredStart = startPos;
			int desiredEnd = endPos;
			bool ignoreInsertEnd = false;
			if (ins != null)
			{
				raiseContentChanged();
				desiredStart = ins.getBeginPosition();
				desiredEnd = ins.getEndPosition();
				// When InsertBox asks for a selection inside an mscarries box other than the
				// inserted copy, the resulting range is kept instead of collapsed.
				ignoreInsertEnd = ins.getBox() != copyBox && ins.getBox().isTokensBox() && ((TokensBox)ins.getBox()).type == TokensBox.MSCARRIES;
			}

			// calculate desired caret position
			int allPositions = BoxUtils.getAllPositions(getBox());
			// Both ends are snapped to editable positions, the start forward and the end backward,
			// so a range never begins or ends on a non-editable position.
			if (desiredStart != desiredEnd)
			{
				desiredStart = getEditablePosition(desiredStart, allPositions, 1, true);
				desiredEnd = getEditablePosition(desiredEnd, allPositions, -1, true);
			}
			else
			{
				desiredStart = getEditablePosition(desiredStart, allPositions, 1, true);
				desiredEnd = desiredStart;
			}

			// The caret collapses to one end unless this is a style change, the selection asks to
			// be kept, or ignoreInsertEnd is set. A kept range is anchored at the start when
			// setCaretAtEnd is true, so start 5 and end 9 give setCaret(9, -4).
			if (s != null || ins != null)
			{
				if (!ignoreInsertEnd && !(reason == STYLES_REASON) && s != null && !s.keepSelectionAfterModification())
				{
					if (setCaretAtEnd)
					{
						setCaret(desiredEnd, 0);
					}
					else
					{
						setCaret(desiredStart, 0);
					}
				}
				else
				{
					if (setCaretAtEnd)
					{
						setCaret(desiredEnd, desiredStart - desiredEnd);
					}
					else
					{
						setCaret(desiredStart, desiredEnd - desiredStart);
					}
				}
			}
			// Success means that InsertBox produced an inserted range.
			return !(s == null);
		}


		/// <summary>
		/// Public delete wrapped in one modification group. After removal, a collapsed caret on a
		/// non-editable spot moves one step right; otherwise the caret collapses to the begin
		/// unless the selection asks to be kept.
		/// </summary>
		public AbstractBox deleteSelection()
		{
			beginModificationGroup();
			AbstractBox ret = null;
			try
			{
				ret = deleteSelectionImpl(false);
				if (ret != null)
				{
					AbstractSelection s = getSelection();
					int begin = s.getBeginPosition();
					int end = s.getEndPosition();
					if (end - begin == 0 && !s.isEditable())
					{
						setCaret(begin, 0);
						moveCaret(1, false);
					}
					else
					{
						if (!s.keepSelectionAfterModification())
						{
							setCaret(begin, 0);
						}
						else
						{
							setCaret(begin, (end - begin));
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
			return ret;
		}

		/// <summary>
		/// Returns the removed content as a box, or null when read-only, when nothing is selected,
		/// or when the selection refuses deletion. The content box is taken before the tree is
		/// changed.
		/// </summary>
		public AbstractBox deleteSelectionImpl(bool beforeInsert)
		{
			if (isReadOnly())
			{
				return null;
			}
			AbstractSelection s = getSelection();
			AbstractBox box = s.getBox();
			AbstractBox r = s.getSelectionBox(this);
			if (s.getBeginPosition() == s.getEndPosition())
			{
				return null;
			}
			if (!s.deleteSelection(beforeInsert))
			{
				return null;
			}
			int begin = s.getBeginPosition();
			int end = s.getEndPosition();
			createInsertBox().trimTextBox(getBox(), begin, end, DELETE_REASON);

			int allPositions = BoxUtils.getAllPositions(getBox());
			int desiredStart = begin;
			int desiredEnd = end;
			// A collapsed result at the last local position of its box searches backward for an
			// editable spot; any other position searches forward.
			if (begin != end)
			{
				desiredStart = getEditablePosition(begin, allPositions, 1, true);
				desiredEnd = getEditablePosition(end, allPositions, -1, true);
			}
			else
			{
				BoxPosition bp = BoxUtils.findBoxPosition(getBox(), desiredStart);
				if (bp.x == bp.b.getLocalPositions() - 1)
				{
					desiredStart = getEditablePosition(begin, allPositions, -1, false);
				}
				else
				{
					desiredStart = getEditablePosition(begin, allPositions, 1, false);
				}
				desiredEnd = desiredStart;
			}

			setCaret(desiredStart, desiredEnd - desiredStart);

			// This insert item puts the removed content back at begin .. end on undo.
			undoInsert(begin, end, s.getMode(), r);
			if (forceSplitNotReservedWords)
			{
				// A text box is replaced by its parent before re-splitting so the whole row is
				// processed; forceReservedWords then uses that same box.
				if (box.isTextBox())
				{
					box = box.getParent();
				}
				InsertBox ib = createInsertBox();
				ib.forceSplitNotReservedWords(box, false);
			}

			if (forceReservedWords)
			{
				InsertBox ib = createInsertBox();
				ib.forceReservedWords(box, false);
			}

			if (enableFormulaStrings)
			{
				InsertBox ib = createInsertBox();
				ib.forceFormulaStrings(getBox(), true);
				updateStyles(getBox());
			}

			updateStyles(box);
			raiseContentChanged();
			return r;
		}

		/// <summary>
		/// When items lie above undoGroupPosition, the top one is popped, composed with the new
		/// item and pushed again, so each group ends as one item. With the mark at 3 and four
		/// items, item 4 and the new item become one composite fourth item.
		/// </summary>
		private void pushUndo(UndoItem ui)
		{
			Array<UndoItem> s = getUndoBuffer();
			if (s.Length > undoGroupPosition)
			{
				UndoItem top = s.pop();
				pushUndo(UndoItem.newCompose(top, ui));
			}
			else
			{
				getUndoBuffer().push(ui);
			}
		}

		private void undoDelete(int i, int j, int mode)
		{
			pushUndo(UndoItem.newDelete(i, j, mode));
		}

		private void undoInsert(int i, int j, int mode, AbstractBox b)
		{
			pushUndo(UndoItem.newInsert(i, j, mode, b));
		}

		private void undoStyle(AbstractBox target)
		{
			pushUndo(UndoItem.newStyle(target.cloneBox()));
		}

		private void markUndoGroup()
		{
			undoGroupPosition = getUndoBuffer().Length;
		}

		/// <summary>
		/// In the normal state every call empties the redo stack, so any new edit, and even the
		/// mark taken by beginModificationGroup, drops redo history. While undoing, items go to the
		/// redo stack; while redoing, they go to the undo stack and redo is left alone.
		/// </summary>
		private Array<UndoItem> getUndoBuffer()
		{
			if (undoState == UndoState.UNDO_NORMAL)
			{
				redoBuffer = new Array<UndoItem>();
			}
			if (undoState == UndoState.UNDO_UNDO)
			{
				return redoBuffer;
			}
			return undoBuffer;
		}

		/// <summary>
		/// undoState is switched before beginModificationGroup, so the group mark is taken on the
		/// redo stack and everything the replay records composes into a single redo item.
		/// Exceptions during replay are discarded, and the state is set back to normal.
		/// </summary>
		public void undo()
		{
			if (undoBuffer.Length == 0)
			{
				return;
			}
			UndoItem ui = undoBuffer.pop();
			undoState = UndoState.UNDO_UNDO;
			beginModificationGroup();
			try
			{
				ui.play(this);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
			undoState = UndoState.UNDO_NORMAL;
		}

		/// <summary>
		/// Mirror of undo: what the replay records composes into one new undo item.
		/// </summary>
		public void redo()
		{
			if (redoBuffer.Length == 0)
			{
				return;
			}
			UndoItem ui = redoBuffer.pop();
			undoState = UndoState.UNDO_REDO;
			beginModificationGroup();
			try
			{
				ui.play(this);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
			undoState = UndoState.UNDO_NORMAL;
		}

		/// <summary>
		/// Copies only when something is selected, storing the selection as standard MathML text.
		/// </summary>
		public void copy()
		{
			if (caretLength == 0)
			{
				return;
			}
			copyBuffer = getSelectionMathML();
			raiseClipboardChanged();
		}

		/// <summary>
		/// Pastes through the MathML path with PASTE_REASON and no caret offset.
		/// </summary>
		public void paste()
		{
			if (copyBuffer != null)
			{
				pasteMathML(copyBuffer);
			}
		}

		/// <summary>
		/// With nothing selected, copy returns early and deleteSelection removes nothing.
		/// </summary>
		public void cut()
		{
			copy();
			deleteSelection();
		}

		public string getClipboard()
		{
			return copyBuffer;
		}

		public void setClipboard(string buffer)
		{
			this.copyBuffer = buffer;
			raiseClipboardChanged();
		}

		/// <summary>
		/// Finds the first editable position from the start. With shift, the anchor caretBegin +
		/// caretLength stays put: caret 3 with length 4 and home at 1 gives setCaret(1, 6). If no
		/// position is editable, nothing changes.
		/// </summary>
		public void setHome(bool shift)
		{
			int pos = 0;
			int allPositions = BoxUtils.getAllPositions(box);
			while (pos < allPositions && !getSelection0(pos, 0).isEditable())
			{
				pos++;
			}
			if (pos < allPositions)
			{
				if (shift)
				{
					setCaret(pos, caretBegin + caretLength - pos);
				}
				else
				{
					setCaret(pos, 0);
				}
			}
		}

		/// <summary>
		/// Same as setHome, scanning backward from the last position.
		/// </summary>
		public void setEnd(bool shift)
		{
			int pos = BoxUtils.getAllPositions(box) - 1;
			while (pos >= 0 && !getSelection0(pos, 0).isEditable())
			{
				pos--;
			}
			if (pos >= 0)
			{
				if (shift)
				{
					setCaret(pos, caretBegin + caretLength - pos);
				}
				else
				{
					setCaret(pos, 0);
				}
			}
		}


		/// <summary>
		/// x is the direction: -1 for backspace, 1 for delete. An existing selection is deleted as
		/// a whole.
		/// </summary>
		public void delete(int x)
		{
			if (caretLength != 0)
			{
				deleteSelection();
			}
			else
			{
				AbstractSelection s = getSelection();
				AbstractBox b = s.getBox();

				// In a stack row that contains an msline, backspace at position 0 or delete at
				// position 1 changes the line padding instead of removing content. Nothing happens
				// if the line has zero length. Nothing happens either if the line already touches
				// the edge it would move toward: column 0 or numberOfColumns, depending on
				// direction and stackalign.
				if (b.isTokensBox() && ((TokensBox)b).containsMSLine())
				{
					TokensBox tb = (TokensBox)b;
					StackBox stackBox = (StackBox)b.parent;
					bool isLeft = stackBox.stackalign.Equals(Styles.LEFT);
					if (s.x0 == 0 && x < 0)
					{
						if (tb.getMSLineLength() == 0)
						{
							return;
						}
						if (isLeft)
						{
							if (tb.getMSLinePosition() == 0)
							{
								return;
							}
						}
						else
						{
							if (tb.getMSLinePosition() + tb.getMSLineLength() == stackBox.numberOfColumns)
							{
								return;
							}
						}
						beginModificationGroup();
						tb.removeLinePadding(true);
						raiseContentChanged();
						endModificationGroup();
						return;
					}
					else if (s.x0 == 1 && x > 0)
					{
						if (tb.getMSLineLength() == 0)
						{
							return;
						}
						if (!isLeft)
						{
							if (tb.getMSLinePosition() == 0)
							{
								return;
							}
						}
						else
						{
							if (tb.getMSLinePosition() + tb.getMSLineLength() == stackBox.numberOfColumns)
							{
								return;
							}
						}
						beginModificationGroup();
						tb.removeLinePadding(false);
						raiseContentChanged();
						endModificationGroup();
						return;
					}
				}

				// Otherwise one step is selected by shift-movement; if the caret did not move,
				// there is nothing to delete.
				int pos = caretBegin;
				moveCaret(x, true);

				if (pos == caretBegin)
				{
					return;
				}

				// Flips the selection so that it runs forward: a forward delete from 5 leaves (6,
				// -1), which becomes (5, 1).
				setCaret(caretBegin + caretLength, -caretLength);
				s = getSelection();
				b = s.getBox();
				// When the step lands on an ANTISCRIPT_TYPE text, the selection grows to the whole
				// parent element, which is one position in its parent's selectable box.
				if (b.isTokensBox() && s.x0 < b.getCount())
				{
					AbstractBox child = b.getChild(s.x0);
					if (child.isTextBox() && ((TextBox)child).type == TextBox.ANTISCRIPT_TYPE && b.parent != null)
					{
						s = b.parent.getSelectableBox().getSelection(b.childPos, b.childPos + 1, null, null);
						setSelection(s);
					}
				}
				// Only a one-position selection is deleted; anything wider is left selected.
				if (s.getEndPosition() - s.getBeginPosition() != 1)
				{
					return;
				}
				deleteSelection();
			}
		}

		/// <summary>
		/// Hit-testing needs current layout; the caret collapses at the position BoxUtils finds for
		/// the point.
		/// </summary>
		public void mousePressed(int x, int y)
		{
			needsRecalc();
			int pos = BoxUtils.getPositionFromPoint(this.box, false, Point.newPoint0(x, y));
			setCaret(pos, 0);
		}

		public int getPositionFromPoint(int x, int y)
		{
			needsRecalc();
			int pos = BoxUtils.getPositionFromPoint(this.box, false, Point.newPoint0(x, y));
			return pos;
		}

		/// <summary>
		/// BoxUtils.moveUp returns a negative value when it finds no target, which leaves the caret
		/// untouched. With shift, the anchor caretBegin + caretLength is kept.
		/// </summary>
		public void moveUp(bool up, bool shift)
		{
			needsRecalc();
			int n = BoxUtils.moveUp(this.box, caretBegin, up, false);
			if (n >= 0)
			{
				if (shift)
				{
					int p = caretBegin + caretLength;
					setCaret(n, p - n);
				}
				else
				{
					setCaret(n, 0);
				}
			}
		}

		/// <summary>
		/// Shifts content by a pixel offset using an mpadded box; offsets 2 and -1 give
		/// lspace="2px" voffset="-1px". An existing PaddedBox is nudged in place when the caret
		/// sits in its child, when exactly one padded child is selected, or when the selection is
		/// the complete content of one. Otherwise the atom at the caret, or the current selection,
		/// is wrapped in a new mpadded built from the markup, and nudgeOffset is not called.
		/// </summary>
		public void nudgeSelection(int offsetX, int offsetY)
		{
			string mathml = "<mpadded lspace=\"" + offsetX + "px\" voffset=\"" + offsetY + "px\"><mrow /></mpadded>";
			SelectableBox currentBox = getCurrentBox();
			PaddedBox paddedBox = null;
			if (currentBox != null)
			{
				AbstractBox parent = currentBox.getParent();
				if (parent.isPaddedBox())
				{
					paddedBox = (PaddedBox)parent;
				}
				else
				{
					// Selects the atom around the caret, so that insertMathML removes it and
					// inserts it again as the removed selection.
					selectCurrentAtom();
					insertMathML(mathml, 1);
				}
			}
			else
			{
				AbstractSelection selection = getSelection();
				SelectableBox box = selection.getBox();
				bool noLeftRight = selection.left == null && selection.right == null;
				if (selection is TokensSelection && noLeftRight && selection.x1 - selection.x0 == 1 && box.getChild(selection.x0).isPaddedBox())
				{
					AbstractBox child = box.getChild(selection.x0);
					paddedBox = (PaddedBox)child;
				}
				else if (BoxUtils.isCompleteSelection(selection) && box.getParent().isPaddedBox())
				{
					AbstractBox parent = box.getParent();
					paddedBox = (PaddedBox)parent;
				}
				else
				{
					int initialPosition = selection.getBeginPosition();
					insertMathML(mathml, 1);
					// Reselects the new wrapper, one position at the original start.
					setSelection(BoxUtils.select(this.box, initialPosition, 1));
				}
			}
			if (paddedBox != null)
			{
				paddedBox.nudgeOffset(offsetX, offsetY);
				raiseContentChanged();
			}
		}

		/// <summary>
		/// Serialises a box to the internal XML form, using write mode.
		/// </summary>
		public Xml getInternalBoxXml(AbstractBox b)
		{
			Serializer s = new Serializer(this);
			s.setDefaultStylesProvider(this);
			s.setMode(Serializer.WRITE_MODE);
			bool display = defaultStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			if (b.getParent() != null)
			{
				display = b.getParent().actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			}
			Xml xml = s.toXml(b);
			return xml;
		}

		/// <summary>
		/// Converts the internal XML to standard MathML. It passes the display style of the
		/// parent's actual styles, or of defaultStyles for a box without a parent.
		/// </summary>
		public Xml getBoxXml(AbstractBox b)
		{
			bool display = defaultStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			if (b.getParent() != null)
			{
				display = b.getParent().actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			}
			Xml xml = getInternalBoxXml(b);
			return standardMathML.formulaToStandard(xml, display);
		}

		public AbstractBox getBoxFromXml(Xml xml)
		{
			bool display = defaultStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			return getBoxFromXmlWithDisplay(xml, display);
		}

		/// <summary>
		/// The model keeps one StandardMathML, so the default display style set here stays for
		/// later conversions. Standard input is converted to the internal form before the
		/// serializer builds boxes.
		/// </summary>
		private AbstractBox getBoxFromXmlWithDisplay(Xml xml, bool display)
		{
			Serializer s = new Serializer(this);
			s.setDefaultStylesProvider(this);
			s.setMode(Serializer.READ_MODE);
			standardMathML.setDefaultDisplayStyle(display);
			xml = standardMathML.standardToFormula(xml);
			AbstractBox b = s.fromXml(xml);
			return b;
		}

		/// <summary>
		/// Exports the root as standard MathML, puts back the root attributes captured by setXml,
		/// then applies the custom namespace prefix if there is one.
		/// </summary>
		public Xml getXml()
		{
			Xml xml = getBoxXml(getBox());
			Xml node = xml.nodeType == Xml.Document ? xml.firstChild() : xml;

			Iterator<string> it = unknownTopAttributes.keys();
			while (it.hasNext())
			{
				string key = it.next();
				WXmlUtils.setAttribute(node, key, unknownTopAttributes.get(key));
			}

			return updateXmlNamespace(xml);
		}

		/// <summary>
		/// Without a prefix the XML is returned unchanged. Otherwise a plain xmlns attribute is
		/// removed unless it came from the loaded document, and xmlns:prefix is declared with the
		/// MathML namespace if absent. WXmlUtils then copies the prefix onto the elements, and onto
		/// attributes too when namespaceInAttributes is set.
		/// </summary>
		private Xml updateXmlNamespace(Xml xml)
		{
			if (customNamespace == null || customNamespace.Length == 0)
			{
				return xml;
			}

			Xml math = xml.nodeType == Xml.Document ? xml.firstChild() : xml;

			if (!unknownTopAttributes.exists("xmlns"))
			{
				math.remove("xmlns");
			}
			if (WXmlUtils.getAttribute(math, "xmlns:" + customNamespace) == null)
			{
				WXmlUtils.setAttribute(math, "xmlns:" + customNamespace, TopBox.MATHML_XMLNS);
			}

			return WXmlUtils.copyXmlNamespace(xml, customNamespace, namespaceInAttributes);
		}

		/// <summary>
		/// Loads a document. Unknown root attributes and the namespace prefix are reset and then
		/// recorded from the new root, so "m:math" gives prefix "m". setBox resets the caret and
		/// undo history and does nothing in a read-only mode. The forced passes run on the whole
		/// tree, the caret goes to the end, and a READ_WRITE_TRANSIENT editor returns to READ_ONLY.
		/// </summary>
		public void setXml(Xml xml)
		{
			unknownTopAttributes = new Hash<string>();
			customNamespace = null;

			Xml root = xml.nodeType == Xml.Document ? xml.firstChild() : xml;
			if (root.nodeType == Xml.Element)
			{
				string nodeName = root.nodeName;
				string xmlns = "xmlns";
				int pos = nodeName.IndexOf(":");
				if (pos >= 0)
				{
					customNamespace = nodeName.Substring(0, pos);
					xmlns += ":" + customNamespace;
					nodeName = nodeName.Substring(pos + 1);
				}

				if (nodeName.Equals("math"))
				{
					Iterator<string> it = root.attributes();
					while (it.hasNext())
					{
						string key = it.next();
						// Only attributes that TopBox reports as unsupported are kept here.
						if (!TopBox.attributeIsSupported(key))
						{
							unknownTopAttributes.set(key, WXmlUtils.getAttribute(root, key));
						}
					}
				}
			}

			AbstractBox r = getBoxFromXml(xml);

			setBox(r);

			InsertBox ib;
			if (forceSplitNotReservedWords)
			{
				ib = createInsertBox();
				ib.forceSplitNotReservedWords(this.box, true);
			}

			if (forceReservedWords)
			{
				ib = createInsertBox();
				ib.forceReservedWords(this.box, true);
			}

			if (enableFormulaStrings)
			{
				ib = createInsertBox();
				ib.forceFormulaStrings(getBox(), true);
				updateStyles(getBox());
			}

			updateStyles(r);
			setEnd(false);
			if (editMode == READ_WRITE_TRANSIENT)
			{
				transitionReadOnly(true, false);
			}
		}

		/// <summary>
		/// Typing path for one character. A plain space becomes code point 160, a no-break space,
		/// and digits and Latin letters are mapped according to numberInputMode and greekTyping.
		/// Characters for which OperatorDictionary.disableStretchy is true get stretchy="false".
		/// The box goes in with INSERT_REASON and the caret advances one position.
		/// </summary>
		public void insertChar(string character)
		{
			if (character.Equals(" "))
			{
				character = Std.fromCharCode(160);
			}

			character = replaceNumbers(character);
			character = replaceLatinGreek(character);

			TextBox tb = new TextBox();
			tb.setText(character);
			BoxUtils.initBox(tb, this);
			if (OperatorDictionary.disableStretchy(character))
			{
				tb.setStretchyAtt("false");
			}
			insertBox(tb, INSERT_REASON, 1);
		}

		/// <summary>
		/// Only single-character strings can match. Wrapping the character in "@" keeps it from
		/// matching inside another entry, so "." matches only "@.@".
		/// </summary>
		private bool isAutoformatCharacter(string character, string list)
		{
			if (character.Length != 1)
			{
				return false;
			}
			return list.IndexOf("@" + character + "@") >= 0;
		}

		/// <summary>
		/// Selects the box at the collapsed caret. It selects the whole box, or only the run of
		/// children on the caret's visual line when stopOnLinebreak is set and the box is a
		/// non-empty tokens box; that run uses the same bounds as the underline caret.
		/// </summary>
		public void selectCurrentBox(bool stopOnLinebreak)
		{
			SelectableBox currentBox = getCurrentBox();
			if (currentBox == null)
			{
				return;
			}

			if (stopOnLinebreak)
			{
				AbstractSelection currentSelection = getSelection();

				AbstractSelection atomSelection;
				if (currentSelection is TextSelection || currentBox.getCount() == 0)
				{
					atomSelection = BoxUtils.selectBoxRange(getBox(), currentBox, -1, -1);
				}
				else
				{
					int left = getLeftmostLinePosition(currentSelection, currentBox);
					int right = getRightmostLinePosition(currentSelection, currentBox);
					atomSelection = BoxUtils.selectBoxRange(getBox(), currentBox, left, right);
				}
				setSelection(atomSelection);
			}
			else
			{
				setSelection(BoxUtils.selectBoxRange(getBox(), currentBox, -1, -1));
			}
			recalcUnderlineCaret();
		}


		/// <summary>
		/// Selects the atom around the caret, expanding the selection to the left
		/// and then to the right until a delimiter or the end of the enclosing box
		/// is reached. Nothing is done if there is already a selection.
		/// </summary>
		public void selectCurrentAtom()
		{
			if (getCaretLength() != 0)
			{
				return;
			}

			// A caret inside a text box scans at the level of the row that holds it.
			AbstractBox target = getSelection().getBox();

			if (target.isTextBox())
			{
				target = target.getParent();
			}
			// textType is true only if that parent is itself a text box; otherwise the element
			// that stops a scan is excluded again below.
			bool textType = target.isTextBox();
			int pos = getCaret();
			int length = 1;
			int allPositions = BoxUtils.getAllPositions(getBox());
			int depth = 0;
			bool done;
			AbstractBox lastTested;

			done = false;
			depth = 0;
			lastTested = null;
			// Left scan: each pass selects one more position to the left and tests the leftmost
			// leaf. It stops when the leaf climbs out of the target, where getLeafBox returns
			// null, or when handleDelimiters reports -1. Scanning left, a closer raises depth and
			// an opener lowers it. In "x=(a+b)" from after ")", the bracket group and its inner
			// "+" are taken, and the "=" at depth 0 ends the scan, selecting "(a+b)".
			while (pos - length >= 0 && !done)
			{
				setCaret(pos - length, length);
				AbstractSelection s = getLeafSelection(getSelection(), true);
				AbstractBox testBox = getLeafBox(s, target, true);
				depth = handleDelimiters(testBox != null ? testBox : s.getBox(), depth, true, lastTested);
				done = testBox == null || depth < 0;
				if (isSpecialFracStop(testBox, lastTested))
				{
					length--;
					done = true;
				}
				// On a stop, the last position is given back so the stopping element stays outside
				// the selection.
				if (done && !textType)
				{
					length--;
					setCaret(pos - length, length);
				}
				length++;
				lastTested = testBox;
			}

			// The right scan starts from the begin reached on the left, with depth reset. It uses
			// the length left by the first loop, which is one more than the current selection.
			pos = getCaret();
			done = false;
			depth = 0;
			lastTested = null;
			while (pos + length < allPositions && !done)
			{
				setCaret(pos, length);
				AbstractSelection s = getLeafSelection(getSelection(), false);
				AbstractBox testBox = getLeafBox(s, target, false);
				depth = handleDelimiters(testBox != null ? testBox : s.getBox(), depth, false, lastTested);
				done = testBox == null || depth < 0;
				if (isSpecialFracStop(testBox, lastTested))
				{
					length--;
					done = true;
				}
				if (done && !textType)
				{
					length--;
					setCaret(pos, length);
				}
				length++;
				lastTested = testBox;
			}
		}

		/// <summary>
		/// True when b is a FractionBox and the box tested before it is a one-character operator in
		/// AUTOFORMAT_SPECIAL_FRAC_OPERATORS.
		/// </summary>
		private bool isSpecialFracStop(AbstractBox b, AbstractBox lastBox)
		{
			if (!(b is FractionBox) || lastBox == null || !lastBox.isTextBox())
			{
				return false;
			}

			TextBox txb = (TextBox)lastBox;
			return txb.type == TextBox.OP_TYPE && txb.getTextLength() == 1 && isAutoformatCharacter(txb.getText(), AUTOFORMAT_SPECIAL_FRAC_OPERATORS);

		}

		/// <summary>
		/// Looks at the child that getChildFromLocalPosition reports for the selection start,
		/// stepping back over a SubSupBox to the child before it. It reports whether that child's
		/// text is in autoformatFracIgnoredWords; when it is, insertTextAutoformatted types "/" as
		/// text instead of building a fraction.
		/// </summary>
		public bool beginsWithFracIgnoredWord(AbstractSelection s)
		{
			SelectableBox sb = s.getBox();
			int i = sb.getChildFromLocalPosition(s.x0, 0);
			AbstractBox firstChild = i >= 0 ? sb.getChild(i) : null;
			if (firstChild != null && i > 0 && firstChild is SubSupBox)
			{
				firstChild = sb.getChild(i - 1);
			}

			if (firstChild != null && firstChild.isTextBox())
			{
				string text = ((TextBox)firstChild).getText();
				return autoformatFracIgnoredWords.contains(text);
			}

			return false;
		}

		/// <summary>
		/// Follows the left or right links of a nested selection to its innermost part.
		/// </summary>
		private AbstractSelection getLeafSelection(AbstractSelection s, bool left)
		{
			if (left)
			{
				for (; s.left != null; s = s.left)
				{
				}
			}
			else
			{
				for (; s.right != null; s = s.right)
				{
				}
			}
			return s;
		}

		/// <summary>
		/// Null means the selection has grown to an ancestor of the scan target, which ends the
		/// scan. For a tokens selection, the edge child on the scanned side is returned.
		/// </summary>
		private AbstractBox getLeafBox(AbstractSelection s, AbstractBox currentBox, bool left)
		{
			AbstractBox b = s.getBox();
			if ((b != currentBox) && (BoxUtils.commonAncestor(b, currentBox) == b))
			{
				return null;
			}
			if (b.isTokensBox())
			{
				b = b.getChild(left ? s.x0 : s.x1 - 1);
			}
			return b;
		}

		/// <summary>
		/// Depth tracking for the atom scan. Non-operators leave depth unchanged, and
		/// multi-character operators always stop. Openers add inc and closers subtract it, with inc
		/// -1 when scanning left and 1 when scanning right. Any other single-character operator
		/// stops the scan at depth 0 unless it is listed as ignored, and passes inside a bracket
		/// group.
		/// </summary>
		private int handleDelimiters(AbstractBox b, int depth, bool left, AbstractBox lastBox)
		{
			if (!b.isTextBox())
			{
				return depth;
			}
			TextBox tb = (TextBox)b;
			if (!(tb.type == TextBox.OP_TYPE))
			{
				return depth;
			}
			if (!(tb.getTextLength() == 1))
			{
				return -1;
			}
			string text = tb.getText();
			int inc = left ? -1 : 1;
			if (autoformatOpeners.contains(text))
			{
				return depth + inc;
			}
			else
			{
				if (autoformatClosers.contains(text))
				{
					return depth - inc;
				}
				else
				{
					if (!isAutoformatCharacter(text, autoformatIgnoredOperators) && depth == 0)
					{
						return -1;
					}
				}
			}
			return depth;
		}

		/// <summary>
		/// Null or empty text is ignored, and autoformatting is skipped while the pending style is
		/// mtext.
		/// </summary>
		public void insertText(string text)
		{
			if (text == null || text.Equals(""))
			{
				return;
			}
			if (autoformat && !getCurrentStyles().isFlag(BoxStyle.MTEXT_FLAG))
			{
				insertTextAutoformatted(text);
			}
			else
			{
				insertTextRaw(text);
			}
		}

		/// <summary>
		/// Interprets one typed string; last and parent are read before any change is made.
		/// </summary>
		public void insertTextAutoformatted(string text)
		{
			int l = Utf8.getLength(text);
			int c = l > 0 ? Utf8.charCodeAt(text, 0) : 0;
			AbstractSelection selection = getSelection();
			bool last = selection.x0 == selection.getBox().getLocalPositions() - 1;
			AbstractBox parent = getSelection().getBox().getParent();
			// special scripts
			if (l == 1 && WCharacterBase.isSuperscriptOrSubscript(c))
			{
				// A superscript or subscript character inserts an msub or msup with an argument
				// placeholder and types the normalised character into the script. When the caret
				// was at position 0 of its box, it moves one more step before typing.
				string op = WCharacterBase.isSubscript(c) ? "msub" : "msup";
				string ch = Utf8.uchr(WCharacterBase.normalizeSubSuperScript(c));
				bool collapse = selection.x0 == 0;
				insertMathML("<" + op + "><maction actiontype=\"argument\"><mrow/></maction><mrow/></" + op + ">", 1);
				if (collapse)
				{
					moveCaret(1, false);
				}
				insertChar(ch);
			}
			// special operators
			else if (StringTools.StartsWith(text, "^") || "_".Equals(text))
			{
				// For "^" or "_", a selection collapses to its end so the script attaches after
				// it. The rest of a "^..." string is typed recursively, so "^2" gives a
				// superscript containing 2.
				if (caretLength > 0)
				{
					setCaret(caretBegin + caretLength, 0);
				}
				else
				{
					setCaret(caretBegin, 0);
				}
				bool collapse = selection.x0 == 0;
				if ("_".Equals(text))
				{
					insertMathML("<msub><maction actiontype=\"argument\"><mrow/></maction><mrow/></msub>", 1);
				}
				else
				{
					insertMathML("<msup><maction actiontype=\"argument\"><mrow/></maction><mrow/></msup>", 1);
				}
				if (collapse)
				{
					moveCaret(1, false);
				}
				if (l > 1)
				{
					insertText(text.Substring(1));
				}
			}
			// Block fraction
			else if ("/".Equals(text) && !(caretLength == 0 && beginsWithFracIgnoredWord(selection)))
			{
				// Fraction: the atom before the caret becomes the selection, and insertMathML puts
				// it back inside the new display-style fraction. With a selected atom of length 2,
				// the caret then moves 3 more positions.
				selectCurrentAtom();
				int selectedLength = getCaretLength();
				insertMathML("<mstyle displaystyle=\"true\"><mfrac><mrow/><mrow/></mfrac></mstyle>", 1);
				if (selectedLength > 0)
				{
					moveCaret(selectedLength + 1, false);
				}
			}
			// Centered dot
			else if ("*".Equals(text))
			{
				insertChar(Std.fromCharCode(183));
			}
			// Auto-escaping closing brackets
			else if (last && parent != null && parent is BracketsBox && autoformatClosers.contains(text))
			{
				((BracketsBox)parent).close = text;
				// After the closing string is replaced, the box is invalidated for layout and the
				// caret steps past it; no character is inserted.
				parent.invalidate();
				raiseContentChanged();
				moveCaret(1, false);
			}
			// Brackets
			else if (autoformatOpeners.contains(text) || autoformatClosers.contains(text))
			{
				// A bracket typed alone inserts an mfenced holding an empty row, with the partner
				// taken from the same index in the other list. "(" gives open "(" and close ")"; a
				// closer typed first gets its opener the same way.
				bool opening = autoformatOpeners.contains(text);
				int i = Arrays.indexOfElement(opening ? autoformatOpeners : autoformatClosers, text);
				Array<string> others = opening ? autoformatClosers : autoformatOpeners;
				string opener = opening ? text : others[i];
				string closer = !opening ? text : others[i];
				insertMathML("<mfenced open=\"" + opener + "\" close=\"" + closer + "\"><mrow/></mfenced>", 1);
			}
			else
			{
				insertTextRaw(text);
			}
		}

		/// <summary>
		/// Inserts one character at a time through insertChar, each in its own modification group
		/// and so each as its own undo item.
		/// </summary>
		public void insertTextRaw(string text)
		{
			int n = Utf8.getLength(text);
			for (int i = 0; i < n; i++)
			{
				insertChar(Utf8.characterAt(text, i));
			}
		}

		public void insertXml(Xml xml, int caretOffset)
		{
			AbstractBox b = getBoxFromXml(xml);
			insertBox(b, INSERT_REASON, caretOffset);
		}

		/// <summary>
		/// Parses the markup and inserts it with INSERT_REASON, so a current selection is removed
		/// first and then handled as the removed selection.
		/// </summary>
		public void insertMathML(string mathml, int caretOffset)
		{
			insertXml(WXmlUtils.parseXML(mathml), caretOffset);
		}

		public void pasteMathML(string mathml)
		{
			Xml xml = WXmlUtils.parseXML(mathml);
			AbstractBox newBox = getBoxFromXml(xml);
			insertBox(newBox, PASTE_REASON, 0);
		}

		/// <summary>
		/// Computes the default style for a box from its tag, its position and its ancestors,
		/// starting from defaultStyles.cloneStyle(). It calls itself on the parent for the
		/// inherited color and font family, so the cost grows with depth. For a box whose parent is
		/// an mrow directly inside a p element, it returns at once with only the mtext flag added.
		/// </summary>
		public BoxStyle getDefaultStyle(AbstractBox b)
		{
			AbstractBox parent = b.getParent();
			string tag = BoxUtils.getTag(b, this);

			bool empty = false;

			BoxStyle defaultStyle = defaultStyles.cloneStyle();

			if (parent != null)
			{

				BoxStyle parentStyle = getDefaultStyle(parent);

				if (parentStyle.isFlagMask(BoxStyle.COLOR_FLAG))
				{
					defaultStyle.setColor(parentStyle.getColor());
				}

				if (parentStyle.isFlagMask(BoxStyle.FONT_FAMILY_FLAG))
				{
					defaultStyle.setFontFamily(parentStyle.getFontFamily());
				}

				string parentTag = BoxUtils.getTag(parent, this);

				// segment mrow is handled in paragraph
				if (parentTag.Equals("mrow"))
				{
					AbstractBox parentParent = parent.getParent();
					if (parentParent != null)
					{
						if (BoxUtils.getTag(parentParent, this).Equals("p"))
						{
							defaultStyle.setFlag(BoxStyle.MTEXT_FLAG, true);
							return defaultStyle;
						}
					}
				}
			}

			// Empty tokens boxes take the empty-box color except in FULL_ICONS_MODE; empty is
			// remembered for the script color below.
			if (b.isTokensBox() && b.getCount() == 0)
			{
				empty = true;
				if (!(mode == FULL_ICONS_MODE))
				{
					defaultStyle.setColor(getEmptyBoxColor());
				}
			}

			if (tag.Equals("mscarries"))
			{
				defaultStyle.setScriptLevel(1);
				defaultStyle.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, false);
			}

			// A single-character mi is italic by default and a longer one upright, unless
			// REMOVE_ITALIC_FLAG is in the mask. With forced reserved words, recognised words get
			// reservedWordsColor.
			if (tag.Equals("mi"))
			{
				TextBox tb = (TextBox)b;
				if (!defaultStyle.isFlagMask(BoxStyle.REMOVE_ITALIC_FLAG))
				{
					defaultStyle.setFlag(BoxStyle.ITALIC_FLAG, tb.getTextLength() <= 1);
				}
				if (forceReservedWords)
				{
					InsertBox ib = createInsertBox();
					if (ib.isReservedWord(tb.getText()))
					{
						defaultStyle.setParam("color", reservedWordsColor);
					}
				}
			}

			if (tag.Equals("mtext"))
			{
				defaultStyle.setFlag(BoxStyle.MTEXT_FLAG, true);
				BoxStyle bs = null;
				if (styleSheet != null)
				{
					bs = styleSheet.get("mtext");
				}
				if (bs != null)
				{
					defaultStyle.joinMe(bs);
				}
			}

			if (tag.Equals("mn"))
			{
				BoxStyle bs = null;
				if (styleSheet != null)
				{
					bs = styleSheet.get("mn");
				}
				if (bs != null)
				{
					defaultStyle.joinMe(bs);
				}
			}

			if (tag.Equals("mo"))
			{
				BoxStyle bs = null;
				if (styleSheet != null)
				{
					bs = styleSheet.get("mo");
				}
				if (bs != null)
				{
					defaultStyle.joinMe(bs);
				}
				TextBox textBox = (TextBox)b;
				if (textBox.type == TextBox.OP_TYPE && textBox.isLargeOp(this))
				{
					string text = textBox.getText();
					// A large operator gets proportional size 150, or 200 when
					// WCharacterBase.isVeryLarge accepts its first character.
					int p = text != null && text.Length > 0 && WCharacterBase.isVeryLarge(Utf8.charCodeAt(text, 0)) ? 200 : 150;
					defaultStyle.setP(p);
				}
			}

			if (tag.Equals("mphantom"))
			{
				defaultStyle.setFlag(BoxStyle.INVISIBLE_FLAG, true);
			}

			if (tag.Equals("maction"))
			{
				ActionBox ab = (ActionBox)b;
				if (ab.isTextArgument())
				{
					defaultStyle.setColor(textArgumentsColor);
				}
			}

			// A root takes its display style from defaultStyles; other boxes take their parent's
			// actual display style before the script rules run.
			if (parent == null)
			{
				defaultStyle.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, defaultStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG));
			}
			else
			{
				if (parent.actualStyles != null)
				{
					defaultStyle.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, parent.actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG));
				}

				bool modified = false;

				// modified marks script positions: every child of the sub and sup forms, position
				// 1 of munder, position 0 of mover and mroot, and positions 0 and 2 of munderover.
				// Fraction parts count too when the fraction itself is not in display style.
				tag = BoxUtils.getTag(parent, this);
				if (tag.Equals("sub") || tag.Equals("sup") || tag.Equals("subsup") || tag.Equals("presub") || tag.Equals("presup") || tag.Equals("presubsup"))
				{
					modified = true;
				}

				if (tag.Equals("munder"))
				{
					modified = b.childPos == 1;
				}
				if (tag.Equals("mover"))
				{
					modified = b.childPos == 0;
				}
				if (tag.Equals("munderover"))
				{
					modified = b.childPos == 0 || b.childPos == 2;
				}
				if (tag.Equals("mroot"))
				{
					modified = b.childPos == 0;
				}
				if (tag.Equals("mfrac"))
				{
					defaultStyle.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, false);
					if (parent.actualStyles != null && !parent.actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG))
					{
						modified = true;
					}
				}

				if (modified)
				{
					defaultStyle.setScriptLevel(1);
				}
				if (empty)
				{
					if (modified)
					{
						if (!(mode == FULL_ICONS_MODE))
						{
							defaultStyle.setColor(getEmptyScriptBoxColor());
						}
						else
						{
							// In FULL_ICONS_MODE an empty script box darkens each color channel to
							// 70%, truncating, so 0x808080 becomes 0x595959.
							int c = defaultStyle.getColor();
							int r = (c & 0xff0000) >> 16;
							int g = (c & 0xff00) >> 8;
							int bl = (c & 0xff);
							r = (int)(r * 0.7);
							g = (int)(g * 0.7);
							bl = (int)(bl * 0.7);
							c = (r << 16) + (g << 8) + (bl);
							defaultStyle.setColor(c);
						}
					}
				}
			}
			// Script level accumulates over the parent: sl is this box's own increment and sla the
			// total. Size shrinks only at a box that adds a level: by 0.75 at level 1, 0.8333 at
			// level 2, 0.8 at level 3, and not at all beyond. getActualStyle also multiplies by
			// the parent's P, so a superscript is 75 and a superscript of it is 75 × 83.33 / 100 =
			// 62.5.
			int sl = defaultStyle.getScriptLevel();
			int sla = sl;
			if (parent != null && parent.actualStyles != null)
			{
				sla += parent.actualStyles.getScriptLevel();
				defaultStyle.setScriptLevel(sla);
			}
			if (sl == 1)
			{
				double sc = 1;
				if (sla == 1)
				{
					sc = 0.75;
				}
				else
				{
					if (sla == 2)
					{
						sc = 0.8333333333333334;
					}
					else
					{
						if (sla == 3)
						{
							sc = 0.8;
						}
					}
				}
				defaultStyle.setP(defaultStyle.getP() * sc);
			}

			// Style sheet pass, with each matching rule joined onto the result so far, in this
			// order. First come ".class" rules, then element rules by text type with their class
			// variants, then "mi:greek" for a single Greek letter. Next are the mathvariant-normal
			// rule for an mi explicitly set non-italic while its default is italic, and
			// "mi:length(>1)". Scriptlevel and bigOp selectors come last.
			if (styleSheet != null)
			{
				Array<string> classes = Std.Split(b.styles.getClassType(), " ");
				bool bigOp = false;
				bool isLargeOp = false;
				for (int nc = 0; nc < classes.Length; nc++)
				{
					string c = classes[nc].Trim();
					classes[nc] = c;
					defaultStyle = applyStyleSheetStyle("." + c, defaultStyle);
					if (c.Equals("bigOp"))
					{
						bigOp = true;
					}
				}
				if (b.isTextBox())
				{
					TextBox t = (TextBox)b;
					isLargeOp = t.isLargeOp(this);
					if (t.type == TextBox.CI_TYPE)
					{
						defaultStyle = applyStyleSheetStyle("mi", defaultStyle);
						defaultStyle = applyStyleSheetClasses(classes, "mi.", defaultStyle);
						if (t.getTextLength() == 1 && WCharacterBase.isGreek(t.getText()[0]))
						{
							defaultStyle = applyStyleSheetStyle("mi:greek", defaultStyle);
						}
						// Unless a different variant or explicit italic is used, "mi"'s default in CSS should be normal, as in MathML.
						if (defaultStyle.isFlag(BoxStyle.ITALIC_FLAG) && t.styles.isFlagMask(BoxStyle.ITALIC_FLAG) && !t.styles.isFlag(BoxStyle.ITALIC_FLAG) && !t.styles.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG))
						{
							defaultStyle = applyStyleSheetStyle("mi[mathvariant=\"normal\"]", defaultStyle);
						}
						if (t.getTextLength() > 1)
						{
							defaultStyle = applyStyleSheetStyle("mi:length(>1)", defaultStyle);
						}
					}
					if (t.type == TextBox.OP_TYPE)
					{
						defaultStyle = applyStyleSheetStyle("mo", defaultStyle);
						defaultStyle = applyStyleSheetClasses(classes, "mo.", defaultStyle);
					}
					if (t.type == TextBox.TEXT_TYPE)
					{
						defaultStyle = applyStyleSheetStyle("mn", defaultStyle);
						defaultStyle = applyStyleSheetClasses(classes, "mn.", defaultStyle);
					}
					if (t.type == TextBox.MTEXT_TYPE)
					{
						defaultStyle = applyStyleSheetStyle("mtext", defaultStyle);
					}
				}
				// At a box that adds a level, a bigOp at level 2 applies ".bigOp:scriptlevel(>0)",
				// then "(>1)", then ".bigOp:scriptlevel(2)". A bigOp at a box that adds no level
				// but sits under level 2 applies ":scriptlevel(1) .bigOp" and ":scriptlevel(2)
				// .bigOp".
				if (sl == 1)
				{
					defaultStyle = applyStyleSheetStyle(":scriptlevel(" + sla + ")", defaultStyle);
					if (bigOp)
					{
						for (int nc = 0; nc < sla; nc++)
						{
							defaultStyle = applyStyleSheetStyle(".bigOp:scriptlevel(>" + nc + ")", defaultStyle);
						}
						defaultStyle = applyStyleSheetStyle(".bigOp:scriptlevel(" + sla + ")", defaultStyle);
					}
				}
				else
				{
					if (sl == 0 && sla > 0 && bigOp)
					{
						for (int nc = 1; nc <= sla; nc++)
						{
							defaultStyle = applyStyleSheetStyle(":scriptlevel(" + nc + ") .bigOp", defaultStyle);
						}
					}
				}
				// Large operators and bigOp boxes that have a bigOp ancestor get the nested
				// selectors; the ancestor walk stops at the first match.
				if (isLargeOp || bigOp)
				{
					bool bigOp2 = false;
					AbstractBox p = parent;
					while (p != null && !bigOp2)
					{
						Array<string> cls = Std.Split(p.styles.getClassType(), " ");
						for (int nc = 0; nc < cls.Length; nc++)
						{
							string c = cls[nc].Trim();
							if (c.Equals("bigOp"))
							{
								bigOp2 = true;
							}
						}
						p = p.getParent();
					}
					if (bigOp2)
					{
						if (isLargeOp)
						{
							defaultStyle = applyStyleSheetStyle(".bigOp :largeop", defaultStyle);
						}
						if (bigOp)
						{
							defaultStyle = applyStyleSheetStyle(".bigOp .bigOp", defaultStyle);
						}
					}
				}

			}

			return defaultStyle;
		}

		/// <summary>
		/// Applies prefix plus class for each class name; "mi." with "big" looks up "mi.big".
		/// </summary>
		private BoxStyle applyStyleSheetClasses(Array<string> classes, string prefix, BoxStyle currentStyle)
		{
			Iterator<string> it = classes.iterator();
			while (it.hasNext())
			{
				currentStyle = applyStyleSheetStyle(prefix + it.next(), currentStyle);
			}
			return currentStyle;
		}

		/// <summary>
		/// A missing selector leaves the style unchanged. Callers only reach this while styleSheet
		/// is non-null.
		/// </summary>
		private BoxStyle applyStyleSheetStyle(string selector, BoxStyle currentStyle)
		{
			BoxStyle bs = styleSheet.get(selector);
			if (bs == null)
			{
				return currentStyle;
			}
			return BoxStyle.join(currentStyle, bs);
		}

		/// <summary>
		/// Only the outermost begin takes the undo mark, and nested groups share it.
		/// endModificationGroup only lowers the depth, and undoGroupPosition keeps its value until
		/// the next outermost begin.
		/// </summary>
		public void beginModificationGroup()
		{
			if (modificationGroupIndex == 0)
			{
				markUndoGroup();
			}
			modificationGroupIndex++;
		}

		public void endModificationGroup()
		{
			modificationGroupIndex--;
		}

		/// <summary>
		/// Restyles the selection by passing a null box: insertBoxImpl removes the selection and
		/// inserts it again with style, as STYLES_REASON.
		/// </summary>
		public void setSelectionStyle(BoxStyle style)
		{
			beginModificationGroup();
			try
			{
				insertBoxImpl(null, STYLES_REASON, 0, null, style);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
		}

		/// <summary>
		/// Exceptions inside are discarded, so the group is always closed.
		/// </summary>
		public void changeLatinGreek(BoxStyle style, string s)
		{
			beginModificationGroup();
			try
			{
				insertLatinGreekBox(style, s);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
		}
		public void clearFormat(BoxStyle style)
		{
			beginModificationGroup();
			try
			{
				clearFormatBox(style);
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
		}

		private void raiseCaretPositionChanged()
		{
			raiseCaretPositionChangedImpl(true);
		}

		/// <summary>
		/// Sets the caret flag; resetStyles also drops the cached insertion styles so they are
		/// recomputed at the new position.
		/// </summary>
		private void raiseCaretPositionChangedImpl(bool resetStyles)
		{
			caretPositionChanged = true;
			if (resetStyles)
			{
				currentStyles = null;
				currentActualStyles = null;
			}
		}

		/// <summary>
		/// Any content change drops errorSelection, whose positions may no longer match the tree.
		/// </summary>
		public void raiseContentChanged()
		{
			contentChanged = true;
			errorSelection = null;
		}

		private void raiseClipboardChanged()
		{
			clipboardChanged = true;
		}

		private void raiseStyleChanged()
		{
			styleChanged = true;
		}

		private void raiseRenderingFinished()
		{
			renderingFinished = true;
		}

		/// <summary>
		/// Clears every notification flag at once, after the host has handled a batch of changes.
		/// </summary>
		public void resetStates()
		{
			contentChanged = false;
			caretPositionChanged = false;
			clipboardChanged = false;
			styleChanged = false;
			renderingFinished = false;
		}

		public bool isContentChanged()
		{
			return contentChanged;
		}

		public bool isCaretPositionChanged()
		{
			return caretPositionChanged;
		}

		public bool isClipboardChanged()
		{
			return clipboardChanged;
		}

		public bool isStyleChanged()
		{
			return styleChanged;
		}

		public bool isRenderingFinished()
		{
			return renderingFinished;
		}

		/// <returns> true if the key could be handled </returns>
		public bool handleKeyEvent(int keyCode, bool shiftKey, bool ctrlKey, bool altKey)
		{
			// Horizontal arrows move by the product of two signs, so right-to-left formulas
			// reverse the arrow direction. Shift+Enter turns on allowInnerNewLines only for this
			// one line feed and then restores it. Ctrl+Z and Ctrl+Y undo and redo, and
			// Ctrl+Shift+arrow nudges when keyboardNudging is set. Anything else reports false.
			bool handled = true;
			if (!ctrlKey && !altKey)
			{
				// No picking up
				if (KeyCodes.isHorizontalArrowKey(keyCode))
				{
					int left = IntegerTools.signBool(keyCode == KeyCodes.ARROW_RIGHT_KEY) * IntegerTools.signBool(!isRTL());
					moveCaret(left, shiftKey);
				}
				else if (KeyCodes.isVerticalArrowKey(keyCode))
				{
					moveUp(keyCode == KeyCodes.ARROW_UP_KEY, shiftKey);
				}
				else if (keyCode == KeyCodes.HOME_KEY)
				{
					setHome(shiftKey);
				}
				else if (keyCode == KeyCodes.END_KEY)
				{
					setEnd(shiftKey);
				}
				else if (keyCode == KeyCodes.BACKSPACE_KEY && !shiftKey)
				{
					delete(-1);
				}
				else if (keyCode == KeyCodes.DELETE_KEY && !shiftKey)
				{
					delete(1);
				}
				else if (keyCode == KeyCodes.ENTER_KEY)
				{
					bool bck = allowInnerNewLines;
					allowInnerNewLines = shiftKey || allowInnerNewLines;
					insertTextRaw(Std.fromCharCode(WCharacterBase.LINE_FEED));
					allowInnerNewLines = bck;
				}
				else
				{
					handled = false;
				}
			}
			else
			{
				if (ctrlKey && !altKey && !shiftKey)
				{
					if (keyCode == KeyCodes.Z_KEY)
					{
						undo();
					}
					else if (keyCode == KeyCodes.Y_KEY)
					{
						redo();
					}
					else
					{
						handled = false;
					}
				}
				else
				{
					if ((ctrlKey && !altKey) && shiftKey)
					{
						if (keyboardNudging && KeyCodes.isArrowKey(keyCode))
						{
							int xOffset = KeyCodes.getArrowKeyHorizontalOffset(keyCode);
							int yOffset = KeyCodes.getArrowKeyVerticalOffset(keyCode);
							nudgeSelection(xOffset, yOffset);
						}
						else
						{
							handled = false;
						}
					}
					else
					{
						handled = false;
					}
				}
			}
			// Any key code from END_KEY to ARROW_DOWN_KEY, handled or not, turns Greek typing off.
			if (keyCode >= KeyCodes.END_KEY && keyCode <= KeyCodes.ARROW_DOWN_KEY)
			{
				greekTyping = false;
			}
			return handled;
		}

		public void invalidateAll()
		{
			BoxUtils.invalidateAll(this.box);
		}

		/// <summary>
		/// A tree with a single position overall counts as empty.
		/// </summary>
		public bool isEmpty()
		{
			return BoxUtils.getAllPositions(this.box) == 1;
		}

		/// <summary>
		/// Bold, italic and mtext toggle through setFlag, on the selection or on the pending style.
		/// </summary>
		public void setBold()
		{
			setFlag(BoxStyle.BOLD_FLAG);
		}

		public void setItalic()
		{
			setFlag(BoxStyle.ITALIC_FLAG);
		}

		public void setMText()
		{
			setFlag(BoxStyle.MTEXT_FLAG);
		}

		/// <summary>
		/// Direction is a global style on the root, which isRTL reads back.
		/// </summary>
		public void setRTL(bool rtl)
		{
			BoxStyle bs = new BoxStyle();
			bs.setFlag(BoxStyle.RTL_FLAG, rtl);
			setGlobalStyle(bs);
		}

		public bool isRTL()
		{
			return getBox().styles.isFlag(BoxStyle.RTL_FLAG);
		}

		/// <summary>
		/// A negative size sets REMOVE_PIXELS_SIZE_FLAG instead of a size. With global styles
		/// disabled, it restyles the selection and the pending style.
		/// </summary>
		public void setFontSize(int i)
		{
			BoxStyle bs = new BoxStyle();
			if (i < 0)
			{
				bs.setFlag(BoxStyle.REMOVE_PIXELS_SIZE_FLAG, true);
			}
			else
			{
				bs.setFontSize(i);
			}
			if (globalStylesEnabled)
			{
				setGlobalStyle(bs);
			}
			else
			{
				setSelectionStyle(bs);
				appendCurrentStyles(bs);
			}
		}

		/// <summary>
		/// With a selection, the color is applied to it and to the pending style. Without one, only
		/// the pending style changes, which affects the next insertion.
		/// </summary>
		public void setColor(string str)
		{
			if (caretLength != 0)
			{
				BoxStyle bs = new BoxStyle();
				bs.setColor(CSSUtils.colorToInt(str));
				setSelectionStyle(bs);
				appendCurrentStyles(bs);
			}
			else
			{
				BoxStyle bs = new BoxStyle();
				bs.setColor(CSSUtils.colorToInt(str));
				appendCurrentStyles(bs);
			}
		}

		public void setUnicode(string unicode)
		{
			insertChar(unicode);
		}

		public void setMaxWidth(string str)
		{
			BoxStyle bs = new BoxStyle();
			bs.setMaxWidth(str);
			setGlobalStyle(bs);
		}

		/// <summary>
		/// "inherit" sets REMOVE_FONT_FAMILY_FLAG instead of a family name.
		/// </summary>
		public void setFontFamily(string str)
		{
			BoxStyle bs = new BoxStyle();
			if (str.Equals("inherit"))
			{
				bs.setFlag(BoxStyle.REMOVE_FONT_FAMILY_FLAG, true);
			}
			else
			{
				bs.setFontFamily(str);
			}
			if (globalStylesEnabled)
			{
				setGlobalStyle(bs);
			}
			else
			{
				setSelectionStyle(bs);
				appendCurrentStyles(bs);
			}
		}

		public void setClassType(string str)
		{
			BoxStyle bs = new BoxStyle();
			if (caretLength != 0)
			{
				bs.setClassType(str);
				setSelectionStyle(bs);
				appendCurrentStyles(bs);
			}
			else
			{
				bs.setClassType(str);
				appendCurrentStyles(bs);
			}
		}

		/// <summary>
		/// findMatrix returns null outside a matrix. Otherwise element 0 is the MatrixBox, 1 the
		/// row index and 2 the column index, as matrixAction reads them. A style undo item is
		/// recorded before the color changes.
		/// </summary>
		public void setMatrixLineColor(string str)
		{
			object[] o = MatrixBox.findMatrix(this.box, caretBegin);
			if (o != null)
			{
				beginModificationGroup();
				MatrixBox mb = (MatrixBox)o[0];
				undoStyle(mb);
				mb.setLineColor(str);
				endModificationGroup();
				raiseContentChanged();
			}
		}

		/// <summary>
		/// Applies the pending styles again to the nearest enclosing TokensBox, which records a
		/// style undo item of the root, then toggles equal column widths.
		/// </summary>
		public void equalColWidth()
		{
			BoxStyle newStyles = BoxStyle.newBoxStyle(currentStyles);

			AbstractSelection s = getSelection();
			AbstractBox b = s.getBox();
			AbstractBox t = b;
			for (; t != null && !(t is TokensBox); t = t.getParent())
			{
			}
			if (t != null)
			{
				setStyle(t, newStyles);
			}
			matrixAction("equalColWidth", 0, 0, false);
		}

		public void equalRowHeight()
		{
			BoxStyle newStyles = BoxStyle.newBoxStyle(currentStyles);
			AbstractSelection s = getSelection();
			AbstractBox b = s.getBox();
			AbstractBox t = b;
			for (; t != null && !(t is TokensBox); t = t.getParent())
			{
			}
			if (t != null)
			{
				setStyle(t, newStyles);
			}
			matrixAction("equalRowHeight", 0, 0, false);
		}

		/// <summary>
		/// Inside a matrix the column alignment runs and the matrix is told its styles changed.
		/// Separately, an enclosing multi-line TokensBox gets the alignment as a style.
		/// </summary>
		public void setAlignment(int i)
		{
			bool done = false;
			if (i == BoxStyle.LEFT_ALIGN)
			{
				done = matrixAction("columnLeftAlign", 0, 0, false);
			}
			else if (i == BoxStyle.RIGHT_ALIGN)
			{
				done = matrixAction("columnRightAlign", 0, 0, false);
			}
			else if (i == BoxStyle.CENTER_ALIGN)
			{
				done = matrixAction("columnCenterAlign", 0, 0, false);
			}
			else if (i == BoxStyle.DECIMAL_ALIGN)
			{
				done = matrixAction("columnDecimalAlign", 0, 0, false);
			}
			else if (i == BoxStyle.RELATION_ALIGN)
			{
				done = matrixAction("columnRelationAlign", 0, 0, false);
			}
			if (done)
			{
				AbstractBox b = getSelection().getBox();
				for (; !(b is MatrixBox); b = b.getParent())
				{
				}
				b.notifyStylesChanged();
				raiseCaretPositionChanged();
			}
			BoxStyle bs = new BoxStyle();
			bs.setAlign(i);
			AbstractBox t = getSelection().getBox();
			for (; t != null && !t.isTokensBox(); t = t.getParent())
			{
			}
			if (t != null)
			{
				TokensBox tokens = (TokensBox)t;
				if (tokens.isMultiLine())
				{
					setStyle(t, bs);
				}
			}
		}

		public void setRowAlignment(string si)
		{
			if (si.Equals(Styles.TOP))
			{
				matrixAction("rowTopAlign", 0, 0, false);
			}
			else
			{
				if (si.Equals(Styles.BOTTOM))
				{
					matrixAction("rowBottomAlign", 0, 0, false);
				}
				else
				{
					if (si.Equals(Styles.CENTER))
					{
						matrixAction("rowCenterAlign", 0, 0, false);
					}
					else
					{
						if (si.Equals(Styles.AXIS))
						{
							matrixAction("rowAxisAlign", 0, 0, false);
						}
						else
						{
							if (si.Equals(Styles.BASELINE))
							{
								matrixAction("rowBaselineAlign", 0, 0, false);
							}
						}
					}
				}
			}
			AbstractBox b = getSelection().getBox();
			// Reached even when no branch matched. Nothing is notified outside a matrix.
			for (; b != null && !(b is MatrixBox); b = b.getParent())
			{
			}
			if (b != null)
			{
				b.notifyStylesChanged();
			}
			raiseCaretPositionChanged();
		}

		public bool matrixSolidLine()
		{
			return matrixAction("matrixSolidLine", 0, 0, false);
		}

		public bool matrixThickLine()
		{
			return matrixAction("matrixThickLine", 0, 0, false);
		}

		public bool matrixDashLine()
		{
			return matrixAction("matrixDashLine", 0, 0, false);
		}

		public bool matrixDotLine()
		{
			return matrixAction("matrixDotLine", 0, 0, false);
		}

		public void turnToLatin()
		{
			if (caretLength != 0)
			{
				BoxStyle bs = new BoxStyle();
				changeLatinGreek(bs, "latin");
			}
		}

		public void turnToGreek()
		{
			if (caretLength != 0)
			{
				BoxStyle bs = new BoxStyle();
				changeLatinGreek(bs, "greek");
			}
		}

		public bool getGreekTyping()
		{
			return greekTyping;
		}

		public void setGreekTyping(bool b)
		{
			greekTyping = b;
		}

		/// <summary>
		/// Removes the selection and reinserts a clone whose boxes all carry originalDefaultStyles,
		/// which is also passed as the insertion style, with the caret at the start.
		/// </summary>
		public void clearStyles()
		{
			if (caretLength != 0)
			{
				beginModificationGroup();
				AbstractBox deletedBox = deleteSelectionImpl(true);
				AbstractBox clearedBox = deletedBox != null ? deletedBox.cloneBox() : null;
				if (clearedBox != null)
				{
					clearStyleImpl(clearedBox);

					insertBox0(clearedBox, false, originalDefaultStyles, STYLES_REASON);
				}
				endModificationGroup();
			}
		}

		/// <summary>
		/// When italic is explicitly in the pending style, REMOVE_ITALIC_FLAG is cleared there and
		/// then toggled on the target. Otherwise italic is first set true on the pending style, so
		/// the toggle in setFlag reads true and writes false.
		/// </summary>
		public void setAutoItalic()
		{
			if (getCurrentStyles().isFlagMask(BoxStyle.ITALIC_FLAG))
			{
				getCurrentStyles().setFlag(BoxStyle.REMOVE_ITALIC_FLAG, false);
				setFlag(BoxStyle.REMOVE_ITALIC_FLAG);
			}
			else
			{
				getCurrentStyles().setFlag(BoxStyle.ITALIC_FLAG, true);
				setFlag(BoxStyle.ITALIC_FLAG);
			}
		}

		public void setForceLigature()
		{
			setFlag(BoxStyle.FORCED_LIGATURE_FLAG);
		}

		/// <summary>
		/// Toggles the value read from the current styles. The inverted value is applied to the
		/// selection and the pending style, or only to the pending style when nothing is selected.
		/// </summary>
		public void setFlag(int flag)
		{
			if (caretLength != 0)
			{
				bool b = getCurrentStyles().isFlag(flag);
				BoxStyle bs = new BoxStyle();
				bs.setFlag(flag, !b);
				setSelectionStyle(bs);
				appendCurrentStyles(bs);
			}
			else
			{
				bool b = getCurrentStyles().isFlag(flag);
				BoxStyle bs = new BoxStyle();
				bs.setFlag(flag, !b);
				appendCurrentStyles(bs);
			}
		}

		public void setGlobalStyle(BoxStyleInterface bs)
		{
			setStyle(box, bs);
		}

		/// <summary>
		/// No-op in a read-only mode. The undo item clones the whole root, not only b, so undo
		/// restores the whole tree.
		/// </summary>
		private void setStyle(AbstractBox b, BoxStyleInterface bs)
		{
			if (isReadOnly())
			{
				return;
			}
			beginModificationGroup();
			try
			{
				undoStyle(box);
				b.setStyles(bs, true, true);
				updateStyles(b);
				raiseStyleChanged();
				raiseContentChanged();
				currentStyles = null;
				currentActualStyles = null;
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
			raiseStyleChanged();
		}

		public bool canUndo()
		{
			return undoBuffer.Length > 0;
		}

		public bool canRedo()
		{
			return redoBuffer.Length > 0;
		}

		public bool canPaste()
		{
			return !(copyBuffer == null);
		}

		public bool canCopyOrCut()
		{
			return !(caretLength == 0);
		}

		public Array<BoxInfo> getPathsOfBoxes()
		{
			return BoxUtils.getPathsOfBoxes(getCurrentBox(), this);
		}

		private void testGetPathsOfBoxes()
		{
			Array<BoxInfo> nodes = getPathsOfBoxes();
			for (int i = 0; i < nodes.Length; i++)
			{
				System.Console.WriteLine(nodes[i].tagName);
			}
		}

		/// <summary>
		/// Inserts a row at the top of a matrix box. If the cursor is placed anywhere
		/// in an mtable, a new row is added at the first row of the table.
		/// </summary>
		public bool prependRow()
		{
			// The new row goes to the index of the caret's row; appendRow passes dy 1 to use the
			// next index.
			return matrixAction("insertRow", 0, 0, true);
		}

		/// <summary>
		/// Inserts a row at the bottom of a matrix box. If the cursor is placed anywhere
		/// in an mtable, a new row is added at the last row of the table.
		/// </summary>
		public bool appendRow()
		{
			return matrixAction("insertRow", 0, 1, true);
		}

		/// <summary>
		/// Inserts a column at the left of a matrix box. If the cursor is placed anywhere
		/// in an mtable, a new column is added at the first column of the table.
		/// </summary>
		public bool prependColumn()
		{
			// In right-to-left layout the column offsets swap.
			if (isRTL())
			{
				return matrixAction("insertColumn", 1, 0, true);
			}
			else
			{
				return matrixAction("insertColumn", 0, 0, true);
			}
		}

		/// <summary>
		/// Inserts a column at the right of a matrix box. If the cursor is placed anywhere
		/// in an mtable, a new column is added at the last column of the table.
		/// </summary>
		public bool appendColumn()
		{
			if (isRTL())
			{
				return matrixAction("insertColumn", 0, 0, true);
			}
			else
			{
				return matrixAction("insertColumn", 1, 0, true);
			}
		}

		/// <summary>
		/// Removes the row of the matrix where the cursor is placed.
		/// </summary>
		public bool removeRow()
		{
			return matrixAction("removeRow", 0, 0, true);
		}

		/// <summary>
		/// Removes the column of the matrix where the cursor is placed.
		/// </summary>
		public bool removeColumn()
		{
			return matrixAction("removeColumn", 0, 0, true);
		}

		/// <summary>
		/// Adds a border surrounding the matrix where the cursor is placed.
		/// </summary>
		public bool addFrame(int i)
		{
			// 0 is top, 1 right, 2 bottom and 3 left; any other value frames all sides.
			if (i == 0)
			{
				return matrixAction("addFrameTop", 0, 0, false);
			}
			else
			{
				if (i == 1)
				{
					return matrixAction("addFrameRight", 0, 0, false);
				}
				else
				{
					if (i == 2)
					{
						return matrixAction("addFrameBottom", 0, 0, false);
					}
					else
					{
						if (i == 3)
						{
							return matrixAction("addFrameLeft", 0, 0, false);
						}
						else
						{
							return matrixAction("addFrame", 0, 0, false);
						}
					}
				}
			}
		}

		/// <summary>
		/// Removes the frame around the matrix where the cursor is placed.
		/// </summary>
		public bool removeFrame()
		{
			return matrixAction("removeFrame", 0, 0, false);
		}

		/// <summary>
		/// Adds a border at the bottom of the row of the matrix where the cursor is placed.
		/// </summary>
		public bool addLineBelow()
		{
			return matrixAction("addLineBelow", 0, 0, false);
		}

		/// <summary>
		/// Removes the border at the bottom of the row of the matrix where the cursor is placed.
		/// </summary>
		public bool removeLineBelow()
		{
			return matrixAction("removeLineBelow", 0, 0, false);
		}

		/// <summary>
		/// Adds a border at the right of the column of the matrix where the cursor is placed.
		/// </summary>
		public bool addLineRight()
		{
			if (isRTL())
			{
				// Right-to-left layout targets the column index one less than the caret's.
				return matrixAction("addLineRight", -1, 0, false);
			}
			else
			{
				return matrixAction("addLineRight", 0, 0, false);
			}
		}

		/// <summary>
		/// Removes the border at the right of the column of the matrix where the cursor is placed.
		/// </summary>
		public bool removeLineRight()
		{
			if (isRTL())
			{
				return matrixAction("removeLineRight", -1, 0, false);
			}
			else
			{
				return matrixAction("removeLineRight", 0, 0, false);
			}
		}

		public void setBrackets(string bracket, bool isOpen)
		{
			// A style undo item of the BracketsBox is recorded before either delimiter changes.
			BracketsBox bb = BracketsBox.findBrackets(this.box, caretBegin);
			if (bb != null)
			{
				beginModificationGroup();
				undoStyle(bb);
				if (isOpen)
				{
					bb.setOpenBracket(bracket);
				}
				else
				{
					bb.setCloseBracket(bracket);
				}
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
		}

		public void setFenceVerticalAlign(int fenceAlign)
		{
			BracketsBox bb = BracketsBox.findBrackets(this.box, getCaret());
			if (bb != null)
			{
				beginModificationGroup();
				bb.setFenceVerticalAlign(fenceAlign);
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
		}

		public void setStretchy()
		{
			// In a tokens row, the operator just before the caret is toggled, or the one after it
			// when the one before is not an operator. Otherwise the box at the caret itself is
			// toggled.
			BoxPosition bp = BoxUtils.findBoxPosition(this.box, caretBegin);
			if (bp.b.isTokensBox())
			{
				bool modified = false;
				if (bp.x > 0)
				{
					modified = setStretchyImpl(bp.b.getChild(bp.x - 1));
				}
				if (!modified && bp.x < bp.b.getCount())
				{
					setStretchyImpl(bp.b.getChild(bp.x));
				}
			}
			else
			{
				setStretchyImpl(bp.b);
			}
		}

		/// <summary>
		/// Only operator text boxes are handled. The stretchy attribute is set to the opposite of
		/// the operator's current resolved value, and its attributes are recomputed.
		/// </summary>
		private bool setStretchyImpl(AbstractBox b)
		{
			if (!b.isTextBox())
			{
				return false;
			}
			TextBox t = (TextBox)b;
			if (!(t.type == TextBox.OP_TYPE))
			{
				return false;
			}
			beginModificationGroup();
			undoStyle(t);
			string stretchy = t.getOpAtts(this).stretchy ? "false" : "true";
			t.setStretchyAtt(stretchy);
			t.updateOpAtts(this);
			t.invalidate();
			endModificationGroup();
			raiseStyleChanged();
			raiseCaretPositionChanged();
			return true;
		}

		public void setMatrixSpacing(bool columns, string spacing)
		{
			object[] o = MatrixBox.findMatrix(this.box, caretBegin);
			if (o == null)
			{
				return;
			}
			beginModificationGroup();
			MatrixBox m = (MatrixBox)o[0];
			undoStyle(m);
			if (columns)
			{
				// The column index is decremented in right-to-left layout before the column
				// spacing is set.
				int f = (int)o[2];
				if (isRTL())
				{
					f--;
				}
				m.setColumnSpacing(f, spacing);
			}
			else
			{
				int c = (int)o[1];
				m.setRowSpacing(c, spacing);
			}
			endModificationGroup();
			raiseContentChanged();
			raiseCaretPositionChanged();
		}

		/// <summary>
		/// Dispatcher for matrix edits named by maction, with dx and dy offsetting the caret's
		/// column and row. It returns false only when no matrix is at the caret, and true
		/// otherwise, even for an unknown name or a failed action. A style undo item of the matrix
		/// is recorded first. Row and column inserts and removals go through insertBox and
		/// deleteSelection, so they compose into the same undo group.
		/// </summary>
		public bool matrixAction(string maction, int dx, int dy, bool moveCaret)
		{
			object[] o = MatrixBox.findMatrix(this.box, caretBegin);
			if (o == null)
			{
				return false;
			}
			beginModificationGroup();
			try
			{
				MatrixBox bb = (MatrixBox)o[0];
				undoStyle(bb);
				int y = (int)o[1];
				int x = (int)o[2];
				x = x + dx;
				y = y + dy;
				if (maction.Equals("insertRow"))
				{
					// A new block of 1 row by columnes columns is inserted at an empty selection
					// at row y.
					AbstractBox b = bb.newBox(1, bb.columnes, this);
					AbstractSelection afterS = bb.selectRow(y, 0);
					setSelection(afterS);
					this.insertBox(b, INSERT_REASON, 0);
				}
				else
				{
					if (maction.Equals("insertColumn"))
					{
						AbstractBox b = bb.newBox(bb.files, 1, this);
						AbstractSelection afterS = bb.selectColumn(x, 0);
						setSelection(afterS);
						this.insertBox(b, INSERT_REASON, 0);
					}
					else
					{
						if (maction.Equals("removeRow"))
						{
							AbstractSelection selectRow = bb.selectRow(y, 1);
							setSelection(selectRow);
							this.deleteSelection();
						}
						else
						{
							if (maction.Equals("removeColumn"))
							{
								AbstractSelection selectCol = bb.selectColumn(x, 1);
								setSelection(selectCol);
								this.deleteSelection();
							}
							else
							{
								if (maction.Equals("addFrame"))
								{
									bb.addBorder(MatrixBox.ALL);
								}
								else
								{
									if (maction.Equals("removeFrame"))
									{
										bb.removeBorder();
									}
									else
									{
										if (maction.Equals("addFrameTop"))
										{
											bb.addBorder(MatrixBox.TOP);
										}
										else
										{
											if (maction.Equals("addFrameBottom"))
											{
												bb.addBorder(MatrixBox.BOTTOM);
											}
											else
											{
												if (maction.Equals("addFrameLeft"))
												{
													bb.addBorder(MatrixBox.LEFT);
												}
												else
												{
													if (maction.Equals("addFrameRight"))
													{
														bb.addBorder(MatrixBox.RIGHT);
													}
													else
													{
														if (maction.Equals("addLineBelow"))
														{
															bb.addLineBelow(y);
														}
														else
														{
															if (maction.Equals("removeLineBelow"))
															{
																bb.removeLineBelow(y);
															}
															else
															{
																if (maction.Equals("addLineRight"))
																{
																	bb.addLineRight(x);
																}
																else
																{
																	if (maction.Equals("removeLineRight"))
																	{
																		bb.removeLineRight(x);
																	}
																	else
																	{
																		if (maction.Equals("columnLeftAlign"))
																		{
																			bb.columnAlign(x, Styles.LEFT);
																		}
																		else
																		{
																			if (maction.Equals("columnRightAlign"))
																			{
																				bb.columnAlign(x, Styles.RIGHT);
																			}
																			else
																			{
																				if (maction.Equals("columnCenterAlign"))
																				{
																					bb.columnAlign(x, Styles.CENTER);
																				}
																				else
																				{
																					if (maction.Equals("columnDecimalAlign"))
																					{
																						bb.columnAlign(x, Styles.DECIMAL);
																					}
																					else
																					{
																						if (maction.Equals("columnRelationAlign"))
																						{
																							bb.columnAlign(x, Styles.RELATION);
																						}
																						else
																						{
																							if (maction.Equals("rowTopAlign"))
																							{
																								bb.rowAlign(y, Styles.TOP);
																							}
																							else
																							{
																								if (maction.Equals("rowBottomAlign"))
																								{
																									bb.rowAlign(y, Styles.BOTTOM);
																								}
																								else
																								{
																									if (maction.Equals("rowCenterAlign"))
																									{
																										bb.rowAlign(y, Styles.CENTER);
																									}
																									else
																									{
																										if (maction.Equals("rowAxisAlign"))
																										{
																											bb.rowAlign(y, Styles.AXIS);
																										}
																										else
																										{
																											if (maction.Equals("rowBaselineAlign"))
																											{
																												bb.rowAlign(y, Styles.BASELINE);
																											}
																											else
																											{
																												if (maction.Equals("equalColWidth"))
																												{
																													bb.toggleEqualColumns();
																												}
																												else
																												{
																													if (maction.Equals("equalRowHeight"))
																													{
																														bb.toggleEqualRows();
																													}
																													else
																													{
																														if (maction.Equals("matrixSolidLine"))
																														{
																															bb.setLineType(Styles.LINETYPE_SOLID);
																															raiseStyleChanged();
																														}
																														else
																														{
																															if (maction.Equals("matrixThickLine"))
																															{
																																bb.setLineType(Styles.LINETYPE_THICK);
																																raiseStyleChanged();
																															}
																															else
																															{
																																if (maction.Equals("matrixDashLine"))
																																{
																																	bb.setLineType(Styles.LINETYPE_DASHED);
																																	raiseStyleChanged();
																																}
																																else
																																{
																																	if (maction.Equals("matrixDotLine"))
																																	{
																																		bb.setLineType(Styles.LINETYPE_DOTTED);
																																		raiseStyleChanged();
																																	}
																																}
																															}
																														}
																													}
																												}
																											}
																										}
																									}
																								}
																							}
																						}
																					}
																				}
																			}
																		}
																	}
																}
															}
														}
													}
												}
											}
										}
									}
								}
							}
						}
					}
				}
				// Indexes are clamped back into the table after a removal. Removing the last of 3
				// rows at y = 2 leaves files at 2, so y becomes 1.
				if (y >= bb.files)
				{
					y--;
				}
				if (x >= bb.columnes)
				{
					x--;
				}
				// The caret goes to the position BoxPosition.findInside returns for offset 1
				// within the target cell.
				if (moveCaret)
				{
					AbstractBox elementBox = bb.getCell(y, x);
					BoxPosition afterP = BoxPosition.findInside(elementBox, 1);
					setCaret(afterP.getPosition(), 0);
				}
			}
			catch (System.Exception)
			{
			}
			endModificationGroup();
			raiseContentChanged();
			return true;
		}

		public void setStackCharAlign(string charAlign)
		{
			StackBox stackBox = StackBox.findStack(this.box, caretBegin);
			if (stackBox != null)
			{
				beginModificationGroup();
				stackBox.setCharAlign(charAlign);
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
		}

		public void setStackAlign(string align)
		{
			StackBox stackBox = StackBox.findStack(this.box, caretBegin);
			if (stackBox != null)
			{
				beginModificationGroup();
				stackBox.setStackAlign(align);
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
		}

		public void setStackCarryLocation(string location)
		{
			TokensBox tokensBox = TokensBox.findCarry(this.box, caretBegin);
			if (tokensBox != null)
			{
				beginModificationGroup();
				tokensBox.setCarryLocation(location);
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
			else
			{
				// Outside a carry row, a new mscarries TokensBox is inserted; for this type
				// insertBoxImpl collapses the selection rather than deleting it.
				tokensBox = new TokensBox();
				tokensBox.type = TokensBox.MSCARRIES;
				tokensBox.setCarryLocation(location);
				insertBox(tokensBox, INSERT_REASON, 1);
			}
		}

		public void setStackCharSpacing(string charSpacing)
		{
			StackBox stackBox = StackBox.findStack(this.box, caretBegin);
			if (stackBox != null)
			{
				beginModificationGroup();
				stackBox.setCharSpacing(charSpacing);
				endModificationGroup();
				raiseContentChanged();
				raiseCaretPositionChanged();
			}
		}

		public void setDecimalAlignSymbol(string symbol)
		{
			object[] o = MatrixBox.findMatrix(this.box, caretBegin);
			if (o != null)
			{
				beginModificationGroup();
				MatrixBox mb = (MatrixBox)o[0];
				int x = (int)o[2];
				mb.setColumnDecimalAlign(x, symbol);
				endModificationGroup();
				raiseContentChanged();
			}
		}

		/// <summary>
		/// Add spaces to the rest of rows/carries when we increase the indent of another
		/// row or carry, so that the position of the new line's content does not
		/// change. It is an auxiliary function of modifyStackIndent. It is presuming
		/// that tb.parent is a StackBox.
		/// </summary>
		/// <param name="tb">
		///            the TokensBox that is not modified by this function </param>
		/// <param name="oldCaretPosition"> </param>
		/// <param name="atLeft"> indicates the indent side </param>
		/// <returns> the new caret position </returns>
		private int addSpacesToTheRest(AbstractBox tb, int oldCaretPosition, bool atLeft)
		{
			// Each stack row other than tb grows on the indent side. An msline row of length 0
			// gets the full column count as its length and position 1; a longer one moves one
			// position. Other rows get a no-break space at their start or end. Every space
			// inserted into a row before tb shifts the caret's linear position by one.
			int numberOfBrothers = tb.parent.getCount();
			int i = 0;
			bool before = true;
			int n = ((StackBox)tb.parent).numberOfColumns;
			while (i < numberOfBrothers)
			{
				TokensBox cb = (TokensBox)tb.parent.getChild(i);
				if (!(cb == tb))
				{
					if (cb.containsMSLine())
					{
						if (cb.getMSLineLength() == 0)
						{
							cb.trimeable = false;
							cb.setMSLineLength(n);
							cb.trimeable = true;
							cb.setMSLinePosition(1);
						}
						else
						{
							cb.increasePosition();
						}
					}
					else
					{
						TextBox spaceBox = TextBox.newTextBox0(Std.fromCharCode(160));
						if (atLeft)
						{
							setCaret(BoxUtils.getPositionToTop(cb), 0);
						}
						else
						{
							setCaret(BoxUtils.getPositionToTop(cb) + BoxUtils.getAllPositions(cb) - 1, 0);
						}
						insertBox(spaceBox, INSERT_REASON, 0);
						if (before)
						{
							oldCaretPosition++;
						}
					}
				}
				else
				{
					before = false;
				}
				i++;
			}
			return oldCaretPosition;
		}

		/// <summary>
		/// Calculate the space characters or empty mlines earliers or later to a
		/// TokensBox (depending of from the atLeft parameter) in the rest of tokensbox of the stack.
		/// </summary>
		/// <param name="tb">
		///            TokensBox is the actual TokensBox </param>
		/// <param name="atLeft">
		///            indicates from which direction must be calculated the earlier
		///            spaces. It is false if atLeft is false </param>
		/// <returns>
		///         return the most amount of extra spaces. </returns>
		private int getSpacesFromTheRest(AbstractBox tb, bool atLeft)
		{
			// Smallest number of spaces on the given side over all other rows. An msline row
			// counts its offset from the relevant stack edge, and empty msline rows are left out.
			// Rows with 2, 1 and 3 leading space boxes give 1, and -1 means no row was counted.
			int numberOfBrothers = tb.parent.getCount();
			int i = 0; // no need to compare with actual TokensBox
			int minSpaces = -1;
			bool stackAlignLeft = ((StackBox)tb.parent).stackalign.Equals(Styles.LEFT);

			while (i < numberOfBrothers)
			{
				TokensBox cb = (TokensBox)tb.parent.getChild(i);
				if (!(cb == tb))
				{
					int spaces = 0;
					if (cb.containsMSLine())
					{
						if (cb.getMSLineLength() == 0)
						{
							spaces = -1;
						}
						else
						{
							if (atLeft)
							{
								if (stackAlignLeft)
								{
									spaces = cb.getMSLinePosition();
								}
								else
								{
									spaces = ((StackBox)tb.parent).numberOfColumns - cb.getMSLinePosition() - cb.getMSLineLength();
								}
							}
							else
							{
								if (stackAlignLeft)
								{
									spaces = ((StackBox)tb.parent).numberOfColumns - cb.getMSLinePosition() - cb.getMSLineLength();
								}
								else
								{
									spaces = cb.getMSLinePosition();
								}
							}
						}
					}
					else
					{
						int countSpaces = cb.getCount();
						// Counts consecutive space text boxes from the chosen end; setting
						// countSpaces to -1 ends the loop at the first other child.
						while (spaces < countSpaces)
						{
							AbstractBox child;
							if (atLeft)
							{
								child = cb.getChild(spaces);
							}
							else
							{
								child = cb.getChild(countSpaces - spaces - 1);
							}
							if (child.isTextBox() && ((TextBox)child).isSpace())
							{
								spaces = spaces + 1;
							}
							else
							{
								countSpaces = -1;
							}
						}
					}
					if (!(spaces == -1) && (minSpaces == -1 || spaces < minSpaces))
					{
						minSpaces = spaces;
					}
				}
				i++;
			}
			return minSpaces;
		}

		/// <summary>
		/// Remove <code>spaces</code> number of spaces at the beginning of all
		/// other row/carry expect the one of the TokensBox <code>tb</code> (which is
		/// supossed to be contained to a StackBox). It is an auxiliary function of
		/// modifyStackIndent.
		/// </summary>
		/// <param name="tb">
		///            the TokensBox that is not modified by this function </param>
		/// <param name="oldCaretPosition">
		///            number of the position of the caret before the modification </param>
		/// <param name="atLeft"> indicates the indent side </param>
		/// <param name="spaces">
		///            how many spaces will be removed; before or after the tb
		///            according to the value of <code>atLeft</code> parameter
		/// </param>
		/// <returns> the new caret position </returns>
		private int removeSpacesFromTheRest(AbstractBox tb, int oldCaretPosition, bool atLeft, int spaces)
		{
			// msline rows with a length move back one position. Other rows lose spaces positions
			// at their start or end through delete, which opens its own nested group. Removals in
			// rows before tb move the caret back.
			int numberOfBrothers = tb.parent.getCount();
			int i = 0;
			bool before = true;
			while (i < numberOfBrothers)
			{
				TokensBox cb = (TokensBox)tb.parent.getChild(i);
				if (!(cb == tb))
				{
					if (cb.containsMSLine())
					{
						if (!(cb.getMSLineLength() == 0))
						{
							cb.decreasePosition();
						}
					}
					else
					{
						if (atLeft)
						{
							setCaret(BoxUtils.getPositionToTop(cb), 0);
						}
						else
						{
							setCaret(BoxUtils.getPositionToTop(cb) + BoxUtils.getAllPositions(cb) - 1 - spaces, 0);
						}
						delete(spaces);
						if (before)
						{
							oldCaretPosition = oldCaretPosition - spaces;
						}
					}
				}
				else
				{
					before = false;
				}
				i++;
			}
			return oldCaretPosition;
		}


		/// <summary>
		/// Indent, in the desired direction, a row of a stack or a carry. The
		/// positions of all rows that are not modified can also be changed.
		/// </summary>
		/// <param name="toLeft">
		///            the desired direction </param>
		public void modifyStackIndent(bool toLeft)
		{
			// Only rows or carries whose parent is a StackBox are indented. An insert undo item is
			// recorded first, holding a clone of the stack or of the highest ancestor reached
			// before a box with a selectable box, so undo restores the structure in one step.
			TokensBox tokenBox = TokensBox.findRowOrCarry(this.box, caretBegin);
			if (tokenBox != null)
			{
				if (tokenBox.parent == null || !(tokenBox.parent is StackBox))
				{
					return;
				}
				beginModificationGroup();

				if (tokenBox.parent.parent != null)
				{
					AbstractBox actualTokenBox = tokenBox.parent;
					AbstractBox actualParent = actualTokenBox.parent;
					while (actualParent != null && actualParent.getSelectableBox() == null)
					{
						actualTokenBox = actualParent;
						actualParent = actualParent.parent;
					}
					if (actualParent != null)
					{
						AbstractSelection undoSelection = actualParent.getSelectableBox().getSelection(actualTokenBox.childPos, actualTokenBox.childPos + 1, null, null);
						undoInsert(undoSelection.getBeginPosition(), undoSelection.getEndPosition(), undoSelection.getMode(), actualTokenBox.cloneBox());
					}
				}

				// oldCaretPosition is kept in step with inserted and removed spaces and restored
				// at the end.
				int oldCaretPosition = caretBegin;
				//the aligment of the parent of the TokensBox which we want to modify is the following:
				bool alignLeft = ((StackBox)tokenBox.parent).stackalign.Equals(Styles.LEFT);

				AbstractSelection s = getSelection();
				// For msline rows, x0 of 0 selects one side and any other value the other.
				// Depending on alignment and direction, the line padding changes, or when the line
				// already sits at the edge the other rows gain or lose spaces instead.
				if (tokenBox.containsMSLine())
				{
					if (s.x0 == 0)
					{
						if (alignLeft)
						{
							if (toLeft)
							{
								if (tokenBox.getMSLinePosition() == 0)
								{
									oldCaretPosition = addSpacesToTheRest(tokenBox, oldCaretPosition, true);
									if (tokenBox.getMSLineLength() != 0)
									{
										tokenBox.increaseMSLineLength();
									}
								}
								else
								{
									tokenBox.removeLinePadding(true);
								}
							}
							else
							{
								if (getSpacesFromTheRest(tokenBox, true) > 0)
								{
									oldCaretPosition = removeSpacesFromTheRest(tokenBox, oldCaretPosition, true, 1);
									if (tokenBox.getMSLineLength() > 1)
									{
										tokenBox.decreaseMSLineLength();
									}
								}
								else
								{
									tokenBox.insertLinePadding(true);
								}
							}
						}
						else
						{
							if (toLeft)
							{
								tokenBox.removeLinePadding(true);
							}
							else
							{
								tokenBox.insertLinePadding(true);
							}
						}
					}
					else
					{
						if (alignLeft)
						{
							if (toLeft)
							{
								tokenBox.insertLinePadding(false);
							}
							else
							{
								tokenBox.removeLinePadding(false);
							}
						}
						else
						{
							if (toLeft)
							{
								if (getSpacesFromTheRest(tokenBox, false) > 0)
								{
									tokenBox.trimeable = false;
									oldCaretPosition = removeSpacesFromTheRest(tokenBox, oldCaretPosition, false, 1);
									tokenBox.trimeable = true;
									if (tokenBox.getMSLineLength() > 1)
									{
										tokenBox.decreaseMSLineLength();
									}
								}
								else
								{
									tokenBox.insertLinePadding(false);
								}
							}
							else
							{
								if (tokenBox.getMSLinePosition() == 0)
								{
									tokenBox.trimeable = false;
									oldCaretPosition = addSpacesToTheRest(tokenBox, oldCaretPosition, false);
									tokenBox.trimeable = true;
									if (tokenBox.getMSLineLength() != 0)
									{
										tokenBox.increaseMSLineLength();
									}
								}
								else
								{
									tokenBox.removeLinePadding(false);
								}
							}
						}
					}
				}
				else
				{
					// Plain rows, moving toward the aligned edge: a leading or trailing space of
					// this row is removed when there is one; otherwise the other rows get a space
					// each. Moving away: one space is removed from each other row when all have
					// one; otherwise this row gets a space.
					if (alignLeft)
					{
						if (toLeft)
						{
							AbstractBox spaceBox = tokenBox.getCount() > 0 ? tokenBox.getChild(0) : null;
							if (spaceBox != null && spaceBox.isTextBox() && ((TextBox)spaceBox).isSpace())
							{
								if ((!(s.getBox() == tokenBox) || !(s.x0 == 0)))
								{
									oldCaretPosition--;
								}
								setCaret(BoxUtils.getPositionToTop(tokenBox), 0);
								delete(1);
							}
							else
							{
								oldCaretPosition = addSpacesToTheRest(tokenBox, oldCaretPosition, true);
							}
						}
						else
						{
							if (getSpacesFromTheRest(tokenBox, true) > 0)
							{
								oldCaretPosition = removeSpacesFromTheRest(tokenBox, oldCaretPosition, true, 1);
							}
							else
							{
								TextBox spaceBox = TextBox.newTextBox0(Std.fromCharCode(160));
								setCaret(BoxUtils.getPositionToTop(tokenBox), 0);
								insertBox(spaceBox, INSERT_REASON, 0);
								oldCaretPosition++;
							}
						}
					}
					else
					{
						if (toLeft)
						{
							if (getSpacesFromTheRest(tokenBox, false) > 0)
							{
								oldCaretPosition = removeSpacesFromTheRest(tokenBox, oldCaretPosition, false, 1);
							}
							else
							{
								TextBox spaceBox = TextBox.newTextBox0(Std.fromCharCode(160));
								setCaret(BoxUtils.getPositionToTop(tokenBox) + BoxUtils.getAllPositions(tokenBox) - 1, 0);
								insertBox(spaceBox, INSERT_REASON, 0);
							}
						}
						else
						{
							AbstractBox spaceBox = tokenBox.getCount() > 0 ? tokenBox.getChild(tokenBox.getCount() - 1) : null;
							if (spaceBox != null && spaceBox.isTextBox() && ((TextBox)spaceBox).isSpace())
							{
								if ((s.getBox() == tokenBox) && (s.x0 == tokenBox.getCount()))
								{
									oldCaretPosition--;
								}
								setCaret(BoxUtils.getPositionToTop(tokenBox) + BoxUtils.getAllPositions(tokenBox) - 1, 0);
								delete(-1);
							}
							else
							{
								oldCaretPosition = addSpacesToTheRest(tokenBox, oldCaretPosition, false);
							}
						}
					}
				}
				setCaret(oldCaretPosition, 0);
				endModificationGroup();
				raiseContentChanged();
			}
		}

		public void appendStackRow()
		{
			// Inserts a new empty MSROW after the caret's row by selecting the empty range just
			// past it in the stack.
			TokensBox tokenBox = TokensBox.findRowOrCarry(this.box, caretBegin);
			if (tokenBox != null)
			{
				beginModificationGroup();
				StackBox parent = (StackBox)tokenBox.parent;
				AbstractSelection s = parent.getSelectionWithoutImprovements(tokenBox.childPos + 1, tokenBox.childPos + 1, null, null);
				setSelection(s);
				TokensBox newToken = new TokensBox();
				newToken.type = TokensBox.MSROW;
				insertBox(newToken, INSERT_REASON, 0);
				endModificationGroup();
				raiseContentChanged();
			}
		}

		public void prependStackRow()
		{
			// Same, but at the index of the caret's row, so the new row comes before it.
			TokensBox tokenBox = TokensBox.findRowOrCarry(this.box, caretBegin);
			if (tokenBox != null)
			{
				beginModificationGroup();
				StackBox parent = (StackBox)tokenBox.parent;
				AbstractSelection s = parent.getSelectionWithoutImprovements(tokenBox.childPos, tokenBox.childPos, null, null);
				setSelection(s);
				TokensBox newToken = new TokensBox();
				newToken.type = TokensBox.MSROW;
				insertBox(newToken, INSERT_REASON, 0);
				endModificationGroup();
				raiseContentChanged();
			}
		}

		/// <summary>
		/// Ligatures the current selection under a mrow tag, returning true if a new tag is added.
		/// </summary>
		public void ligate()
		{
			// Inserts a non-trimmable empty TokensBox with INSERT_REASON when the selection is not
			// collapsed. insertBoxImpl removes the selection first and inserts it again after the
			// new box is placed.
			AbstractSelection s = getSelection();
			if (!(s.x0 == s.x1))
			{
				TokensBox mrow = new TokensBox();
				mrow.trimeable = false;
				insertBox(mrow, INSERT_REASON, 0);
			}
		}

		/// <summary>
		/// Clears caret, undo and redo history and cached styles without touching the tree.
		/// </summary>
		public void reset0()
		{
			caretBegin = 0;
			caretLength = 0;
			caretMode = 0;
			undoBuffer = new Array<UndoItem>();
			redoBuffer = new Array<UndoItem>();
			undoState = UndoState.UNDO_NORMAL;
			undoGroupPosition = 0;
			currentActualStyles = null;
			currentStyles = null;
		}

		/// <summary>
		/// Replaces the content with an empty row, which setBox wraps in a TopBox, and sends a
		/// READ_WRITE_TRANSIENT editor back to READ_ONLY.
		/// </summary>
		public void reset()
		{
			setBox(new TokensBox());
			raiseContentChanged();
			if (editMode == READ_WRITE_TRANSIENT)
			{
				transitionReadOnly(true, true);
			}
		}

		public void invalidateCurrentStyles()
		{
			currentStyles = null;
		}

		/// <summary>
		/// Guard for geometry queries: throws while the root is not calc-valid.
		/// </summary>
		private void needsRecalc()
		{
			if (isRecalcNeeded())
			{
				throw new Error("Formula needs recalc.");
			}
		}

		public bool isRecalcNeeded()
		{
			return !box.isCalcValid;
		}

		public BoxStyleInterface getDefaultStyles()
		{
			return defaultStyles;
		}

		/// <summary>
		/// XOR of the new and old flag masks gives the flags set differently, computed before
		/// defaultStyles is replaced. Content is reported changed unless MAX_WIDTH_FLAG is the only
		/// differing flag.
		/// </summary>
		public void setDefaultStyles(BoxStyleInterface styles)
		{
			int oldMask = styles.getFlagsMask() ^ defaultStyles.getFlagsMask();
			defaultStyles = BoxStyle.newBoxStyle(styles);
			invalidateAll();
			updateStyles(box);
			raiseStyleChanged();
			if (oldMask != 0 && !(oldMask == BoxStyle.MAX_WIDTH_FLAG))
			{
				raiseContentChanged();
			}
		}

		/// <summary>
		/// Returns the default styles that should apply to box currently being inserted.
		/// Do not confuse them with the default styles applied to the editor. You probably
		/// want to call getCurrentStyles or getCurrentActualStyles.
		/// </summary>
		public BoxStyleInterface getDesiredDefaultStyles()
		{
			return originalDefaultStyles;
		}

		/// <summary>
		/// Returns the styles that should be applied to the next insert box in
		/// the current caret position. This does not consider the general default
		/// styles. Consider using
		/// <code>com.belrabex.editor.FormulaModel.getDefaultStyle()</code> if you
		/// need all styles that will be applied.
		/// </summary>
		/// <returns> a style </returns>
		public BoxStyle getCurrentStyles()
		{
			updateCurrentStyles();
			return currentStyles;
		}

		/// <summary>
		/// Forward selections use their end and anything else uses caretBegin: caret 3 with length
		/// 4 gives 7, and with length -2 gives 3.
		/// </summary>
		private int getPositionForStyles()
		{
			int ret;
			if (caretLength > 0)
			{
				ret = caretBegin + caretLength;
			}
			else
			{
				ret = caretBegin;
			}
			return ret;
		}

		/// <summary>
		/// raiseCaretPositionChanged clears the cache, so the joined style must be assigned after
		/// it.
		/// </summary>
		public void appendCurrentStyles(BoxStyle styles)
		{
			BoxStyle cs = getCurrentStyles();
			BoxStyle cs2 = BoxStyle.join(cs, styles);

			raiseCaretPositionChanged();
			currentStyles = cs2;
		}

		/// <summary>
		/// Rebuilt only when the cache is null, from InsertBox's insertion style at
		/// getPositionForStyles. A mathvariant font drops the italic flag as well.
		/// </summary>
		private void updateCurrentStyles()
		{
			if (currentStyles != null)
			{
				return;
			}

			InsertBox ib = createInsertBox();

			int position = getPositionForStyles();

			currentStyles = ib.getCurrentInsertStyle(box, position).cloneStyle();
			if (currentStyles.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG))
			{
				currentStyles.removeFromFlag(BoxStyle.MATHVARIANT_FONT_FLAG);
				currentStyles.removeFromFlag(BoxStyle.ITALIC_FLAG);
			}
			currentActualStyles = null;
		}

		/// <summary>
		/// Returns the current styles that would be applied if an insertion is
		/// done now with caretLength = 0. This method call returns actual styles.
		/// <code>getCurrentStyles()</code> method returns desired styles joined by
		/// inheritance.
		/// </summary>
		/// <returns> the current insert box styles </returns>
		public BoxStyle getCurrentActualStyles()
		{
			updateCurrentActualStyles();
			return currentActualStyles;
		}

		/// <summary>
		/// Recomputed on every call: the default style of the box InsertBox picks for insertion, or
		/// of the root, joined with currentStyles.
		/// </summary>
		private void updateCurrentActualStyles()
		{
			updateCurrentStyles();

			InsertBox ib = createInsertBox();

			int position = getPositionForStyles();

			AbstractBox whereBox = box;
			AbstractBox updatedBox = ib.getCurrentInsertStyleBox(whereBox, position);
			if (updatedBox == null)
			{
				updatedBox = whereBox;
			}

			BoxStyle defaultStyle = getDefaultStyle(updatedBox);

			currentActualStyles = BoxStyle.join(defaultStyle, currentStyles);
		}

		/// <summary>
		/// Stores the display mode and writes DISPLAY_STYLE_FLAG onto the root's styles, true for
		/// DISPLAY_BLOCK, then restyles the tree.
		/// </summary>
		public void setDisplay(int display)
		{
			this.display = display;
			invalidateAll();
			BoxStyle bs = new BoxStyle();
			bs.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, display == DISPLAY_BLOCK);
			box.setStyles(bs, false, false);
			box.notifyStylesChanged();
			updateStyles(box);
			raiseStyleChanged();
			raiseCaretPositionChanged();
		}

		/// <summary>
		/// Changes only defaultStyles, without invalidating or restyling the tree.
		/// </summary>
		public void setDefaultDisplay(int display)
		{
			if (display == DISPLAY_BLOCK)
			{
				defaultStyles.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, true);
			}
			else
			{
				defaultStyles.setFlag(BoxStyle.DISPLAY_STYLE_FLAG, false);
			}
		}

		public void removeDisplayStyleRec(AbstractBox box)
		{
			box.styles.removeFromFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			for (int i = box.getCount() - 1; i >= 0; i--)
			{
				removeDisplayStyleRec(box.getChild(i));
			}
		}

		public int getMode()
		{
			return mode;
		}

		public void setMode(int mode)
		{
			this.mode = mode;
		}

		public int getEmptyBoxColor()
		{
			return emptyBoxColor;
		}

		public void setEmptyBoxColor(int emptyBoxColor)
		{
			this.emptyBoxColor = emptyBoxColor;
		}

		public int getEmptyScriptBoxColor()
		{
			return emptyScriptBoxColor;
		}

		public void setEmptyScriptBoxColor(int emptyScriptBoxColor)
		{
			this.emptyScriptBoxColor = emptyScriptBoxColor;
		}

		/// <summary>
		/// Marks beginpos .. endpos as an error range, which lasts until removeErrorSelection or
		/// the next content change.
		/// </summary>
		public void setTransformationError(int beginpos, int endpos)
		{
			errorSelection = getSelection0(beginpos, endpos - beginpos);
			raiseCaretPositionChanged();
		}

		public void removeErrorSelection()
		{
			if (errorSelection != null)
			{
				errorSelection = null;
				raiseCaretPositionChanged();
			}
		}

		public Array<Rectangle> getErrorRectangles()
		{
			if (errorSelection != null)
			{
				Array<Rectangle> rs = errorSelection.getRectangles(false);

				// expand narrow rectangles because this indicates an empty
				// selection
				Iterator<Rectangle> it = rs.iterator();
				while (it.hasNext())
				{
					Rectangle r = it.next();
					// x 10 with width 1 becomes x 8 with width 4.
					if (r.width < 4)
					{
						r.x -= 2;
						r.width = 4;
					}
				}
				return rs;
			}
			return null;
		}

		public int getDisplay()
		{
			return display;
		}
		/// <summary>
		/// Sets the edit mode of the editor. Possible values are:
		/// <ul>
		/// <li> READ_WRITE: read-write mode </li>
		/// <li> READ_WRITE_TRANSIENT: read-write mode </li>
		/// <li> READ_ONLY_TRANSIENT: read-only mode, where the current content is not read-only </li>
		/// <li> READ_ONLY: read-only mode </li>
		/// </ul>
		/// </summary>
		/// <param name="mode"> an integer with the edit mode </param>
		public void setEditMode(int mode)
		{
			// Values outside READ_WRITE .. READ_ONLY throw; the mode is stored without any
			// transition logic.
			if (mode < READ_WRITE || mode > READ_ONLY)
			{
				throw new Error("invalid edit mode");
			}
			editMode = mode;
		}
		/// <summary>
		/// Returns the edit mode of the editor.</summary>
		/// <returns> the edit mode </returns>
		public int getEditMode()
		{
			return editMode;
		}

		/// <summary>
		/// READ_WRITE going read-only becomes READ_ONLY_TRANSIENT or READ_ONLY, chosen by
		/// transientMode. READ_ONLY_TRANSIENT returns to READ_WRITE, or becomes READ_ONLY when
		/// asked non-transiently. READ_ONLY becomes READ_WRITE_TRANSIENT only for a transient
		/// writable request, and READ_WRITE_TRANSIENT going read-only becomes READ_ONLY. Other
		/// combinations leave the mode unchanged.
		/// </summary>
		public void transitionReadOnly(bool readOnly, bool transientMode)
		{
			if (editMode == READ_WRITE && readOnly)
			{
				editMode = transientMode ? READ_ONLY_TRANSIENT : READ_ONLY;
			}
			else
			{
				if (editMode == READ_ONLY_TRANSIENT)
				{
					if (!readOnly)
					{
						editMode = READ_WRITE;
					}
					else
					{
						if (!transientMode)
						{
							editMode = READ_ONLY;
						}
					}
				}
				else
				{
					if (editMode == READ_ONLY && !readOnly && transientMode)
					{
						editMode = READ_WRITE_TRANSIENT;
					}
					else
					{
						if (editMode == READ_WRITE_TRANSIENT && readOnly)
						{
							editMode = READ_ONLY;
						}
					}
				}
			}
		}

		/// <summary>
		/// Both read-only modes block edits in setBoxImpl, insertBox1, deleteSelectionImpl and
		/// setStyle.
		/// </summary>
		public bool isReadOnly()
		{
			return editMode == READ_ONLY || editMode == READ_ONLY_TRANSIENT;
		}

		/// <summary>
		/// Returns the number of positions within the whole model.</summary>
		/// <returns> The number positions within the model. </returns>
		public int getLength()
		{
			return BoxUtils.getAllPositions(box);
		}


		public string getSelectionMathML()
		{
			// Null without a selection. The selected content goes into a TopBox carrying the
			// root's styles, so global styles travel with the copied MathML.
			if (caretLength == 0)
			{
				return null;
			}
			TopBox tokensBox = getSelectionWithTopBox();
			Xml xml = getBoxXml(tokensBox);
			string xmlStr = WXmlUtils.serializeXML(xml);
			return xmlStr;
		}

		private TopBox getSelectionWithTopBox()
		{
			AbstractBox b = getSelection().getSelectionBox(this);
			TopBox currentTokens = new TopBox();
			currentTokens.setStyles(box.styles, true, false);
			currentTokens.appendBox(b);
			return currentTokens;
		}

		public void cleanRedoBuffer()
		{
			redoBuffer = new Array<UndoItem>();
		}

		/// <summary>
		/// Enables the possibility to force a text box to be a reserved word.
		/// </summary>
		/// <param name="enabled">
		///         whether or not enable this setting on adding new chars. </param>
		public void setForceReservedWords(bool enabled)
		{
			// Enabling reprocesses the whole tree at once; disabling leaves existing boxes as they
			// are.
			forceReservedWords = enabled;
			if (enabled)
			{
				InsertBox ib = createInsertBox();
				ib.forceReservedWords(getBox(), true);
			}
		}

		public void setForceSplitNotReservedWords(bool enabled)
		{
			forceSplitNotReservedWords = enabled;
			if (enabled)
			{
				InsertBox ib = createInsertBox();
				ib.forceSplitNotReservedWords(getBox(), true);
			}
		}

		public void setReservedWordsColor(string color)
		{
			reservedWordsColor = color;
		}

		/// <summary>
		/// Orders strings by length only, shortest first, for sorting reservedWords.
		/// </summary>
		public int compare(string a, string b)
		{
			return a.Length - b.Length;
		}

		public void setReservedWords(string words)
		{
			reservedWords = Arrays.fromCSV(words);
			Arrays.sort(reservedWords, this);
			// Removing repeated objects
			int i = 1;
			// Compares each entry with the one before it. On a match it splices without advancing,
			// so a run of equal neighbours collapses to one.
			while (i < reservedWords.Length)
			{
				string actualWord = reservedWords[i];
				string prevWord = reservedWords[i - 1];
				if (actualWord.Equals(prevWord))
				{
					reservedWords.splice(i, 1);
				}
				else
				{
					i++;
				}
			}
			// Runs the enabled forced passes again with the new list, then restyles the tree if
			// there is one.
			setForceReservedWords(forceReservedWords);
			setForceSplitNotReservedWords(forceSplitNotReservedWords);
			raiseStyleChanged();
			raiseContentChanged();
			if (this.box != null)
			{
				invalidateAll();
				updateStyles(this.box);
			}
		}

		/// <summary>
		/// Turning the option on converts the whole tree; turning it off removes formula strings
		/// through InsertBox.
		/// </summary>
		public void setShowFormulaStrings(bool show)
		{
			enableFormulaStrings = show;
			InsertBox ib = createInsertBox();
			if (show)
			{
				ib.forceFormulaStrings(getBox(), true);
			}
			else
			{
				ib.forceRemoveFormulaStrings(getBox());
			}
		}

		/// <summary>
		/// Choosing the active mode again without force switches back to EUROPEAN_NUMBERS, so the
		/// same call toggles.
		/// </summary>
		public void setNumberInputMode(int mode, bool force)
		{
			if (numberInputMode == mode && !force)
			{
				numberInputMode = EUROPEAN_NUMBERS;
			}
			else
			{
				numberInputMode = mode;
			}
			raiseStyleChanged();
		}

		public int getNumberInputMode()
		{
			return numberInputMode;
		}

		/// <summary>
		/// Each ASCII digit i becomes code point 1632 + i or 1776 + i depending on the mode, so "7"
		/// becomes 1639 in ARABIC_INDIC_NUMBERS. Any other mode leaves the string as it is.
		/// </summary>
		private string replaceNumbers(string str)
		{
			if (numberInputMode == EUROPEAN_NUMBERS)
			{
				return str;
			}
			else
			{
				for (int i = 0; i <= 9; i++)
				{
					if (numberInputMode == ARABIC_INDIC_NUMBERS)
					{
						str = str.Replace("" + i, Std.fromCharCode(1632 + i));
					}
					else
					{
						if (numberInputMode == EASTERN_ARABIC_INDIC_NUMBERS)
						{
							str = str.Replace("" + i, Std.fromCharCode(1776 + i));
						}
					}
				}
			}
			return str;
		}

		/// <summary>
		/// With Greek typing on, every UTF-16 unit is mapped through latin2Greek.
		/// </summary>
		private string replaceLatinGreek(string str)
		{
			if (greekTyping)
			{
				string tempString = "";
				for (int i = 0; i < str.Length; i++)
				{
					tempString += Std.fromCharCode(WCharacterBase.latin2Greek(str[i]));
				}
				str = tempString;
				tempString = null;
			}

			return str;
		}

		public void setAllowInnerNewLines(bool allow)
		{
			allowInnerNewLines = allow;
		}

		/// <summary>
		/// New spacing values invalidate the layout of the whole tree.
		/// </summary>
		public void setSpacings(Hash<string> spacings)
		{
			this.spacings = spacings;
			invalidateAll();
			raiseStyleChanged();
		}

		/// <summary>
		/// A new style sheet invalidates and restyles the whole tree, since getDefaultStyle reads
		/// it for every box.
		/// </summary>
		public void setStyleSheet(Hash<BoxStyle> stylesBoxStyles)
		{
			styleSheet = stylesBoxStyles;
			invalidateAll();
			updateStyles(this.box);
			raiseStyleChanged();
			raiseContentChanged();
		}

		/// <summary>
		/// A plain integer value is returned as it is. Other values go through Styles.sizeToReal
		/// with dflt as the fallback. Fraction line thicknesses given in px are divided by the zoom
		/// and rounded, so 6 at zoom 2.0 becomes 3. An unset underover stretchy margin uses the
		/// graphics context's length for the base margin factor.
		/// </summary>
		public int getSpaceLength(string key, int dflt, GraphicsContext gc)
		{
			string length = spacings.get(key);
			if (length != null && WInteger.isInteger(length))
			{
				return Std.parseInt(length);
			}
			int ret = Styles.sizeToReal(gc, length, dflt);
			if ("fraction-linethickness".Equals(key) || "fraction-linethickness-small".Equals(key))
			{
				if (length != null && length.IndexOf("px") >= 0)
				{
					ret = (int)System.Math.Round((ret / gc.getZoom()));
				}
			}
			else
			{
				if (UnderOverBox.STYLE_UNDEROVER_STRETCHY_MARGIN.Equals(key))
				{
					if (length == null)
					{
						return gc.getLength(UnderOverBox.HORIZONTAL_STRETCHY_BASE_MARGIN_FACTOR);
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Applies an attribute map to a box through the serializer in SET_ATTRIBUTES mode.
		/// </summary>
		public void setAttributes(AbstractBox dest, Hash<string> h)
		{
			Serializer s = new Serializer(this);

			s.setAttributes(h);
			s.setMode(Serializer.SET_ATTRIBUTES);

			s.serializeBox(dest);
			dest.invalidate(); //call when something is changed in its box XML representation
			raiseContentChanged();
		}

		/// <summary>
		/// Every box of the subtree gets getDefaultStyle for itself, parents before children.
		/// </summary>
		private void setDefaultChildrenStyle(AbstractBox root)
		{
			if (root != null)
			{
				root.styles = getDefaultStyle(root);

				for (int i = 0; i < root.getCount(); i++)
				{
					setDefaultChildrenStyle(root.getChild(i));
				}
			}
		}

		/// <summary>
		/// Post-order: children are processed first and replaced in their parent when they come
		/// back different. An OVER or UNDER_OVER box whose first child's first child is an operator
		/// with accent set is replaced by its child 1, with the under-over's styles joined under
		/// that child's own.
		/// </summary>
		private AbstractBox removeAccentPositions(AbstractBox box)
		{
			for (int i = 0; i < box.getCount(); i++)
			{
				AbstractBox c1 = box.getChild(i);
				AbstractBox c2 = removeAccentPositions(box.getChild(i));
				if (c1 != c2)
				{
					box.replace(c1.childPos, c2);
				}
			}

			if (box.isUnderOver())
			{
				UnderOverBox uob = (UnderOverBox)box;
				if ((uob.type == UnderOverBox.OVER || uob.type == UnderOverBox.UNDER_OVER) && uob.getChild(0).getChild(0) != null)
				{
					AbstractBox opbox = uob.getChild(0).getChild(0);
					if (opbox.isTextBox())
					{
						TextBox tb = (TextBox)opbox;
						if (tb.getOpAtts(this) != null && tb.getOpAtts(this).accent)
						{
							AbstractBox ret = box.getChild(1);
							ret.styles = BoxStyle.join(box.styles, ret.styles);
							return box.getChild(1);
						}
					}
				}
			}
			return box;
		}

		/// <summary>
		/// Deletes the selection in its own modification group, then reinserts the stripped clone
		/// with INSERT_REASON and the caret at its end.
		/// </summary>
		public void removeAccents()
		{
			AbstractBox delBox = deleteSelection();
			if (delBox != null)
			{
				delBox = removeAccentPositions(delBox.cloneBox());
				insertBox0(delBox, true, null, INSERT_REASON);
			}
		}

		public void setGlobalStylesEnabled(bool enabled)
		{
			globalStylesEnabled = enabled;
		}

		/// <summary>
		/// Replaces a child in a concrete position for other box. It checks all the
		/// restrictions of undo stack and box modification calling all the needed
		/// methods.
		/// </summary>
		public void replaceChild(AbstractBox parent, int position, AbstractBox newChild)
		{
			// The undo item is a clone of the child being replaced.
			beginModificationGroup();
			undoStyle(parent.getChild(position));
			parent.replace(position, newChild);
			updateStyles(newChild);
			endModificationGroup();
			raiseContentChanged();
			raiseCaretPositionChanged();
		}

		public void setDefaultStretchy(bool defaultStretchy)
		{
			this.defaultStretchy = defaultStretchy;
		}

		public bool isDefaultStretchy()
		{
			return defaultStretchy;
		}

		public void setRightToLeftInStacks(bool rightToLeftInStacks)
		{
			this.rightToLeftInStacks = rightToLeftInStacks;
		}

		public void setShowMtextBorder(bool show)
		{
			showMtextBorder = show;
		}

		public void setHighlightModes(string modes)
		{
			highlightModes = Std.Split(modes, ",");
		}

		public bool getAutoformat()
		{
			return autoformat;
		}

		public void setAutoformat(bool enabled)
		{
			autoformat = enabled;
		}

		/// <summary>
		/// Pairs consecutive CSV entries as opener and closer. With an odd count a warning is
		/// printed and the last entry is dropped, so "(,),[" keeps only "(" and ")".
		/// </summary>
		public void setAutoformatDelimiters(string list)
		{
			Array<string> l = Arrays.fromCSV(list);
			if (l.Length % 2 != 0)
			{
				System.Console.WriteLine("Autoformat delimiters aren't a multiple of two; some delimiters could be lost!");
			}
			autoformatOpeners = new Array<string>();
			autoformatClosers = new Array<string>();
			for (int i = 0; i + 1 < l.Length; i += 2)
			{
				autoformatOpeners.push(l[i]);
				autoformatClosers.push(l[i + 1]);
			}
		}

		public void setAutoformatIgnoredOperators(string list)
		{
			autoformatIgnoredOperators = list;
		}

		public void setAutoformatFracIgnoredWords(string units)
		{
			autoformatFracIgnoredWords = Arrays.fromCSV(units);
		}

		public void setKeyboardNudging(bool enabled)
		{
			keyboardNudging = enabled;
		}

		/// <summary>
		/// True when the root's class type includes wrs_handwritten.
		/// </summary>
		public bool isHandwritten()
		{
			return box.styles.hasClassType("wrs_handwritten");
		}

		public string getCustomFontAdjust()
		{
			return customFontAdjust;
		}

		public void setCustomFontAdjust(string value)
		{
			customFontAdjust = value;
		}

		public void setAutoItalicEnabled(bool enabled)
		{
			autoItalicEnabled = enabled;
		}

		public bool isAutoItalicEnabled()
		{
			return autoItalicEnabled;
		}

		/// <summary>
		/// Choosing the active mode again without force switches to DIGIT_SEPARATOR_JOIN_DISABLED;
		/// the mode is also given to StandardMathML for export.
		/// </summary>
		public void setDigitSeparatorJoinMode(int mode, bool force)
		{
			if (digitSeparatorJoinMode == mode && !force)
			{
				mode = DIGIT_SEPARATOR_JOIN_DISABLED;
			}
			digitSeparatorJoinMode = mode;
			standardMathML.setDecimalSeparatorJoinMode(mode);
			raiseContentChanged();
			raiseCaretPositionChanged();
		}

		public int getDigitSeparatorJoinMode()
		{
			return digitSeparatorJoinMode;
		}

		/// <summary>
		/// Moves any stored namespace declaration to the new prefix's key. From "m" to "mml", the
		/// value of "xmlns:m" moves to "xmlns:mml"; from no prefix to "m", "xmlns" becomes
		/// "xmlns:m".
		/// </summary>
		public void setNamespace(string customNamespace)
		{
			string k = this.customNamespace == null || this.customNamespace.Length == 0 ? "xmlns" : "xmlns:" + this.customNamespace;
			string v = unknownTopAttributes.get(k);
			if (v != null)
			{
				unknownTopAttributes.remove(k);
				k = customNamespace == null || customNamespace.Length == 0 ? "xmlns" : "xmlns:" + customNamespace;
				unknownTopAttributes.set(k, v);
			}
			this.customNamespace = customNamespace;
		}

		public void setNamespaceInAttributes(bool include)
		{
			namespaceInAttributes = include;
		}
	}
}
