namespace com.belrabex.editor.toolbar {
	using System;
	using Action=com.belrabex.editor.Action;

	/*
		  A unicode chooser for special or accented character.
	 */
	public class UnicodeChooser : Component {
		/// <summary>
		/// Starts with the given character as its value; checkValue accepts every string, so any
		/// value is allowed.
		/// </summary>
		public UnicodeChooser(ToolbarModel parentToolbar, Action action, String tooltip, String chosenUnicode) : base(parentToolbar, action) {
			value = chosenUnicode;
			this.tooltip = tooltip;
		}

		public override bool checkValue(String value) {
			return true;
		}
		/// <summary>
		/// Copies the enabled and visible state along with the value, so a copy matches the
		/// original's current display.
		/// </summary>
		public override Component copy() {
			UnicodeChooser copy = new UnicodeChooser(parentToolbar, action, tooltip, value);
			copy.enabled = enabled;
			copy.visible = visible;
			return copy;
		}

		/**
		 * Sets the chosen unicode char as value and notifies the toolbar.
		 */
		public void chooseUnicode(String unicode) {
			// The value is set before the toolbar is notified so listeners read the new character.
			setValue(unicode);
			parentToolbar.fireComponent(this);
		}
		public override UnicodeChooser getUnicodeChooser() {
			return this;
		}
	}
}
