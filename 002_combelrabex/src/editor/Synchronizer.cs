/*
 * Keeps toolbar buttons, values and context sections in step with the editor's caret, selection,
 * styles and undo history. Editor and toolbar events both route into private manage methods. Each
 * method reads the current state from the editor model and compares it with a cached last value
 * held in a field. It calls the toolbar model only when that value changed or a forced pass is
 * requested. The constructor, toolbar reset and context-tab events run a forced pass over all of
 * them, and the largest step walks from the caret's box up its ancestors to detect matrix, stack,
 * carries, bracket and stretchy-operator contexts.
 */
namespace com.belrabex.editor {
	using System;
	using com.belrabex.editor.formula;
	using com.belrabex.editor.formula.box;
	using com.belrabex.editor.toolbar;
	using com.belrabex.std;
	using com.belrabex.system;
	using com.belrabex.util.css;
	using com.belrabex.util.graphics;
	using com.belrabex.util.type;

	/*
		Synchronizes the toolbar and the current editor (its formula model) to keep them up to date at every moment.
	 */
	public class Synchronizer : EditorListener, ToolbarListener {
		// Internal state variables
		private bool lastSelectionExists;

		/// <summary>
		/// The last-value fields act as a cache of what was last sent to the toolbar; they start at
		/// language defaults (false, 0, null) and only become meaningful after the forced pass in
		/// the constructor, which ignores them.
		/// </summary>
		private bool lastAutoItalic;

		private bool lastBold;

		private bool lastMText;

		private bool lastCanCopyOrCut;

		private bool lastCanPaste;

		private bool lastCanRedo;

		private bool lastCanUndo;

		private bool lastCanDeleteAll;

		private bool lastItalic;

		private bool lastRTL;

		private int lastColor;

		private String lastFontFamily;

		private String lastFontSize;

		private int lastNumberInputMode;

		private bool lastInMatrix;

		private String lastMatrixDecimalAlignSeparator;

		private bool lastInStack;

		private bool lastInMultiLine;

		private bool lastInCarries;

		private bool lastInBrackets;

		private bool lastInStretchy;

		private String lastLineType;

		private bool lastEqualRows;

		private bool lastEqualColumns;

		private int lastAlignment;

		private String lastRowAlignment;

		private String lastColumnSpacing;

		private String lastRowSpacing;

		private String lastCharAlign;

		private String lastCharSpacing;

		private String lastLocation;

		private String lastOpen;

		private String lastClose;

		private bool lastStretchy;

		private bool lastLigature;

		private bool lastDisplay;

		private int lastDigitSeparatorJoinMode;

		private int lastFenceAlignMode;

		/// <summary>
		/// Source of all state read here; the toolbar model is reached through it and cast to
		/// ToolbarModel on each use.
		/// </summary>
		private EditorModelPrivateInterface editorModel;

		public Synchronizer(EditorModelPrivateInterface editorModel) {
			this.editorModel = editorModel;
			// Forced pass so the toolbar matches the model from construction onward; without it,
			// states equal to the field defaults, such as undo being unavailable while lastCanUndo
			// is false, would never be sent.
			manageAllActions();
		}

		/// <summary>
		/// A caret move can create or drop a selection and enter boxes with other styles or
		/// contexts, so both copy/cut and the full style and context pass are refreshed.
		/// </summary>
		public void caretPositionChanged(EditorModelInterface source) {
			manageCopyAndCutActions(false);
			manageActions(editorModel.getFormulaModel().getCurrentStyles(), false);
		}

		public void clipboardChanged(EditorModelInterface source) {
			managePasteAction(false);
		}

		/// <summary>
		/// Editing changes the undo history and whether the formula is empty; selection and styles
		/// are left to caretPositionChanged and styleChanged.
		/// </summary>
		public void contentChanged(EditorModelInterface source) {
			manageUndoAndRedoActions(false);
			manageDeleteAllAction(false);
		}

		public void styleChanged(EditorModelInterface source) {
			manageActions(editorModel.getFormulaModel().getCurrentStyles(), false);
		}

		/// <summary>
		/// Left empty, like the other listener methods whose events change no toolbar state here.
		/// </summary>
		public void transformationReceived(EditorModelInterface source, String transformation) {
		}

		/// <summary>
		/// Each manage method reads the model on its own and keeps its own cache fields, so force
		/// true simply resends every state they cover.
		/// </summary>
		private void manageAllActions() {
			FormulaModel formulaModel = editorModel.getFormulaModel();
			manageCopyAndCutActions(true);
			managePasteAction(true);
			manageUndoAndRedoActions(true);
			manageDeleteAllAction(true);
			manageActions(formulaModel.getCurrentStyles(), true);
		}

