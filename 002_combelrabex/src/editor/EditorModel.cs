/*
 * Acts as the editing facade between the host UI, the toolbar and a FormulaModel holding the
 * formula. The static factories read an editor definition and an image definition, in XML or JSON,
 * to build the action table and the general toolbar. The private constructor then applies the
 * start-up parameters through setParams and setParam. Toolbar clicks, key events and API calls
 * become FormulaModel operations, and each operation ends in dispatchEvents, which reads the
 * model's change flags, resets them and notifies listeners unless an event transaction is open.
 * Work that needs the server (MathML or LaTeX conversion, remote toolbar files) goes through
 * ServiceProvider with this object as listener, and the model stays read-only until
 * serviceAnswerReceived handles the answer.
 */
using System;
using com.belrabex.editor.ext;
using com.belrabex.editor.formula;
using com.belrabex.editor.formula.box;
using com.belrabex.editor.toolbar;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.system.utils;
using com.belrabex.util.css;
using com.belrabex.util.graphics;
using com.belrabex.util.json;
using com.belrabex.util.type;
using com.belrabex.util.xml;


namespace com.belrabex.editor {

	/// <summary>
	/// Holds one FormulaModel, one live ToolbarModel and a registry of named toolbars, and listens
	/// both to its own toolbar and to ServiceProvider answers. Most public mutators forward to
	/// formulaModel and then call dispatchEvents, so listeners see a change only after the whole
	/// operation has finished.
	/// </summary>
	public class EditorModel : EditorModelPrivateInterface, EditorModelInterface, ToolbarListener, ServiceProviderListener {

		/// <summary>
		/// Namespace that sanitizeMathMLElementChildrenCount compares against; an element with no
		/// resolvable namespace is treated the same as one in this namespace.
		/// </summary>
		private static readonly String MATHML_NAMESPACE = "http://www.w3.org/1998/Math/MathML";
		
		/// <summary>
		/// Elements that must have exactly two element children. Any other count makes
		/// sanitizeMathMLElementChildrenCount replace the element with an merror node.
		/// </summary>
		private static readonly Array<String> MATHML_ELEMENTS_ARITY_TWO = Arrays.fromCSV( "msub,msup,mfrac,mroot,mover,munder");
		
		/// <summary>
		/// Elements that must have exactly three element children, checked the same way as the
		/// two-child list above.
		/// </summary>
		private static readonly Array<String> MATHML_ELEMENTS_ARITY_THREE = Arrays.fromCSV( "msubsup,munderover" );

		private static String RTL_LANGUAGES = "@ar@";
		/// <summary>
		/// Passed as the exclusion list when the RTL list is tested, so a code listed here is
		/// left-to-right even if its prefix is in the RTL list; "ar_ma" is LTR although "ar" is
		/// RTL.
		/// </summary>
		private static String LTR_LANGUAGES = "@ar_ma@";
		/// <summary>
		/// Languages whose number input defaults to Arabic-Indic digits. This list is tested before
		/// the Eastern Arabic-Indic one, so a code in both lists gets Arabic-Indic.
		/// </summary>
		private static String ARABIC_INDIC_LANGUAGES = "@ar_eg@ar_sd@ar_sa@";
		/// <summary>
		/// Languages whose number input defaults to Eastern Arabic-Indic digits when they are not
		/// caught by the Arabic-Indic list first.
		/// </summary>
		private static String EASTERN_ARABIC_INDIC_LANGUAGES = "@fa@ps@ur@";
		private static String EUROPEAN_LANGUAGES = "";
		
		/// <summary>
		/// Whitelist for properties in per-element "styles" entries. The raw hyphenated key is
		/// searched with '@' on both sides, so "color" passes and "background-color" does not, and
		/// only then is the key converted to camelCase.
		/// </summary>
		private static String ALLOWED_STYLE_PARAMS = "@font-size@font-weight@font-family@font-style@color@";

		
	
		/// <summary>
		/// Action definitions by id. action() looks up any name it does not handle itself here, and
		/// registerAction adds entries or replaces entries with the same id.
		/// </summary>
		private Hash<Action> actions;
		/// <summary>
		/// Nesting depth of begin/endEventTransaction; while it is above zero dispatchEvents does
		/// nothing and the model's change flags keep building up.
		/// </summary>
		private int eventTransactionSemaphore;
		private FormulaModel formulaModel;
		private Array<EditorListener> listeners;
		/// <summary>
		/// Count of setMathML and setLaTeX requests still waiting for a server answer; isReady
		/// reports true only at zero. LaTeX paste requests do not change it.
		/// </summary>
		private int remainingCalls;
		
		/// <summary>
		/// The toolbar actually shown. Switching toolbars empties it and copies another model's
		/// content into it instead of replacing the object, so listeners registered in the
		/// constructor stay attached.
		/// </summary>
		private ToolbarModel toolbar;
		/// <summary>
		/// Toolbars by name. The constructor stores the definition toolbar as "general"; other
		/// names are added on first use from bundled resources or from a "resource" service answer.
		/// </summary>
		public Hash<ToolbarModel> registeredToolbars;

		private String transformationGrammarURL;
		private String transformationGrammarResource;
		private FormulaTransformer transformer;
		/// <summary>
		/// Transformation text waiting to be handed to listeners by the next dispatchEvents that is
		/// allowed to run.
		/// </summary>
		private String transformationReceived;

		/// <summary>
		/// MathML last given to setMathML. getMathML returns it unchanged while the server converts
		/// it, and isFormulaEmpty treats it as content. dispatchEvents clears it on the first
		/// content or style change.
		/// </summary>
		private String temporalMathML;
		
		/// <summary>
		/// Stays null until addValidator is first called, so formulas are not validated unless a
		/// validator was added.
		/// </summary>
		private Array<Validator> validators;
		
		/// <summary>
		/// Per-instance copies of the static language lists. The matching parameters can replace
		/// them, in the same '@'-delimited form.
		/// </summary>
		private String rtlLanguages;
		private String ltrLanguages;
		private String arabicIndicLanguages;
		private String easternArabicIndicLanguages;
		private String europeanLanguages;
		
		/// <summary>
		/// Every parameter passed to setParam, under its original key case, so getParam can return
		/// it later even when setParam ignored it.
		/// </summary>
		private Hash<String> initParameters;
		
		/// <summary>
		/// Set from the "template" parameter; setParams checks it for one specific template name.
		/// </summary>
		private String template;
		
		private Hash<String> translation;
		
		/// <summary>
		/// Filled from the "platform" field of the "context" JSON parameter and passed to the
		/// toolbar as a link parameter at the end of the constructor.
		/// </summary>
		private String contextPlatform;

		/// <summary>
		/// Chooses how selectFormula(true) selects; set by the "debug:dcsb" parameter, default
		/// true.
		/// </summary>
		private bool selectBoxOnContextSelect;

		/// <summary>
		/// The order of steps matters. The listener list and formulaModel exist before
		/// setDefaultStyles and setParams run, because both end in dispatchEvents. The language
		/// lists are set before setParams so a "language" parameter is checked against them. The
		/// general toolbar is copied into the live toolbar only when no "toolbar" parameter was
		/// given, because setToolbar has already filled the toolbar or requested one in that case.
		/// </summary>
		private EditorModel(ToolbarModel generalToolbar, Hash<Action> actions, Hash<String> parameters) {
			this.actions = actions;
			eventTransactionSemaphore = 0;
			// Created before setDefaultStyles below, because that call ends in dispatchEvents,
			// which loops over this list.
			listeners = new Array<EditorListener>();
			remainingCalls = 0;
			
			toolbar = new ToolbarModel();

			registeredToolbars = new Hash<ToolbarModel>();
			// The general toolbar stays available by name so setToolbar("general") can switch back
			// to it later.
			registeredToolbars.set("general", generalToolbar);
			
			formulaModel = new FormulaModel();
			// Starts the model from its desired default styles. setParams later copies these with
			// getDefaultStyles and adds any style parameters on top.
			setDefaultStyles(getDesiredDefaultStyles());
			
			transformationGrammarURL = null;
			transformationGrammarResource = null;
			temporalMathML = null;

			validators = null;
			
			rtlLanguages = RTL_LANGUAGES;
			ltrLanguages = LTR_LANGUAGES;
			arabicIndicLanguages = ARABIC_INDIC_LANGUAGES;
			easternArabicIndicLanguages = EASTERN_ARABIC_INDIC_LANGUAGES;
			europeanLanguages = EUROPEAN_LANGUAGES;
			
			initParameters = new Hash<String>();
			template = null;
			
			contextPlatform = null;

			selectBoxOnContextSelect = true;
			
			// setParams can already start server calls (for "mml") or switch the toolbar (for
			// "toolbar"), so the fields those paths use are set above.
			if (parameters != null) {
				setParams(parameters);
			}

			// A "toolbar" parameter has already been applied by setParam, so the general toolbar
			// is copied only when that parameter is missing.
			if (parameters == null || (parameters.get("toolbar") == null)) {
				toolbar.fill(generalToolbar);
			}
			
			toolbar.addToolbarListener(this);
			// The Synchronizer listens to both editor and toolbar events, so it is registered in
			// both places.
			Synchronizer synchronizer = new Synchronizer(this);
			addEditorListener(synchronizer);
			toolbar.addToolbarListener(synchronizer);

			transformationReceived = null;
			transformer = new FormulaTransformer(this, formulaModel);

			// Translations fall back to "en". The raw parameter value is used here, not the
			// normalized form that setParam uses for direction and digits.
			String language = "en";
			if(parameters != null && parameters.exists("language")) {	
				language = parameters.get("language");
			}
			translation = ModelFactory.loadTranslation(language);
			
			// contextPlatform can only have been set by a "context" parameter during setParams
			// above.
			if (contextPlatform != null) toolbar.setLinkParam("platform", contextPlatform);
		}

