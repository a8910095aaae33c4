/*
 * Base node of a selection chain: each node covers local positions x0 to x1 of the box returned by
 * getBox, links to neighbouring nodes through left and right, and may hold a deselection whose
 * area is cut out when drawing. getRectangles walks the chain recursively and shifts each node's
 * box-relative rectangles by the box's point before subtracting the deselection. The base editing
 * hooks do nothing or return false, zero or null, so getRectangles and fillToRight depend on a
 * subclass overriding getBox.
 */
using System;

namespace com.belrabex.editor.formula.box {
	public class AbstractSelection {
		
        public AbstractSelection left, right, deselection;
        public int x0, x1;
        public Boolean backwards;
        public int mode;
		
		public AbstractSelection() {
            mode = 0;
            deselection = null;
            backwards = false;
		}
		
		public virtual void deselect(AbstractSelection unselectedArea) {
			this.deselection = unselectedArea;
		}
		
		public virtual void insertBox(AbstractBox box) {
		}
		public virtual bool deleteSelection(bool beforeInsert) {
			return false;
		}
		public virtual SelectableBox getBox() {
			return null;
		}
		public virtual bool isEditable() {
			return false;
		}
		public virtual int getBeginPosition() {
			return 0;
		}
		public virtual int getEndPosition() {
			return 0;
		}
		
		/// <summary>
		/// The result is ordered as left chain, then this node, then right chain; each nested call
		/// has already subtracted its own deselection.
		/// </summary>
		public virtual com.belrabex.std.Array<Rectangle> getRectangles(bool inverse) {
			com.belrabex.std.Array<Rectangle> rectangles = new com.belrabex.std.Array<Rectangle>();
			if (left != null) {
				rectangles = rectangles.concat(left.getRectangles(inverse));
			}
			com.belrabex.std.Array<Rectangle> auxRectangles = getBox().getSelectionRectangles(x0, x1, inverse);
			Point boxPoint = BoxUtils.getBoxPoint(null, getBox());
			for (int i = 0; i < auxRectangles.Length; i++) {
				auxRectangles[i].x += boxPoint.x;
				auxRectangles[i].y += boxPoint.y;
			}
			rectangles = rectangles.concat(auxRectangles);
			if (right != null) {
				rectangles = rectangles.concat(right.getRectangles(inverse));
			}
			
			if (deselection != null) {
				com.belrabex.std.Iterator<Rectangle> it3 = deselection.getRectangles(false).iterator();
				while (it3.hasNext()) {
					Rectangle piercingRectangle = it3.next();
					// This loop runs from the last index down so that splice inside
					// pierceRectangle does not shift rectangles still to be visited. Pieces pushed
					// past the starting end are handled by the recursion instead.
					for (int i = rectangles.Length - 1; i >= 0; --i) {
						pierceRectangle(rectangles, i, piercingRectangle);
					}
				}
			}

			return rectangles;
		}
		/// <summary>
		/// Splits the rectangle at index into pieces outside the hole, one side at a time: it
		/// pushes the part beyond the hole's edge, shrinks the original to the rest, and recurses
		/// on the pushed part. Example: rectangle (0,0,10,4) with hole (3,0,4,4) keeps (0,0,3,4)
		/// and pushes (3,0,7,4), which splits into (7,0,3,4) and (3,0,4,4); the last one equals the
		/// hole and is spliced out.
		/// </summary>
		private void pierceRectangle(com.belrabex.std.Array<Rectangle> rectangles, int index, Rectangle hole) {
			Rectangle r = rectangles[index];
			int r_x1 = r.x;
			int r_x2 = r.x + r.width;
			int r_y1 = r.y;
			int r_y2 = r.y + r.height;
			int h_x1 = hole.x;
			int h_x2 = hole.x + hole.width;
			int h_y1 = hole.y;
			int h_y2 = hole.y + hole.height;

			// Nothing done when no collision
			if (h_x1 >= r_x2 || h_x2 <= r_x1 || h_y1 >= r_y2 || h_y2 <= r_y1) {
			}
			// Delete when hole has the same size
			else if (h_x1 == r_x1 && h_x2 == r_x2 && h_y1 == r_y1 && h_y2 == r_y2) {
				rectangles.splice(index, 1);
			}
			else if (h_x1 > r_x1) {
				Rectangle a = Rectangle.newRectangle0(h_x1, r_y1, r_x2 - h_x1, r.height);
				rectangles.push(a);
				r.width = h_x1 - r_x1;
				pierceRectangle(rectangles, rectangles.Length -1, hole);
			}
			else if (h_x2 < r_x2) {
				Rectangle a = Rectangle.newRectangle0(r_x1, r_y1, h_x2 - r_x1, r.height);
				rectangles.push(a);
				r.x = h_x2;
				r.width = r_x2 - h_x2;
				pierceRectangle(rectangles, rectangles.Length - 1, hole);
			}
			else if (h_y1 > r_y1) {
				Rectangle a = Rectangle.newRectangle0(r_x1, h_y1, r.width, r_y2 - h_y1);
				rectangles.push(a);
				r.height = h_y1 - r_y1;
				pierceRectangle(rectangles, rectangles.Length - 1, hole);
			}
			else if (h_y2 < r_y2) {
				Rectangle a = Rectangle.newRectangle0(r_x1, r_y1, r.width, h_y2 - r_y1);
				rectangles.push(a);
				r.y = h_y2;
				r.height = r_y2 - h_y2;
				pierceRectangle(rectangles, rectangles.Length -1, hole);
			}
		}

		public virtual bool fillToLeft() {
			if (right != null) right.fillToLeft();
			x0 = 0;
			return true;
		}
		public virtual bool fillToRight() {
			if (left != null) left.fillToRight();
			x1 = getBox().getLocalPositions() - 1;
			return true;
		}

		
		public virtual AbstractBox getSelectionBox(DefaultStylesProvider dsp) {
			return null;
		}

		public virtual bool keepSelectionAfterModification() {
			return false;
		}
		public virtual void setMode(int m) {
			mode = m;
		}
		public virtual int getMode() {
			return mode;
		}
	}
}