		private void manageDeleteAllAction(bool force) {
			// Delete-all depends only on the formula being non-empty, not on the selection.
			bool canDeleteAll = !editorModel.isFormulaEmpty();
			if (force || (canDeleteAll != lastCanDeleteAll)) {
				ToolbarModel toolbarModel = ((ToolbarModel)editorModel.getToolbarModel());
				toolbarModel.setActionEnabled("deleteAll", canDeleteAll);
				lastCanDeleteAll = canDeleteAll;
			}
		}

		private void manageCopyAndCutActions(bool force) {
			// Copy and cut share one cache field, so they are always enabled or disabled together.
			bool hasSelection = editorModel.getFormulaModel().canCopyOrCut();
			if (force || (hasSelection != lastCanCopyOrCut)) {
				ToolbarModel toolbarModel = ((ToolbarModel)editorModel.getToolbarModel());
				toolbarModel.setActionEnabled("copy", hasSelection);
				toolbarModel.setActionEnabled("cut", hasSelection);
				lastCanCopyOrCut = hasSelection;
			}
		}

		private void managePasteAction(bool force) {
			bool canPaste = editorModel.getFormulaModel().canPaste();
			if (force || (canPaste != lastCanPaste)) {
				ToolbarModel toolbarModel = ((ToolbarModel)editorModel.getToolbarModel());
				toolbarModel.setActionEnabled("paste", canPaste);
				lastCanPaste = canPaste;
			}
		}

