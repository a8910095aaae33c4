/*
 * Layout, caret-position, selection, serialization and drawing helpers for a tree of formula
 * boxes, all static and working directly on the fields of the boxes passed in. The layout helpers
 * derive a parent's baseline, height, width and child x/y from the children's metrics and
 * per-child offsets. The position helpers map between a global position index, BoxPosition
 * objects, selections and points: findBoxPosition resolves an index, select0 turns indices into
 * caret selections and joinSelections merges two of them at their nearest selectable common
 * ancestor. Attribute helpers drive a Serializer in different modes, and the drawing helpers inset
 * rectangles by the current line width before drawing.
 */
using System;
using com.belrabex.util.graphics;
using com.belrabex.util.type;
using com.belrabex.common;
using com.belrabex.util.xml;
using com.belrabex.system;
using com.belrabex.std;
using com.belrabex.editor.formula.box.layout;

namespace com.belrabex.editor.formula.box
{
	/*
	* Common operations on boxes
	*/
	public class BoxUtils
	{
		/*
		 * This function computes the height, baseline and child positions of a box B'.
		 * The typical usage is something like this:
		 * 
		 * 	public void onCalc(GraphicsContext gc,AbstractBox b)
		 * 	{
		 * 	   /..do something.../
		 * 	   int[] bs=new int[b.getCount()];
		 * 	   for(int i=0;i<b.getCount();i++) bs[i]=b.getChild(i).baseline+2; // margin top=2
		 * 	   BoxUtils.onCalcHelper(gc,this,bs);
		 * 	}
		 * 
		 * The output of the function is the height, the baseline and the y-location
		 * of each child in B'.
		 */
		public static void onCalcHelper(GraphicsContext gc, AbstractBox b, ArrayInt bs)
		{
			// bs[i] is how far child i's baseline sits below a shared reference line. Example:
			// child0 baseline 10, bs 2, underBaseline 4; child1 baseline 6, bs 0, underBaseline 3.
			// Then baseline = max(8, 6) = 8, max_under = max(6, 3) = 6 and height = 14. Child0
			// gets y 0 and child1 gets y 2. The loops index children by bs, so bs must not be
			// longer than the child count.
			int max_under = 0;
			// Starting at 0 keeps the baseline from going negative when every bs[i] exceeds its
			// child's baseline.
			b.baseline = 0;
			for (int i = 0; i < bs.Length; i++)
			{
				b.baseline = IntegerTools.max(b.getChild(i).baseline - bs[i], b.baseline);
				max_under = IntegerTools.max(bs[i] + b.getChild(i).underBaseline(), max_under);
			}

			b.height = b.baseline + max_under;
			for (int i = 0; i < bs.Length; i++)
			{
				// The y values can only be set once the final baseline is known, which is why this
				// is a second pass.
				b.getChild(i).y = (b.baseline - (b.getChild(i).baseline - bs[i]));
			}
		}

		/// <summary>
		/// Lays out children i0..j-1 as one row whose top is at y. It writes no height or baseline
		/// into b and returns them through m, which needs at least two slots: m[0] is the height
		/// and m[1] is the baseline. bs has the same meaning as in onCalcHelper.
		/// </summary>
		public static void onCalcHelper2(GraphicsContext gc, AbstractBox b, int [] bs, int i0, int j, int y, int [] m) {
			int baseline;
			int underBaseline;
			if (j == i0) {
				// this is the case of an 'empty' run
				// we should reserve the baseline and the underbaseline of
				// an 'x'
				baseline = gc.getBaseline("x");

				// this will compute: gc.getHeight("x") - gc.getBaseline("x")
				// we do this computation to avoid two computations of the baseline
				// in the glyph box
				underBaseline = gc.getHeight("x") - baseline;
			} else {
				// A non-empty run starts from 0 so that only its children decide the metrics.
				baseline = 0;
				underBaseline=0;
			}
			int i;
			
			// Inside a StackBox, space text boxes are left out of the row metrics and are later
			// stretched to fit the row.
			bool b_parent_is_stackbox = b.parent is StackBox;
			bool whole_space_line = true;
			for (i = i0; i < j; i++)
			{
				AbstractBox box = b.getChild(i);
				// A child counts unless the parent is a StackBox and the child is a space text
				// box. Only a counted child clears whole_space_line.
				if (!b_parent_is_stackbox || !box.isTextBox() || !((TextBox)box).isSpace()) {
					whole_space_line = false;
					baseline = IntegerTools.max(b.getChild(i).baseline - bs[i], baseline);
					underBaseline = IntegerTools.max(bs[i] + b.getChild(i).underBaseline(), underBaseline);
				}
			}

			if (b_parent_is_stackbox) {
				// If every child was a space, or the run is empty, the row takes the metrics of an
				// "x".
				if (whole_space_line) {
					baseline = gc.getBaseline("x");
					underBaseline = gc.getHeight("x") - baseline;
				} else {
					// CORRECT FIX BASELINE POSITION.
					for (i = i0; i < j; i++)
					{
						AbstractBox box = b.getChild(i);
						if (box.isTextBox() && ((TextBox)box).isSpace()) {
							// Each space in a mixed row is given the row's baseline and height, so
							// it spans the row the other children set.
							box.baseline = baseline;
							box.height = baseline + underBaseline;
						}
					}
				}
			}

			int height = baseline + underBaseline;
			
			for (i = i0; i < j; i++)
			{
				// The offset y places the row inside b. Children outside i0..j-1 are not moved.
				b.getChild(i).y = (y+baseline - (b.getChild(i).baseline - bs[i]));
			}

			m[0] = height; m[1] = baseline;
		}

