/*
 * Represents a MathML mspace element. onSerialize exchanges its width, height, depth and linebreak
 * attribute strings with the serializer, and onCalc converts them through Styles.sizeToReal into
 * the box's width, baseline and height.
 */
namespace com.belrabex.editor.formula.box {
	public class SpaceBox : com.belrabex.editor.formula.box.AbstractBox {
		private string widthatt;
		
		private string heightatt;
		
		private string depthatt;
		
		private string linebreak;
		
		public SpaceBox():base() {
		}
		
		
		
		public override void  onSerialize(com.belrabex.editor.formula.Serializer s) {
			s.beginTag(this, "mspace");
			widthatt = s.exchangeString("width", widthatt, "0em");
			heightatt = s.exchangeString("height", heightatt, "0ex");
			depthatt = s.exchangeString("depth", depthatt, "0ex");
			linebreak = s.exchangeString("linebreak", linebreak, com.belrabex.editor.formula.Styles.AUTO);
			s.endTag("mspace");
		}
		
		
		public override void  onCalc(com.belrabex.editor.GraphicsContext gc) {
			width = com.belrabex.editor.formula.Styles.sizeToReal(gc, widthatt, 0);
			baseline = com.belrabex.editor.formula.Styles.sizeToReal(gc, heightatt, 0);
			// Height covers the part above the baseline plus the depth below it, so a height of
			// "10px" and a depth of "4px" at zoom 1 give baseline 10 and height 14.
			height = baseline + com.belrabex.editor.formula.Styles.sizeToReal(gc, depthatt, 0);
		}
		
		public override com.belrabex.editor.formula.box.AbstractBox cloneBox() {
			com.belrabex.editor.formula.box.SpaceBox b = new com.belrabex.editor.formula.box.SpaceBox();
			onCloneBox(b);
			return b;
		}
	}
}