		private void manageActions(BoxStyle style, bool force) {
			// A null style leaves every cached value as it was and makes no toolbar call, even
			// during a forced pass.
			if (style == null) {
				return;
			}
			FormulaModel formulaModel = editorModel.getFormulaModel();
			ToolbarModel toolbarModel = ((ToolbarModel)editorModel.getToolbarModel());
			// Manage bold, italic, autoitalic and mtext
			bool bold = style.isFlag(BoxStyle.BOLD_FLAG);
			// Each block below follows one rule: send the value when forced or when it differs
			// from the cache, then store it so the next call compares against what the toolbar
			// shows.
			if (force || (bold != lastBold)) {
				toolbarModel.setActionToggled("bold", bold);
				lastBold = bold;
			}
			bool italic = style.isFlag(BoxStyle.ITALIC_FLAG);
			if (force || (italic != lastItalic)) {
				toolbarModel.setActionToggled("italic", italic);
				lastItalic = italic;
			}
			// autoItalic depends only on isFlagMask: it is on when the style reports no
			// ITALIC_FLAG mask, whatever the italic value read above.
			bool autoItalic = !style.isFlagMask(BoxStyle.ITALIC_FLAG);
			if (force || (autoItalic != lastAutoItalic)) {
				toolbarModel.setActionToggled("autoItalic", autoItalic);
				lastAutoItalic = autoItalic;
			}
			bool mtext = style.isFlag(BoxStyle.MTEXT_FLAG);
			if (force || (mtext != lastMText)) {
				toolbarModel.setActionToggled("mtext", mtext);
				lastMText = mtext;
			}
			bool rtl = editorModel.isRTL();
			if (force || (rtl != lastRTL)) {
				// setDirection receives the left-to-right flag, the negation of rtl, so an RTL
				// editor passes false.
				toolbarModel.setDirection(!rtl, false);
				toolbarModel.setActionToggled("rtl", rtl);
				lastRTL = rtl;
			}
			bool ligature = style.isFlag(BoxStyle.FORCED_LIGATURE_FLAG);
			if (force || (ligature != lastLigature)) {
				toolbarModel.setActionToggled("forceLigature", ligature);
				lastLigature = ligature;
			}
			// Manage number input mode
			int numberInputMode = formulaModel.getNumberInputMode();
			// Both number toggles come from one mode value; a mode equal to neither constant turns
			// both off.
			if (force || (numberInputMode != lastNumberInputMode)) {
				toolbarModel.setActionToggled("arabicIndicNumbers", numberInputMode == FormulaModel.ARABIC_INDIC_NUMBERS);
				toolbarModel.setActionToggled("easternArabicIndicNumbers", numberInputMode == FormulaModel.EASTERN_ARABIC_INDIC_NUMBERS);
			}
			// Manage color and font
			int color = style.getColor();
			// The color is cached as the raw integer and converted to its CSS form only when sent.
			if (force || color != lastColor) {
				toolbarModel.setActionValue("setColor", CSSUtils.intToColor(color));
				lastColor = color;
			}
			// When the style carries a math-variant font mask, that font is shown instead of the
			// plain family.
			String family = style.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG) ? style.getMathVariantFont() : style.getFontFamily();
			if (force || !family.Equals(lastFontFamily)) {
				toolbarModel.setActionValue("setFontFamily", family);
				lastFontFamily = family;
			}
			// A pixel size gets a px suffix, so a size of 14 becomes "14px"; without the pixel
			// mask the value is "inherit".
			String fontSize = style.isFlagMask(BoxStyle.PIXELS_SIZE_FLAG) ? style.getFontSize() + "px" : "inherit";
			if (force || !fontSize.Equals(lastFontSize)) {
				toolbarModel.setActionValue("setFontSize", fontSize);
				lastFontSize = fontSize;
			}
			// The setDisplay toggle is on for inline display, and lastDisplay caches this inline
			// flag.
			bool inline = editorModel.getFormulaModel().getDisplay() == FormulaModel.DISPLAY_INLINE;
			if (force || (inline != lastDisplay)) {
				toolbarModel.setActionToggled("setDisplay", inline);
				lastDisplay = inline;
			}
			int digitSeparatorJoinMode = formulaModel.getDigitSeparatorJoinMode();
			if (force || (digitSeparatorJoinMode != lastDigitSeparatorJoinMode)) {
				// As with number modes, a join mode matching neither constant leaves both toggles
				// off.
				toolbarModel.setActionToggled("autoDigitSeparatorsAsMN", digitSeparatorJoinMode == FormulaModel.DIGIT_SEPARATOR_JOIN_AUTO);
				toolbarModel.setActionToggled("forceDigitSeparatorsAsMN", digitSeparatorJoinMode == FormulaModel.DIGIT_SEPARATOR_JOIN_ALL);
				lastDigitSeparatorJoinMode = digitSeparatorJoinMode;
			}
			EditorBox currentEditorBox = (EditorBox)editorModel.getCurrentEditorBox();
			// set modes
			EditorBox predecessorMatrix = null;
			// A nonzero caret length counts as a selection and drives the "selection" context
			// section below.
			bool selectionExists = formulaModel.getCaretLength() != 0;
			bool inMatrix = false;
			bool inStack = false;
			bool inMultiLine = currentEditorBox.isMultiLine();
			bool inCarries = false;
			bool inBrackets = false;
			bool inStretchy = false;
			bool stretchy = false;
			// Alignment starts as AUTO_ALIGN and is filled during the walk by a table's column
			// align or an ordinary box's actual style; if still AUTO afterwards it falls back by
			// direction.
			int alignment = BoxStyle.AUTO_ALIGN;
			String rowAlignment = null;
			String decimalAlignSeparator = null;
			String rowSpacing = null;
			String columnSpacing = null;
			String charAlign = null;
			String charSpacing = null;
			String location = null;
			String open = null;
			String close = null;
			// Baseline is the bracket alignment reported when an mfenced has no wrs:valign
			// attribute.
			int fenceAlignMode = BracketsBox.FENCEALIGN_BASELINE;