		/// <summary>
		/// Stacks the children top to bottom with margin added after each one, including the last.
		/// It aligns each child horizontally and then picks b's baseline. When pbaseline is 0 or
		/// more it must be a valid child index.
		/// </summary>
		public static void onVerticalAlignHelper(GraphicsContext gc, AbstractBox b, String [] align, int pbaseline, int margin) {
			b.height = 0; b.width = 0;
			int i;
			for(i=0;i<b.getCount();i++) {
				AbstractBox box=b.getChild(i);
				// Each child's y is the running height before that child is added, so children
				// touch except for the margin.
				box.x=0; box.y=b.height; b.height+=box.height+margin;				
				b.width = IntegerTools.max(b.width, box.width);
			}
			String a;
			for(i=0;i<b.getCount();i++) {
				AbstractBox box=b.getChild(i);
				// With no align array every child is left-aligned. When there are more children
				// than entries, the last entry is reused. For example, with two entries and four
				// children, children 2 and 3 use align[1].
				if (align == null || align.Length == 0) {
					a = Styles.LEFT;
				} else if (i < align.Length) {
					a = align[i];
				} else {
					a = align[align.Length - 1];
				
				}

				// The RIGHT and CENTER checks are two separate statements. Any value other than
				// those two leaves x at 0. CENTER uses integer division, so a gap of 5 gives x =
				// 2.
				if (!a.Equals(Styles.LEFT)) {
					if (a.Equals(Styles.RIGHT))
						box.x= b.width-box.width;
						if (a.Equals(Styles.CENTER))
						box.x=(b.width-box.width)/2;
				}
			}
			int ppbaseline = pbaseline;
			// A negative pbaseline means there is no chosen child. A single child gives its own
			// baseline; otherwise the baseline is half the height plus the context's middle value.
			if (ppbaseline < 0) {
				if (b.getCount() == 1) b.baseline = b.getChild(0).y + b.getChild(0).baseline;
				else b.baseline=b.height/2+gc.getMiddle();
			} else b.baseline=b.getChild(ppbaseline).y+b.getChild(ppbaseline).baseline;
		}

		/*
		 * This function adds a top margin to the child 0<=i<b.getCount(), this is,
		 * it increments its boxPosition.y, and also increments positions of the following childs
		 * to be still contiguous with the modified to.
		 * 
		 * The point is that the object b (baseline, height) are also recomputed.
		 */
		public static void addTopMarginToChild(AbstractBox b, int i, int m)
		{
			// extra is how far child i's baseline plus m rises above b's baseline, and never less
			// than 0. Example: child baseline 8, m 3, b.baseline 10 gives extra 1. If the child's
			// baseline plus m is at or below b's baseline, nothing changes.
			int extra = IntegerTools.max(b.getChild(i).baseline + m - b.baseline, 0);
			addTopMargin(b,extra);
		}

		/// <summary>
		/// Moves every child down by extra and grows baseline and height by the same amount, so the
		/// children keep their place relative to the baseline.
		/// </summary>
		public static void addTopMargin(AbstractBox b, int extra) {
			for (int j = 0; j < b.getCount(); j++)
				b.getChild(j).y = b.getChild(j).y + extra;
			b.baseline = b.baseline + extra;
			b.height = b.height + extra;
		}

		public static int maxWidthChildren(AbstractBox b)
		{
			// This starting value is what the method returns when b has no children.
			int width=-1073741824;
			for(int i=0;i<b.getCount();i++) width=IntegerTools.max(b.getChild(i).width,width);
			return width;
		}

		public static void horizontalCenter(AbstractBox b, int margin)
		{
			int width=maxWidthChildren(b);
			for(int i=0;i<b.getCount();i++)
			{
			    // Math.Round rounds halves to even. A gap of 3 gives 2 (1.5 rounds to 2), and a
			    // gap of 5 also gives 2 (2.5 rounds to 2).
			    b.getChild(i).x=((int)Math.Round((width - b.getChild(i).width) / 2.0)) + margin;
			}
			b.width = width + 2 * margin;
		}
		
		public static void horizontalLeft(AbstractBox b, int margin)
		{
			int width=maxWidthChildren(b);
			for(int i=0;i<b.getCount();i++)
			{
			    // Children are placed at x 0. The margin only widens b.
			    b.getChild(i).x=0;
			}
			b.width = width + 2 * margin;
		}

		/*
		 * This function computes the number of positions below the box 'b'.
		 * 
		 * The positions of the box are validated first, so this function also
		 * sets {@link AbstractBox#allPositions}.
		 */

