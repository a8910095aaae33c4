using System;
using System.Collections.Generic;

namespace com.belrabex.editor
{
	/// <summary>
	/// Gives access to a box of the edited formula.
	/// </summary>
	public interface EditorBoxInterface
	{
		/// <summary>
		/// The number of children returned by getChild.
		/// </summary>
		int getLength();

		EditorBoxInterface getChild(int i);

		Dictionary<String, String> getAttributes();

		void setAttributes(Dictionary<String, String> p);

		String getTagName();

		EditorBoxInterface getParent();

		bool isMultiLine();

		int getCaretPosition();

		int getLocalPositions();

		String getAccessibleContextText();
	}
}