		/// <summary>
		/// Does nothing, and dispatches nothing, when the model is read-only. Built-in names call
		/// FormulaModel directly. Any other name is looked up in actions: "insertion" commands
		/// insert their content, and any other command is treated as another action name and run
		/// through a recursive call. Unknown names change nothing, and every non-read-only path
		/// ends with dispatchEvents.
		/// </summary>
		public void action(String actionName) {
			if (formulaModel.isReadOnly()) {
				return;
			} else if (actionName.Equals("undo")) {
				formulaModel.undo();
			} else if (actionName.Equals("redo")) {
				formulaModel.redo();
			} else if (actionName.Equals("deleteAll")) {
				// Selects from position 0 with a length based on the model length, then deletes
				// that selection through deleteSelection, which dispatches events itself.
				setCaret(0, formulaModel.getLength() - 1);
				deleteSelection();
			} else if (actionName.Equals("bold")) {
				formulaModel.setBold();
			} else if (actionName.Equals("italic")) {
				formulaModel.setItalic();
			} else if (actionName.Equals("autoItalic")) {
				formulaModel.setAutoItalic();
			} else if (actionName.Equals("forceLigature")) {
				formulaModel.setForceLigature();
			} else if (actionName.Equals("mtext")) {
				formulaModel.setMText();
			} else if (actionName.Equals("rtl")) {
				// Flips the direction according to the RTL flag of the top box, so repeated calls
				// alternate between RTL and LTR.
				formulaModel.setRTL(!formulaModel.getBox().styles.isFlag(BoxStyle.RTL_FLAG));
			} else if (actionName.Equals("copy")) {
				formulaModel.copy();
			} else if (actionName.Equals("paste")) {
				paste();
			} else if (actionName.Equals("cut")) {
				formulaModel.cut();
			} else if (actionName.Equals("appendRow")) {
				formulaModel.appendRow();
			} else if (actionName.Equals("prependRow")) {
				formulaModel.prependRow();
			} else if (actionName.Equals("removeRow")) {
				formulaModel.removeRow();
			} else if (actionName.Equals("appendColumn")) {
				formulaModel.appendColumn();
			} else if (actionName.Equals("prependColumn")) {
				formulaModel.prependColumn();
			} else if (actionName.Equals("removeColumn")) {
				formulaModel.removeColumn();
			} else if (actionName.Equals("addFrame")) {
				formulaModel.addFrame(-1);
			} else if (actionName.Equals("removeFrame")) {
				formulaModel.removeFrame();
			} else if (actionName.Equals("addFrameTop")) {
				formulaModel.addFrame(0);
			} else if (actionName.Equals("addFrameBottom")) {
				formulaModel.addFrame(2);
			} else if (actionName.Equals("addFrameLeft")) {
				formulaModel.addFrame(3);
			} else if (actionName.Equals("addFrameRight")) {
				formulaModel.addFrame(1);
			} else if (actionName.Equals("addLineBelow")) {
				formulaModel.addLineBelow();
			} else if (actionName.Equals("removeLineBelow")) {
				formulaModel.removeLineBelow();
			} else if (actionName.Equals("addLineRight")) {
				formulaModel.addLineRight();
			} else if (actionName.Equals("removeLineRight")) {
				formulaModel.removeLineRight();
			} else if (actionName.Equals("arabicIndicNumbers")) {
				formulaModel.setNumberInputMode(FormulaModel.ARABIC_INDIC_NUMBERS, false);
			} else if (actionName.Equals("easternArabicIndicNumbers")) {
				formulaModel.setNumberInputMode(FormulaModel.EASTERN_ARABIC_INDIC_NUMBERS, false);
			} else if (actionName.Equals("nudgeUp")) {
				formulaModel.nudgeSelection(0, -1);
			} else if (actionName.Equals("nudgeDown")) {
				formulaModel.nudgeSelection(0, 1);
			} else if (actionName.Equals("nudgeLeft")) {
				formulaModel.nudgeSelection(-1, 0);
			} else if (actionName.Equals("nudgeRight")) {
				formulaModel.nudgeSelection(1, 0);
			} else if (actionName.Equals("alignLeft")) {
				formulaModel.setAlignment(BoxStyle.LEFT_ALIGN);
			} else if (actionName.Equals("alignRight")) {
				formulaModel.setAlignment(BoxStyle.RIGHT_ALIGN);
			} else if (actionName.Equals("alignCenter")) {
				formulaModel.setAlignment(BoxStyle.CENTER_ALIGN);
			} else if (actionName.Equals("alignDecimal")) {
				formulaModel.setAlignment(BoxStyle.DECIMAL_ALIGN);
			} else if (actionName.Equals("alignRelation")) {
				formulaModel.setAlignment(BoxStyle.RELATION_ALIGN);
			} else if (actionName.Equals("alignAuto")) {
				formulaModel.setAlignment(BoxStyle.AUTO_ALIGN);
			} else if (actionName.Equals("equalRowHeight")) {
				formulaModel.equalRowHeight();
			} else if (actionName.Equals("equalColWidth")) {
				formulaModel.equalColWidth();
			} else if (actionName.Equals("alignRowsTop")) {
				formulaModel.setRowAlignment(Styles.TOP);
			} else if (actionName.Equals("alignRowsBottom")) {
				formulaModel.setRowAlignment(Styles.BOTTOM);
			} else if (actionName.Equals("alignRowsCenter")) {
				formulaModel.setRowAlignment(Styles.CENTER);
			} else if (actionName.Equals("alignRowsAxis")) {
				formulaModel.setRowAlignment(Styles.AXIS);
			} else if (actionName.Equals("alignRowsBaseline")) {
				formulaModel.setRowAlignment(Styles.BASELINE);
			} else if (actionName.Equals("matrixSolidLine")) {
 				formulaModel.matrixSolidLine();
			} else if (actionName.Equals("matrixThickLine")) {
 				formulaModel.matrixThickLine();
			} else if (actionName.Equals("matrixDashLine")) {
 				formulaModel.matrixDashLine();
			} else if (actionName.Equals("matrixDotLine")) {
 				formulaModel.matrixDotLine();
			} else if (actionName.Equals("turnToLatin")) {
				formulaModel.turnToLatin();
				// Turning the selection back to Latin also ends Greek typing mode, which
				// "turnToGreek" leaves unchanged.
				formulaModel.setGreekTyping(false);
			} else if (actionName.Equals("turnToGreek")) {
				formulaModel.turnToGreek();
			} else if (actionName.Equals("typeInGreek")) {
				formulaModel.setGreekTyping(true);
			} else if (actionName.Equals("clearStyles")) {
				formulaModel.clearStyles();
			} else if (actionName.Equals("removeAccents")) {
				formulaModel.removeAccents();
			} else if (actionName.Equals("stackCharAlignLeft")) {
				formulaModel.setStackCharAlign(Styles.LEFT);
			} else if (actionName.Equals("stackCharAlignRight")) {
				formulaModel.setStackCharAlign(Styles.RIGHT);
			} else if (actionName.Equals("stackCharAlignCenter")) {
				formulaModel.setStackCharAlign(Styles.CENTER);
			} else if (actionName.Equals("stackAlignLeft")) {
				formulaModel.setStackAlign(Styles.LEFT);
			} else if (actionName.Equals("carryLocationN")) {
				formulaModel.setStackCarryLocation(Styles.NORTH);
			} else if (actionName.Equals("carryLocationS")) {
				formulaModel.setStackCarryLocation(Styles.SOUTH);
			} else if (actionName.Equals("carryLocationE")) {
				formulaModel.setStackCarryLocation(Styles.EAST);
			} else if (actionName.Equals("carryLocationW")) {
				formulaModel.setStackCarryLocation(Styles.WEST);
			} else if (actionName.Equals("carryLocationNE")) {
				formulaModel.setStackCarryLocation(Styles.NORTH_EAST);
			} else if (actionName.Equals("carryLocationNW")) {
				formulaModel.setStackCarryLocation(Styles.NORTH_WEST);
			} else if (actionName.Equals("carryLocationSE")) {
				formulaModel.setStackCarryLocation(Styles.SOUTH_EAST);
			} else if (actionName.Equals("carryLocationSW")) {
				formulaModel.setStackCarryLocation(Styles.SOUTH_WEST);
			} else if (actionName.Equals("stackIndentLeft")) {
				formulaModel.modifyStackIndent(true);
			} else if (actionName.Equals("stackIndentRight")) {
				formulaModel.modifyStackIndent(false);
			} else if (actionName.Equals("appendStackRow")) {
				formulaModel.appendStackRow();
			} else if (actionName.Equals("prependStackRow")) {
				formulaModel.prependStackRow();
			} else if (actionName.Equals("ligate")) {
				formulaModel.ligate();
			} else if (actionName.Equals("stretchy")) {
				formulaModel.setStretchy();
			} else if (actionName.Equals("fenceVerticalAlignBaseline")) {
				formulaModel.setFenceVerticalAlign(BracketsBox.FENCEALIGN_BASELINE);
			} else if (actionName.Equals("fenceVerticalAlignMiddleBaseline")) {
				formulaModel.setFenceVerticalAlign(BracketsBox.FENCEALIGN_MIDDLE_BASELINE);
			} else if (actionName.Equals("fenceVerticalAlignMiddle")) {
				formulaModel.setFenceVerticalAlign(BracketsBox.FENCEALIGN_MIDDLE);
			} else if (actionName.Equals("setDisplay")) {
				// Removes displaystyle settings from the whole box tree first, so the new block or
				// inline display is not overridden by explicit styles inside the formula.
				formulaModel.removeDisplayStyleRec(formulaModel.getBox());
				if (formulaModel.getDisplay() == FormulaModel.DISPLAY_BLOCK) {
					formulaModel.setDisplay(FormulaModel.DISPLAY_INLINE);
				} else {
					formulaModel.setDisplay(FormulaModel.DISPLAY_BLOCK);
				}
				// Listeners hear about the display change at once; the dispatch at the end of the
				// method then finds the flags already reset.
				dispatchEvents();
			} else if (actionName.Equals("autoDigitSeparatorsAsMN")) {
				formulaModel.setDigitSeparatorJoinMode(FormulaModel.DIGIT_SEPARATOR_JOIN_AUTO, false);
			} else if (actionName.Equals("forceDigitSeparatorsAsMN")) {
				formulaModel.setDigitSeparatorJoinMode(FormulaModel.DIGIT_SEPARATOR_JOIN_ALL, false);
			} else {
				// Fallback for names defined only in the editor definition or added through
				// registerAction.
				Action actionDefinition = actions.get(actionName);
				if (actionDefinition != null) {
					if (actionDefinition.command.Equals("insertion")) {
						if (actionDefinition.isMathML) {
							String content = null;
							int caretOffset = 1;
							// The RTL variant is used only when one is defined and the top box is
							// RTL; the caret offset always comes from the same variant as the
							// content.
							if (actionDefinition.contentRTL != null && formulaModel.getBox().styles.isFlag(BoxStyle.RTL_FLAG)) {
								content = actionDefinition.contentRTL;
								caretOffset = actionDefinition.caretOffsetRTL;
							} else {
								content = actionDefinition.content;
								caretOffset = actionDefinition.caretOffset;
							}
                            // A "global" display wraps the content in an mstyle that matches the
                            // current display. In block display "<mfrac>…</mfrac>" becomes
                            // "<mstyle displaystyle=\"true\"><mfrac>…</mfrac></mstyle>"; in inline
                            // display the value is "false".
                            if (System.String.Equals("global", actionDefinition.display))
                            {
                                String displaystyle = formulaModel.getDisplay() == FormulaModel.DISPLAY_BLOCK ? "true" : "false";
                                content = "<mstyle displaystyle=\"" + displaystyle + "\">" + content + "</mstyle>";
                            }
							insertMathML(content, caretOffset);
						} else {
							// Text from an action definition is inserted literally, with
							// autoformat off for the insertion.
							insertTextImpl(actionDefinition.content, true);
						}
					} else {
						// The command names another action, so this action works as an alias
						// resolved by the recursive call.
						action(actionDefinition.command);
					}
				}
			}

			dispatchEvents();
		}

