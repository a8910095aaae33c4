/*
 * Implements the merror element, a box sized like its first child and painted over a solid
 * error-coloured background.
 */
using com.belrabex.util.xml;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	public class ErrorBox : AbstractBox
	{
		private static readonly int ERROR_COLOR = 0xFFCCCC;

		public override void onPaint(GraphicsContext gc)
		{
			gc.setColor(ERROR_COLOR);
			gc.fillRect(0, 0, width, height);
            base.onPaint(gc);
		}

		public override void onCalc(GraphicsContext gc)
		{
			// Takes the first child's size but leaves the child's coordinates as they are.
			AbstractBox child = getChild(0);
			width = child.width;
			height = child.height;
			baseline = child.baseline;
		}

		public override void onSerialize(Serializer s)
		{
			s.beginTag(this, "merror");
			s.serializeChildren(this);
			s.endTag("merror");
		}
		
		public override void trimChildren()
		{
            // Runs from updatePositions after the children change.
            BoxUtils.ensureTokensBox(this);
		}

        public override AbstractBox cloneBox()
        {
            ErrorBox b = new ErrorBox();
            this.onCloneBox(b);
            return b;
        }
	}
}
