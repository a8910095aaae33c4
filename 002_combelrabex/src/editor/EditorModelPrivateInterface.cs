/*
 * Extends the public editor model with what a host needs to drive the editor: painting and layout,
 * caret, selection, highlight and error geometry, key handling, parameters and format conversion.
 * Drawing and layout come in pairs, one taking a GraphicsContext and one a ClientGraphicsContext.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.graphics;
using com.belrabex.editor.toolbar;
using com.belrabex.editor.formula;

namespace com.belrabex.editor
{

	/// <summary>
	/// The private methods of the EditorModel interface.
	/// </summary>
	public interface EditorModelPrivateInterface : EditorModelInterface
	{
		void beginEventTransaction();
		void endEventTransaction();
		void clearMetricsCache();
		String formulaToStandard(String formula);
		Array<Rectangle> getCaretRectangles();
		Rectangle getInverseCaretRectangle();
		int getPositionFromPoint(int x, int y);
		Array<Rectangle> getSelectionRectangles();
		Array<Rectangle> getHighlightRectangles();
		ToolbarModelInterface getToolbarModel();
		/// <summary>
		/// Takes the same key code and modifier flags as keyEventIsHandled, so one event can be
		/// checked and then handled.
		/// </summary>
		bool handleKeyEvent(int keyCode, bool shiftKey, bool ctrlKey, bool altKey);
		bool keyEventIsHandled(int keyCode, bool shiftKey, bool ctrlKey, bool altKey);
		bool isRecalcNeeded();
		void paint(GraphicsContext graphicsContext);
		void paintClient(ClientGraphicsContext graphicsContext);
		void recalc(GraphicsContext graphicsContext);
		void recalcClient(ClientGraphicsContext graphicsContext);
		void selectWord(int caretPosition);
		/// <summary>
		/// Takes a begin and a length, the same shape that getCaret and getCaretLength report.
		/// </summary>
		void setCaret(int caretBegin, int length);
		String standardToFormula(String standard);
		/// <summary>
		/// Takes the library's Hash type, unlike the Dictionary taken by setParams on
		/// EditorInterface.
		/// </summary>
		void setParams(Hash<string> parameters);
		String getParam(String key);
		int[] updateBounds(int x, int y, int width, int height, int margin, bool usePadding);
		Array<Rectangle> getErrorRectangles();
		void insertText(String text);
		int getFormulaLength();
		void selectFormula(bool onlyCaretContext);
		void deleteSelection();
		String getSelectionMathML();
		FormulaModel getFormulaModel();
		
		void dispatchEvents();
		
		void setLaTeX(String latex);
		String getHandStrokes();

		String translate(String key);
		bool isRTL();
		void pasteMathML(String mathml);
		void pasteContent(String content,String format);
		String normalizeMathML(String standardMathML);
	}
}