		public static int getAllPositions(AbstractBox b)
		{
			b.validatePositions();
			return b.allPositions;
		}
		
		 /// <summary>
		 /// Returns the global index of b's first position, counted from the root. At each level it
		 /// adds the positions of the siblings before b and the parent's own local positions before
		 /// b's slot, then recurses into the parent. The root gives 0.
		 /// </summary>
		 public static int getPositionToTop(AbstractBox b)
		{
			AbstractBox p = b.getParent();
			if (p == null) return 0;
			int pos=0;
			
			for (int i = 0; i < b.childPos; i++)
			{
				pos += getAllPositions(p.getChild(i));
			}

			SelectableBox sp = p.getSelectableBox();
			if (sp != null)
				pos += sp.getLocalPositionsBefore(b.childPos);

			return pos + getPositionToTop(p);
		}
		
		 /*
		  * If [p] is the selectable ancestor of [b], then this function return
		  * the position in [p] at the left of [b] (if [left] == true) or at the
		  * right of [b] (if [left] == false).
		  * 
		  * The method returns -1 if [p] is not a selectable ancestor of
		  * [b].
		  */
		 private static int getPosition(SelectableBox p, AbstractBox b, Boolean left)
		 {
		     // Climbs from b toward the root. When the next parent is p, b is the child of p on
		     // the path, and its childPos picks the slot. Example: that child is at childPos 2;
		     // left gives getLocalPositionsBefore(2) - 1 and right gives
		     // getLocalPositionsBefore(3) - 1.
		     for (AbstractBox i = b.getParent(); i != null; i=i.getParent()) {
		         if (i == p) {
		             // This is this case:
		             //
		             //          p     (position)
		             //        /   \
		             //      / \	  (position)     
		             //        B     (position)
		             //        |
		             //        b     (position passed as parameter)
		             //        .
		             //        .
		             //        .
				return p.getLocalPositionsBefore(b.childPos + (left ? 0 : 1)) - 1;
			}
	         b = i;
	     }      
	
	     // [p] is not actually an ancestor of [b]
	     return -1;
	 }


		/*
		 * Given two boxes "p" and "c", where "c" is supposed to be a
		 * descendant of "p", this method computes the coordinates of "c"
		 * relative to "p".
		 * 
		 * The result is returned as a Point structure.  
		 */

		public static Point getBoxPoint(AbstractBox p, AbstractBox c)
		{
			int px=0, py=0;
			// Adds the x and y of c and of each ancestor below p. If c is p the result is (0,0).
			// If p is not an ancestor, c becomes null and reading c.x throws.
			for (; c != p ; c = c.getParent())
			{
				px += c.x;
				py += c.y;
			}
			return Point.newPoint0(px, py); 
		}		


		public static AbstractSelection select(AbstractBox b, int begin, int length)
		{
			return select0(b, begin, length, false);
		}
		
		 public static AbstractSelection select0(AbstractBox b, int begin, int length, Boolean backwards)
		{
		// A zero length is a caret at begin. Any other length resolves both ends as carets and
		// merges them with joinSelections.
		if (length == 0) {
			BoxPosition pos = findBoxPosition(b, begin);
			AbstractSelection sel=pos.getSelection();
				sel.backwards = backwards;
			return sel;
		} else {
			AbstractSelection bs = select0(b, begin, 0,backwards);
			AbstractSelection es = select0(b, begin + length, 0,backwards);
				AbstractSelection sel=joinSelections(bs,es);
				sel.backwards = backwards;
			return sel;
		}
		}		

		public static AbstractSelection joinSelections(AbstractSelection as0, AbstractSelection as1)
		{
		 // The merged selection lives in the nearest common ancestor that has a selectable box. If
		 // there is none, the result is null.
		 AbstractBox p = commonAncestor(as0.getBox(),as1.getBox());
		 
		 while (p != null && p.getSelectableBox() == null) p = p.getParent();

		if (p == null) return null;

		SelectableBox sb = (SelectableBox) p;

		// A box without the positionable flag cannot hold a partial range, so the whole box is
		// selected.
		if (!p.actualStyles.isFlag(BoxStyle.POSITIONABLE_FLAG)) {
			return sb.getSelection(0, sb.getLocalPositions() - 1, null,null);
		}

		//at this point, 'p' is a selectable box
		int i0,i1; 
		AbstractSelection left_i0=null,right_i1=null;

		// Start index: if as0 is already in p, its x0 is used. If as0's box is a direct child of p
		// that fills to its right, the slot after that child is used and as0 is kept as the left
		// sub-selection. Otherwise the slot before as0's branch is used.
		if (as0.getBox() == p) {
			i0 = as0.x0;
		}
		else if (as0.getBox().getParent()==p && as0.fillToRight()) {
			i0 = getPosition(sb, as0.getBox(), false); left_i0=as0;
		}
		else i0 = getPosition(sb, as0.getBox(), true);

		// This mirrors the start: a direct child that fills to its left gives the slot before it
		// and becomes the right sub-selection. Otherwise the slot after as1's branch is used.
		if (as1.getBox() == p) {
			i1 = as1.x0;
		}
		else if (as1.getBox().getParent()==p && as1.fillToLeft()) {
			i1 = getPosition(sb, as1.getBox(), true); right_i1=as1;
		}
		else i1 = getPosition(sb, as1.getBox(), false);

		AbstractSelection s = sb.getSelection(i0, i1, left_i0, right_i1);

		// When the range covers exactly one slot, an endpoint box directly under p is deselected
		// inside. This applies when the end box starts at its first position (x0 == 0) or the
		// start box ends at its last (x0 == count), and only if that box has more than one local
		// position.
		if (i1-i0==1) {
			AbstractBox parentBox = as1.getBox().getParent();
			while (parentBox != null && parentBox.getSelectableBox() == null) parentBox = parentBox.getParent();
			if (parentBox == p && as1.x0 == 0) {
				int pos=as1.getBox().getLocalPositions()-1;
				if(pos>0) s.deselect(as1.getBox().getSelection(0, pos, null, null));
			}

			parentBox = as0.getBox().getParent();
			while (parentBox != null && parentBox.getSelectableBox() == null) parentBox = parentBox.getParent();
			if (parentBox == p && as0.x0 == as0.getBox().getCount()) {
				int pos=as0.getBox().getLocalPositions()-1;
				if(pos>0) s.deselect(as0.getBox().getSelection(0, pos, null, null));
			}
		}
		return s;
		}





