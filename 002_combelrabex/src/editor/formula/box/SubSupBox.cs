using System;
using com.belrabex.std;
using com.belrabex.common;
using com.belrabex.util.geom;
using com.belrabex.util.xml;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Layout for msub, msup and msubsup. The base (control) is the previous sibling in the parent,
	/// not a child of this box. Child 0 is the sub or sup, and in subsup child 1 is the sup.
	/// </summary>
	public class SubSupBox : AbstractBox
	{
		public static int SUB = 0;
		public static int SUB_SUP = 1;
		public static int SUP = 2;

		public int type;
		
		private AbstractBox control;
		
		public bool alignRight;
		
		
		public string superscriptshift;
		public string subscriptshift;
		private int superMinHeight;
		private int subMinDepth;
		
		
		public SubSupBox()
		{
			alignRight = false;
		}
		
		public override void onCalc(GraphicsContext gc)
		{
			// Layout needs the parent's current state. If the parent is invalid the calculation is
			// deferred and dependsOnParent is set, so the parent will recalculate this box later.
			if (!getParent().isCalcValid) {
				// If the parent is an invalid box it will request a future recalculation
				dependsOnParent = true;
			} else {
				superMinHeight = gc.getDefaultStyles().getSpaceLength("superscript-shift", 0, gc);
				subMinDepth = gc.getDefaultStyles().getSpaceLength("subscript-shift", 0, gc);
				//Using octaves, get its place
				control = getControl();
				ArrayInt baselines = new ArrayInt();
				//Font metric retrieved using the script level font size are widened by the user, this is the space margin to prevent the user from widening too much
				int lateralOvershot = "stix".Equals(gc.getStyle().getFontFamily()) ? gc.getLength(0.05) : 0;
				if (type == SUB || type == SUB_SUP) {
					// Without a control box the padding is counted twice: once as the offset and
					// once as the margin.
					getChild(0).x = lateralOvershot + (control != null ? control.getBoxOffset(gc, alignRight ? BOX_DIMENSION_X_PRESUB : BOX_DIMENSION_X_SUB) : lateralOvershot);
					baselines[0] = computeSubBaseline(gc, getChild(0), control);
				}
			
				if (type == SUP || type == SUB_SUP) {
					int i = type == SUB_SUP ? 1:0;
					getChild(i).x = lateralOvershot + (control != null ? control.getBoxOffset(gc, alignRight ? BOX_DIMENSION_X_PRESUP : BOX_DIMENSION_X_SUP) : lateralOvershot);
					baselines[i] = computeSupBaseline(gc, getChild(i), control);
				}

				// read box locations
				width = 0;
				for (int i=0; i < getCount(); i++) {
					width = WInteger.max(width, getChild(i).width + getChild(i).x);
				}

				// adjust x-pos for alignRight
				if (alignRight) {
					for (int i=0; i < getCount(); i++) {
						getChild(i).x += width - getChild(i).width;
					}
				}
				
				BoxUtils.onCalcHelper(gc, this, baselines);
			}
		}

		public override void trimChildren()
		{
            BoxUtils.ensureTokensBox(this);
		}

		/// <summary>
		/// Returns null for the first child of the parent, so the script is then laid out against
		/// default metrics.
		/// </summary>
		public virtual AbstractBox getControl()
		{
			if (childPos > 0) {
				AbstractBox control = getParent().getChild(childPos - 1);
				return control;
			}
			else return null;
		}

		public override AbstractBox cloneBox()
		{
			SubSupBox b = new SubSupBox();
			b.type = type;
			onCloneBox(b);
			return b;
		}
		
		/// <summary>
		/// Result is the y of the superscript baseline relative to the control baseline, with
		/// negative values meaning up. The clamp keeps the bottom of the superscript at least a
		/// quarter em above the baseline.
		/// </summary>
		public int computeSupBaseline(GraphicsContext gc, AbstractBox b, AbstractBox control)
		{
			// control ceil length
			int superscriptTuck = gc.getLength(0.25);
			int ascent, controlOffset;
			if (control != null) {
				ascent = control.baseline;
				controlOffset = control.getBoxOffset(gc, BOX_DIMENSION_Y_SUP);
			} else {
				ascent = gc.getLength(0.75);
				controlOffset = 0;
			}
			// y-position of the baseline of the superscript
			int baseline = -(ascent - (int)System.Math.Round(b.height * 0.6))  + controlOffset;
			// So that the superscript is not too low (small remains above a quarter of em height)
			int idealPos = (baseline + b.underBaseline());
			idealPos = WInteger.min(idealPos, -superscriptTuck);
			baseline = idealPos - b.underBaseline();
			baseline += gc.getLength(gc.getXHeight() - 0.4);
			if (control != null && !control.isLargeOp(null)) {
				baseline += gc.getLength(gc.getSupOffset());
			}
			// An explicit superscriptshift attribute replaces the default superscript-shift value
			// from the style.
			if (this.superscriptshift != null) baseline -= Styles.sizeToReal(gc, this.superscriptshift, 0);
			  else baseline -= superMinHeight;
		    return baseline;
		}


		public int computeSubBaseline(GraphicsContext gc, AbstractBox b, AbstractBox control)
		{
			int descent;
			// subscriptTuck is a quarter of em height (if supsubStyle), fourth of em height otherwise. It describes how much can descent be tucked under the baseline.
			int subscriptTuck = type == SUB ? gc.getLength(0.4) : gc.getLength(0.3);
			int controlOffset;
			// control depth baseline
			if (control != null) {
				descent = control.underBaseline();
				controlOffset = control.getBoxOffset(gc, SubSupBox.BOX_DIMENSION_Y_SUB);
			} else {
				descent = gc.getLength(0.25);
				controlOffset = 0;
			}
			int baseline = descent + controlOffset;
			int idealPos = baseline - b.baseline;
			// Keeps the top of the subscript no more than subscriptTuck above the baseline.
			idealPos = WInteger.max(-subscriptTuck, idealPos);
			baseline = idealPos + b.baseline; // to really get the offset
			baseline += gc.getLength(gc.getXHeight() - 0.4);
			if (this.subscriptshift != null) baseline += Styles.sizeToReal(gc ,this.subscriptshift, 0);
			  else baseline += subMinDepth;
			return baseline;
		}

		public override void onSerialize(Serializer s)
		{
			// The three beginTagQ calls select the tag name from type when writing. When reading,
			// they set type from whichever tag matches.
			s.beginTagQFirst();
			type = s.beginTagQ(this, "sub", type, SUB);
			type = s.beginTagQ(this, "sup", type, SUP);
			type = s.beginTagQ(this, "subsup", type, SUB_SUP);
			s.beginTagQLast(this);
			superscriptshift = s.exchangeString("superscriptshift", superscriptshift, null);
			subscriptshift = s.exchangeString("subscriptshift", subscriptshift, null);
			s.serializeChildren(this);
			s.endTagQ();
		}
	}
}
