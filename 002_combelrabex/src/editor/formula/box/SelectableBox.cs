/*
 * Base for boxes that own caret positions: subclasses report their local positions, and
 * validatePositions adds them to the children's total.
 */
using System;
using com.belrabex.std;
using com.belrabex.util.geom;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	public class SelectableBox : AbstractBox
	{
		public bool canBeHighlighted;
		public bool highlighted;
		
		public SelectableBox()
		{
			canBeHighlighted = true;
			highlighted = false;
		}
		public override SelectableBox getSelectableBox()
		{
			return this;
		}
		public virtual int getLocalPositions()
		{
			return 0;
		}
		public virtual AbstractSelection getSelection(int x0, int x1, AbstractSelection left, AbstractSelection right)
		{
			return null;
		}
		public virtual bool isEditableLocalPosition(int x, bool selection)
		{
			return false;
		}
		public virtual BoxPosition getBoxPosition(int x)
		{
			// Valid positions run from 0 to getLocalPositions() minus one.
			if (x < 0 || x >= getLocalPositions()) {
				throw new Error("Invalid position");
			}
			return BoxPosition.newBoxPosition0(this, x);
		}
		public virtual int getLocalPositionsBefore(int child)
		{
			return 0;
		}
		public virtual int getLocalPositionFromChild(int child, int inc)
		{
			// With a positive inc, the position just before the one that getLocalPositionsBefore
			// reports is returned.
			if (inc > 0) return getLocalPositionsBefore(child) - 1;
			else  return getLocalPositionsBefore(child);
		}
		public virtual int getChildFromLocalPosition(int x, int inc)
		{
			// find min child
			int child = x;
			// Walks down to a child whose position is not above x, then up to the first one not
			// below it; with no exact match the result is -1. For example, with x=2, three
			// children and the base zero counts, the walk stops at child 3 and returns -1.
			int n = getCount();
			if (child >= n) child = n - 1;
			int current = getLocalPositionFromChild(child, inc);
			while (current > x && child >= 0) {
				child--;
				if (child >= 0) current = getLocalPositionFromChild(child, inc);
			}
			
			// find child
			while (current < x && child < n) {
				child++;
				if (child < n) current = getLocalPositionFromChild(child, inc);
			}
			if (current == x) return child;
			else return -1;
		}
		public virtual Array<Rectangle> getSelectionRectangles(int x0, int x1, bool inverse)
		{
			return null;
		}
		public virtual Point getPointPosition(int x0)
		{
			return null;
		}
		public override void validatePositions()
		{
			// This check is needed because base.validatePositions returns early once the box is
			// valid, so a second call would otherwise add the local positions again.
			if (allPositionsValid) return;
			base.validatePositions();
			allPositions += getLocalPositions();
		}
	}
}