		/*
		 * Given two positions in the same box returns a selection in the
		 * same box evaluating from / to where.
		 */
		public static AbstractSelection selectBoxRange(AbstractBox top, SelectableBox box,
				int begin, int end)
		{
		int bp, ep;
		// With -1, -1 the whole box is selected from its first global position. For a text box the
		// range is widened by one before and two after.
		if (begin == -1 && end == -1) {
			bp = box.getBoxPosition(0).getGlobalPosition();
			ep = getAllPositions(box) - 1;
			if (box.isTextBox()) {
				bp = bp - 1;
				ep = ep + 2;
			}
			
		} else {
			bp = box.getBoxPosition(begin).getGlobalPosition();
			// ep is a length, not an end position. It is the gap between the global positions of
			// end and begin, and it is passed to select as such.
			ep = box.getBoxPosition(end).getGlobalPosition() - bp;
		}
		return select(top, bp, ep);
	}


		public static Boolean isCompleteSelection(AbstractSelection selection)
		{
		 AbstractBox box = selection.getBox();
		 // The selection is complete only when it runs from 0 to the box's child count.
		 return (box != null && selection.x0 == 0 && selection.x1 == box.getCount());
		}

		 
		 public static void ensureTokensBox(AbstractBox b)
 		{
 			ensureTokensBoxImpl(b, 0, b.getCount());
 		}

 		public static void ensureTokensBoxImpl(AbstractBox b, int i, int n)
		{
			// Each child in [i, n) that is not a tokens box is removed and wrapped in a new
			// TokensBox at the same index. The child count does not change, so n stays valid.
			while (i < n) {
				AbstractBox c = b.getChild(i);
				if (!c.isTokensBox()) {
					Array<AbstractBox> n2 = b.delete(i, 1);
					TokensBox tb = new TokensBox();
					tb.insertBox(0, n2[0]);
					b.insertBox(i, tb);
				}
				i++;
			}
		}

		public static BoxPosition findBoxPosition(AbstractBox b, int x)
		{
		int i, j;

			int n;
			int len;int len1;
			SelectableBox sel=null;
			

			sel = b.getSelectableBox();

			n = b.getCount();

			len = 0;
			len1 = 0;
			// The global index interleaves this box's local positions with the positions of its
			// children. len is the local positions before child i and len1 is the child positions
			// before it. Example: getLocalPositionsBefore(0)=1, getLocalPositionsBefore(1)=2,
			// child0 has 3 positions. Index 0 is local 0. Index 2 recurses into child0 at 2-1-0=1.
			// Index 4 is local 4-3=1.
			for (i = 0; i < n; i++) {
				if (sel!=null) len=sel.getLocalPositionsBefore(i); else len=0;
				if (x < len + len1) {
							return sel.getBoxPosition(x - len1);
				}
				j = len1 + getAllPositions(b.getChild(i));

				if (x  < len + j ) {
					BoxPosition pp= findBoxPosition(b.getChild(i), x - len - len1);
					
						return pp;
				}
				len1 = j;
			}
				// Indices after the last child fall on trailing local positions. Without a
				// selectable box the result is null.
				return sel==null ? null:sel.getBoxPosition(x - len1);
		}

		// for debugging purposes
		public static String treeToString(AbstractBox a)
		{
			// The output looks like TypeName[text] for text boxes and TypeName(child,child) for
			// the rest.
			String s = a.GetType().FullName;
			if (a.isTextBox()) return s+"["+((TextBox)a).getText()+"]";
			else {
				int len = a.getCount();
				if (len > 0) s += "(";
				for (int i = 0; i < len; i++){
					if (i > 0) s += ",";
					s += treeToString(a.getChild(i));
				}
				if (len > 0) s+= ")";
				return s;
			}
		}

