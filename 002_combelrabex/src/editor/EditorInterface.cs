using System;
using System.Collections.Generic;

namespace com.belrabex.editor
{

	/// <summary>
	/// Implementing this interface you will be able to embed the editor in your page.
	/// <para>
	/// This interface serves as the formula editor's API. It gives access to the main
	/// objects and a generic interaction with the JavaScript (web based) version of the
	/// formula editor. Actually it provides all the methods needed. For every single object that
	/// can be accessed via this API a interface is provided to know exactly which methods are
	/// available on it.
	/// </para>
	/// <para>
	/// To identify your different editors on a same page in a objective way we recommend you to
	/// use a prefix for all your attributes. We arbitrary say "wrs" but you can chose any other
	/// string. Some attributes can also contain more information.
	/// </para>
	/// <para>
	/// Implementing this class you'll have access to the properties that conform the formula
	/// editor configuration, see
	/// com.belrabex.editor.EditorModelPrivateInterface#setParams(Hash)
	/// for further info. 
	/// </para>
	/// </summary>
	public interface EditorInterface
	{

		/// <summary>
		/// Performs an action on the formula editor.
		/// </summary>
		/// <param name="action"> the name of the action to be performed </param>
		void action(String action);

		/// <summary>
		/// Performs an action with a parameter value on the formula editor.
		/// </summary>
		/// <param name="action"> the name of the action to be performed </param>
		/// <param name="paramValue"> the value of the parameter </param>
		void actionWithParam(String action, String paramValue);

		/// <summary>
		/// Externally removes the focus of the editor. What really means depends on the platform.
		/// It has no effect in a desktop application.
		/// </summary>
		void blur();

		/// <summary>
		/// Externally gives the focus to the editor. What really means depends on the platform.
		/// It has no effect in a desktop application.
		/// </summary>
		void focus();

		/// <summary>
		/// Returns an object implementing EditorModelInterface. Through the methods of the
		/// object can be accessed all the Editor Model fucntionalities in a platform independent
		/// way.
		/// </summary>
		/// <returns> a EditorModelInterface. </returns>
		EditorModelInterface getEditorModel();

		/// <summary>
		/// Retrieves the mathml associated to the current equation.
		/// </summary>
		/// <returns> a string containing the mathml. </returns>
		String getMathML();

		/// <summary>
		/// Tells whether the edited formula is empty.
		/// </summary>
		/// <returns> the formula is empty. </returns>
		bool isFormulaEmpty();
	      
		/// <summary>
		/// Tells whether the editor has been loaded and all its main elements are ready to be
		/// used.
		/// </summary>
		/// <returns> the formula editor is ready. </returns>
		bool isReady();

		/// <summary>
		/// Shows a formula in the editor, passing it's MathML data.
		/// </summary>
		/// <param name="mathml"> a string containing the MathML formula to be edited. </param>
		void setMathML(String mathml);

		/// <summary>
		/// Hides or unhides the toolbar.
		/// </summary>
		/// <param name="hidden"> set toolbar hidden. </param>
		void setToolbarHidden(bool hidden);

		/// <summary>
		/// Returns current version, so that code can depend on the version
		/// of the editor it runs with.
		/// </summary>
		/// <returns> current version </returns>
		String getVersion();
		
		/// <summary>
		/// Resets editor configuration parameters. 
		/// 
		/// (Setting null as the <b> parameters </b> object will reset the configuration
		/// as if setParams was never called)
		/// </summary>
		/// <param name="parameters"> parameters object </param>
		void setParams(Dictionary<String, String> parameters);
		  
		/// <summary>
		/// Overrides this behaviour: If autosize
		/// is set to true, some default
		/// styles are overriden, including:
		/// - text-align set to left.
		/// - white-space set to nowrap.
		/// - direction set to rtl.
		/// Those styles tend to avoid changes of behaviour caused by css styles mainly in iframe editors.
		/// 
		/// By default, autosize is set to false.
		/// Setting autosize to true shouldn't affect in desktop editors.
		/// </summary>
		/// <param name="enabled"> true to enable autosize, false to remove. </param>
		void setAutosize(bool enabled);
	}
}