		/// <summary>
		/// Same read-only early return as action(). Each named branch passes the value to
		/// FormulaModel and dispatches. Other names are handled only when their definition is a
		/// matrix action; any other name is ignored without a dispatch.
		/// </summary>
		public void actionWithParam(String actionName, String paramValue) {
			if (formulaModel.isReadOnly()) {
				return;
			} else if (actionName.Equals("setFontFamily")) {
				formulaModel.setFontFamily(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setFontSize")) {
				// "inherit" is sent as -1; any other value is converted to an integer pixel size
				// by CSSUtils.pixelsToInt.
				int size = paramValue.Equals("inherit")? -1 : CSSUtils.pixelsToInt(paramValue);
				formulaModel.setFontSize(size);
				dispatchEvents();
			} else if (actionName.Equals("setColor")) {
				formulaModel.setColor(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setUnicode")) {
				formulaModel.setUnicode(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setNamespace")) {
				formulaModel.setNamespace(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setMaxWidth")) {
				formulaModel.setMaxWidth(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setClassType")) {
				formulaModel.setClassType(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setMatrixLineColor")) {
				formulaModel.setMatrixLineColor(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setColumnSpacing")) {
				formulaModel.setMatrixSpacing(true, paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setRowSpacing")) {
				formulaModel.setMatrixSpacing(false, paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setOpenBracket")) {
				formulaModel.setBrackets(paramValue, true);
				dispatchEvents();
			} else if (actionName.Equals("setCloseBracket")) {
				formulaModel.setBrackets(paramValue, false);
				dispatchEvents();
			} else if (actionName.Equals("setStackCharSpacing")) {
				formulaModel.setStackCharSpacing(paramValue);
				dispatchEvents();
			} else if (actionName.Equals("setDecimalAlignSymbol")) {
				formulaModel.setDecimalAlignSymbol(paramValue);
				// Setting the decimal symbol also turns on decimal alignment, so the symbol takes
				// effect at once.
				formulaModel.setAlignment(BoxStyle.DECIMAL_ALIGN);
				dispatchEvents();
			} else {
				Action actionDefinition = actions.get(actionName);
				// Matrix actions carry their size in paramValue as "rows:cols". The template is
				// inserted first and then resized inside one modification group.
				if (actionDefinition != null && actionDefinition.isMatrixAction) {
					formulaModel.beginModificationGroup();
					try {
                        // Inserts the matrix template through the normal action path, which leaves
                        // the caret inside the new matrix.
                        action(actionName);

                        // If the caret's box sits in a MatrixBox, its row and column counts minus
                        // one are the template's extra rows and columns, which are removed below.
                        // Otherwise both stay 0 and the delete loops do not run.
                        AbstractBox parentBox = formulaModel.getCurrentBox().getParent();
						MatrixBox mBox = null;
						int files = 0;
						int columnes = 0;

						if(parentBox is MatrixBox) {
							mBox = (MatrixBox)parentBox;
							files = mBox.files - 1;
							columnes = mBox.columnes - 1;
						}

						// Resizing keeps the final size equal to the request. With a 2x2 template
						// and "3:4", files and columnes are 1, two rows and three columns are
						// prepended (giving 4x5), then one row and one column are deleted at index
						// 0, leaving 3x4.
						Array<String> parts = Std.Split(paramValue, ":");
						int numRows = Std.parseInt(parts[0]);
						int numCols = Std.parseInt(parts[1]);
						while (numRows > 1) {
							formulaModel.prependRow();
							numRows--;
						}
						while (numCols > 1) {
							formulaModel.prependColumn();
							numCols--;
						}
						while(files>0) {
							mBox.deleteRow(0, 1);
							files--;
						}
						while(columnes>0) {
							mBox.deleteColumn(0, 1);
							columnes--;
						}
						dispatchEvents();
					} catch(Exception) { }
					formulaModel.endModificationGroup();
				}
			}
		}

		public void addEditorListener(EditorListener listener) {
			listeners.push(listener);
		}

		public void removeEditorListener(EditorListener listener) {
			listeners.remove(listener);
		}

		/// <summary>
		/// Calls can nest; every call must be matched by endEventTransaction before listeners hear
		/// of the changes made in between.
		/// </summary>
		public void beginEventTransaction() {
			eventTransactionSemaphore++;
		}

		public void clearMetricsCache() {
			formulaModel.invalidateAll();
		}

		/// <summary>
		/// Routes toolbar clicks by component type. MatrixButton is tested before Button so a
		/// matrix button passes its value to actionWithParam. Selects and both choosers send their
		/// current value as the parameter. A component without an action is ignored.
		/// </summary>
		public void componentFired(ToolbarModelInterface source, Component component) {
			if (component is MatrixButton) {
				MatrixButton button = (MatrixButton)component;
				if (button.action != null) {
					actionWithParam(button.action.id, button.value);
				}
			} else if (component is Button) {
				Button button = (Button)component;
				if (button.action != null) {
					// A button action without an id carries inline content, which is inserted
					// directly, as MathML or as literal text with autoformat off.
					if(button.action.id == null) {
						if (button.action.isMathML) {
							insertMathML(button.action.content, button.action.caretOffset);
						} else {
							insertTextImpl(button.action.content, true);
						}
					} else {
						action(button.action.id);
					}
				}
			} else if (component is Select) {
				Select select = (Select)component;
				if (select.action != null) {
					actionWithParam(select.action.id, select.value);
				}
			} else if (component is ColorChooser) {
				ColorChooser colorChooser = (ColorChooser)component;
				if (colorChooser.action != null) {
					actionWithParam(colorChooser.action.id, colorChooser.value);
				}
			} else if (component is UnicodeChooser) {
				UnicodeChooser unicodeChooser = (UnicodeChooser)component;
				if (unicodeChooser.action != null) {
					actionWithParam( unicodeChooser.action.id, unicodeChooser.value );
				}
			}
		}

		public void componentUpdated(ToolbarModelInterface source, Component component) { }

		public void contextTabAdded(ToolbarModelInterface source, Tab tab) { }
		
		/// <summary>
		/// Runs only when no event transaction is open. It reads the caret, clipboard, content and
		/// style flags and resets them before notifying anyone, so a listener or a validator that
		/// changes the model and dispatches again sees only the new changes. Listeners are then
		/// called in the order caret, clipboard, content, style, and last any pending
		/// transformation.
		/// </summary>
		public void dispatchEvents() {
			if (eventTransactionSemaphore == 0) {
				bool dispatchCaretPositionChanged = formulaModel.isCaretPositionChanged();
				bool dispatchClipboardChanged = formulaModel.isClipboardChanged();
				bool dispatchContentChanged = formulaModel.isContentChanged();
				bool dispatchStyleChanged = formulaModel.isStyleChanged();
				formulaModel.isRenderingFinished();

				formulaModel.resetStates();

				if (dispatchCaretPositionChanged) {
					foreach(EditorListener l in listeners) { l.caretPositionChanged(this); }
				}

				if (dispatchClipboardChanged) {
					foreach(EditorListener l in listeners) { l.clipboardChanged(this); }
				}

				if (dispatchContentChanged) {
					// From now on getMathML serializes the model instead of returning the MathML
					// passed to setMathML.
					temporalMathML = null;

					foreach(EditorListener l in listeners) { l.contentChanged(this); }

					// The first validator that rejects the formula causes an undo, the redo buffer
					// is cleared so the rejected edit cannot be redone, and a nested dispatch
					// reports the reverted content. The loop then stops, so later validators are
					// not asked.
					if (validators != null) {
						foreach(Validator v in validators) {
							if (!v.validate(formulaModel.getBox())) {
								formulaModel.undo();
								formulaModel.cleanRedoBuffer();
								dispatchEvents();
								break;
							}
						}
					}

					// An empty formula with auto-italic disabled puts the auto-italic toolbar
					// button back to untoggled.
					if (isFormulaEmpty() && !formulaModel.isAutoItalicEnabled()) {
						toggleComponent("autoItalic", false);
					}
				}

				if (dispatchStyleChanged) {
					temporalMathML = null;

					foreach(EditorListener l in listeners) { l.styleChanged(this); }
				}

				if (transformationReceived != null) {
					// Cleared before the listeners run, so a nested dispatch from a listener
					// cannot deliver the same transformation twice.
					String t = this.transformationReceived;
					transformationReceived = null;
					foreach(EditorListener l in listeners) { l.transformationReceived(this, t); }
				}
			}
		}

		/// <summary>
		/// Clamped at zero so an unmatched end cannot push the counter negative. dispatchEvents is
		/// called even while outer transactions are still open, and it does nothing in that case.
		/// </summary>
		public void endEventTransaction() {
			eventTransactionSemaphore--;
			if (eventTransactionSemaphore < 0) {
				eventTransactionSemaphore = 0;
			}
			dispatchEvents();
		}

		/// <summary>
		/// Given a formula (in Editor internal MathML), returns the MathMML
		/// of the equivalent formula according to the standard converter 
		/// </summary>
		/// <param name="formula">MathML string representing a formula</param>
		/// <returns>MatML for standard interpretation of a formula</returns>
		public String formulaToStandard(String formula) {
			// The digit separator join mode is copied from the model, so the standard MathML
			// groups digits the same way the editor does.
			StandardMathML std = new StandardMathML();
			std.setDecimalSeparatorJoinMode(formulaModel.getDigitSeparatorJoinMode());
			return std.formulaToStandard(WXmlUtils.parseXML(formula), true).ToString();
		}

		public Array<Rectangle> getCaretRectangles() {
			Array<Rectangle> returnValue = formulaModel.getCaretRectangles();
			return returnValue;
		}

		public Rectangle getInverseCaretRectangle() {
			Rectangle returnValue = formulaModel.getInverseCaretRectangle();
			return returnValue;
		}
		
		public int getFormulaBaseline() {
			return formulaModel.getBaseline();
		}
		
		public int getFormulaHeight() {
			return formulaModel.getHeight();
		}
		
		public int getFormulaWidth() {
			return formulaModel.getWidth();
		}

		/// <summary>
		/// While a setMathML conversion is pending, this returns the caller's original text instead
		/// of the empty model.
		/// </summary>
		public String getMathML() {
			if (temporalMathML != null) {
				return temporalMathML;
			} else {
				Xml xml = formulaModel.getXml();
				return WXmlUtils.serializeXML(xml);
			}
		}

		/// <summary>
		/// Unlike getNewInstanceWithParams, this also registers the instance with ServiceProvider.
		/// </summary>
		public static EditorModelInterface getNewInstance() {
			EditorModelInterface emi = getNewInstanceWithParams(null);
			ServiceProvider.addObject(emi);
			return emi;
		}

		/// <summary>
		/// Unless "loadEditorDefinition" is "false", loads the bundled editor definition and an
		/// image definition chosen by "toolbarSize". "1.5" gives image_definition_1_5.xml, "2"
		/// gives image_definition_2.xml, and any other value gives image_definition.xml. A
		/// definition starting with "{" is read as JSON; anything else is parsed as XML.
		/// </summary>
		public static EditorModelInterface getNewInstanceWithParams(Hash<String> parameters) {
			// Read the configuration files
			String editorDefinition = null;
			String imageDefinition = null;
			if (parameters == null || !"false".Equals(parameters.get("loadEditorDefinition"))) {
				ResourceLoader loader = new ResourceLoader();
				editorDefinition = loader.loadResource("editor_definition.xml");
				// When the key is missing, concatenating with "" gives an empty string, which
				// falls into the default size branch below.
				String size = parameters == null ? null : ""+parameters.get("toolbarSize");
				if("1.5".Equals(size) || "2".Equals(size)) {
					size = "_" + StringTools.replace(size, ".", "_");
				} else {
					size="";
				}
				imageDefinition = loader.loadResource("image_definition" + size + ".xml");
			}
			
			// With no definition loaded the editor gets an empty toolbar and action table, so only
			// the built-in action names work.
			if (editorDefinition == null) {
				// No template provided, creata a dummy one
				return new EditorModel(new ToolbarModel(), new Hash<Action>(), parameters);
			} else if(StringTools.StartsWith(editorDefinition, "{")) {
				// Json definition
				return getNewInstanceFromJSON(editorDefinition, imageDefinition, parameters);
			} else {
				// XML definition
				Xml xmlEditorDefinition = WXmlUtils.parseXML(editorDefinition);
				Xml xmlImageDefinition = WXmlUtils.parseXML(imageDefinition);
				return getNewInstanceFromXML(xmlEditorDefinition, xmlImageDefinition, parameters);
			}
		}
		
		/// <summary>
		/// The root element's first child must contain a "toolbar" and an "actions" element, or an
		/// Error is thrown. Only the first of each is used. Actions are parsed before the toolbar
		/// because toolbar buttons refer to them.
		/// </summary>
		public static EditorModelInterface getNewInstanceFromXML(Xml editorDefinition, Xml imageDefinition, Hash<String> parameters) {
			if (editorDefinition == null) {
				// No template provided, create a dummy one
				return new EditorModel(new ToolbarModel(), new Hash<Action>(), parameters);
			}

			editorDefinition = editorDefinition.firstChild();
			
			Array<Xml> toolbarNode = WXmlUtils.getElementsByTagName(editorDefinition.iterator(), "toolbar");
			if (toolbarNode.Length == 0) {
				throw new Error("There is not a \"toolbar\" node in the editor definition.");
			}
			ImageFactory images = ImageFactory.getNewInstanceFromXML(imageDefinition.firstChild());
			
			Array<Xml> actionsDefinition = WXmlUtils.getElementsByTagName(editorDefinition.iterator(), "actions");
			if (actionsDefinition.Length == 0) {
				throw new Error("There is not a \"actions\" node in the editor definition.");
			}
			
			Xml actionsNode = actionsDefinition[0];
			Hash<Action> actions = ModelFactory.parseActionsFromXML(actionsNode);
			ToolbarModel toolbar = ModelFactory.createToolbarFromXML(toolbarNode[0], actions, images, parameters);
			
			return new EditorModel(toolbar, actions, parameters);
		}
		
		/// <summary>
		/// The JSON root must hold a "c" array of child objects, each named by its "n" field. The
		/// children named "actions" and "toolbar" feed the same factory steps as the XML path.
		/// </summary>
		public static EditorModelInterface getNewInstanceFromJSON(String stringEditorDefinition, String stringImageDefinition, Hash<String> parameters) {
			Object editorDefinition = JSONUtils.jsonToObject(stringEditorDefinition);
			Hash<Object> editorDefinitionHash = (Hash<Object>)JSONUtils.serialize(editorDefinition);
			Iterator<Object> childrenDefinition = ((Array<Object>)editorDefinitionHash.get("c")).iterator();
			Hash<Object> actionsDefinition = null; Hash<Object> toolbarDefinition = null;
			while(childrenDefinition.hasNext()) {
				// If several children share a name, the last one wins; a missing child leaves its
				// definition null for the factory calls.
				Hash<Object> child = (Hash<Object>)childrenDefinition.next();
				String childName = (String)child.get("n");
				if(childName.Equals("actions")) {
					actionsDefinition = child;
				} else if(childName.Equals("toolbar")) {
					toolbarDefinition = child;
				}
			}
			
			Object imageDefinition = JSONUtils.jsonToObject(stringImageDefinition);
			Hash<Object> imageDefinitionHash = (Hash<Object>)JSONUtils.serialize(imageDefinition);
			ImageFactory images = new ImageFactory(imageDefinitionHash);
			Hash<Action> actions = ModelFactory.parseActions(actionsDefinition);
			ToolbarModel toolbar = ModelFactory.createToolbar(toolbarDefinition, actions, images, parameters);
			
			return new EditorModel(toolbar, actions, parameters);
		}

		public int getPositionFromPoint(int x, int y) {
			int returnValue = formulaModel.getPositionFromPoint(x, y);
			return returnValue;
		}

		public Array<Rectangle> getSelectionRectangles() {
			Array<Rectangle> returnValue = formulaModel.getSelectionRectangles();
			return returnValue;
		}

		public Array<Rectangle> getHighlightRectangles() {
			return formulaModel.getHighlightRectangles();
		}

		public ToolbarModelInterface getToolbarModel() {
			return toolbar;
		}
		
		/// <summary>
		/// Ctrl-only and Shift-only shortcuts are handled here by running actions or clipboard
		/// operations. Every other key, and any shortcut not listed, goes to
		/// FormulaModel.handleKeyEvent. The method always dispatches at the end, although the
		/// action paths have already dispatched, and returns whether some handler took the key.
		/// </summary>
		public bool handleKeyEvent(int keyCode, bool shiftKey, bool ctrlKey, bool altKey) {
			bool handled = false;

			if (ctrlKey && !altKey && !shiftKey) {
				if(keyCode == 40) { // Down
					action("subscript");
					handled = true;
				} else if(keyCode == 38) { // Up
					action("superscript");
					handled = true;
				} else if (keyCode == 66) { // KEY_B
					action("bold");
					handled = true;
				} else if (keyCode == 73) { // KEY_I
					action("italic");
					handled = true;
				} else if (keyCode == 111) { // DIVIDE
					// Runs the action named "autoDisplayFraction", so its behaviour comes from the
					// action table.
					action("autoDisplayFraction");
					handled = true;
				} else if (keyCode == 67 || keyCode == 155) { // KEY_C and INSERT
					formulaModel.copy();
					handled = true;
				} else if (keyCode == 88) { // KEY_X
					formulaModel.cut();
					handled = true;
				} else if (keyCode == 86) { // KEY_V
					paste();
					handled = true;
				}
			} else if (!ctrlKey && (!altKey && shiftKey)) {
				if (keyCode == 32) { // SPACE
					action("thinSpace");
					handled = true;
				} else if (keyCode == 155) { // INSERT
					paste();
					handled = true;
				}
			}
			
			if (!handled) {
				handled = formulaModel.handleKeyEvent(keyCode, shiftKey, ctrlKey, altKey);
			}

			dispatchEvents();

			return handled;
		}

		/// <summary>
		/// Predicts handling without running anything: any Ctrl combination without Alt, or Shift
		/// with space (key code 32), counts as handled whatever the key.
		/// </summary>
		public bool keyEventIsHandled(int keyCode, bool shiftKey, bool ctrlKey, bool altKey) {
			return (ctrlKey && !altKey) || (shiftKey && (keyCode == 32));
		}

		public void insertMathML(String mathml, int caretOffset) {
			formulaModel.insertMathML(mathml, caretOffset);
			dispatchEvents();
		}

		public void insertText(String text) {
			insertTextImpl(text, false);
		}
		
		/// <summary>
		/// The previous autoformat setting is saved and restored, so disabling it affects this one
		/// insertion only.
		/// </summary>
		private void insertTextImpl(String text, bool disableAutoformat) {
			if (disableAutoformat) {
				bool autoformat = formulaModel.getAutoformat();
				formulaModel.setAutoformat(false);
				formulaModel.insertText(text);
				formulaModel.setAutoformat(autoformat);
			} else {
				formulaModel.insertText(text);
			}			
			dispatchEvents();
		}
		
		/// <summary>
		/// A setMathML conversion still in progress counts as content, so the formula is not
		/// reported empty before the answer arrives.
		/// </summary>
		public bool isFormulaEmpty() {
			return formulaModel.isEmpty() && temporalMathML == null;
		}

		public bool isRecalcNeeded() {
			return formulaModel.isRecalcNeeded();
		}

		/// <summary>
		/// The paint calls dispatch afterwards; the recalc calls below do not.
		/// </summary>
		public void paint(GraphicsContext graphicsContext) {
			formulaModel.paint(graphicsContext);
			dispatchEvents();
		}
		
		public void paintClient(ClientGraphicsContext graphicsContext) {
			formulaModel.paintClient(graphicsContext);
			dispatchEvents();
		}

		public void recalc(GraphicsContext graphicsContext) {
			formulaModel.recalc(graphicsContext);
		}
		
		public void recalcClient(ClientGraphicsContext graphicsContext) {
			formulaModel.recalcClient(graphicsContext);
		}

		public void registerAction(Action action) {
			// An action with an id already present replaces the old definition.
			actions.set(action.id, action);
		}

		public void reset() {
			// Avoid callbacks when reading MathML from server
			formulaModel.transitionReadOnly(false, true);
			formulaModel.reset();
			dispatchEvents();
		}

		public void selectWord(int caretPosition) {
			formulaModel.selectWord(caretPosition);
			dispatchEvents();
		}

		/// <summary>
		/// Moving the caret also ends Greek typing mode.
		/// </summary>
		public void setCaret(int caretBegin, int length) {
			formulaModel.setCaret(caretBegin, length);
			formulaModel.setGreekTyping(false);
			dispatchEvents();
		}
		
		/// <summary>
		/// Keeps the raw MathML for getMathML, locks the model read-only and counts the pending
		/// call before requesting "mathml2internal". The answer reaches the last branch of
		/// serviceAnswerReceived, which loads it and unlocks the model.
		/// </summary>
		public void setMathML(String mathml) {
			temporalMathML = mathml;
			formulaModel.transitionReadOnly(true, true);
			remainingCalls++;
			Hash<String> parameters = new Hash<String>();
			parameters.set("mml", mathml);
			ServiceProvider.callService("mathml2internal", parameters, this);
		}

		/// <summary>
		/// Same flow as setMathML but with no temporary MathML, so getMathML keeps returning the
		/// old formula until the answer arrives. The request has no "pasteformat", so its answer is
		/// treated like a MathML load.
		/// </summary>
		public void setLaTeX(String latex) {
			formulaModel.transitionReadOnly(true, true);
			remainingCalls++;
			Hash<String> parameters = new Hash<String>();
			parameters.set("latex", latex);
			ServiceProvider.callService("latex2mathml", parameters, this);
		}

		/// <summary>
		/// Reverse of formulaToStandard; no digit separator mode is set here.
		/// </summary>
		public String standardToFormula(String standard) {
			StandardMathML std = new StandardMathML();
			return std.standardToFormula(WXmlUtils.parseXML(standard)).ToString();
		}

		public void tabChanged(ToolbarModelInterface source, int from, int to) { }

		public void tabRemoved(ToolbarModelInterface source, int index) { }

		public void tabUpdated(ToolbarModelInterface source, int index) { }
		
		public int getCaret() {
			return formulaModel.getCaret();
		}
		
		public int getCaretLength() {
			return formulaModel.getCaretLength();
		}
		
		public void setDefaultStyles(BoxStyleInterface c) {
			formulaModel.setDefaultStyles(c);
			dispatchEvents();
		}
		
		public BoxStyleInterface getDefaultStyles() {
			return formulaModel.getDefaultStyles();
		}

		/// <summary>
		///  Return the MathML desiredDefaultStyles
		/// </summary>
		/// <returns>MathML desiredDefaultStyles</returns>
		public BoxStyleInterface getDesiredDefaultStyles() {
			return formulaModel.getDesiredDefaultStyles();
		}
		
		public void setSelectionStyles(BoxStyleInterface s) {
			// Copies the given styles into a new BoxStyle before applying them to the selection.
			BoxStyle bs = BoxStyle.newBoxStyle(s);
			formulaModel.setSelectionStyle(bs);
			dispatchEvents();
		}
		
		public BoxStyleInterface getCurrentStyles() {
			return formulaModel.getCurrentStyles();
		}
		
		public BoxStyleInterface getCurrentActualStyles() {
			return formulaModel.getCurrentActualStyles();
		}

		/// <summary>
		/// Runs in a fixed order: template, template hook, GarviNoStylizer, default styles merged
		/// from the parameters, the language lists (when "language" is present), then every key
		/// through setParam. It ends with a single dispatch.
		/// </summary>
		public void setParams(Hash<String> parameters){
			if (parameters.exists("template")) {
				template = parameters.get("template");
			}

			if ("blackboardReservedVariables".Equals(template)){
				BlackboardReservedVariablesTemplate.onParamsSet(parameters);
			}

			GarviNoStylizer.parse(parameters);

			// Copies the current defaults so parameters override single properties and do not
			// replace the whole style.
			BoxStyle defaultStyles = BoxStyle.newBoxStyle(getDefaultStyles()) ;
			defaultStyles.setParams(parameters);
			setDefaultStyles(defaultStyles);
			
			// language parameter is managed separately
			if (parameters.exists("language")) {
				// The lists are applied before the loop below so that the "language" key is
				// checked against custom lists whatever order the keys come in. The loop sets them
				// again, with the same values.
				if (parameters.exists("rtlLanguages")) {
					setParam("rtlLanguages", parameters.get("rtlLanguages"));
				}
				if (parameters.exists("ltrLanguages")) {
					setParam("ltrLanguages", parameters.get("ltrLanguages"));
				}
				if (parameters.exists("arabicIndicLanguages")) {
					setParam("arabicIndicLanguages", parameters.get("arabicIndicLanguages"));
				}
				if (parameters.exists("easternArabicIndicLanguages")) {
					setParam("easternArabicIndicLanguages", parameters.get("easternArabicIndicLanguages"));
				}
				if (parameters.exists("europeanLanguages")) {
					setParam("europeanLanguages", parameters.get("europeanLanguages"));
				}
			}
			
			// Every key is passed on, including the ones handled above; setParam records each of
			// them in initParameters.
			Iterator<String> keys = parameters.keys();
			while (keys.hasNext()) {
				String key = keys.next();
				String value = parameters.get(key);
				setParam(key, value);
			}
			
			dispatchEvents();
		}

		/// <summary>
		/// Returns a parameter that was set by init.  
		/// </summary>
		/// <param name="key">Name of the parameter</param>
		/// <returns>Value of the parameter</returns>
		public String getParam(String key) {
			if (initParameters.exists(key)) {
				return initParameters.get(key);
			}

			return null;
		}

		/// <summary>
		/// Stores the value under the given key, then matches the key lowercased, so "readOnly" and
		/// "readonly" act the same. Unrecognised keys are only stored.
		/// </summary>
		private void setParam(String key, String value) {
			initParameters.set(key, value);
			String lKey = key.ToLower();
			if ("mml".Equals(lKey)) {
				setMathML(value);
			} else if ("toolbar".Equals(lKey)) {
				setToolbar(value);
			} else if ("mode".Equals(lKey)) {
				setMode(value);
			} else if ("readonly".Equals(lKey)) {
				int mode = 0; // Edit
				if ("true".Equals(value)) {
					mode = 3; // Visualization
				} else if ("transient".Equals(value)) {
					mode = 2; // Transient
				}
				formulaModel.setEditMode(mode);
			} else if ("display".Equals(lKey)) {
				// Any value other than "inline" selects block display.
				formulaModel.setDefaultDisplay("inline".Equals(value) ? FormulaModel.DISPLAY_INLINE : FormulaModel.DISPLAY_BLOCK);
			} else if ("grammarurl".Equals(lKey)) {
				setTransformationGrammarURL(value);
			} else if ("grammarresource".Equals(lKey)) {
				setTransformationGrammarResource(value);
			} else if ("reservedwords".Equals(lKey)) {
				formulaModel.setReservedWords(value);
			} else if ("forcereservedwords".Equals(lKey)) {
				formulaModel.setForceReservedWords("true".Equals(value));
				formulaModel.setForceSplitNotReservedWords("true".Equals(value));
			} else if ("reservedwordscolor".Equals(lKey)) {
				formulaModel.setReservedWordsColor(value);
			} else if ("identifystrings".Equals(lKey)) {
				formulaModel.setShowFormulaStrings("true".Equals(value));
			} else if ("language".Equals(lKey)) {
				// Example: "AR-EG" becomes "ar_eg". Direction is set only while the formula is
				// empty, so existing content keeps its direction.
				value = normalizeLanguage(value);
				if (formulaModel.isEmpty()) {
					if (listContainsLanguage(rtlLanguages, value, ltrLanguages)) { // if we don't know the language, rtl is safer for arabic
						formulaModel.setRTL(true);
					} else {
						formulaModel.setRTL(false);
					}
				}
				// The European list works as the exclusion list for both digit checks. A code that
				// matches neither list falls back to European digits.
				if(listContainsLanguage(arabicIndicLanguages, value, europeanLanguages)) {
					formulaModel.setNumberInputMode(FormulaModel.ARABIC_INDIC_NUMBERS,true);
				} else if(listContainsLanguage(easternArabicIndicLanguages, value, europeanLanguages)) {
					formulaModel.setNumberInputMode(FormulaModel.EASTERN_ARABIC_INDIC_NUMBERS,true);
				} else {
					formulaModel.setNumberInputMode(FormulaModel.EUROPEAN_NUMBERS,true);
				}
			} else if ("rtllanguages".Equals(lKey)) {
				// Example: "ar, he" becomes "@ar@he@"; each item is trimmed and normalized like
				// the language parameter.
				rtlLanguages = commaSeparatedValuesToArrobaSeparatedValues(value, true);
			} else if ("ltrlanguages".Equals(lKey)) {
				ltrLanguages = commaSeparatedValuesToArrobaSeparatedValues(value, true);
			} else if ("arabicindiclanguages".Equals(lKey)) {
				arabicIndicLanguages = commaSeparatedValuesToArrobaSeparatedValues(value, true);
			} else if ("easternarabicindiclanguages".Equals(lKey)) {
				easternArabicIndicLanguages = commaSeparatedValuesToArrobaSeparatedValues(value, true);
			} else if ("europeanlanguages".Equals(lKey)) {
				europeanLanguages = commaSeparatedValuesToArrobaSeparatedValues(value, true);
			} else if ("allowinnernewlines".Equals(lKey)) {
				formulaModel.setAllowInnerNewLines("true".Equals(value));
			} else if ("styles".Equals(lKey)) {
				// The value is a JSON object keyed by element name. "math" sets spacings from all
				// its fields unchanged; every other element gets a BoxStyle built only from
				// whitelisted properties. {"mi":{"font-size":"12px","margin":"1px"}} keeps only
				// fontSize for mi. The whole stylesheet is replaced, not merged.
				Hash<Object> styles = (Hash<Object>)JSon.decode(value);
				Hash<BoxStyle> stylesMap = new Hash<BoxStyle>();
				Iterator<String> elementNames = styles.keys();
				while (elementNames.hasNext()) {
					string elementName = elementNames.next();
					Hash<Object> vars = JSon.getHash(styles.get(elementName));
					if (elementName.Equals("math")) {
						Hash<String> currentValues = new Hash<String>();
						Iterator<string> property = vars.keys();
						while (property.hasNext()) {
							String k = property.next();
							// Property values must be JSON strings, as required by the cast.
							String v = (String) vars.get(k);
							currentValues.set(k, v);
						}
						formulaModel.setSpacings(currentValues);
					} else {
						BoxStyle bs = new BoxStyle();
						Hash<String> currentValues = new Hash<String>();
						Iterator<string> property = vars.keys();
						
						while (property.hasNext()) {
							String k = property.next();
							String v = (String) vars.get(k);
							// Test if style property is allowed.
							if((ALLOWED_STYLE_PARAMS.IndexOf('@'+k+'@')>=0)) {
								currentValues.set(CSSUtils.hyphenDelimitedToCamelCase (k), v);
							}
						}
						
						bs.setParams(currentValues);
						stylesMap.set(elementName, bs);
					}
				}
				formulaModel.setStyleSheet(stylesMap);
			} else if ("context".Equals(lKey)) {
	 			// Only the "platform" field of the context object is read; other fields are
	 			// ignored.
	 			Hash<Object> styles = (Hash<Object>)JSon.decode(value);
				Iterator<String> varNames = styles.keys();
				while (varNames.hasNext()) {
					String varName = varNames.next();
					if (varName.Equals("platform")) {
						Object obj = styles.get(varName);
						contextPlatform = (String)obj;
					}
				}
			} else if("globalstyles".Equals(lKey)) {
				formulaModel.setGlobalStylesEnabled("true".Equals(value));
			} else if("defaultstretchy".Equals(lKey)) {
				formulaModel.setDefaultStretchy("true".Equals(value));
			} else if ("showmtextborder".Equals(lKey)) {
				formulaModel.setShowMtextBorder("true".Equals(value));
			} else if ("highlight".Equals(lKey)) {
				// "true" enables every highlight mode, "false" none, "default" the default set;
				// any other value is passed on as the mode list itself.
				if ("true".Equals(value)) {
					formulaModel.setHighlightModes(FormulaModel.ALL_HIGHLIGHT_MODES);
				} else if ("false".Equals(value)) {
					formulaModel.setHighlightModes("");
				} else if("default".Equals(value)) {
					formulaModel.setHighlightModes(FormulaModel.DEFAULT_HIGHLIGHT_MODES);
				} else {
					formulaModel.setHighlightModes(value);
				}
			} else if ("autoformat".Equals(lKey)) {
				formulaModel.setAutoformat("true".Equals(value));
			} else if ("righttoleftinstacks".Equals(lKey)) {
				formulaModel.setRightToLeftInStacks("true".Equals(value));
			} else if ("fontadjust".Equals(lKey)) {
				formulaModel.setCustomFontAdjust(value);
			} else if ("autoitalic".Equals(lKey)) {
				// Updates the model and sets the toolbar button to the same state.
				bool enabled = "true".Equals(value);
				formulaModel.setAutoItalicEnabled(enabled);
				toggleComponent("autoItalic", enabled);
			} else if ("digitseparatorsasmn".Equals(lKey)) {
				// "auto" and "true" pick the auto and join-all modes; any other value disables
				// joining.
				if("auto".Equals(value)) {
					formulaModel.setDigitSeparatorJoinMode(FormulaModel.DIGIT_SEPARATOR_JOIN_AUTO, true);
				} else if("true".Equals(value)) {
					formulaModel.setDigitSeparatorJoinMode(FormulaModel.DIGIT_SEPARATOR_JOIN_ALL, true);
				} else {
					formulaModel.setDigitSeparatorJoinMode(FormulaModel.DIGIT_SEPARATOR_JOIN_DISABLED, true);
				}
			} else if ("autoformatdelimiters".Equals(lKey)) {
				formulaModel.setAutoformatDelimiters(value);
			} else if ("autoformatignoredoperators".Equals(lKey)) {
				formulaModel.setAutoformatIgnoredOperators(value);
			} else if ("autoformatfracignoredwords".Equals(lKey)) {
				formulaModel.setAutoformatFracIgnoredWords(value);
			} else if ("namespaceinattributes".Equals(lKey)) {
				formulaModel.setNamespaceInAttributes("true".Equals(value));
			} else if ("nudging".Equals(lKey)) {
				formulaModel.setKeyboardNudging("true".Equals(value));
			} else if ("debug:dcsb".Equals(lKey)) {
				selectBoxOnContextSelect = "true".Equals(value);
			}
		}

		private bool listContainsLanguage(String list, String language, String defaultList) {
			if (defaultList.IndexOf('@'+language+'@') >= 0) {
				return false;
			}
			if(list.IndexOf('@'+language+'@') >= 0) {
				return true;
			}
			
			if(language.Length > 2 && list.IndexOf('@'+language.Substring(0, 2)+'@') >= 0) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds a list that starts with '@' and puts '@' after each item, matching the format
		/// listContainsLanguage searches.
		/// </summary>
		private String commaSeparatedValuesToArrobaSeparatedValues(String csv, bool normalizeLanguages) {
			Iterator<String> values = Std.Split(csv, ",").iterator();
			String x = "@";
			while(values.hasNext()) {
				String item = values.next().Trim();
				if(normalizeLanguages) {
					item = normalizeLanguage(item);
				}
				x += item + '@';
			}
			
			return x;
		}
		/// <summary>
		/// Puts the language in lowercase and changes the eventual "-" by "_"
		/// and takes just the first two characters if the khe input is not
		/// something like "en-US" (language_COUNTRY).
		/// </summary>
		/// <param name="language">String representing a language code</param>
		private String normalizeLanguage(String language) {
			// Lengths of two or less and exactly five are kept; anything else is cut to two
			// letters. "en-US" becomes "en_us", "ENG" becomes "en", "zh-hant" becomes "zh".
			if (language == null) {
				return "en";
			}
			language = language.ToLower();
			language = language.Replace("-", "_");
			if (language.Length > 2 && language.Length != 5) {
				language = language.Substring(0, 2);
			}
	
			return language;
		}
		
		/// <summary>
		/// Any value other than "inline" gives block display.
		/// </summary>
		public void setDisplay(String display) {
			if ("inline".Equals(display)) {
				formulaModel.setDisplay(FormulaModel.DISPLAY_INLINE);
			} else {
				formulaModel.setDisplay(FormulaModel.DISPLAY_BLOCK);
			}
			dispatchEvents();
		}

		/// <summary>
		/// Unrecognised mode strings fall back to edit mode.
		/// </summary>
		public void setMode(String mode) {
			if ("visualization".Equals(mode)) {
				formulaModel.setMode(FormulaModel.VISUALIZATION_MODE);
			} else if ("icons".Equals(mode)) {
				formulaModel.setMode(FormulaModel.ICONS_MODE);
			} else if ("fullIcons".Equals(mode)) {
				formulaModel.setMode(FormulaModel.FULL_ICONS_MODE);
			} else {
				formulaModel.setMode(FormulaModel.EDIT_MODE);
			}
			dispatchEvents();
		}

		/// <summary>
		/// Looks in the registry, then in the bundled "toolbars/&lt;name&gt;.xml" resource,
		/// registering it on the way; it does not ask the server.
		/// </summary>
		public bool toolbarExists(String name) {
			if (registeredToolbars.exists(name)) {
				return true;
			}
			ResourceLoader loader = new ResourceLoader();
			String resource = loader.loadResource("toolbars/" + name + ".xml");
			if (resource == null) {
				return false;
			}
			registerToolbar(name, resource);
			return true;
		}


		/// <summary>
		/// The fragment is built by ModelFactory.inheritToolbar from the XML, named, and stored
		/// under that name, replacing any toolbar with the same name.
		/// </summary>
		private ToolbarModel registerToolbar(String name, String xml) {
			ToolbarModel additionalToolbar = new ToolbarModel();
			ModelFactory.inheritToolbar(this, additionalToolbar, xml);
			additionalToolbar.setName(name);
			registeredToolbars.set(name, additionalToolbar);
			return additionalToolbar;
		}

		// Implementation of ServiceProviderListener
		public void serviceAnswerReceived(string serviceName, Hash<String> parameters, int status, string answer) {
			// Three kinds of answer arrive here. A "resource" answer is a toolbar file requested
			// by setToolbar. A "latex2mathml" answer whose request had "pasteformat" belongs to
			// pasteContent. Anything else answers setMathML or setLaTeX.
			if (serviceName.Equals("resource")) {
				String name = parameters.get("name");
				ToolbarModel fragment = registerToolbar(name, answer);
				useToolbar(fragment);
			} else if (serviceName.Equals("latex2mathml") && parameters!=null && parameters.get("pasteformat")!=null) {
				//Paste latex
				formulaModel.transitionReadOnly(false, true);
				// A 2xx status means the answer is MathML and is pasted as such; otherwise the raw
				// LaTeX is inserted as text unless the format was explicitly "latex".
				if(status>=200 && status<=299) {
					pasteContent(answer, "mathml");
				} else {
					//Could not convert latex to mathml, paste the text anyway
					//when paste auto does not use the service. Otherwise, we had already give the warning
					if(!parameters.get("pasteformat").Equals("latex"))
						formulaModel.insertText(parameters.get("latex"));
				}
				dispatchEvents();
			} else {
				// Finishes a setMathML or setLaTeX request: counts it done, unlocks the model,
				// repairs malformed elements and loads the result.
				remainingCalls--;
				formulaModel.transitionReadOnly(false, true);
				Xml xml = WXmlUtils.parseXML(answer);
				// Runs before setXml so that elements with the wrong number of children reach the
				// model as merror nodes.
				sanitizeMathMLElementChildrenCount(xml, 0);
				formulaModel.setXml(xml);
				dispatchEvents();
			}
		}

		/// <summary>
		/// Uses a separate FormulaModel with the desired default styles, so the round trip through
		/// internal boxes leaves this editor's formula and state untouched.
		/// </summary>
		public String normalizeMathML(String standardMathML) {
			FormulaModel formulaModel = new FormulaModel();
			formulaModel.setDefaultStyles(getDesiredDefaultStyles());
			formulaModel.setXml(WXmlUtils.parseXML(standardMathML));
			return WXmlUtils.serializeXML(formulaModel.getXml());
		}

		// Implementation of ServiceProviderListener
		public void urlAnswerReceived(String url, Hash<String> parameters, int status, String answer) { }

		public bool isRTL() {
			return formulaModel.getBox().styles.isFlag(BoxStyle.RTL_FLAG);
		}

		/// <summary>
		/// Notifications are off while the live toolbar is emptied and refilled, so listeners get
		/// one reset instead of one event per change. prepareToolbar then reapplies start-up
		/// toggles and direction.
		/// </summary>
		private void useToolbar(ToolbarModel toolbar) {
			this.toolbar.notificationsEnabled = (false);;
			this.toolbar.empty();
			this.toolbar.fill(toolbar);
			this.toolbar.notificationsEnabled = true;
			this.toolbar.notifyReset();
			prepareToolbar();
		}

		/// <summary>
		/// Applies the toolbar's start-up toggles, sets the toolbar direction from the formula's
		/// RTL flag, copies the toolbar's top attributes onto the top box, and invalidates the
		/// cached current styles so they are computed again with those attributes.
		/// </summary>
		private void prepareToolbar() {
			toggleComponents(toolbar.getToggledActionsAtStart().iterator(), true);
			toggleComponents(toolbar.getUntoggledActionsAtStart().iterator(), false);
			toolbar.setDirection(!isRTL(), true);
			getTopEditorBox().setAttributes(com.belrabex.system.PropertiesTools.toProperties( toolbar.getTopAttributes() ));
			formulaModel.invalidateCurrentStyles();
		}

		/// <summary>
		/// Possible values for toolbarModificationString:
		///  - names of registered toolbars.
		///  - XML String representing an independent toolbar element.
		/// 
		/// If the first char is '&lt;', it is supposed to be an XML string.
		/// If not, it is supposed to be a name of a registered toolbar.
		/// 
		/// Recently registered toolbars will be found in the HashMap
		/// registeredToolbars. If it was not merged yet and it is not
		/// a fragment yet, merge with general and save the newly created
		/// fragment, which now is able to be inherited.
		/// </summary>
		private void setToolbar(String toolbarModificationString) {
			// Inline XML is merged into the current toolbar and is not registered under any name.
			// A name is looked up in the registry, then in bundled resources, and last requested
			// from the "resource" service, whose answer switches the toolbar later in
			// serviceAnswerReceived.
			if (toolbarModificationString == null) {
				throw new Error("Toolbar modification XML is empty.");
			}
			String first = toolbarModificationString.Substring(0, 1);
			if ("<".Equals(first)) {
				ModelFactory.inheritToolbar(this, toolbar, toolbarModificationString);
				prepareToolbar();
				return;
			}
			if (registeredToolbars.exists(toolbarModificationString)) {
				useToolbar(registeredToolbars.get(toolbarModificationString));
			} else {
				ResourceLoader loader = new ResourceLoader();
				String resource = loader.loadResource("toolbars/" + toolbarModificationString + ".xml");
				if (resource != null) {
					ToolbarModel fragment = registerToolbar(toolbarModificationString, resource);
					useToolbar(fragment);
				} else {
					//If not contained in resources, try with Service
					Hash<String> parameters = new Hash<String>();
					parameters.set("file", "toolbars/" + toolbarModificationString + ".xml");
					parameters.set("name", toolbarModificationString);
					ServiceProvider.callService("resource", parameters, this);
				}
			}
		}

		private void toggleComponents(Iterator<String> i, bool activate) {
			while(i.hasNext()) {
				toggleComponent(i.next(), activate);
			}
		}

		/// <summary>
		/// Only the first component bound to the action is considered. A toggleable button whose
		/// state differs is clicked, not set directly, so the change goes through the button's own
		/// click handling.
		/// </summary>
		private void toggleComponent(String actionId, bool activate) {
			Iterator<Component> i = toolbar.getComponentsByAction(actionId).iterator();
			if(i.hasNext()) {
				Component c = i.next();
				if(c is Button) {
					Button b = (Button)c;
					if(b.toggleable && b.toggled!=activate) {
						b.click();
					}
				}
			}
		}

		public bool isReady() {
			return remainingCalls == 0;
		}

		public void toolbarReseted(ToolbarModelInterface source) { }
		

		/// <summary>
		/// Returns a new top-left corner for a view of the given size so the first caret rectangle
		/// stays inside the margin. With x=y=0, width=100, margin=5, usePadding and a caret at
		/// x=120 of width 2, result[0] becomes 120+2-100+5=27, plus 25 padding is 52, plus the
		/// margin is 57. The vertical axis is handled the same way without padding.
		/// </summary>
		public int[] updateBounds(int x, int y, int width, int height, int margin, bool usePadding) {
			x-=margin;
			y-=margin;
			int[] result = new int[2];
			result[0] = x;
			result[1] = y;
			Array<Rectangle> caretRects = getCaretRectangles();
			Rectangle caretRect = (caretRects == null || caretRects.Length == 0) ? null : caretRects[0];
			if(caretRect==null) {
				return result;
			}

			if(caretRect.x<x+margin) {
				result[0] = caretRect.x - margin;
				if(usePadding) {
					result[0] -= width/4;
				}
			} else if(caretRect.x+caretRect.width>x+width-margin) {
				result[0] = caretRect.x + caretRect.width - width +margin;
				if(usePadding) {
					result[0] += width/4;
				}
			}

			if(caretRect.y<y+margin) {
				result[1] = caretRect.y - margin;
			} else if(caretRect.y+caretRect.height>y+height-margin) {
				result[1] = caretRect.y + caretRect.height - height + margin;
			}

			result[0] += margin;
			result[1] += margin;
			return result;
		}

		public int getEmptyBoxColor() {
			return formulaModel.getEmptyBoxColor();
		}

		public void setEmptyBoxColor(int c) {
			formulaModel.setEmptyBoxColor(c);
		}

		public int getEmptyScriptBoxColor() {
			return formulaModel.getEmptyScriptBoxColor();
		}

		public void setEmptyScriptBoxColor(int c) {
			formulaModel.setEmptyScriptBoxColor(c);
		}

		/// <summary>
		/// Uses the grammar URL or resource from the parameters; the result comes back through
		/// notifyTransformation.
		/// </summary>
		public void getTransformation() {
			transformer.getTransformation(transformationGrammarURL,transformationGrammarResource);
		}

		private void setTransformationGrammarURL(String url) {
			transformationGrammarURL = url;
		}

		private void setTransformationGrammarResource(String resource) {
			transformationGrammarResource = resource;
		}

		public Array<Rectangle> getErrorRectangles() {
			return formulaModel.getErrorRectangles();
		}

		/// <summary>
		/// Held until a dispatch can run, so during an event transaction listeners get it when the
		/// transaction ends.
		/// </summary>
		public void notifyTransformation(String transformation) {
			transformationReceived = transformation;
			dispatchEvents();
		}

		public int getFormulaLength() {
			return formulaModel.getLength();
		}

		public void deleteSelection() {
			formulaModel.deleteSelection();
			dispatchEvents();
		}

		public void selectFormula(bool onlyCaretContext) {
			// With only the caret context, selects either the current box or the current atom,
			// depending on the "debug:dcsb" parameter. Otherwise it moves to the start and extends
			// to the end, selecting the whole formula.
			if (onlyCaretContext) {
				if (selectBoxOnContextSelect) {
					formulaModel.selectCurrentBox(true);
				} else {
					formulaModel.selectCurrentAtom();
				}
			} else {
				formulaModel.setHome(false);
				formulaModel.setEnd(true);
			}
			dispatchEvents();
		}

		public String getSelectionMathML() {
			return formulaModel.getSelectionMathML();
		}

		public void pasteMathML(String mathml) {
			pasteContent(mathml, "mathml");
		}

		/// <summary>
		/// Tries the formats in order: MathML when the content contains "&lt;", LaTeX when the
		/// heuristic matches, plain text otherwise. An explicit format limits which steps are
		/// tried, so a "mathml" paste that fails to parse inserts nothing. Example: "x^2" with
		/// "auto" has no "&lt;", matches the LaTeX heuristic and goes to the server. "abc" is
		/// inserted as text.
		/// </summary>
		public void pasteContent(String content, String format) {
			if (formulaModel.isReadOnly()) {
				return;
			}

			if (content == null || content.Equals("")) {
				return;
			}

			bool isFormatUndefinedOrAuto = format == null || format.Equals("auto");

			// MathML as content is only supported when format is not provided or is mathml as well
			if ((isFormatUndefinedOrAuto || "mathml".Equals(format)) && content.IndexOf("<") != -1) {
				try {
					// Try to insert the parsed mathml
					Xml mathml = WXmlUtils.parseXML(content);
					sanitizeMathMLElementChildrenCount(mathml, 0);
					AbstractBox box = formulaModel.getBoxFromXml(mathml);
					formulaModel.insertBox(box, FormulaModel.PASTE_REASON, 0);
					dispatchEvents(); 
					return;
				} catch(Exception) {
					// After the message, control falls through to the LaTeX and text steps below.
					System.Console.WriteLine("pasteContent: failed conversion to 'mathml' with format='"+format+"', content='"+content+"'");
					// Failure in conversion with specified format? go to next case with no format
				}
			}

			// Latex as content -> first call to server and insert the resulting formula if success. 
			// If failure, expose warning and insert the content as text
			if ((isFormatUndefinedOrAuto || "latex".Equals(format)) && LATEX_HEURISTIC_REGEX.match(content)) {
				Hash<string> parameters= new Hash<String>();
				parameters.set("latex", content);
				// "pasteformat" is what tells serviceAnswerReceived that this is a paste rather
				// than setLaTeX. A null format is sent as "auto", so the key is always set.
				parameters.set("pasteformat", format == null ? "auto" : format);
				// The model is read-only until serviceAnswerReceived handles the paste answer.
				// remainingCalls is not increased, so isReady is not affected.
				formulaModel.transitionReadOnly(true, true);
				ServiceProvider.callService("latex2mathml", parameters, this);
			// General text as content -> insert without any other assumption
			} else if (isFormatUndefinedOrAuto || "text".Equals(format)) {
				// Pasted text goes through insertText, so autoformat stays as configured.
				insertText(content);
			}
		}

		/// <summary>
		/// Matches content that has at least one backslash, brace, underscore or caret, optionally
		/// wrapped in up to two dollar signs and spaces on each side. "$\frac{1}{2}$" matches;
		/// "a+b" does not.
		/// </summary>
		private static readonly EReg LATEX_HEURISTIC_REGEX = new EReg("^\\s*\\${0,2}.*[\\\\}{_^].*\\${0,2}\\s*$", "");

		/// <summary>
		/// <p>Some operators accepts an exact number of children:</p>
		/// <ul>
		/// <li>Two children: msub, msup, mfrac, mroot, mover, munder.</li>
		/// <li>Three cjhildren: msubsup, munderover.</li>
		/// <li>Others accept at least one child.</li>
		/// </ul>
		/// </summary>
		/// <remarks>
		///  If the number of children is wrong, a merror node is created to capsule the MathML subtree,
		/// with the error element as its child.
		/// </remarks>
		private void sanitizeMathMLElementChildrenCount(Xml xml, int index) {

			// The namespace is resolved from the prefix, and an element without one counts as
			// MathML. For <msup><mi>x</mi></msup> the count is 1, so the msup is replaced with an
			// merror reading "Invalid <msup> element", and its subtree is not visited.
			if (xml.nodeType == Xml.Element) {
				int count = WXmlUtils.getElements(xml).Length;
				// Extract NS prefix from node name
				int colon = xml.nodeName.IndexOf(":");
                String prefix = (colon > 0) ? xml.nodeName.Substring(0, colon) : null;
				// Get the correct element name //
				String ns = WXmlUtils.getNamespace(xml, prefix);
				// With no colon, IndexOf gives -1 and Substring(0) keeps the whole name.
				String name = xml.nodeName.Substring(colon + 1);
				if (ns == null || ns.Equals(MATHML_NAMESPACE)) {
					bool incorrectChildrenCount = false;
					if (MATHML_ELEMENTS_ARITY_TWO.contains(name) && count != 2) {
						incorrectChildrenCount = true;
					} else if (MATHML_ELEMENTS_ARITY_THREE.contains(name) && count != 3) {
						incorrectChildrenCount = true;
					} else if (name.Equals( "mmultiscripts") && count == 0) {
						incorrectChildrenCount = true;
					}
					if (incorrectChildrenCount) {
						sanitizeMathMLSubtree(xml, index, xml.nodeName);
						return; // not go on
					}
				}
			}

			// Iterate recursively if the current node is a valid element
			if (xml.nodeType == Xml.Element || xml.nodeType == Xml.Document) {
				int childIndex = 0;
				Iterator<Xml> i = xml.elements();
				while(i.hasNext()) {
					Xml child = i.next();
					sanitizeMathMLElementChildrenCount(child, childIndex);
					childIndex++;
				}
			}
		}

		/// <summary>
		/// A node without a parent is left alone. The merror gets an explanatory mtext only when an
		/// element name is given.
		/// </summary>
		private static void sanitizeMathMLSubtree(Xml subtree, int index, String elementName) {
			Xml parent = subtree.parent();
			if (parent == null) return; // should not happen;
			// Build merror structure
			Xml merror = parent.createElement("merror");
			if (elementName != null && elementName.Length > 0) {
				Xml mtext = merror.createElement("mtext");
				Xml text = mtext.createPCData("Invalid <" + elementName + "> element");
				mtext.addChild(text);
				merror.addChild(mtext);
			}
			WXmlUtils.replaceIndexSub(parent, index, subtree, merror);
		}

		private void paste() {
			if (formulaModel.canPaste()) {
				// Clipboard content is pasted with "auto", so it may be inserted as MathML, sent
				// for LaTeX conversion or inserted as text.
				pasteContent(formulaModel.getClipboard(), "auto");
			}
		}
		
		public void addValidator(Validator validator) { 
			// Validators are run in the order they were added.
			if(validators == null) {
				validators = new Array<Validator>();
			}
			validators.push(validator);
		}

		public EditorBoxInterface getCurrentEditorBox() {
			// Each call returns a new wrapper around the box that holds the current selection.
			AbstractBox currentBox = formulaModel.getSelection().getBox();
			return new EditorBox(this, currentBox);
		}

		public EditorBoxInterface getTopEditorBox() {
			return new EditorBox(this, formulaModel.getBox());
		}
		
		public FormulaModel getFormulaModel(){
			return formulaModel;
		}

		public void setAttributes(EditorBox box, Hash<String> atts){
			formulaModel.setAttributes(box.getBox(), atts);
			dispatchEvents();
		}

		public void sectionUpdated(ToolbarModelInterface source, int tabIndex, int sectionIndex) { }

		public DefaultStylesProvider getDefaultStylesProvider(){
			return formulaModel;
		}

		/// <summary>
		/// Temporarily switches to visualization mode and sets the top box's class type to
		/// "wrs_handwritten", then renders into a HandClientGraphicsContext to collect strokes.
		/// Afterwards it restores the previous class type, or clears the flag if none was set, and
		/// the previous mode. It invalidates layout before and after so the temporary styling
		/// leaves no cached metrics behind.
		/// </summary>
		public String getHandStrokes() {
			formulaModel.invalidateAll();
			int mode = formulaModel.getMode();
			formulaModel.setMode(FormulaModel.VISUALIZATION_MODE);
			AbstractBox box = formulaModel.getBox();
			// Remembers whether a class type was set, so restoring either puts the old value back
			// or removes the flag.
			String classType = box.styles.isFlagMask(BoxStyle.CLASSTYPE_FLAG) ? box.styles.getClassType() : null;
			box.styles.setClassType("wrs_handwritten");
			HandClientGraphicsContext gc = new HandClientGraphicsContext();
			recalcClient(gc);
			paintClient(gc);
			String hand = gc.getStrokes();
			if (classType == null) {
				box.styles.removeFromFlag(BoxStyle.CLASSTYPE_FLAG);
			} else {
				box.styles.setClassType(classType);;
			}
			formulaModel.setMode(mode);
			formulaModel.invalidateAll();
			dispatchEvents();
			return hand;
		}
		
		public String translate(String key) {
			// Looks up keys in the translation table loaded in the constructor for the "language"
			// parameter, which defaults to "en".
			return ModelFactory.translate(key, translation);
		}
	}
}