		 public static AbstractBox commonAncestor(AbstractBox a1, AbstractBox a2)
		 {
		AbstractBox c = null;
		Array<AbstractBox> b1 = getParentList(a1);
		Array<AbstractBox> b2 = getParentList(a2);

		// Both lists end at a root, so the walk compares them from the root downward and returns
		// the last box they share. Example: [a1,P,R] and [a2,P,R] give P. If a1 is an ancestor of
		// a2, a1 itself is returned. Different roots give null.
		int i = b1.Length - 1;
		int j = b2.Length - 1;
		c = null;
		while (i >= 0 && j >= 0) {
			if (b1[i]!=b2[j]) return c;
			c = b1[i];
			i--;
			j--;
		}
		return c;
		}
		 
		 public static Array<AbstractBox> getParentList(AbstractBox a)
		 {
			Array<AbstractBox> b = new Array<AbstractBox>();
			AbstractBox c = a;
			// The list starts with a itself, so a must not be null.
			do {
				
				b.push(c);
				c = c.getParent();
				
				
			} while (c != null);
			return b;
		 }

		// for debugging purposes
		 public static String selectionTreeToString(AbstractSelection a)
		 {
			String s = a.GetType().FullName;
			s += " b="+a.getBeginPosition()+",e="+a.getEndPosition();
			s += " x0="+a.x0+",x1="+a.x1;
			if (a.left != null) s += " L.$("+selectionTreeToString(a.left)+")"; 
			if (a.right != null) s += " R.$(" + selectionTreeToString(a.right)+")";
			return s;
		}

		// boxposition can be not editable for example in CSTSmbol
		 public static Boolean isEditable(BoxPosition bp, Boolean selection)
		{
			return bp.b.isEditableLocalPosition(bp.x,selection);
		}

		 public static Rectangle getRectangleFromPosition(AbstractBox top, BoxPosition bp)
		{
			// A zero-width range at bp.x gives the caret rectangle. The first rectangle is moved
			// into top's coordinates in place and returned.
			Array<Rectangle> r = bp.b.getSelectionRectangles(bp.x, bp.x, false);
			Point p = getBoxPoint(top, bp.b);
			Rectangle r0 = r[0];
			r0.x += p.x;
			r0.y += p.y;
			return r0;
		}

		public static Point getPointFromPosition(AbstractBox top, BoxPosition bp, Boolean visual)
		{
			// p0 is the caret point inside bp.b and q is bp.b's offset in top.
			Point p0 = bp.b.getPointPosition(bp.x);
			Point q = getBoxPoint(top, bp.b);
			// For the visual point of a tokens-box caret that has a child before it, an adjacent
			// mtext box moves the point. If the previous child is mtext, the point is at that
			// text's right end on its baseline. If the next child is mtext, the point is at the
			// previous child's right edge on its baseline.
			if (visual && bp.b.isTokensBox() && bp.x > 0) {
				AbstractBox qq = bp.b.getChild(bp.x - 1);
				TextBox tb = qq.isTextBox() ? (TextBox) qq : null;
				
				if (tb != null && tb.type == TextBox.TEXT_MTEXT) {
					p0 = Point.newPoint0(tb.getWidth(-1,false), tb.getVerticalOffset(-1) + tb.getBaseline(-1));
					q = getBoxPoint(top, tb);
				} else if (bp.x < bp.b.getCount()) {
					AbstractBox  b2 = bp.b.getChild(bp.x);
					TextBox tb2 = b2.isTextBox() ? (TextBox) b2 : null;
					if (tb2 != null && tb2.type == TextBox.TEXT_MTEXT) {
						p0 = Point.newPoint0(qq.width, qq.baseline);
						q = getBoxPoint(top, qq);
					}
				}
			}

			if (p0 == null) {
				p0 = q;
			}
			return Point.newPoint0(p0.x + q.x, p0.y + q.y);
		}

	public static int yDistance(int y, Rectangle r)
	{
		// Returns the vertical gap from y to the span [r.y, r.y + r.height], which is 0 inside,
		// edges included. Example: r.y 10, height 5 gives 7 for y 3, 2 for y 17 and 0 for y 12.
		if (y < r.y) return r.y - y; else
		if (y > r.y + r.height) return y - (r.y + r.height); else
			return 0;
	}

	public static int getPositionFromPoint(AbstractBox a, Boolean selection, Point p)
	{
	int i;
		int index = -1;
		int dmin = 0;
		Rectangle rmin = null;
		int len;int dist;int height;int heightmin = 0;
		len = getAllPositions(a);
		BoxPosition bpi = findBoxPosition(a, 0);
		BoxPosition bpj;


		// Walks every global position with next(), moving bpi on before the editable check so that
		// skipped positions do not stall the walk. Returns -1 if no position is editable.
		for (i = 0; i < len; i++) {
			bpj = bpi;
			if (i + 1 < len) {
				bpi = bpj.next();
				}
				if (!bpj.b.isEditableLocalPosition(bpj.x, selection)) {
					continue;
				}


			Rectangle r = getRectangleFromPosition(a, bpj);
			
			height = r.height;
			// Each caret rectangle is reduced to a 1-pixel strip at its vertical middle. Example:
			// y 10, height 7 becomes y 13, height 1.
			r.y=r.y + ((int) Math.Floor((double) r.height/2));
			r.height = 1;
			dist = distance2(p,r);
			
			// The smallest squared distance wins. On a tie the taller caret wins.
			if (index == -1 || dist < dmin || (dist == dmin && height > heightmin)) { 
				index = i;

				rmin = r;
				dmin = dist;
		
				heightmin=height;
			}
		}
		return index;
	}

