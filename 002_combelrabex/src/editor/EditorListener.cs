using System;

namespace com.belrabex.editor
{

	/// <summary>
	/// An interface that by implementing it we could convert our application in an
	/// com.belrabex.editor.EditorModelInterface listener. Like
	/// this we can, for example, remember the clean state of
	/// our document, because of the information given by the
	/// contentChanged() method.
	/// <para>
	/// <b>Important</b>: make sure to add this listener to
	/// com.belrabex.editor.EditorModelInterface. Otherwise you will not be able to see the
	/// content changed event.
	/// </para>
	/// <para>
	/// See, for example,
	/// com.belrabex.editor.EditorModelInterface#addEditorListener(EditorListener).
	/// </para>
	/// </summary>
	public interface EditorListener
	{

		/// <summary>
		/// This method is implemented by the
		/// com.belrabex.editor.EditorModelInterface listener in order to be aware every
		/// time a caret position has changed.
		/// </summary>
		/// <param name="source"> the source editor model (that can be used to remove this
		/// listener from the listener list). </param>
		void caretPositionChanged(EditorModelInterface source);

		/// <summary>
		/// This method is implemented by the
		/// com.belrabex.editor.EditorModelInterface listener in order to be aware every
		/// time the clipboard is changed.
		/// </summary>
		/// <param name="source"> the source editor model (that can be used to remove this
		/// listener from the listener list). </param>
		void clipboardChanged(EditorModelInterface source);

		/// <summary>
		/// Important: method to be implemented.
		/// <para>
		/// This method is implemented by the
		/// com.belrabex.editor.EditorModelInterface listener in order to be aware every
		/// time the content is changed.
		/// </para>
		/// </summary>
		/// <param name="source"> the source editor model (that can be used to remove this
		/// listener from the listener list). </param>
		void contentChanged(EditorModelInterface source);

		/// <summary>
		/// This method is implemented by the
		/// com.belrabex.editor.EditorModelInterface listener in order to be aware every
		/// time the style is changed.
		/// </summary>
		/// <param name="source"> the source editor model (that can be used to remove this
		/// listener from the listener list). </param>
		void styleChanged(EditorModelInterface source);
		  
		/// <summary>
		/// This method is implemented by the
		/// com.belrabex.editor.EditorModelInterface listener in order to be aware every
		/// time a new transformation is received. The string contained in the transformation
		/// parameter that tells whether the transformation has been successful or not can be
		/// obtained throughout com.belrabex.editor.EditorModelInterface#getTransformation().
		/// </summary>
		/// <param name="source"> the source editor model (that can be used to remove this
		/// listener from the listener list) </param>
		/// <param name="transformation"> the transformation result.
		/// @see com.belrabex.editor.EditorModelInterface#getTransformation(); </param>
		void transformationReceived(EditorModelInterface source, String transformation);
	}
}