			// Inside an mrow, the children just before and at the caret are checked for a
			// stretchable mo, and the loop stops at the first hit, so the child before the caret
			// wins. At caret 0 only child 0 is checked; at the end only the last child.
			if (currentEditorBox != null && currentEditorBox.getTagName().Equals("mrow")) {
				int p = currentEditorBox.getCaretPosition();
				for (int i = p - 1; i <= p && !inStretchy; i++) {
					if (i >= 0 && i < currentEditorBox.getLength()) {
						EditorBoxInterface child = currentEditorBox.getChild(i);
						if (child.getTagName().Equals("mo") && Synchronizer.isStretchable(child)) {
							inStretchy = true;
							stretchy = getStretchyValue(child);
						}
					}
				}
			}
			// Position of the child through which the walk last entered a table; it is set in the
			// fallback branch when the parent is an mtable and read in the mtable branch.
			int column = 0;
			// Walks from the caret's box toward the root. Tables, carries, brackets, stretchy
			// operators and ordinary boxes continue to the parent, while a stack or msgroup ends
			// the walk at once, so context above a stack is not detected.
			while (currentEditorBox != null) {
				if (currentEditorBox.getTagName().Equals("mtable")) {
					inMatrix = true;
					predecessorMatrix = currentEditorBox;
					Hash<String> attrsM = PropertiesTools.fromProperties(currentEditorBox.getAttributes());
					// The #columns attribute gives the table's width, which turns the flat child
					// position into a row and column; for example, 3 columns and column 7 give row
					// 2 and c 1.
					int columns = Std.parseInt(attrsM.get("#columns"));
					int row = (int) Math.Floor((double) (column / (float) columns));
					int c = column % columns;
					// Manage row align
					String rowAligns = attrsM.get("rowalign");
					if (rowAligns == null) {
						rowAligns = Styles.AUTO;
					}
					// rowalign lists one value per row, and past the end of the list the last
					// entry is reused: with "top center" and row 2, aligns has length 2, so index
					// 1 gives center.
					Array<String> aligns = Std.Split(rowAligns, " ");
					int align2 = row >= aligns.Length ? aligns.Length - 1 : row;
					rowAlignment = aligns[align2];
					// These toggles are sent inside the walk, once per table met; with nested
					// tables the enclosing table comes later, so its values overwrite
					// rowAlignment, the cache and the toolbar state.
					if (force || !rowAlignment.Equals(lastRowAlignment)) {
						toolbarModel.setActionToggled("alignRowsCenter", rowAlignment.Equals(Styles.CENTER));
						toolbarModel.setActionToggled("alignRowsTop", rowAlignment.Equals(Styles.TOP));
						toolbarModel.setActionToggled("alignRowsBottom", rowAlignment.Equals(Styles.BOTTOM));
						toolbarModel.setActionToggled("alignRowsAxis", rowAlignment.Equals(Styles.AXIS));
						// AUTO shares the baseline toggle, so a table without rowalign shows
						// baseline selected.
						toolbarModel.setActionToggled("alignRowsBaseline", rowAlignment.Equals(Styles.BASELINE) || rowAlignment.Equals(Styles.AUTO));
						lastRowAlignment = rowAlignment;
					}
					// Manage column align
					String columnAligns = attrsM.get("wrs:columnalign");
					if (columnAligns == null) {
						columnAligns = attrsM.get("columnalign");
					}
					if (columnAligns == null) {
						columnAligns = Styles.AUTO;
					}
					aligns = Std.Split(columnAligns, " ");
					int align = IntegerTools.min(c, aligns.Length - 1);
					// Assigned unconditionally, so a table's column align overrides any alignment
					// taken from an ordinary box below it.
					alignment = columnAlignToBoxAlign(aligns[align]);
					// Separators are picked per column with the same clamp; with no attribute,
					// setDecimalAlignSymbol later receives "dot".
					String decimalAlignSeparators = attrsM.get("wrs:decimalseparators");
					if (decimalAlignSeparators != null) {
						aligns = Std.Split(decimalAlignSeparators, " ");
						decimalAlignSeparator = aligns[IntegerTools.min(c, aligns.Length - 1)];
					}
					else {
						decimalAlignSeparator = "dot";
					}
					// Manage row spacing
					String rowSpacings = attrsM.get("rowspacing");
					if (rowSpacings == null) {
						rowSpacings = "default";
					}
					// Row spacing uses the same last-entry clamp as rowalign; a missing attribute
					// yields "default".
					aligns = Std.Split(rowSpacings, " ");
					align2 = row >= aligns.Length ? aligns.Length - 1 : row;
					rowSpacing = aligns[align2];
					// Manage column spacing
					String columnSpacings = attrsM.get("columnspacing");
					if (columnSpacings == null) {
						columnSpacings = "default";
					}
					aligns = Std.Split(columnSpacings, " ");
					// In RTL the spacing index shifts one left and wraps to the last entry at
					// column 0: with "1em 2em" and c 0, align becomes -1 then 1, giving "2em",
					// while without RTL c 0 gives "1em".
					align = c;
					if (rtl) {
						align--;
						if (align < 0) {
							align = aligns.Length - 1;
						}
					}
					if (align >= aligns.Length) {
						align = aligns.Length - 1;
					}
					columnSpacing = aligns[align];
					EditorBoxInterface parent = currentEditorBox.getParent();
					currentEditorBox = parent == null ? null : (EditorBox)parent;
				}
				else if (currentEditorBox.getTagName().Equals("mstack") || currentEditorBox.getTagName().Equals("msgroup")) {
					inStack = true;
					StackBox box = (StackBox)currentEditorBox.getBox();
					charAlign = box.charAlign;
					if (charAlign == null) {
						charAlign = Styles.LEFT;
					}
					charSpacing = box.charSpacing;
					if (charSpacing == null) {
						charSpacing = Styles.MEDIUM;
					}
					currentEditorBox = null;
				}
				else if (currentEditorBox.getTagName().Equals("mscarries")) {
					inCarries = true;
					Hash<String> attrsC = PropertiesTools.fromProperties(currentEditorBox.getAttributes());
					location = attrsC.get("location");
					if (location == null) {
						location = Styles.NORTH;
					}
					EditorBoxInterface parent = currentEditorBox.getParent();
					currentEditorBox = parent == null ? null : (EditorBox)parent;
				}
				else if (currentEditorBox.getTagName().Equals("mfenced") && !inBrackets) {
					inBrackets = true;
					Hash<String> attrsF = PropertiesTools.fromProperties(currentEditorBox.getAttributes());
					open = attrsF.get("open");
					if (open == null) {
						open = "(";
					}
					close = attrsF.get("close");
					if (close == null) {
						close = ")";
					}
					String alignModeString = attrsF.get("wrs:valign");
					if (alignModeString != null) {
						// Only set when wrs:valign is present; otherwise the baseline default
						// stays.
						fenceAlignMode = BracketsBox.verticalToFenceAlign(alignModeString);
					}
					EditorBoxInterface parent = currentEditorBox.getParent();
					currentEditorBox = parent == null ? null : (EditorBox)parent;
				}
				else if (currentEditorBox.getTagName().Equals("mo") && isStretchable(currentEditorBox)) {
					inStretchy = true;
					stretchy = getStretchyValue(currentEditorBox);
					EditorBoxInterface parent = currentEditorBox.getParent();
					currentEditorBox = parent == null ? null : (EditorBox)parent;
				}
				else {
					// The nearest ordinary box whose actual style gives a non-AUTO alignment
					// supplies it; higher boxes keep it unless a table overrides it.
					if (alignment == BoxStyle.AUTO_ALIGN) {
						alignment = currentEditorBox.getBox().actualStyles.getAlign();
					}
					EditorBoxInterface parent = currentEditorBox.getParent();
					if (parent == null) {
						currentEditorBox = null;
					}
					else {
						// Recording the child position only when the parent is a table lets the
						// mtable branch on the next iteration find the caret's cell.
						if (parent.getTagName().Equals("mtable")) {
							column = currentEditorBox.getBox().childPos;
						}
						currentEditorBox = (EditorBox)parent;
					}
				}
			}
			// From here, the values gathered by the walk are sent, each guarded by its own cache.
			if (force || selectionExists != lastSelectionExists) {
				toolbarModel.setSectionVisibilityByContext("selection", selectionExists);
				lastSelectionExists = selectionExists;
			}
			// This block reads lastInMatrix and lastInMultiLine but does not store them; it must
			// stay before the matrix and multiline blocks below that do, or a change in either
			// would never reach the alignment actions.
			if (force || inMatrix != lastInMatrix || inMultiLine != lastInMultiLine) {
				bool visible = (inMatrix || inMultiLine);
				toolbarModel.setActionEnabled("alignLeft", visible);
				toolbarModel.setActionEnabled("alignRight", visible);
				toolbarModel.setActionEnabled("alignCenter", visible);
				toolbarModel.setActionEnabled("alignDecimal", visible);
				toolbarModel.setActionEnabled("alignRelation", visible);
			}
			// Outside a table the separator stays null and that null is sent; C# string !=
			// compares by value.
			if (force || (decimalAlignSeparator != lastMatrixDecimalAlignSeparator)) {
				toolbarModel.setActionValue("setDecimalAlignSymbol", decimalAlignSeparator);
				lastMatrixDecimalAlignSeparator = decimalAlignSeparator;
			}
			// The matrix section and every table-editing action follow inMatrix together.
			if (force || inMatrix != lastInMatrix) {
				toolbarModel.setSectionVisibilityByContext("matrix", inMatrix);
				toolbarModel.setActionEnabled("prependRow", inMatrix);
				toolbarModel.setActionEnabled("appendRow", inMatrix);
				toolbarModel.setActionEnabled("prependColumn", inMatrix);
				toolbarModel.setActionEnabled("appendColumn", inMatrix);
				toolbarModel.setActionEnabled("removeRow", inMatrix);
				toolbarModel.setActionEnabled("removeColumn", inMatrix);
				toolbarModel.setActionEnabled("addFrame", inMatrix);
				toolbarModel.setActionEnabled("removeFrame", inMatrix);
				toolbarModel.setActionEnabled("addFrameTop", inMatrix);
				toolbarModel.setActionEnabled("addFrameBottom", inMatrix);
				toolbarModel.setActionEnabled("addFrameRight", inMatrix);
				toolbarModel.setActionEnabled("addFrameLeft", inMatrix);
				toolbarModel.setActionEnabled("addLineBelow", inMatrix);
				toolbarModel.setActionEnabled("removeLineBelow", inMatrix);
				toolbarModel.setActionEnabled("addLineRight", inMatrix);
				toolbarModel.setActionEnabled("removeLineRight", inMatrix);
				toolbarModel.setActionEnabled("alignRowsAxis", inMatrix);
				toolbarModel.setActionEnabled("alignRowsBaseline", inMatrix);
				toolbarModel.setActionEnabled("alignRowsTop", inMatrix);
				toolbarModel.setActionEnabled("alignRowsCenter", inMatrix);
				toolbarModel.setActionEnabled("alignRowsBottom", inMatrix);
				toolbarModel.setActionEnabled("equalColWidth", inMatrix);
				toolbarModel.setActionEnabled("equalRowHeight", inMatrix);
				toolbarModel.setActionEnabled("matrixSolidLine", inMatrix);
				toolbarModel.setActionEnabled("matrixThickLine", inMatrix);
				toolbarModel.setActionEnabled("matrixDotLine", inMatrix);
				toolbarModel.setActionEnabled("matrixDashLine", inMatrix);
				toolbarModel.setActionEnabled("setColumnSpacing", inMatrix);
				toolbarModel.setActionEnabled("setRowSpacing", inMatrix);
				lastInMatrix = inMatrix;
			}
			if (force || inStack != lastInStack) {
				toolbarModel.setSectionVisibilityByContext("stack", inStack);
				toolbarModel.setActionEnabled("stackCharAlignCenter", inStack);
				toolbarModel.setActionEnabled("stackCharAlignLeft", inStack);
				toolbarModel.setActionEnabled("stackCharAlignRight", inStack);
				lastInStack = inStack;
			}
			if (force || inCarries != lastInCarries) {
				toolbarModel.setActionEnabled("carryLocationN", inCarries);
				toolbarModel.setActionEnabled("carryLocationS", inCarries);
				toolbarModel.setActionEnabled("carryLocationE", inCarries);
				toolbarModel.setActionEnabled("carryLocationW", inCarries);
				toolbarModel.setActionEnabled("carryLocationNE", inCarries);
				toolbarModel.setActionEnabled("carryLocationNW", inCarries);
				toolbarModel.setActionEnabled("carryLocationSE", inCarries);
				toolbarModel.setActionEnabled("carryLocationSW", inCarries);
				lastInCarries = inCarries;
			}
			if (force || inBrackets != lastInBrackets) {
				toolbarModel.setSectionVisibilityByContext("brackets", inBrackets);
				lastInBrackets = inBrackets;
			}
			if (force || inStretchy != lastInStretchy) {
				toolbarModel.setSectionVisibilityByContext("stretchy", inStretchy);
				lastInStretchy = inStretchy;
			}
			if (force || inMultiLine != lastInMultiLine) {
				toolbarModel.setSectionVisibilityByContext("multiline", inMultiLine);
				lastInMultiLine = inMultiLine;
			}
			// Unresolved alignment falls back to RIGHT in RTL and LEFT otherwise.
			if (alignment == BoxStyle.AUTO_ALIGN) {
				alignment = rtl ? BoxStyle.RIGHT_ALIGN : BoxStyle.LEFT_ALIGN;
			}
			if (force || alignment != lastAlignment) {
				toolbarModel.setActionToggled("alignLeft", alignment == BoxStyle.LEFT_ALIGN);
				toolbarModel.setActionToggled("alignCenter", alignment == BoxStyle.CENTER_ALIGN);
				toolbarModel.setActionToggled("alignRight", alignment == BoxStyle.RIGHT_ALIGN);
				toolbarModel.setActionToggled("alignRelation", alignment == BoxStyle.RELATION_ALIGN);
				toolbarModel.setActionToggled("alignDecimal", alignment == BoxStyle.DECIMAL_ALIGN);
				lastAlignment = alignment;
			}
			// Table attributes are read again from predecessorMatrix, which after the walk is the
			// outermost table met.
			Hash<String> attrs = null;
			if (inMatrix) {
				attrs = PropertiesTools.fromProperties(predecessorMatrix.getAttributes());
				String lineType = attrs.get("#currentlinetype");
				if (force || !lineType.Equals(lastLineType)) {
					toolbarModel.setActionToggled("matrixSolidLine", lineType.Equals("solid"));
					toolbarModel.setActionToggled("matrixDashLine", lineType.Equals("dashed"));
					lastLineType = lineType;
				}
				// A missing equalrows attribute is unequal to "true" and turns the toggle off.
				bool equalRows = "true".Equals(attrs.get("equalrows"));
				if (force || equalRows != lastEqualRows) {
					toolbarModel.setActionToggled("equalRowHeight", equalRows);
					lastEqualRows = equalRows;
				}
				bool equalColumns = "true".Equals(attrs.get("equalcolumns"));
				if (force || equalColumns != lastEqualColumns) {
					toolbarModel.setActionToggled("equalColWidth", equalColumns);
					lastEqualColumns = equalColumns;
				}
				if (force || !columnSpacing.Equals(lastColumnSpacing)) {
					toolbarModel.setActionValue("setColumnSpacing", columnSpacing);
					lastColumnSpacing = columnSpacing;
				}
				if (force || !rowSpacing.Equals(lastRowSpacing)) {
					toolbarModel.setActionValue("setRowSpacing", rowSpacing);
					lastRowSpacing = rowSpacing;
				}
			}
			// Context values are sent only inside their context; after leaving, the caches keep
			// the last values, so re-entering with the same values sends nothing unless forced.
			if (inStack) {
				if (force || !charAlign.Equals(lastCharAlign)) {
					toolbarModel.setActionToggled("stackCharAlignCenter", charAlign.Equals(Styles.CENTER));
					toolbarModel.setActionToggled("stackCharAlignLeft", charAlign.Equals(Styles.LEFT));
					toolbarModel.setActionToggled("stackCharAlignRight", charAlign.Equals(Styles.RIGHT));
					lastCharAlign = charAlign;
				}
				if (force || !charSpacing.Equals(lastCharSpacing)) {
					toolbarModel.setActionValue("setStackCharSpacing", charSpacing);
					lastCharSpacing = charSpacing;
				}
			}
			if (inCarries) {
				if (force || !location.Equals(lastLocation)) {
					toolbarModel.setActionToggled("carryLocationN", location.Equals(Styles.NORTH));
					toolbarModel.setActionToggled("carryLocationS", location.Equals(Styles.SOUTH));
					toolbarModel.setActionToggled("carryLocationE", location.Equals(Styles.EAST));
					toolbarModel.setActionToggled("carryLocationW", location.Equals(Styles.WEST));
					toolbarModel.setActionToggled("carryLocationNE", location.Equals(Styles.NORTH_EAST));
					toolbarModel.setActionToggled("carryLocationNW", location.Equals(Styles.NORTH_WEST));
					toolbarModel.setActionToggled("carryLocationSE", location.Equals(Styles.SOUTH_EAST));
					toolbarModel.setActionToggled("carryLocationSW", location.Equals(Styles.SOUTH_WEST));
					lastLocation = location;
				}
			}
			if (inBrackets) {
				if (force || !open.Equals(lastOpen)) {
					toolbarModel.setActionValue("setOpenBracket", open);
					lastOpen = open;
				}
				if (force || !close.Equals(lastClose)) {
					toolbarModel.setActionValue("setCloseBracket", close);
					lastClose = close;
				}
				// The three fence toggles come from one mode, so a mode matching none of the three
				// constants clears them all.
				if (force || lastFenceAlignMode != fenceAlignMode) {
					toolbarModel.setActionToggled("fenceVerticalAlignBaseline", fenceAlignMode == BracketsBox.FENCEALIGN_BASELINE);
					toolbarModel.setActionToggled("fenceVerticalAlignMiddleBaseline", fenceAlignMode == BracketsBox.FENCEALIGN_MIDDLE_BASELINE);
					toolbarModel.setActionToggled("fenceVerticalAlignMiddle", fenceAlignMode == BracketsBox.FENCEALIGN_MIDDLE);
					lastFenceAlignMode = fenceAlignMode;
				}
			}
			// The toggle reflects the stretchy value of the operator found next to the caret or as
			// an ancestor.
			if (inStretchy) {
				if (force || stretchy != lastStretchy) {
					toolbarModel.setActionToggled("stretchy", stretchy);
					lastStretchy = stretchy;
				}
			}
		}

