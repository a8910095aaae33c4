namespace com.belrabex.editor.toolbar {
	/// <summary>The button is the basic component of a toolbar.</summary>
	public class Button : com.belrabex.editor.toolbar.Component {
		/// <summary>Button icon in LTR state or always.</summary>
		public Image icon;

		/// <summary>Button icon in LTR state</summary>
		public Image iconLTR;

		/// <summary>Button icon in RTL state</summary>
		public Image iconRTL;

		/// <summary>If it is true, the button can change its state from normal to toggled and vice versa.</summary>
		public bool toggleable;

		/// <summary>If it is true, the button is on toggled state.</summary>
		public bool toggled;
		
		public Button(ToolbarModel parentToolbar, string tooltip, Image icon):base(parentToolbar, null) {
			this.icon = icon;
			this.iconLTR = icon;
			this.iconRTL = null;
			this.toggleable = false;
			this.toggled = false;
			this.tooltip = tooltip;
		}
		
		/// <summary>This method is called when a button is clicked.</summary>
		public virtual void click() {
			// Clicks on disabled buttons are dropped without notifying the toolbar.
			if (this.enabled) {
				parentToolbar.fireComponent(this);
			}
		}
		
		public override com.belrabex.editor.toolbar.Component copy() {
			// The constructor sets icon to iconLTR, so a copy shows its LTR icon until
			// setDirection is called again.
			com.belrabex.editor.toolbar.Button button = new com.belrabex.editor.toolbar.Button(parentToolbar, tooltip, iconLTR);
			button.iconLTR = iconLTR;
			button.iconRTL = iconRTL;
			button.action = action;
			button.enabled = enabled;
			button.value = value;
			button.visible = visible;
			button.toggleable = toggleable;
			button.toggled = toggled;
			return button;
		}

		public override com.belrabex.editor.toolbar.Button getButton() {
			return this;
		}
		
		/// <summary>Sets the state of a toggle button.</summary>
		public void setToggled(bool toggled) {
			// Calls on non-toggleable buttons are ignored, and setting the same state fires no
			// update.
			if (this.toggleable && this.toggled != toggled) {
				this.toggled = toggled;
				parentToolbar.updateComponent(this);
			}			
		}
		
		public void setDirection(bool ltr) {
			Image oldIcon = this.icon;
			// Falls back to the LTR icon when no RTL icon is set, so a button with a single icon
			// never changes.
			if (ltr || this.iconRTL == null) {
				this.icon = this.iconLTR;
			} else {
				this.icon = this.iconRTL;
			}
			// Compares references so the toolbar is redrawn only when the icon object actually
			// changes.
			if (oldIcon != this.icon) {
				this.parentToolbar.updateComponent(this);
			}
		}
	}
}
