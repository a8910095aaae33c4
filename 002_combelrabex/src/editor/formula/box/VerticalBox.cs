/*
 * Declares a box type that adds nothing to AbstractBox.
 */
namespace com.belrabex.editor.formula.box {
	public class VerticalBox : AbstractBox {
	}
}
