using System;
using com.belrabex.util.graphics;

namespace com.belrabex.editor
{

	/// <summary>
	/// This interface defines all the methods needed to get access to the editor's
	/// functionalities.
	/// <para>
	/// Use this interface to control all the editor functionalities. However, if you need
	/// to use some functionalities not provided in this interface you
	/// can always use FormulaModel directly, keeping in mind that
	/// this class is not guaranteed to remain unchanged in future versions.
	/// </para>
	/// </summary>
	public interface EditorModelInterface
	{

		/// <summary>
		/// Using this interface we can open a dialog or similar. the actions and parameters
		/// depends on the toolbar configuration.
		/// <para>
		/// If the action is stateful the editor will send a update toolbar action
		/// (com.belrabex.editor.toolbar.ToolbarListener#componentUpdated(ToolbarModelInterface, Component) when is fired.
		/// </para>
		/// </summary>
		/// <param name="action"> the name of the action to be performed </param>
		void action(String action);

		/// <summary>
		/// Performs an action with a parameter value.
		/// </summary>
		/// <param name="action"> the name of the action to be performed </param>
		/// <param name="paramValue"> the value of the parameter </param>
		void actionWithParam(String action, String paramValue);
		
		/// <summary>
		/// Adds an editor model listener.
		/// </summary>
		/// <param name="listener"> a EditorListener we want to add to our editor model </param>
		void addEditorListener(EditorListener listener);
		
		/// <summary>
		/// Removes an editor model listener.
		/// </summary>
		/// <param name="listener"> the EditorListener we want to remove </param>
		void removeEditorListener(EditorListener listener);
		
		/// <summary>
		/// Gives a pixel measurement of what baseline value do use to represent the current
		/// displayed equation.
		/// </summary>
		/// <returns> an integer with the formula baseline. </returns>
		int getFormulaBaseline();
		
		/// <summary>
		/// Gives a pixel measurement of what height value do use to represent the current
		/// displayed equation.
		/// </summary>
		/// <returns> an integer with the formula height. </returns>
		int getFormulaHeight();
		
		/// <summary>
		/// Gives a pixel measurement of what width value do use to represent the current
		/// displayed equation.
		/// </summary>
		/// <returns> an integer with the formula width. </returns>
		int getFormulaWidth();
		
		/// <summary>
		/// Returns mathml contained in the editor.
		/// </summary>
		/// <returns> a string containing mathml. </returns>
		String getMathML();
		
		/// <summary>
		/// Tells whether the editor contains a formula or not. It returns a boolean with the
		/// check result.
		/// </summary>
		/// <returns> a boolean true if formula is empty, false otherwise. </returns>
		bool isFormulaEmpty();
		
		/// <summary>
		/// Resets the editor removing any formula it contains.
		/// </summary>
		void reset();
		
		/// <summary>
		/// Sets a mathml string to the editor causing it to be rendered to show a new equation.
		/// </summary>
		/// <param name="mathml"> a string containing mathml text. </param>
		void setMathML(String mathml);
		
		/// <summary>
		/// Inserts a mathml string to the editor at the caret position.
		/// An extra optional offset can be added.
		/// </summary>
		/// <param name="mathml"> the mathml to insert.
		/// </param>
		/// <param name="caretOffset"> an extra position to move after insert.
		/// </param>
		void insertMathML(String mathml, int caretOffset);
		
		/// <summary>
		///  Returns the begin of caret position.
		/// </summary>
		/// <returns> an integer with the caret position. </returns>
		int getCaret();
		
		/// <summary>
		///  Returns the length of caret selection (including 0 length)
		/// </summary>
		/// <returns> an integer with the caret length. </returns>
		int getCaretLength();
		
		/// <summary>
		/// Set a new set of styles to be by defauult.
		/// </summary>
		/// <param name="newDefaultStyles"> a BoxStyleInterface object containing the new styles. </param>
		void setDefaultStyles(BoxStyleInterface newDefaultStyles);
		
		/// <summary>
		/// Returns the current default styles set for the editor.
		/// </summary>
		/// <returns> a BoxStyleInterface containing the current used styles. </returns>
		BoxStyleInterface getDefaultStyles();

		/// <summary>
		/// Returns the current desired default styles, that is, the styles when the
		/// toolbar knows could be set.
		/// </summary>
		/// <returns> the desired default styles. </returns>
		BoxStyleInterface getDesiredDefaultStyles();
		
		/// <summary>
		/// Changes the current selection styles.
		/// </summary>
		/// <param name="selectionStyles"> the styles to apply. </param>
		void setSelectionStyles(BoxStyleInterface selectionStyles);
		
		/// <summary>
		/// Returns the current styles at the formula caret context, i.e. the ones that would be
		/// applied if some text were inserted.
		/// </summary>
		/// <returns> the current styles at the formula insertion context. </returns>
		BoxStyleInterface getCurrentStyles();
		
		/// <summary>
		/// Tells whether the editor has been initialized and it's ready to be used or not.
		/// </summary>
		/// <returns> a boolean with the editor status. True if ready. </returns>
		bool isReady();
	    
		/// <summary>
		/// Returrns the currently used color for the empty box.
		/// </summary>
		/// <returns> an integer representing the color currently used to draw empty
		/// boxes. </returns>
		int getEmptyBoxColor();
		
		/// <summary>
		/// Sets the color to use when drawing empty boxes.
		/// </summary>
		/// <param name="color"> an integer representing the color to be used to draw
		/// empty boxes. </param>
		void setEmptyBoxColor(int color);

		/// <summary>
		/// Returrns the currently used color for the empty script box.
		/// </summary>
		/// <returns> an integer representing the color currently used to draw empty
		/// boxes. </returns>
		int getEmptyScriptBoxColor();
		
		/// <summary>
		/// Sets the color to use when drawing empty script boxes.
		/// </summary>
		/// <param name="color"> an integer representing the color to be used to draw
		/// empty boxes. </param>
		void setEmptyScriptBoxColor(int color);
		
		/// <summary>
		/// Performs a formula transformation. A transformation is a way of validating a
		/// formula passing it through a some kind of filter.
		/// <para>
		/// For example we can use an external math engine to transform our formula obtaining
		/// as a result the textual representation of what we are editing. To get the
		/// transformed text we can implement the com.belrabex.editor.EditorListener interface,
		/// attached to our editor and interested in the com.belrabex.editor.EditorListener#transformationReceived(EditorModelInterface, String) method.
		/// </para>
		/// <para>
		/// The data is usually sent to a server or in the case of the javascript version
		/// it can be customized in order to send it to a user-defined place.
		/// </para>
		/// </summary>
		void getTransformation();
		
		void addValidator(com.belrabex.editor.Validator validator);

		/// <summary>
		/// Returns the box which is being edited right at this moment.
		/// </summary>
		/// <returns> the EditorBoxInterface that represents the current target
		/// box. </returns>
		EditorBoxInterface getCurrentEditorBox();

		/// <summary>
		/// Returns the top box of the formula.
		/// </summary>
		/// <returns> the EditorBoxInterface that represents the top formula's
		/// box. </returns>
		EditorBoxInterface getTopEditorBox();
	}
}