	private static int distance2(Point p, Rectangle r)
	{
	int dx = 0; int dy = 0;
		// Squared Euclidean distance from p to the rectangle, 0 inside. Example: p (0,0) and r at
		// (3,4) with size 1 give 9 + 16 = 25.
		if (p.x < r.x) dx += (r.x - p.x)*(r.x - p.x);
		if (p.x > r.x + r.width) dx += (r.x + r.width - p.x)*(r.x + r.width - p.x);
		
		if (p.y < r.y) dy += (r.y - p.y)*(r.y - p.y);
		if (p.y > r.y + r.height) dy += (r.y + r.height - p.y)*(r.y + r.height - p.y);
		
		return dx+dy;
		

	}


	private static int distance1(Point p, Rectangle r)
	{
		int nx = 0; int ny = 0;
		// Largest of the horizontal and vertical gaps. Example: p (0,0) and r at (3,4) give 4.
		if (r.x > p.x) nx = r.x - p.x;
		if (p.x > r.x + r.width) nx = p.x - (r.x + r.width);
		if (r.y > p.y) ny = r.y - p.y;
		if (p.y > r.y + r.height) ny = p.y - (r.y + r.height);


		return WInteger.max(nx, ny);

	}

		 public static AbstractBox commonAncestorFromPositions(AbstractBox a, int i,int j)
		{
			BoxPosition bpi = findBoxPosition(a, i);
			BoxPosition bpj = findBoxPosition(a, j);
			return commonAncestor(bpi.b, bpj.b);
			}

		 /// <summary>
		 /// Finds the position a caret at k reaches when moved up (up) or down (!up). It returns
		 /// the chosen global index, or -1 if there is none. It compares the visual points of every
		 /// editable position against k's point.
		 /// </summary>
		 public static int moveUp(AbstractBox a, int k, Boolean up, Boolean selection)
		 {
		int index = -1;
		int i; int d; int d0 = 0;
		int len = getAllPositions(a);
		Point pz = null;
		Point p;

		BoxPosition bpj;
		BoxPosition bpi = findBoxPosition(a, 0);
		BoxPosition bpk = findBoxPosition(a, k);
		p = getPointFromPosition(a, bpk,true);

		for (i = 0; i < len; i++) {
			bpj = bpi;
			if (i + 1 < len) {
				bpi = bpj.next();

				BoxPosition bpi2 = findBoxPosition(a, i + 1);

				// If stepping with next() and a fresh lookup of i + 1 disagree, the looked-up
				// position is used.
				if (bpi.b != bpi2.b || bpi.x != bpi2.x) bpi = bpi2;
			}
			if (!isEditable(bpj, selection)) continue;

			Point pp = getPointFromPosition(a, bpj,true);
			// Only positions strictly above p (up) or strictly below it (!up) are candidates.
			if (!((up && pp.y >= p.y) || (!up && pp.y <= p.y))) {
				// The deeper the box shared with k, the better the candidate, so the caret tends
				// to stay inside the same structure.
				d = commonAncestorFromPositions(a, k, i).getDepth();
				Boolean better;
				if (index == -1 || d > d0) better = true;
				else if (d == d0 || (d+1 == d0 && bpk.b.isTextBox() && bpj.b.isTokensBox())) {
					if ((up && pp.y > pz.y) || (!up && pp.y < pz.y)) better = true;
					else better = pp.y == pz.y && Math.Abs(pp.x - p.x) < Math.Abs(pz.x - p.x);
				}
				else better = false;

				if (better) {
					pz = pp;
					index = i;
					d0 = d;
				}
			}

		}
		return index;
	}


		/**
		 * Initializes the states of the box '@param b', this is, it takes all
		 * necessary information from the DOM to give correct values to the
		 * attributes ( x, y, colors, fonts ...) of the box '@param b'.
		 */
		public static void initBox(AbstractBox b, DefaultStylesProvider dsp)
		{
			Serializer bs = new Serializer(dsp);
			bs.setMode(Serializer.DEFAULT_READ_MODE);
			bs.serializeBox(b);
		}

