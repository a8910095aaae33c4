using System;
using com.belrabex.std;
using com.belrabex.util.xml;
using com.belrabex.util.geom;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Node of the layout tree. A box owns its children, which it keeps in order, and it holds its
	/// own geometry (x, y, width, height, baseline) relative to its parent. The valid flags cache
	/// work and are cleared upward through the parent chain.
	/// </summary>
	public class AbstractBox
	{

		private Array<AbstractBox> children;

		public int x;
		public int y;
		public int width;
		public int height;
		public int baseline;
		
		public AbstractBox parent;
		
		public int childPos;
		
		public bool noTrim; // if it is true, avoid trimming children
		
		public BoxStyle styles;
		public BoxStyle actualStyles;
		
		public bool allPositionsValid;
		public int allPositions;
		public bool isCalcValid;
		public bool isStylesValid;
		public bool isStylesChanged;
		public bool dependsOnParent;

		public static readonly int WIDTH = 0;
		public static readonly int HEIGHT = 1;
		/// <summary>
		/// There is no constant with the value 2. getChildMaxDimension treats any dimension other
		/// than WIDTH or HEIGHT as the baseline.
		/// </summary>
		public static readonly int BASELINE = 3;
		
		// MSHD constants
		public static readonly int BOX_DIMENSION_X_SUP = 0;
		public static readonly int BOX_DIMENSION_Y_SUP = 1;
		public static readonly int BOX_DIMENSION_X_SUB = 2;
		public static readonly int BOX_DIMENSION_Y_SUB = 3;
		public static readonly int BOX_DIMENSION_X_UNDER = 4;
		public static readonly int BOX_DIMENSION_Y_UNDER = 5;
		public static readonly int BOX_DIMENSION_X_OVER = 6;
		public static readonly int BOX_DIMENSION_Y_OVER = 7;
		public static readonly int BOX_DIMENSION_X_PRESUP = 8;
		public static readonly int BOX_DIMENSION_X_PRESUB = 9;

		public AbstractBox()
		{
			children = new Array<AbstractBox>();
			styles = new BoxStyle();
			x = y = 0;
			noTrim = false;
			
			
			allPositionsValid = false;
			isCalcValid = false;
			isStylesChanged = true;
			dependsOnParent = false;
		}
		public virtual void onCalc(GraphicsContext gc) 
		{

		}

		public virtual void onCalcWithMode(GraphicsContext gc, int mode)
		{
			onCalc(gc);
		}

		public virtual void onStyle() { } // By default do nothing

		public virtual void onPaint(GraphicsContext gc) 
		{

		}

		public virtual void onPaintWithMode(GraphicsContext gc, int mode)
		{
			onPaint(gc);
		}
		
		/// <summary>
		/// The inserted box gets its parent and childPos only in updatePositions, so it is not
		/// linked to this box until that call runs.
		/// </summary>
		public virtual void insertBox(int i, AbstractBox b)
		{
			b.isStylesChanged = true;
			children.insert(i, b);
			updatePositions();
		}

		/// <summary>
		/// Removed boxes are detached (parent null, childPos 0) before the indexes of the remaining
		/// children are renumbered.
		/// </summary>
		public Array<AbstractBox> delete(int i, int len)
		{
			Array<AbstractBox> a = children.splice(i, len);
			Iterator<AbstractBox> it = a.iterator();
			while (it.hasNext()) {
				AbstractBox b = it.next();
				b.childPos = 0;
				b.parent = null;
			}
			updatePositions();
			return a;
		}

		/// <summary>
		/// The new box is attached at once. updatePositions then renumbers every child and trims
		/// the children.
		/// </summary>
		public virtual AbstractBox replace(int i, AbstractBox newBox) {
			newBox.isStylesChanged = true;
			AbstractBox oldBox = getChild(i);
			children.splice(i, 1);
			children.insert(i, newBox);
			newBox.childPos = i;
			newBox.parent = this;
			oldBox.childPos = 0;
			oldBox.parent = null;
			updatePositions();
			return oldBox;
		}
		
		public virtual void appendBox(AbstractBox b)
		{
			insertBox(getCount(), b);
		}
		
		/// <summary>
		/// noTrim is set while trimChildren runs, so that an insert made by the trim does not trim
		/// again. A box that has noTrim set permanently is never trimmed.
		/// </summary>
		public void updatePositions()
		{
			for (int i = 0; i < children.Length; i++)
			{
				children[i].childPos = i;
				children[i].parent = this;
			}
			if (!noTrim)
			{
				noTrim = true;
				trimChildren();
				noTrim = false;
			}
			// This runs last because trimming can change the children, and all cached state
			// depends on them.
			invalidate();
		}
		
		public virtual int getCount()
		{
			return children.Length;
		}
		
		public virtual AbstractBox getChild(int i) 
		{
			return children[i];
		}

        public virtual int underBaseline()
        {
            return height - baseline;
        }
        
		public virtual AbstractBox getParent()
		{
			return parent;
		}

		public virtual void onSerialize(Serializer s)
		{
			s.serializeChildren(this);
		}

		public virtual void notifyChange()
		{

		}

		public virtual void trimChildren()
		{

		}

		/// <summary>
		/// Children are deep-cloned through cloneBox and appended one by one, so each clone is
		/// re-parented to b. The parent copied here is the source's parent, but b is not added to
		/// that parent's child list.
		/// </summary>
		public virtual void onCloneBox(AbstractBox b)
		{
			b.x = x;
			b.y = y;
			b.width = width;
			b.height = height;
			b.baseline = baseline;
			b.childPos = childPos;
			b.parent = parent;
			BoxUtils.copyAttributes(this, b);
			BoxUtils.copyStyles(this, b);


			int i, n = getCount();
			for (i = 0; i < n; i++) b.appendBox(getChild(i).cloneBox());
		}
		/// <summary>
		/// The base class returns null. Every concrete box has to override this, or onCloneBox will
		/// fail on its children.
		/// </summary>
		public virtual AbstractBox cloneBox()
		{
			return null;
		}
		
		public virtual int getDepth()
		{
			int d = 0;
			AbstractBox b = getParent();
			while (b != null)
			{
				d++;
				b = b.getParent();
			}
			return d;
		}

		/// <summary>
		/// allPositions is the sum over the whole subtree. The result is cached until
		/// invalidateAllPositions clears the flag on this box or on one of its descendants.
		/// </summary>
		public virtual void validatePositions()
		{
			if (allPositionsValid) return;
			allPositions = 0;
			for (int i = 0; i < getCount(); i++)
			{
				AbstractBox b = getChild(i);
				b.validatePositions();
				allPositions += b.allPositions;
			}
			allPositionsValid = true;
		}
		
		public virtual void invalidate()
		{
			invalidateAllPositions();
			invalidateCalc();
			invalidateStyles();
			isStylesChanged = true; // Calc and style are invalid so they should be recalculated on the next onCalc or onStyle method call
		}
		
		/// <summary>
		/// Stops at the first box that is already invalid. Its ancestors are then assumed to be
		/// invalid already, so each call walks up only as far as it needs to.
		/// </summary>
		public virtual void invalidateAllPositions()
		{
			if (!allPositionsValid) return;
			allPositionsValid = false;
			if (getParent() != null) getParent().invalidateAllPositions();
		}

		public virtual void invalidateCalc()
		{
			if (!isCalcValid) return;
			isCalcValid = false;
			if (getParent() != null) getParent().invalidateCalc();
		}
		
		public virtual void invalidateStyles()
		{
			if (!isStylesValid) return;
            isStylesValid = false;
			if (getParent() != null) getParent().invalidateStyles();
		}
		
		// Adds a style to the local style. If the rec flag is true, the style is applied recursively.
		// If the style has the IGNORE_PROPORTIONAL_SIZE_FLAG flag then the style is applied recursively
		// but the flag is removed when applied to the children.
		public virtual void setStyles(BoxStyleInterface a, bool force, bool rec)
		{
			// OR force and the style from the attribute (force overrides the style)
			if (force) {
				// The second argument of join wins, so with force a overrides the existing styles;
				// without it the existing styles are kept and only the gaps are filled from a.
				styles = BoxStyle.join(styles, a);
			} else {
				styles = BoxStyle.join(a, styles);	
			}
			if (rec) {
				// The flag IGNORE_PROPORTIONAL_SIZE_FLAG disables components within the element from scaling proportionally
				// In transitive terms the flag has to be applied to the children but the children do not need this flag
				// to non propagate the style, thus the flag should be removed from the children
				BoxStyle propagate = BoxStyle.newBoxStyle(a);
				propagate.removeFromFlag(BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG);
				for (int i = 0; i < getCount(); i++) {
					getChild(i).setStyles(propagate, force, rec);
				}
			}
			notifyStylesChanged();
		}

		////## Notifies a style change: style & calc become invalid & call the onChangeStyle method
		public void notifyStylesChanged() {
			isStylesChanged = true;
			invalidateStyles();
			invalidateCalc();
		}
		
		public virtual AbstractBox getChildMaxDimensionBox(int dimension, int position) {
			return getChild(position);
		}
		
		// Using the MSHD values, returns the size of the different dimensions of the element (width, height, baseline)
		// The different dimensions to be considered are set by the position (BOX_DIMENSION_X_SUP, BOX_DIMENSION_Y_SUP, BOX_DIMENSION_X_SUB, BOX_DIMENSION_Y_SUB, BOX_DIMENSION_X_UNDER, BOX_DIMENSION_Y_UNDER, BOX_DIMENSION_X_OVER, BOX_DIMENSION_Y_OVER)
		public virtual int getChildMaxDimension(int dimension, int position, GraphicsContext gc) {
			AbstractBox box = getChildMaxDimensionBox(dimension, position);
			if (dimension == WIDTH) return box.width;
			else if (dimension == HEIGHT) return box.height;
			else return box.baseline;
		}
		
		public virtual bool isAccentPosition(int childPos) {
			return false;
		}
		public virtual SelectableBox getSelectableBox() {
			return null;
		}

		public virtual bool isMovableLimits(DefaultStylesProvider dsp) {
			return false;
		} 

		public virtual int getBoxOffset(GraphicsContext gc, int boxDimension) {
			return 0;
		} 

		public virtual bool isTokensBox() {
			return false;
		} 
		public virtual bool isTopBox() {
			return false;
		} 
		public virtual bool isTextBox() {
			return false;
		} 
		public virtual bool isPaddedBox() {
			return false;
		} 
		
		public virtual bool isLargeOp(DefaultStylesProvider dsp) {
			return false;
		} 
		
		public virtual bool isUnderOver() {
			return false;
		} 

		/// <summary>
		/// Marks every box from child up to, but not including, parent. parent must be an ancestor
		/// of child. Otherwise the loop reaches null and fails.
		/// </summary>
		public void markDependency(AbstractBox child, AbstractBox parent)
		{
			while (child != parent) {
				child.dependsOnParent = true;
				child = child.getParent();
			}
		}

	}
}