		/// <summary>
		/// The cast assumes the box wraps a TextBox; both callers reach this only for mo boxes.
		/// </summary>
		private static bool isStretchable(EditorBoxInterface box) {
			EditorBox b = (EditorBox)box;
			TextBox tb = (TextBox)b.getBox();
			return tb.isStretchy();
		}

		private static bool getStretchyValue(EditorBoxInterface box) {
			// An explicit stretchy attribute decides on its own, and any value other than "true"
			// gives false.
			Hash<String> attrs = PropertiesTools.fromProperties(box.getAttributes());
			String stretchy = attrs.get("stretchy");
			if (!(stretchy == null)) {
				return "true".Equals(stretchy);
			}
			else {
				EditorBox b = (EditorBox)box;
				TextBox tb = (TextBox)b.getBox();
				String text = tb.getText();
				int length = tb.getTextLength();
				// Without the attribute, each suffix of the text is looked up with the integer
				// arguments 1, 0 and 2, and any lookup reporting stretchy makes it true; for text
				// "ab" the suffixes tried are "ab" and "b".
				for (int i = 0; i < length; i++) {
					string s = text.Substring(i);
					if (OperatorDictionary.getAttributesImpl(s, false, 1).stretchy || OperatorDictionary.getAttributesImpl(s, false, 0).stretchy || OperatorDictionary.getAttributesImpl(s, false, 2).stretchy) {
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Redo and undo keep separate caches so each is enabled independently.
		/// </summary>
		private void manageUndoAndRedoActions(bool force) {
			FormulaModel formulaModel = editorModel.getFormulaModel();
			ToolbarModel toolbarModel = ((ToolbarModel)editorModel.getToolbarModel());
			// Manage redo action
			bool canRedo = formulaModel.canRedo();
			if (force || (canRedo != lastCanRedo)) {
				toolbarModel.setActionEnabled("redo", canRedo);
				lastCanRedo = canRedo;
			}
			// Manage undo action
			bool canUndo = formulaModel.canUndo();
			if (force || (canUndo != lastCanUndo)) {
				toolbarModel.setActionEnabled("undo", canUndo);
				lastCanUndo = canUndo;
			}
		}

		/// <summary>
		/// Component and tab events change no synced state and are left empty.
		/// </summary>
		public void componentFired(ToolbarModelInterface source, Component component) {
		}

		public void componentUpdated(ToolbarModelInterface source, Component component) {
		}

		/// <summary>
		/// A new context tab gets a forced pass so its actions receive the current state instead of
		/// relying on caches set before it existed.
		/// </summary>
		public void contextTabAdded(ToolbarModelInterface source, Tab tab) {
			manageAllActions();
		}

		public void tabChanged(ToolbarModelInterface source, int from, int to) {
		}

		public void tabRemoved(ToolbarModelInterface source, int index) {
		}

		public void tabUpdated(ToolbarModelInterface source, int index) {
		}

		/// <summary>
		/// After a toolbar reset the caches no longer describe the toolbar, so every state is
		/// resent with force.
		/// </summary>
		public void toolbarReseted(ToolbarModelInterface source) {
			manageAllActions();
		}

		public void sectionUpdated(ToolbarModelInterface source, int tabIndex, int sectionIndex) {
		}

		/// <summary>
		/// Rendering completion changes no toolbar state here.
		/// </summary>
		public void renderingFinished(EditorModelInterface source) {
		}

		/*
			Converts a MathML columnalign value into an alignment integer.
		 */
		private static int columnAlignToBoxAlign(String align) {
			// Checks the five known column-align constants in turn; any value matching none of
			// them, such as an unrecognised token, falls through to CENTER_ALIGN.
			if (align.Equals(Styles.LEFT)) {
				return BoxStyle.LEFT_ALIGN;
			}
			else if (align.Equals(Styles.CENTER)) {
				return BoxStyle.CENTER_ALIGN;
			}
			else if (align.Equals(Styles.RIGHT)) {
				return BoxStyle.RIGHT_ALIGN;
			}
			else if (align.Equals(Styles.DECIMAL)) {
				return BoxStyle.DECIMAL_ALIGN;
			}
			else if (align.Equals(Styles.RELATION)) {
				return BoxStyle.RELATION_ALIGN;
			}
			return BoxStyle.CENTER_ALIGN;
		}
	}
}