		/*
		 * Copy the attributes of the box "src" to the box "dest".
		 * 
		 * This is not only about the standard box relative attributes x,y, width, colors, styles,
		 * but also about other possible attributes such as isInText, style, etc.
		 */
		public static void copyAttributes(AbstractBox src, AbstractBox dest)
		{
			// One serializer first writes src in INIT_WRITE_MODE and then reads into dest in
			// INIT_READ_MODE. The attributes travel through that shared serializer, so the order
			// of the two calls matters.
			Serializer bs = new Serializer(null);
			bs.setMode(Serializer.INIT_WRITE_MODE);
			bs.serializeBox(src);
			bs.setMode(Serializer.INIT_READ_MODE);
			bs.serializeBox(dest);

			return;
		}

		public static Hash<String> getAttributes(AbstractBox src, DefaultStylesProvider dsp)
		{
			Serializer bs = new Serializer(dsp);
			bs.setMode(Serializer.INIT_WRITE_MODE);
			bs.serializeBox(src);
			return bs.getAttributes();
		}

		public static String getTag(AbstractBox ab, DefaultStylesProvider dsp)
		{
			Serializer bs = new Serializer(dsp);
			bs.setMode(Serializer.GET_TAG_MODE);
			bs.serializeBox(ab);
			return bs.getStoreTag();
		}

		/// <summary>
		/// Invalidates box and then its whole subtree, parent before children.
		/// </summary>
		public static void invalidateAll(AbstractBox box) {
			box.invalidate();
			for (int i = 0; i < box.getCount(); i++) {
				invalidateAll(box.getChild(i));
			}
		}
		
		public static Array<BoxInfo> getPathsOfBoxes(AbstractBox box, DefaultStylesProvider dsp)
		{
			Array<BoxInfo> bi = new Array<BoxInfo>();
			AbstractBox cBox=box;
			SelectableBox sbb = null;

			// Adds one BoxInfo per box from box up to the root, innermost first. sbb keeps the
			// last selectable box found, so a level without one reuses the one from below.
			for (; cBox != null; cBox = cBox.getParent()) {
				Serializer bs = new Serializer(dsp);
				bs.setMode(Serializer.GET_BOX_INFO);
				bs.serializeBox(cBox);
				BoxInfo b = bs.geStoreBoxInfo();

				if (cBox.getSelectableBox() != null) sbb = cBox.getSelectableBox();

				b.position =  getPositionToTop(sbb);

				bi.push(b);
			}	
			return bi;
		}

		public static int getLowestUnderline(AbstractBox b)
		{
			
			return (b == null) ? 0 : getLowestUnderlineRange(b, 0,b.getCount());
		}

		public static int getLowestUnderlineRange(AbstractBox b, int from, int to) {
		    
		    int l;
		    
		    // The starting depth is 0 for a non-empty tokens box, the full height for a
		    // BracketsBox and the baseline otherwise. Each child then adds its own lowest point
		    // shifted by its y, all in b's coordinates.
		    if (b.isTokensBox() && b.getCount() > 0) l = 0;
		    else
		    if(b is BracketsBox) l=b.height; else
		    l = b.baseline;

		    for (int i = from; i < to; i++) {
				AbstractBox b0 = b.getChild(i);
				l = IntegerTools.max(l, b0.y + getLowestUnderline(b0));
		    }

		    return l;
		}

		public static void drawBoxRectangle(GraphicsContext gc, AbstractBox b, int xmargin, int ymargin,
			int xdespl, int ydespl, Boolean useBaseline, Boolean fill) {
			drawBoxRectangleWithStyle(gc, b, xmargin, ymargin, xdespl, ydespl, useBaseline, fill, "solid");
		}

		public static void drawBoxRectangleWithStyle(GraphicsContext gc, AbstractBox b, int xmargin, int ymargin,
			int xdespl, int ydespl, Boolean useBaseline, Boolean fill, String style) {

			// halfe is the line width rounded down by half and halfe2d rounded up. The edges are
			// inset by these amounts so the stroke stays inside the box. Example: line width 3
			// gives 1 and 2, with size becoming 2. A box of width 20 and xmargin 0 then gets x1c
			// 1, x2c 18 and wc 18.
			int size = gc.getLineWidth();
			int halfe = size / 2;
			int halfe2d = (int) Math.Ceiling(((double) size) / 2);
			size = 2 * halfe;
			// With useBaseline the rectangle stops at the baseline instead of the full height.
			int hb = useBaseline ? b.baseline : b.height;

			int x1c = xmargin + halfe;
			int y1c = ymargin + halfe;
			int x2c = b.width - xmargin - halfe2d;
			int y2c = hb - halfe2d;

			int wc = b.width - 2 * xmargin - size;
			int hc = hb - ymargin - size;

			drawBoxRectangleSub(gc, x1c, y1c, x2c, y2c, (wc < 0) ? wc - 1 : wc, hc, fill,style);
		}

		public static void drawTextBoxRectangle(GraphicsContext gc, TextBox b, int position, Boolean useBaseline, Boolean fill) {
			drawTextBoxRectangleWithStyle(gc, b, position, useBaseline, fill, "solid");
		}

