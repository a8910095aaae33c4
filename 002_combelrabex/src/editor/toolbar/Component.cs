/*
 * Toolbar items keep their state and report changes to their owning toolbar through
 * updateComponent. The typed getters return null by default, and a subclass overrides its own
 * getter to return itself, which lets callers find the kind without casts. ComboButton adds a list
 * of icons with one selected index.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.xml;


namespace com.belrabex.editor.toolbar
{

	public class Component
	{
		public com.belrabex.editor.Action action;
		public bool enabled;
		public com.belrabex.editor.toolbar.ToolbarModel parentToolbar;
		public string value;
		public string tooltip;
		public bool visible;
		
		public Component(com.belrabex.editor.toolbar.ToolbarModel parentToolbar, com.belrabex.editor.Action action)
		{
			this.action = action;
			enabled = true;
			this.parentToolbar = parentToolbar;
			value = null;
			visible = true;
		}

		public virtual com.belrabex.editor.toolbar.Component copy()
		{
			return null;
		}
		
		/// <summary>
		/// The base rejects every value, so setValue stores nothing unless a subclass accepts it.
		/// </summary>
		public virtual bool checkValue(string value)
		{
			return false;
		}


        public virtual com.belrabex.editor.toolbar.Button getButton()
        {
            return null;
        }

        public virtual com.belrabex.editor.toolbar.MatrixButton getMatrixButton()
        {
            return null;
        }

        public virtual com.belrabex.editor.toolbar.ColorChooser getColorChooser()
        {
            return null;
        }

        public virtual com.belrabex.editor.toolbar.UnicodeChooser getUnicodeChooser()
        {
            return null;
        }

        public virtual com.belrabex.editor.toolbar.ComboButton getComboButton()
        {
            return null;
        }

        public virtual com.belrabex.editor.toolbar.Select getSelect()
        {
            return null;
        }

		public void setEnabled(bool enabled) {
			// The toolbar is notified only on an actual change, so repeated calls with the same
			// value do nothing.
			if (this.enabled != enabled) {
				this.enabled = enabled;
				parentToolbar.updateComponent(this);
			}
		}
		
		public void setValue(String value) {
			// An accepted value notifies the toolbar even when it equals the current one.
			if (checkValue(value)) {
				this.value = value;
                this.parentToolbar.updateComponent(this);
			}
		}
	}

	public class ComboButton : com.belrabex.editor.toolbar.Component
	{
		public com.belrabex.std.Array<Image> icons;
		public int selectedIcon;
		
		public ComboButton(com.belrabex.editor.toolbar.ToolbarModel parentToolbar, string tooltip, com.belrabex.std.Array<Image> icons, int selectedIcon)
			:base(parentToolbar, null)
		{
			this.icons = icons;
			this.selectedIcon = selectedIcon;
			this.tooltip = tooltip;
		}

		public override com.belrabex.editor.toolbar.Component copy()
		{
			ComboButton b = new
			com.belrabex.editor.toolbar.ComboButton(parentToolbar, tooltip, icons, selectedIcon);
			b.action = action;
			b.enabled = enabled;
			b.value = value;
			b.visible = visible;
			return b;
		}

		public override com.belrabex.editor.toolbar.ComboButton getComboButton()
		{
            return this;
		}
		
		public void select(int index) {
			// Disabled buttons ignore the selection, and the toolbar is not notified.
			if (enabled) {
				selectedIcon = index;
				parentToolbar.updateComponent(this);
			}
		}
	}
}
