/*
 * A toolbar component whose value is a colour string. chooseColor stores the colour and then
 * notifies the parent toolbar through fireComponent. checkValue accepts any string, and copy
 * carries over the enabled and visible flags.
 */
namespace com.belrabex.editor.toolbar {

	public class ColorChooser : Component {

		public ColorChooser(ToolbarModel parentToolbar, Action action, string tooltip, string chosenColor) : base(parentToolbar, action) {
			value = chosenColor;
			this.tooltip = tooltip;
		}

		public override bool checkValue(string value) {
			return true;
		}

		public override Component copy() {
			ColorChooser chooser = new ColorChooser(parentToolbar, action, tooltip, value);
			chooser.enabled = enabled;
			chooser.visible = visible;
			return chooser;
		}

		public void chooseColor(string color) {
			setValue(color);
			parentToolbar.fireComponent(this);
		}

		public override ColorChooser getColorChooser() {
			return this;
		}
	}
}