		public static void drawTextBoxRectangleAtLineWithStyle(GraphicsContext gc, TextBox b,
				TextBoxLine line, int position, Boolean fill, String style) {
			int size = gc.getLineWidth();
			int halfe = size / 2;
			int halfe2d = (int)Math.Ceiling(size / 2.0);
			size = 2 * halfe;

			// The horizontal edges come from the text widths up to position and up to position +
			// 1, which frame the character at position.
			int x1c = b.getWidth(position, false) + halfe;
			int x2c = b.getWidth(position + 1, false) - halfe2d;

			// The vertical edges come from the given line's offset and height, not the whole box.
			int y1c = line.verticalOffset + halfe;
			int y2c = line.verticalOffset + line.height - halfe2d;

			int hc = line.height - size;
			int wc = x2c - x1c + 1;

			drawBoxRectangleSub(gc, x1c, y1c, x2c, y2c, wc, hc, fill, style);
		}

		public static void drawTextBoxRectangleWithStyle(GraphicsContext gc, TextBox b,
				int position, Boolean useBaseline, Boolean fill, String style) {

			int size = gc.getLineWidth();
			int halfe = size / 2;
			int halfe2d = (int)Math.Ceiling(size / 2.0);
			size = 2 * halfe;

			int x1c = b.getWidth(position, false) + halfe;
			int x2c = b.getWidth(position + 1, false) - halfe2d;

			int y1c = halfe;
			int y2c = b.height - halfe2d;

			int hc = b.height - size;
			int wc = x2c - x1c + 1;

			drawBoxRectangleSub(gc, x1c, y1c, x2c, y2c, wc, hc, fill,style);
		}

		private static void drawBoxRectangleSub(GraphicsContext gc, int x1, int y1, 
			int x2, int y2, int w, int h, Boolean fill, String style) {
			if(w<0) w--; // In case when the textbox is not enough large, we will also draw the mark for the box.
			// The outline is drawn as the top, bottom, left and right edges, passed indices 0 to 3
			// in that order.
			if (fill) {
				gc.fillRect(x1, y1, w, h);
			} else {
				gc.drawHorizontalLineWithType(0, x1, y1, w, style);
				gc.drawHorizontalLineWithType(1, x1, y2, w, style);
				gc.drawVerticalLineWithType(2,x1, y1, h, style);
				gc.drawVerticalLineWithType(3, x2, y1, h, style);
			}
		}

		public static void debugDrawLocalPoints(GraphicsContext gc,SelectableBox box,int color,int visualColor)
		{
		    // Marks each local position with a small 3x3 square at its logical point, plus a
		    // second square in visualColor wherever the visual point differs. The original color
		    // is restored after each position.
		    for(int i=0;i<box.getLocalPositions();i++) {
			BoxPosition bp=box.getBoxPosition(i);
			Point p=getPointFromPosition(box,bp,false);
			Point p2=getPointFromPosition(box,bp,true);
			int getColor=gc.getColor();
			gc.setColor( color);
			gc.drawHorizontalLine(0, p.x-1,p.y-1, 3);
			gc.drawHorizontalLine(0, p.x-1,p.y+1, 3);
			gc.drawVerticalLine(0, p.x-1,p.y-1, 2);
			gc.drawVerticalLine(0, p.x+1,p.y-1, 2);
			if (p.x!=p2.x || p.y!=p2.y) {
			    gc.setColor(visualColor);
			    gc.drawHorizontalLine(0, p2.x-1,p2.y-1, 3);
			    gc.drawHorizontalLine(0, p2.x-1,p2.y+1, 3);
			    gc.drawVerticalLine(0, p2.x-1,p2.y-1, 2);
			    gc.drawVerticalLine(0, p2.x+1,p2.y-1, 2);
			}
			gc.setColor(getColor);
		    }  
		}

		public  static void copyStyles(AbstractBox src, AbstractBox dest) {
			// Notifying after the assignment lets the box react to the cloned styles.
			dest.styles = src.styles.cloneStyle();
			dest.notifyStylesChanged();
		}

		public static Boolean isNewline(AbstractBox b) {
			return b.isTextBox() && ((TextBox) b).isNewLine();
		}

		public static Boolean isRelationCharacter(AbstractBox box) {
			if (!box.isTextBox()) return false;
			TextBox tb = (TextBox) box;
			// True only for a single-character operator whose code point is in the alignment
			// relation list.
			return tb.type == TextBox.TEXT_MO && tb.getTextLength() == 1
				&& Arrays.containsInt(WCharacterBase.ALIGNMENT_RELATION_OPERATORS,
						Utf8.charCodeAt(tb.getText(), 0));
		}
	
		public static Boolean isDecimalPoint(AbstractBox box) {
			if (!box.isTextBox()) return false;
			TextBox tb = (TextBox) box;
			return tb.type == TextBox.TEXT_MO && tb.getText().Equals(".");
		}

		public static Boolean isSelectingBoxEdges(AbstractSelection selection) {
			// True only for a selection with no left or right part whose deselection is a
			// TokensSelection covering every child of its box.
			if (selection == null || selection.left != null || selection.right != null || selection.deselection == null) return false;
			AbstractSelection deselection = selection.deselection;
			return deselection is TokensSelection && deselection.x0 == 0 && deselection.x1 == deselection.getBox().getCount();
		}

	}
}
