/*
 * Implements the maction element: the box either wraps a child box and takes its size, or, when it
 * has no children but has an argument name, draws that name as text. The text argument gives the
 * box one caret position and makes it selectable as a whole. Without it the box offers no
 * positions and getSelectableBox returns null.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.geom;
using com.belrabex.util.xml;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	public class ActionBox : SelectableBox
	{
		public static String ACTIONTYPE_ARGUMENT = "argument";
        public static String ACTIONTYPE_TEXTBOX = "textbox";
		
		public string actiontype;
		
		public bool wrsapplyoninsert;
		
		public int selection;
		
		public string argumentName;
		
		public ActionBox()
		{
			selection = 0;
			wrsapplyoninsert = true;
		}
		
		public override void onCalc(GraphicsContext gc)
		{
			// With a child, the box matches the child's size and puts it at the origin; with
			// neither a child nor a text argument, the previous dimensions stay.
			if (getCount() > 0) {
				AbstractBox child = getChild(0);
				height = child.height;
				width = child.width;
				baseline = child.baseline;
				child.x = 0;
				child.y = 0;
			}
			else if ( isTextArgument() ) {
				width = gc.getWidth( argumentName );
				height = gc.getHeight( argumentName );
				baseline = gc.getBaseline( argumentName );
			}
		}
		public override void onPaint(GraphicsContext gc)
		{
            onPaintWithMode(gc, FormulaModel.VISUALIZATION_MODE);
		}

        public override void onPaintWithMode(GraphicsContext gc, int mode)
        { 
            if (isTextArgument()) {
                // Only the argument text is drawn here, at the baseline computed in onCalc.
                gc.drawText2(0, argumentName, 0, 0, baseline);
            } 
        }

		public override void onSerialize(Serializer s)
		{
            // Serializes Action Box
			s.beginTag(this, "maction");            
			actiontype = s.exchangeString("actiontype", actiontype, null);
            this.wrsapplyoninsert = s.exchangeBoolean("wrs:applyoninsert", wrsapplyoninsert, true);

			if (ActionBox.ACTIONTYPE_ARGUMENT.Equals(actiontype)) {
				// The mtext element is written only when an argument name exists. On reading it is
				// picked up only when beginQTag reports it, so it is optional in both directions.
				if ((s.mode == Serializer.WRITE_MODE || s.mode == Serializer.INIT_WRITE_MODE || s.mode == Serializer.GET_NTH_BOX) && isTextArgument()) {
					s.beginTag(this, "mtext");
					argumentName = s.exchangeText(argumentName, null);
					s.endTag("mtext");
				}
				else if ((s.mode == Serializer.READ_MODE || s.mode == Serializer.INIT_READ_MODE) && s.beginQTag(this, "mtext")) {
					argumentName = s.exchangeText(argumentName, null);
					s.endTag("mtext");
				}
			}	

			s.serializeChildren(this);

			s.endTag("maction");
		}
		
		public override int getLocalPositions()
		{
			return isTextArgument() ? 1 : 0;
		}
		
		public override AbstractBox cloneBox()
		{
			ActionBox b = new ActionBox();
			onCloneBox(b);
			return b;
		}
		
		public override AbstractSelection getSelection(int x0, int x1, 
			AbstractSelection left, AbstractSelection right)
		{
			return TokensSelection.newTokensSelection0(this, x0, x1, left, right);
		}
		
		public override bool isEditableLocalPosition(int x, bool selection)
		{
			// Without POSITIONABLE_FLAG in the computed styles nothing is editable; with it, caret
			// positions are allowed but selections are not.
			if (!actualStyles.isFlag(BoxStyle.POSITIONABLE_FLAG)) {
				return false;
			} else return !selection;
		}
		
		public override Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse)
		{
			Array<Rectangle> a = new Array<Rectangle>();
			a.push(Rectangle.newRectangle0(0, 0, width, height));
			return a;
		}
		
		public override SelectableBox getSelectableBox()
		{
			return isTextArgument() ? this : null;
		}

		public bool isTextArgument()
		{
			return argumentName != null;
		}
	}
}
