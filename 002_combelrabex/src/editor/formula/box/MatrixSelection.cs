/*
 * Tracks a range x0 to x1 of matrix box positions plus a mode. It forwards delete, insert and copy
 * to the matrix box and updates the range from the results. The factory widens the range when a
 * neighbouring left or right selection is given.
 */
namespace com.belrabex.editor.formula.box
{
	public class MatrixSelection : TokensSelection
	{
		public MatrixSelection() : base()
		{
		}

		public static MatrixSelection newMatrixSelection0(MatrixBox box, int x0, int x1, int mode, AbstractSelection left, AbstractSelection right)
		{
			MatrixSelection s = new MatrixSelection();
			s.box = box;
			s.x0 = x0;
			s.x1 = x1;
			if (left != null)
			{
				// With a left neighbour only, x0=2, x1=2 becomes 1..3, and if the box has 3
				// positions it becomes 0..2.
				s.x0--;
				if (right == null && s.x1 - s.x0 == 1)
				{
					s.x1++;
					if (s.x1 == box.getLocalPositions())
					{
						s.x0 = 0;
						s.x1--;
					}
				}
			}
			if (right != null)
			{
				s.x1++;
				if (left == null && s.x1 - s.x0 == 1)
				{
					s.x0--;
					if (s.x0 == -1)
					{
						s.x0 = 0;
						s.x1 = box.getLocalPositions() - 1;
					}
				}
			}
			s.mode = mode;
			return s;
		}

		public override bool isEditable()
		{
			return false;
		}

		public override bool fillToLeft()
		{
			return false;
		}

		public override bool fillToRight()
		{
			return false;
		}

		public override bool deleteSelection(bool beforeInsert)
		{
			int res = ((MatrixBox)box).deleteFromPositions(x0, x1, mode, beforeInsert);
			// -1 means failure. -2 and -3 collapse the range at x0 and set mode 1 or 2. Any other
			// value becomes the new end.
			if (res == -1) return false;
			mode = 0;
			if (res == -2)
			{
				mode = 1;
				x1 = x0;
				return true;
			}
			if (res == -3)
			{
				mode = 2;
				x1 = x0;
				return true;
			}
			x1 = res;
			return true;
		}

		public override void insertBox(AbstractBox b)
		{
			x1 = ((MatrixBox)box).insertSubmatrix(x0, x1, mode, (MatrixBox)b);
		}

		public override AbstractBox getSelectionBox(DefaultStylesProvider dsp)
		{
			return ((MatrixBox)box).getSelectionBox(x0, x1, dsp);
		}

		public override bool keepSelectionAfterModification()
		{
			return true;
		}
	}
}
