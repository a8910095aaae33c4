/*
 * Implements the semantics element as a transparent wrapper that takes the size of its first child
 * and places it at the origin.
 */
using com.belrabex.std;
using com.belrabex.util.geom;
using com.belrabex.util.xml;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	public class SemanticsBox : AbstractBox
	{
		public SemanticsBox()
		{
		}
		public override void onSerialize(Serializer s)
		{
			s.beginTag(this, "semantics");
			s.serializeChildren(this);
			s.endTag("semantics");
		}
		
		public override void onCalc(GraphicsContext gc)
		{
			// Only the first child is measured; any further children do not affect the size.
			AbstractBox child = getChild(0);
			width = child.width;
			height = child.height;
			baseline = child.baseline;
			child.x = 0;
			child.y = 0;
		}
		
		public override AbstractBox cloneBox()
		{
			SemanticsBox b = new SemanticsBox();
			onCloneBox(b);
			return b;
		}
	}
}
