/*
 * Records one formula edit; the factories fill in its kind and play replays it on a FormulaModel.
 */
using com.belrabex.editor.formula.box;

namespace com.belrabex.editor.formula
{
	public class UndoItem
	{
		public static readonly int INSERT = 0;
		public static readonly int DELETE = 1;
		public static readonly int COMPOSE = 2;
		public static readonly int STYLE = 3;

		private int undoMode;
		private int x0, x1, mode;
		private AbstractBox b;
		private UndoItem ui1,ui2;

		private UndoItem(){}
	  
		public static UndoItem newDelete(int i, int j, int mode)
		{
			UndoItem a = new UndoItem();
			a.undoMode = DELETE;
			a.x0 = i;
			a.x1 = j;
			a.mode = mode;
			return a;
		}

		public static UndoItem newInsert(int i, int j, int mode, AbstractBox b)
		{
			UndoItem a = new UndoItem();
			a.undoMode = INSERT;
			a.x0 = i;
			a.x1 = j;
			a.mode = mode;
			a.b = b;
			return a;
		}

		public static UndoItem newStyle(AbstractBox oldBox)
		{
			UndoItem a = new UndoItem();
			a.undoMode = STYLE;
			a.b = oldBox; 
			return a;
		}

		public static UndoItem newCompose(UndoItem ui1, UndoItem ui2)
		{
			UndoItem a = new UndoItem();
			a.undoMode = COMPOSE;
			a.ui1 = ui1;
			a.ui2 = ui2;
			return a;
		}

		public  void play(FormulaModel f)
		{
			if (undoMode == INSERT)
			{
				// Selects from x0 to x1 first: x0 3 and x1 5 give caret 3 with length 2.
				f.setCaretMode(x0, x1 - x0, mode);
				f.insertBoxImpl(b,FormulaModel.UNDO_REASON,0,null,null);
			}
			else if (undoMode==DELETE)
			{
				f.setCaretMode(x0, x1 - x0, mode);
				f.deleteSelectionImpl(false);
			}
			else if(undoMode == COMPOSE)
			{
				// ui2 is replayed before ui1.
				ui2.play(f);
				ui1.play(f);
			}
			else if (undoMode == STYLE) {
				// The saved box goes back as the whole formula when it has no parent, otherwise
				// into its parent at its old child position.
				if (b.getParent() == null) {
					f.setBoxImpl(b, false);
				} else {
					f.replaceChild(b.getParent(), b.childPos, b);
				}
			}
		}
	}
}
