namespace com.belrabex.editor.toolbar {
	/// <summary>
	/// Button of a matrix action. Its value is the chosen size "rows:columns", which
	/// EditorModel.componentFired passes to the action.
	/// </summary>
	public class MatrixButton : com.belrabex.editor.toolbar.Component {
		public Image icon;

		public MatrixButton(ToolbarModel parentToolbar, com.belrabex.editor.Action action, string tooltip, Image icon) : base(parentToolbar, action) {
			this.tooltip = tooltip;
			this.icon = icon;
		}

		public override com.belrabex.editor.toolbar.Component copy() {
			MatrixButton button = new MatrixButton(parentToolbar, action, tooltip, icon);
			button.enabled = enabled;
			button.value = value;
			button.visible = visible;
			return button;
		}

		public override com.belrabex.editor.toolbar.MatrixButton getMatrixButton() {
			return this;
		}
	}
}
