namespace com.belrabex.editor.formula
{

	/// <summary>
	/// Possible UNDO_REDO states.
	/// </summary>
	enum UndoState
	{
		/// <summary>
		/// UNDO_NORMAL is used for ordinary edits, UNDO_UNDO while undoing and UNDO_REDO while
		/// redoing.
		/// </summary>
		UNDO_NORMAL,
		UNDO_UNDO,
		UNDO_REDO
	}
}
