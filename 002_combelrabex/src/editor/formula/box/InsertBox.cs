/*
 * Inserts a new box into a formula box tree at a selection, then tidies the text tokens around it.
 * insertBox can first copy styles into the new box, then hands off to insertBoxImpl. insertBoxImpl
 * picks a case from the selection type and from the kinds of the new box and its target: stack
 * rows, msline rows, carries rows, strike enclosures, action arguments or plain text. Many cases
 * compute a new selection and call insertBoxImpl again. Each insertion also leaves insertUndoBox
 * and desiredSelection in fields, which callers read through the getters afterwards and which the
 * next insertion resets. trimTextBox, run over positions after an edit, splits or joins
 * neighbouring text boxes through joins and merges typed reserved words, while the force methods
 * rewrite a whole container for string quoting, identifier splitting and reserved words.
 */
using System;
using com.belrabex.system;
using com.belrabex.util.geom;
using com.belrabex.util.graphics;
using com.belrabex.std;
using com.belrabex.util.type;
using com.belrabex.util.xml;

namespace com.belrabex.editor.formula.box
{
	public class InsertBox
	{
		/// <summary>
		/// Multi-character words that isReservedWord matches exactly and that forceReservedWords
		/// searches for inside identifier runs; the list is read again on every call.
		/// </summary>
		public Array<string> reservedWords;
		/// <summary>
		/// Single code points that isReservedChar treats as reserved when a string consists of
		/// exactly one of them; isReservedWord falls back to this table after the word list.
		/// </summary>
		public static int[] reservedChars = new int[] { 8450, 8465, 8469, 8474, 8476, 8477, 8484, 8592 };
		/// <summary>
		/// Styles provider used to initialize newly created boxes, refresh actualStyles before
		/// comparisons, resolve tags and read the autoformat setting.
		/// </summary>
		private DefaultStylesProvider dsp;
		
		/// <summary>
		/// Box kept for undo of the latest insertion: the removed strike enclosure, a clone of an
		/// msline row taken before padding, an unwrapped action box or a moved argument.
		/// insertBoxImpl clears it on entry, so it only ever describes the latest call.
		/// </summary>
		private AbstractBox insertUndoBox;
		
		/// <summary>
		/// Caret target for when it differs from the returned selection, which on several paths
		/// covers a whole inserted row; it stays null when the path sets no separate target.
		/// </summary>
		private AbstractSelection desiredSelection;
		
		/// <summary>
		/// Force STYLES events to break words, unless they are the same box.
		/// This ensures last-entered-style format propagation.
		/// </summary>
		public static readonly bool STYLES_ONLY_MI = false;
		
		/// <summary>
		/// Join consecutive non-italic letters, regardless of previous styles.
		/// This ensures them to split when a STYLE event is received.
		/// </summary>
		public static readonly bool JOIN_NORMAL_MI = true;

		/// <summary>
		/// When false, a new line typed inside a nested non-text box is moved to the position just
		/// after that box's parent instead of being inserted in place.
		/// </summary>
		private bool allowInnerNewLines;

		public InsertBox(DefaultStylesProvider dsp, Array<string> reservedWords, bool allowInnerNewLines)
		{
			this.dsp = dsp;
			this.reservedWords = reservedWords;
			this.insertUndoBox = null;
			this.allowInnerNewLines = allowInnerNewLines;
			this.desiredSelection = null;
		}
		
		/// <summary>
		/// Entry point: when styles is non-null they are pushed recursively into box, and forced
		/// only for STYLES_REASON, before insertBoxImpl places the box at sel. Returns the
		/// selection to show, or null when the insertion is refused.
		/// </summary>
		public AbstractSelection insertBox(AbstractSelection sel, AbstractBox top, AbstractBox box, BoxStyle styles, int reason)
		{
			// Set document styles before inserting.
			if (styles != null)
			{
				box.styles.setClassType(box.styles.getClassType());
				// If the incoming styles carry the positionable flag in their mask, the box first
				// gets an explicit value for it: its own value when its mask already has one,
				// otherwise true.
				if (styles.isFlagMask(BoxStyle.POSITIONABLE_FLAG))
				{ 
					bool boxPositionable = box.styles.isFlagMask(BoxStyle.POSITIONABLE_FLAG)? box.styles.isFlag(BoxStyle.POSITIONABLE_FLAG) : true;
					box.styles.setFlag(BoxStyle.POSITIONABLE_FLAG,boxPositionable);
				}
				setStyles(box, styles, reason == FormulaModel.STYLES_REASON, true);
			}
			return insertBoxImpl(sel, top, box);
		}
		
		/// <summary>
		/// Gets the last inserted box in a successful insertBox(). </summary>
		public AbstractBox getInsertUndoBox()
		{
			// Set only by the most recent insertion, because insertBoxImpl clears the field on
			// entry; null when the path taken set no undo box.
			return insertUndoBox;
		}
		
		/// <summary>
		/// Gets the desired selection at the
		/// end of a insert operation. </summary>
		public AbstractSelection getDesiredSelection()
		{
			// Cleared at the start of each insertion like insertUndoBox, and set only on paths
			// that aim the caret somewhere other than the returned selection.
			return desiredSelection;
		}

		/// <summary>
		/// A single character typed into the empty row of an updiagonalstrike enclosure replaces
		/// the whole enclosure with its negated form, when WCharacterBase reports one (-1 means
		/// none). Any failed condition returns null, and insertBoxImpl then goes on with a normal
		/// insertion.
		/// </summary>
		private AbstractSelection doNegation(AbstractSelection sel, AbstractBox box, AbstractBox top)
		{
			// A TokensBox is replaced by its first child, so a row holding one character behaves
			// like the bare character.
			if (box.isTokensBox() && box.getCount() > 0)
				return doNegation(sel, box.getChild(0), top);

			if (!box.isTextBox() || !(sel is TokensSelection))
				return null;

			AbstractBox b = sel.getBox();
			if (!(b.parent is EncloseBox))
				return null;
			
			EncloseBox e = (EncloseBox)b.parent;
			if (!"updiagonalstrike".Equals(e.notation))
				return null;
			
			// Only an empty enclosure row qualifies; once the row has content, the character is
			// inserted normally.
			if (b.getCount() > 0)
				return null;

			String txt = ((TextBox)box).getText();
			if (txt.Length > 1)
				return null;

			int ch = WCharacterBase.getNegated(txt[0]);
			if (ch == -1)
				return null;

			// x0 is read before the tree changes; the result is a one-position selection starting
			// one position before it.
			int x0 = sel.getBeginPosition();
			insertUndoBox = e;
			AbstractBox bp = e.parent;
			int pos = e.childPos;

			// The enclosure is deleted and the new character is inserted at the same child index
			// of its parent, so it takes the enclosure's place and copies its styles.
			bp.delete(pos, 1);

			TextBox tb = new TextBox();
			tb.setText(Std.fromCharCode(ch));
			tb.setStyles(insertUndoBox.styles, true, true);
			BoxUtils.initBox(tb, dsp);
			bp.insertBox(pos, tb);

			return BoxUtils.select(top, x0 - 1, 1);
		}
		
		/// <summary>
		/// Count the number of spaces that have AbstractBox b. </summary>
		private int countSpaces(AbstractBox b, bool atLeft)
		{
			// Counts the run of space TextBoxes at the left end of b's children (atLeft) or at the
			// right end, stopping at the first other child. For [space, space, 8] the result is 2
			// from the left and 0 from the right; an empty box gives 0.
			int count = 0;
			int n = b.getCount();
			while (count < n)
			{
				int pos = atLeft? count : n - count - 1;
				AbstractBox @ch = b.getChild(pos);
				if (!@ch.isTextBox() || !((TextBox)@ch).isSpace())
					break;
				count++;
			}
			return count;
		}
		
		/// <summary>
		/// Set position (number leading spaces) of a new empty line in a stack (MathML msrow element) field.
		/// Returns the position of the cursor in the currentRow.
		/// 
		/// </summary>
		private int setSmartStackPosition(AbstractBox currentRow, AbstractBox newRow, bool applySmartDivisionLineLogic)
		{
			// Pads newRow so it lines up with a row of the stack. Callers use the result as the
			// caret index in newRow: the number of pads added when the stack is left-aligned and
			// newRow has no msline, otherwise 0. currentRow's parent must be a StackBox, because
			// the cast is unchecked.
			StackBox stack = (StackBox) currentRow.parent;
			bool alignLeft = stack.stackalign.Equals(Styles.LEFT);
			
			int num;
			int i, j, n;
			
			// Long-division mode walks upward from currentRow. It stops at row index j, or at a
			// row whose row above contains an msline. On the way it keeps the row with the fewest
			// outer spaces as the reference and the largest column count seen.
			if (applySmartDivisionLineLogic)
			{
				/*
				 * Smart division line
				 * rows before division line (or top if there is no line) have to be taken into account.
				 * Do not consider column-properties with a pre less than the current cell. E.g.
				 * _
				 *   8
				 *  /7
				 * 876
				 * 
				 * must result in

				    _
			     8876 
			    /7   
			   876   
				 * 
				 */
				j = 1;
				// In a left-top long division the walk stops at index 2 instead of 1.
				if (stack.parent != null && stack.parent is LongDivBox && ((LongDivBox)stack.parent).longdivStyle.Equals(Styles.LEFT_TOP))
				{
					j = 2;
				}
				
				AbstractBox previousRow = currentRow;
				int currentColumns = ((TokensBox)previousRow).numberOfColumns;
				
				// Take position from first non-zero row
				int minSpaces = countSpaces(previousRow, alignLeft);
				
				while (previousRow.childPos > j && !((TokensBox) previousRow.parent.getChild(previousRow.childPos - 1)).containsMSLine())
				{
					previousRow = previousRow.parent.getChild(previousRow.childPos - 1);
					int previousSpaces = countSpaces(previousRow, alignLeft);
					if (previousSpaces < minSpaces)
					{
						minSpaces = previousSpaces;
						currentRow = previousRow;
					}
					currentColumns = System.Math.Max(((TokensBox) previousRow).numberOfColumns, currentColumns);
				}
				
				// Every column the stack has beyond the widest row seen gives one line padding in
				// newRow. Example: 5 stack columns and a widest row of 3 give 2 paddings, added
				// with insertLinePadding(false) for left alignment and (true) otherwise.
				num = ((StackBox) previousRow.parent).numberOfColumns - currentColumns;
				for (i = 0; i < num; i++)
				{
					if (alignLeft)
					{
						((TokensBox) newRow).insertLinePadding(false);
					}
					else
					{
						((TokensBox) newRow).insertLinePadding(true);
					}
				}
			}
			
			bool currentRowMSLine = ((TokensBox) currentRow).containsMSLine();
			bool newRowMSLine = ((TokensBox) newRow).containsMSLine();
			// An msline row is copied by its line position, or by nothing when the line has zero
			// length. Any other row is copied child by child from the aligned end, up to its first
			// non-space.
			if (currentRowMSLine)
			{
				num = (((TokensBox) currentRow).getMSLineLength() == 0 ? 0 : ((TokensBox) currentRow).getMSLinePosition());
			}
			else
			{
				num = currentRow.getCount();
			}
			
			// Each pass adds one pad to newRow: an nbsp text box at the aligned end, or a line
			// padding when newRow holds an msline. Example: left-aligned [space, space, 7] and a
			// plain newRow give two nbsp boxes at the front and return 2. Right-aligned [7, space,
			// space] appends two and returns 0.
			for (i = 0; i < num; i++)
			{
				if (!currentRowMSLine)
				{
					AbstractBox ch = alignLeft ? currentRow.getChild(i) : currentRow.getChild(num - i - 1);
					if (!ch.isTextBox() || !((TextBox) ch).isSpace())
					{
						return (newRowMSLine ? 0 : (alignLeft ? i : 0));
					}
				}
				if (alignLeft)
				{
					if (newRowMSLine)
					{
						((TokensBox) newRow).insertLinePadding(true);
					}
					else
					{
						newRow.insertBox(0, TextBox.newTextBox0(Std.fromCharCode(160)));
					}
				}
				else
				{
					if (newRowMSLine)
					{
						((TokensBox) newRow).insertLinePadding(false);
					}
					else
					{
						newRow.appendBox(TextBox.newTextBox0(Std.fromCharCode(160)));
					}
				}
			}
			
			// Reached when every examined child was padding, as in an all-space row; i equals num
			// here.
			return (newRowMSLine ? 0 : (alignLeft ? i : 0));
		}
		
		/// <summary>
		/// Most cases end in one of three ways: they finish the insertion and return the selection
		/// to show, return null to refuse it, or compute a new selection and call this method
		/// again.
		/// </summary>
		private AbstractSelection insertBoxImpl(AbstractSelection sel, AbstractBox top, AbstractBox box)
		{
			AbstractBox bp = sel.getBox();
			
			// First StackBox child can not be empty
			if (box.isTextBox() && ((TextBox) box).type == TextBox.TEXT_MSLINE && !(bp.parent is StackBox))
			{
				// An msline cannot be inserted unless bp's parent is a stack. It is retried just
				// after bp inside the selectable box of bp's parent, so each call climbs one
				// level, and it is refused when that parent has no selectable box.
				if (bp.parent.getSelectableBox() != null)
				{
					return insertBoxImpl(bp.parent.getSelectableBox().getSelection(bp.childPos + 1, bp.childPos + 1,null,null), top, box);
				}
				else
				{
					return null;
				}
			}
			
			// The side results are reset only after the msline redirect, whose recursive call
			// resets them itself.
			insertUndoBox = null;
			desiredSelection = null;
			
			// Global caret position, saved before the tree changes so that paths which split boxes
			// can select the same spot again from top.
			int x0 = sel.getBeginPosition();
			
			// Insert new line
			if (box.isTextBox())
			{
				TextBox txt = (TextBox) box;
				if (txt.isNewLine())
				{
					// Enter on a stack selection adds an empty row at the caret index. The row is
					// padded from the row that was at that index and now follows it; with no such
					// row, the new row itself is passed.
					if (bp is StackBox)
					{
						TokensBox newRow = new TokensBox();
						bp.insertBox(sel.x0, newRow);
						int pos = setSmartStackPosition(bp.getChild(sel.x0 + 1 < bp.getCount() ? sel.x0 + 1 : sel.x0), newRow, false);
						
						return newRow.getSelection(pos, 0,null,null);
					}
					else if (bp.parent != null && bp.parent is StackBox)
					{
						TokensBox newRow = new TokensBox();
						// Enter at the start of a non-empty row puts the new row above it;
						// anywhere else it goes below.
						if (sel.x0 == 0 && bp.getCount() > 0)
						{
							bp.parent.insertBox(bp.childPos, newRow);
						}
						else
						{
							bp.parent.insertBox(bp.childPos + 1, newRow);
						}
						
						int pos = setSmartStackPosition(bp, newRow,false);
						
						// The returned selection covers the whole new row in the stack;
						// desiredSelection holds the caret inside it, after the padding.
						desiredSelection = newRow.getSelection(pos, 0,null,null);
						
						return newRow.parent.getSelectableBox().getSelection(newRow.childPos, newRow.childPos + 1,null,null);
					}
					else if (bp.parent != null && bp.parent is ActionBox)
					{
						if (bp.parent.parent != null)
						{
							ActionBox action = (ActionBox)bp.parent;
							// Enter inside an argument placeholder is moved to just after the
							// action box in its parent.
							if (ActionBox.ACTIONTYPE_ARGUMENT.Equals(action.actiontype))
							{
								return this.insertBoxImpl(action.parent.getSelectableBox().getSelection(action.childPos + 1, action.childPos + 1,null,null), top, box);
							}
						}
					}
					if(!allowInnerNewLines) {
						if (!bp.isTextBox() && !bp.parent.isTopBox()) {
							// The position just past the end of bp's parent, so the new line
							// leaves the nested box and is inserted after it.
							AbstractSelection newSel = BoxUtils.select(top,BoxUtils.getPositionToTop(bp.parent) + BoxUtils.getAllPositions(bp.parent),0);
							return this.insertBoxImpl(newSel,top,box);
						}
					}
				}
			}
			
			// A single character typed into an empty strike enclosure may turn into its negated
			// symbol instead of being inserted.
			AbstractSelection negsel = doNegation(sel, box, top);
			if (negsel != null)
				return negsel;
			
			// Inside paragraphs only text is accepted; the check also retypes accepted text boxes
			// as plain text.
			if (!this.insertIntoParagraphAllowed(sel,top,box)) return null;
			
			// When a TopBox is received just insert its only child
			if (box.isTopBox())
			{
				// A TopBox is not inserted itself. Its first child is inserted instead, taking the
				// top's display-style flag when the child has none of its own.
				AbstractBox child = box.getChild(0);
				if (box.styles.isFlagMask(BoxStyle.DISPLAY_STYLE_FLAG) && !child.styles.isFlagMask(BoxStyle.DISPLAY_STYLE_FLAG))
				{
					child.styles.setFlag(BoxStyle.DISPLAY_STYLE_FLAG,box.styles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG));
				}
				
				return insertBoxImpl(sel, top, box.getChild(0));
			}
			
			// Insert into MSCELL
			if (bp.isTokensBox())
			{
				TokensBox tb = (TokensBox) bp;
				// The target row contains an msline: a single space pads the line, and any other
				// content goes to another row.
				if (tb.containsMSLine())
				{
					// Trick: when space (single space) is entered within selection
					// U: A|B
					// Should expect: A_|_B (starting from left, pressing _)
					// instead of: A|_B
					AbstractBox checkForSpace = box;
					// doingTrick ends up true for anything except one space TextBox, given bare or
					// as the only child of a TokensBox. True sends the content to another row;
					// false pads the msline row.
					bool doingTrick = false;
					if (box.isTokensBox())
					{
						if (box.getCount() != 1)
						{
							doingTrick = true;
						}
						else
						{
							checkForSpace = box.getChild(0);
						}
					}
					if (!checkForSpace.isTextBox())
					{
						doingTrick = true;
					}
					else
					{
						TextBox txt = (TextBox) checkForSpace;
						if (!txt.isSpace())
						{
							doingTrick = true;
						}
					}
					
					// Else, if this continues, will ignore doingTrick logic.
					if (doingTrick)
					{
						bool boxNewLine = box.isTokensBox() && ((TokensBox) box).containsMSLine();
						
						TokensBox @ChildTokens = boxNewLine ? (TokensBox) box : new TokensBox();
						bool addedAtMSCELLParent = false;
						// A new row is added after bp only when bp is the last row or the next row
						// also holds an msline. Otherwise no row is added and the recursive call
						// below inserts at the position after bp.
						if (bp.childPos == bp.parent.getCount() - 1)
						{
							bp.parent.appendBox(@ChildTokens);
							addedAtMSCELLParent = true;
						}
						else if (((TokensBox) bp.parent.getChild(bp.childPos + 1)).containsMSLine())
						{
							bp.parent.insertBox(bp.childPos + 1, @ChildTokens);
							addedAtMSCELLParent = true;
						}
						
						if (boxNewLine)
						{
							// An msline row given as content becomes the added row itself; the
							// caret target spans all of its positions.
							desiredSelection = BoxUtils.select(top, BoxUtils.getPositionToTop(box), BoxUtils.getAllPositions(box)); 
							return @ChildTokens.parent.getSelectableBox().getSelection(@ChildTokens.childPos, @ChildTokens.childPos + 1,null,null);
						}
						else
						{
							// The content is inserted one position past bp's end. The caller gets
							// the whole added row selected when a row was added and the insert
							// worked, otherwise whatever the recursion returned.
							AbstractSelection newSel = BoxUtils.select(top, BoxUtils.getPositionToTop(bp) + BoxUtils.getAllPositions(bp) + 1, 0);
							AbstractSelection insertSel = insertBoxImpl(newSel, top, box);
							
							if (!addedAtMSCELLParent || insertSel == null)
							{
								return insertSel;
							}
							else
							{
								return @ChildTokens.parent.getSelectableBox().getSelection(@ChildTokens.childPos, @ChildTokens.childPos + 1,null,null);
							}
						}
					}
					else
					{
						// A space at the start of the row pads the line with
						// insertLinePadding(true), anywhere else with (false). The row is cloned
						// first for undo, and the caret goes to 0 or 1 inside it.
						if (sel.x0 == 0)
						{
							insertUndoBox = tb.cloneBox();
							tb.insertLinePadding(true);
							
							desiredSelection = tb.getSelection(0, 0,null,null);
							return tb.parent.getSelectableBox().getSelection(tb.childPos, tb.childPos + 1,null,null);
						}
						else
						{
							insertUndoBox = tb.cloneBox();
							tb.insertLinePadding(false);
							
							desiredSelection = tb.getSelection(1, 1,null,null);
							return tb.parent.getSelectableBox().getSelection(tb.childPos, tb.childPos + 1,null,null);
						}
					}
				}
				
				// Insert MSROW in non-empty MSCELL
				if (bp.getCount() > 0 && box.isTokensBox() && ((TokensBox) box).containsMSLine())
				{
					int pos = 0;
					if (sel.x0 == 0)
					{
						bp.parent.insertBox(bp.childPos, box);
					}
					else
					{
						bp.parent.insertBox(bp.childPos + 1, box);
					}
					
					if (bp.parent.parent != null && bp.parent.parent is LongDivBox)
					{
						pos = setSmartStackPosition(bp, box,true);
					}
					
					// The caret target is one past the pad count from setSmartStackPosition, which
					// is 0 outside long division.
					desiredSelection = box.getSelectableBox().getSelection(pos + 1, 0,null,null);
					return box.parent.getSelectableBox().getSelection(box.childPos, box.childPos + 1,null,null);
				}
				
				// Insert MSCARRIES
				if (box.isTokensBox() && ((TokensBox) box).type == TokensBox.MSCARRIES)
				{
					if (bp.parent == null)
					{
						return null;
					}
					
					// If not direct child of a stack, go up until parent is a stack
					if (!(bp.parent is StackBox))
					{
						// Climbs to the first ancestor with a selectable box and retries just
						// after the child the climb came from.
						int xpos = bp.childPos;
						bp = bp.parent;
						while (bp.getSelectableBox() == null)
						{
							xpos = bp.childPos;
							bp = bp.parent;
						}
						return this.insertBoxImpl(bp.getSelectableBox().getSelection(xpos + 1, 0,null,null), top, box);
					}
					
					// starting is true for left-aligned stacks: the scan goes left from the child
					// before the caret down to index 1, otherwise right to the row end. This
					// changes sel.x0 on the caller's selection object.
					bool starting = ((StackBox) bp.parent).stackalign.Equals(Styles.LEFT);
					// x0-- : to be at the left of the line
					if (starting)
					{
						sel.x0--;
					}
					for (bool condition = starting ? (sel.x0 > 0) : (sel.x0 < bp.getCount()); condition;)
					{
						AbstractBox ch = bp.getChild(sel.x0);
						if (ch.isTextBox() && ((TextBox) ch).type == TextBox.TEXT_MN)
						{
							// A number text adds getLocalPositions()+1 nbsp boxes; any other child
							// adds exactly one.
							for (int i = 0, n = ch.getSelectableBox().getLocalPositions() + 1; i < n; i++)
							{
								box.appendBox(TextBox.newTextBox0(Std.fromCharCode(160)));
							}
						}
						else
						{
							box.appendBox(TextBox.newTextBox0(Std.fromCharCode(160)));
						}
						
						if (starting)
						{
							sel.x0--;
							condition = sel.x0 > 0;
						}
						else
						{
							sel.x0++;
							condition = sel.x0 < bp.getCount();
						}
					}
					
					// Only a carries row directly above bp is reused.
					TokensBox carriesRow = bp.childPos > 0 && ((TokensBox)bp.parent.getChild(bp.childPos - 1)).type == TokensBox.MSCARRIES ? (TokensBox)bp.parent.getChild(bp.childPos - 1) : null;
					if (carriesRow == null)
					{
						bp.parent.insertBox(bp.childPos, box);
						desiredSelection = ((TokensBox) box).getSelection(starting ? box.getCount() : 0, starting ? box.getCount() : 0,null,null);
						
						return box.parent.getSelectableBox().getSelection(box.childPos, box.childPos + 1,null,null);
					}
					
					// Example: an existing row of 3 and a new one of 5 give diff -2. The row is
					// padded to 5, the caret goes to 5 (left) or 0, and the result selects the two
					// added pads, (5, 3) or (0, 2). An existing row of 6 and a new one of 4 give
					// diff 2, no padding, one marked cell (4, 5) or (1, 2), and null.
					int diff = carriesRow.getCount() - box.getCount();
					int ldiff = -diff;
					while (carriesRow.getCount() < box.getCount())
					{
						if (starting)
						{
							carriesRow.appendBox(TextBox.newTextBox0(Std.fromCharCode(160)));
						}
						else
						{
							carriesRow.insertBox(0, TextBox.newTextBox0(Std.fromCharCode(160)));
						}
					}
					
					if (diff < 0)
					{
						diff = 0;
					}
					int carriesX0 = starting ? carriesRow.getCount() - diff : diff;
					int carriesX1 = carriesX0;
					if (diff > 0)
					{
						if (!starting)
						{
							carriesX0--;
						}
						else
						{
							carriesX1++;
						}
					}
					
					desiredSelection = carriesRow.getSelection(carriesX0, carriesX1,null,null);
					
					if (diff > 0)
					{
						// Could not insert carries because there is not enough space
						return null;
					}
					
					return starting ? carriesRow.getSelection(carriesRow.getCount(),carriesRow.getCount() - ldiff,null,null) : carriesRow.getSelection(0,ldiff,null,null);
				}
			}
			
			// Insert into MS*
			if (sel is TextSelection)
			{
				TextSelection ts = (TextSelection) sel;
				
				// An empty text box takes the new box directly.
				if ((ts.box.getText().Length == 0))
				{
					sel.insertBox(box);
				}
				else
				{
					// Within MSCARRIES, text box is looser node than MSELEMENTS.
					if (bp.parent.parent != null && bp.parent.parent is StackBox && ((box.isTextBox() && (((TextBox) box).type == TextBox.TEXT_MSLINE || ((TextBox) box).isNewLine())) || (box.isTokensBox() && (((TokensBox) box).type == TokensBox.MSCARRIES || ((TokensBox) box).containsMSLine()))))
					{
						// Inside a stack row, lines, new lines, carries and msline rows never go
						// inside the text. Carries are padded and retried beside the text box; the
						// rest are retried at position 1 of the text box's parent.
						if (box.isTokensBox() && ((TokensBox) box).type == TokensBox.MSCARRIES)
						{
							if (bp.parent == null)
							{
								return null;
							}
							
							// If not direct child of a MS*, go up until parent is a MS*
							if (!bp.parent.isTokensBox() || (((TokensBox) bp.parent).type != TokensBox.MSROW && ((TokensBox) bp.parent).type != TokensBox.MSCARRIES))
							{
								int xpos = bp.childPos;
								bp = bp.parent;
								while (bp.getSelectableBox() == null)
								{
									xpos = bp.childPos;
									bp = bp.parent;
								}
								return this.insertBoxImpl(bp.getSelectableBox().getSelection(xpos + 1, 0,null,null), top, box);
							}
							
							// One nbsp is added per position between the caret and the aligned end
							// of the text: x0 of them when left-aligned, count - x0 otherwise.
							// sel.x0 is changed in place.
							int count = bp.getSelectableBox().getLocalPositions();
							bool starting = ((StackBox) bp.parent.parent).stackalign.Equals(Styles.LEFT);
							for (bool condition = starting ? (sel.x0 > 0) : (sel.x0 < count); condition;)
							{
								box.appendBox(TextBox.newTextBox0(Std.fromCharCode(160)));
								if (starting)
								{
									sel.x0--;
									condition = sel.x0 > 0;
								}
								else
								{
									sel.x0++;
									condition = sel.x0 < count;
								}
							}
							
							// Left alignment retries before the text box, right alignment after
							// it.
							if (starting)
							{
								return insertBoxImpl(ts.box.parent.getSelectableBox().getSelection(ts.box.childPos, ts.box.childPos,null,null), top, box);
							}
							else
							{
								return insertBoxImpl(ts.box.parent.getSelectableBox().getSelection(ts.box.childPos + 1, ts.box.childPos + 1,null,null), top, box);
							}
							
						}
						else
						{
							return insertBoxImpl(ts.box.parent.getSelectableBox().getSelection(1, 1,null,null), top, box);
						}
					}
					// Ordinary case: split the text at the caret, select the same global position
					// again, which now lies between the two halves, and insert there.
					splitTextBox(ts.box, ts.x0);
					AbstractSelection nAbstractSelection = BoxUtils.select(top, x0, 0);
					return insertBoxImpl(nAbstractSelection, top, box);
				}
			}
			else if (sel is MatrixSelection)
			{
				// In a matrix, a row with one child is unwrapped and retried, and a MatrixBox is
				// inserted directly. Other content falls past these branches and, since the tokens
				// branch excludes matrix selections, ends at the final null unless the selection
				// is also a StackSelection.
				if (box.isTokensBox())
				{
					if (box.getCount() == 1)
					{
						// Allow Google-like expressions
						return insertBoxImpl(sel, top, box.getChild(0));
					}
				}
				else if (box is MatrixBox)
				{
					sel.insertBox(box);
					return sel;
				}
			}
			if (sel is StackSelection)
			{
				sel.insertBox(box);
				return sel;
			}
			else if (sel is TokensSelection && !(sel is MatrixSelection))
			{
				// Auto-join attached character (think combining)
				if (box.isTextBox())
				{
					String txt = ((TextBox) box).getText();
					
					// A combining character right after an identifier text is added into that
					// identifier through a text selection instead of becoming its own token.
					if (x0 > 0 && WCharacterBase.isCombining(txt))
					{
						AbstractBox ch = bp.getChild(x0 - 1);
						if (ch.isTextBox())
						{
							TextBox ch_txt = (TextBox) ch;
							if (ch_txt.type == TextBox.TEXT_MI)
							{
								TextSelection ts = TextSelection.newTextSelection0(ch_txt, 0, 0,null,null);
								ts.insertBox(box);
								return ts;
							}
						}
					}
					
					// Or auto-join empty generated box with text
					TokensSelection ls = (TokensSelection) sel;
					SelectableBox s = ls.box;
					// A row holding only one empty text box takes the new text inside that box. If
					// an ancestor is an argument action, that action is unwrapped and one position
					// before x0 is selected.
					if (s.getCount() == 1 && s.getChild(0).isTextBox() && (((TextBox) s.getChild(0)).getText().Length == 0))
					{
						TextSelection ts = TextSelection.newTextSelection0((TextBox) s.getChild(0), 0, 0,null,null);
						ts.insertBox(box);
						if (deleteMaction(ts.box))
						{
							return BoxUtils.select(top, x0 - 1, 1);
						}
						return ts;
					}
				}
				
				if (box.isTokensBox())
				{
					
					// When the content starts with an apply-on-insert argument action whose
					// argument is still empty, the box left of a collapsed caret may become that
					// argument.
					ActionBox leftAction = getLeftActionArgumentBox(box);
					if (leftAction != null && leftAction.wrsapplyoninsert && leftAction.getCount() == 1 && leftAction.getChild(0).isTokensBox() && leftAction.getChild(0).getCount() == 0)
					{
						AbstractBox arg = getArgument((TokensSelection) sel);
						// For a replaceable argument the placeholder is removed. Inside a stack,
						// the argument is also copied into the new content and the original
						// deleted; outside a stack only the placeholder is removed before the
						// normal insertion below.
						if (arg != null && canReplaceActionBox(arg))
						{
							leftAction.getParent().delete(leftAction.childPos, 1);
							if (bp.parent is StackBox)
							{
								box.insertBox(0, arg.cloneBox());
								((TokensBox)box).trimeable = false;
								// The result of this call is not used; the returned selection is
								// built from box's new position.
								insertBoxImpl(sel, top, box);
								arg.getParent().delete(arg.childPos, 1);
								insertUndoBox = arg;
								// The caret goes to box's second child, the first one after the
								// moved argument.
								desiredSelection = BoxUtils.select(top, BoxUtils.getPositionToTop(box.getChild(1)), 0);
								return bp.getSelectableBox().getSelection(box.childPos, box.childPos + 1,null,null);
							}
						}
						else 
						{
							// With no argument to take, trimming is turned off inside a stack so
							// padding spaces survive; elsewhere the caret is aimed at the empty
							// argument.
							if (bp.parent is StackBox)
							{
								// Do not trim in stacks, avoid removing useful spaces
								((TokensBox)box).trimeable = false;
							} 
							else
							{
								desiredSelection = leftAction.getChild(0).getSelectableBox().getSelection(0, 0,null,null);
							}
						}
					}
					
					// insert one by one
					int size = sel.getBox().getCount();
					// Inserts through a copy so that sel still describes the region before the
					// insertion. If sel's box is inside an argument action, that action is
					// unwrapped. If the copy stayed in the same box it is returned; otherwise sel
					// is widened by the children gained. Example: 3 children before, 5 after, x0 =
					// 1 gives x1 = 3.
					AbstractSelection sel1 = TokensSelection.newTokensSelection0(sel.getBox(), sel.x0, sel.x1, sel.left, sel.right);
					sel1.insertBox(box);
					if (deleteMaction(sel.getBox()))
					{
						sel = BoxUtils.select(top, x0 - 1, 1);
					}
					else if (sel1.getBox() == sel.getBox())
					{
						sel = sel1;
					}
					else
					{
						sel.x1 = sel.x0 + sel.getBox().getCount() - size;
						desiredSelection = sel1;
					}
					return sel;
				}
				else
				{
					// Any other single box is wrapped in a new TokensBox and inserted as a
					// one-child row.
					AbstractBox nbox = TokensBox.newTokensBox0(box);
					return insertBoxImpl(sel, top, nbox);
				}
			}
			else
			{
				return null;
			}
		}
		
		/// <summary>
		/// The target counts as a paragraph when the parent of sel's box, or its grandparent
		/// through one TokensBox, is a ParagraphBox. There, TokensBox and TopBox content is
		/// accepted only if every descendant passes, text boxes are retyped TEXT_PLAIN as they are
		/// checked, and any other box refuses the insertion. Elsewhere everything is allowed.
		/// </summary>
		private bool insertIntoParagraphAllowed(AbstractSelection sel, AbstractBox top, AbstractBox box)
		{
			AbstractBox p = sel.getBox().getParent();
			if(p is TokensBox) p = p.getParent();

			if(p is ParagraphBox) {
				if(box is TokensBox || box is TopBox) {
					for(int i = 0; i < box.getCount(); i++)
						if(!this.insertIntoParagraphAllowed(sel,top,box.getChild(i)))
							return false;
					
					return true;
				} else if(box is TextBox) {
					TextBox t = (TextBox) box;
					t.type = TextBox.TEXT_PLAIN;
					
					return true;
				} else
					return false;
			} else
				return true;
		}

		/// <summary>
		/// Walks up from ab to the nearest ActionBox. An argument action is replaced in its
		/// container by its children, then gets a fresh empty TokensBox child, is recorded as
		/// insertUndoBox and true is returned. A non-argument action or reaching the root gives
		/// false.
		/// </summary>
		private bool deleteMaction(AbstractBox ab)
		{
			if (ab is ActionBox)
			{
				ActionBox action = (ActionBox) ab;
				if (ActionBox.ACTIONTYPE_ARGUMENT.Equals(action.actiontype))
				{
					AbstractBox container = action.getParent();
					int pos = action.childPos;
					container.delete(pos, 1);
					
					int i;
					int length = action.getCount();
					// In an MSROW container, a TokensBox child is flattened so that its children
					// go into the row directly.
					bool msrow = container.isTokensBox() && ((TokensBox) container).type == TokensBox.MSROW;
					
					for (i = 0; i < length; i++)
					{
						// Index 0 is read on every pass because the previous child has just been
						// deleted from the action.
						AbstractBox child = action.getChild(0);
						action.delete(0, 1);
						if (msrow && child.isTokensBox())
						{
							// N(MSROW) = N(MSROW) + N(MSROW)
							int j;
							int n = child.getCount();
							for (j = 0; j < n; j++)
							{
								AbstractBox ch = child.getChild(0);
								child.delete(0, 1);
								container.insertBox(pos + i + j, ch);
							}
						}
						else
						{
							container.insertBox(pos + i, child);
						}
					}
					
					insertUndoBox = action;
					action.appendBox(new TokensBox());
					return true;
				}
			}
			else if (ab.getParent() != null)
			{
				return deleteMaction(ab.getParent());
			}
			return false;
		}

		/// <summary>
		/// Follows first children down through TokensBoxes. Returns the argument ActionBox at the
		/// leftmost edge only when its parent has other children too, and null otherwise, including
		/// for an empty TokensBox.
		/// </summary>
		private ActionBox getLeftActionArgumentBox(AbstractBox b)
		{
			if (b.isTokensBox())
			{
				if (b.getCount() > 0)
				{
					return getLeftActionArgumentBox(b.getChild(0));
				}
			}
			else if (b is ActionBox)
			{
				ActionBox ab = (ActionBox) b;
				if (ActionBox.ACTIONTYPE_ARGUMENT.Equals(ab.actiontype) && ab.parent.getCount() > 1)
				{
					return ab;
				}
			}
			return null;
		}

		/// <summary>
		/// The box just left of a collapsed caret, or null for a range or a caret at 0.
		/// </summary>
		private AbstractBox getArgument(TokensSelection s)
		{
			if (s.x0 > 0 && s.x0 == s.x1)
			{
				return s.getBox().getChild(s.x0 - 1);
			}
			return null;
		}
		
		/// <summary>
		/// Changes new box position and, if necessary, trim or unite with
		/// below (right-hand-side boxes). This is derived from a draft MathML
		/// entering specification, but could be easily applied to a MathML
		/// insertion in standard MathML documents.
		/// 
		/// </summary>
		public void trimTextBox(AbstractBox b, int x0, int x1, int reason)
		{
			// Runs trimTextBox1 at x0 with begin set and at later positions without it. When x1 >
			// x0 both branches visit x0+1 through x1, and with x1 == x0 only x0 is visited. When
			// x1 < x0, only the STYLES branch also visits x1.
			trimTextBox1(b, x0, reason, true);
			
			if (reason == FormulaModel.STYLES_REASON)
			{
				for (int x = x0 + 1; x < x1; x++)
				{
					trimTextBox1(b, x, reason, false);
				}
				if (x0 != x1)
				{
					trimTextBox1(b, x1, reason, false);
				}
			}
			else
			{
				x0++;
				for (; x0 <= x1; x0++)
				{
					trimTextBox1(b, x0, reason, false);
				}
			}
		}
		
		/// <summary>
		/// Finds the box and local offset at global position x and does nothing when there is none.
		/// Inside a text box it splits at the offset unless both sides would join; between two text
		/// children of a row it merges them when joins allows. Reserved words are merged only for
		/// insert and undo, and never at the begin position.
		/// </summary>
		public void trimTextBox1(AbstractBox b, int x, int reason, bool begin)
		{
			BoxPosition bp = BoxUtils.findBoxPosition(b, x);
			if (bp == null)
				return;
			
			if (bp.b.isTextBox())
			{
				TextBox tb = (TextBox) bp.b;
				string left = tb.leftText(bp.x);
				string right = tb.rightText(bp.x);
				
				// After a split, bp.b is still the text box, so the row-level steps below are
				// skipped for this position.
				if (!joins(tb, left, tb, right, reason))
				{
					// Can have a different style but can not join
					splitTextBox(tb, bp.x);
				}
			}
			if (bp.b.isTokensBox())
			{
				TokensBox tb = (TokensBox) bp.b;
				if (bp.x > 0 && bp.x < tb.getCount())
				{
					AbstractBox b1 = tb.getChild(bp.x - 1);
					AbstractBox b2 = tb.getChild(bp.x);
					if (b1.isTextBox() && b2.isTextBox())
					{
						TextBox tb1 = (TextBox) b1;
						TextBox tb2 = (TextBox) b2;
						if (joins(tb1, tb1.getText(), tb2, tb2.getText(), reason))
						{
							tb1.setText(tb1.getText() + (tb2.getText()));
							tb.delete(tb2.childPos, 1);
						}
					}
				}
				
				if ((reason == FormulaModel.INSERT_REASON || reason == FormulaModel.UNDO_REASON) && !begin)
				{
					// The user shouldn't want to type a reservedWord just
					// like that. Break effectively everything afterwards.
					reservedWord(tb, bp.x);
				}
			}
		}
		
		/// <summary>
		/// tb keeps the left part, and a clone of tb takes the right part as the next sibling.
		/// Example: abc split at 1 becomes a and bc.
		/// </summary>
		private void splitTextBox(TextBox tb, int x)
		{
			string left = tb.leftText(x);
			string right = tb.rightText(x);
			
			tb.setText(left);
			TextBox @new = (TextBox) tb.cloneBox();
			@new.setText(right);
			
			tb.getParent().insertBox(tb.childPos + 1, @new);
		}

		/// <summary>
		/// Decides whether s1 of tb1 and s2 of tb2 may form one token; the same check keeps a box
		/// whole or merges neighbours. The rules run in order and the first that applies wins, so
		/// changing their order changes the results.
		/// </summary>
		private bool joins(TextBox tb1, string s1, TextBox tb2, string s2, 
			int reason)
		{
			var needsHideStyles = false;	
			
			// A new-line box loses its MTEXT flag and never joins; both boxes are checked before
			// returning, so both flags get cleared.
			if (tb1.isNewLine())
			{
				tb1.styles.setFlag(BoxStyle.MTEXT_FLAG, false);
				needsHideStyles = true;
			}
			
			if (tb2.isNewLine())
			{
				tb2.styles.setFlag(BoxStyle.MTEXT_FLAG, false);
				needsHideStyles = true;
			}

			// actualStyles are refreshed here because every comparison below reads them.
			dsp.updateStyles(tb1);
            dsp.updateStyles(tb2);
			
			if (needsHideStyles)
			{
				return false;
			}
			
			// Impossible to have different TextBox.STACK_DELIMITER_TYPE
			if (tb1.parent != null && tb1.parent.isTokensBox() && ((TokensBox) tb1.parent).type == TokensBox.MSCARRIES)
			{
				return false;
			}
			
			// A forced large operator joins when the pair forms the base of scripts or of an
			// under/over box.
			if (tb1.isLargeOp(dsp) && ((tb1.isForcedLargeOpProperty()) && isJoinInSubsupOrUnderoverBase(tb1, tb2)))
			{
				return true;
			}
			
			// The character rules look only at the last code point of s1 and the first of s2.
			int i = Utf8.charCodeAt(s1,Utf8.getLength(s1)-1);
			int x = Utf8.charCodeAt(s2,0);
			// differentMI is true when both sides are forced-ligature Arabic, or when both
			// touching characters are word characters; such pairs may still join when their styles
			// differ only in italic.
			bool differentMI = ((tb1.actualStyles.isFlag(BoxStyle.FORCED_LIGATURE_FLAG)) && (tb2.actualStyles.isFlag(BoxStyle.FORCED_LIGATURE_FLAG))
				&& WCharacterBase.isArabianString(s1) && WCharacterBase.isArabianString(s2)) || (WCharacterBase.isWord(i) && WCharacterBase.isWord(x));
			
			if (!tb1.actualStyles.equalStyle(tb2.actualStyles))
			{
				/// Allow 'ligature' fonts, ignoring italic flag.
				if (!differentMI)
				{
					return false;
				}
				
				if (tb1.actualStyles.equalStyleIgnoringFlags(tb2.actualStyles, BoxStyle.ITALIC_FLAG,false) == false)
				{
					return false;
				}
			}
			
			
			if (tb1.type == TextBox.TEXT_MTEXT && tb2.type == TextBox.TEXT_MTEXT)
			{
				return true;
			}
			
			// These character rules apply only when both strings are non-empty. Digits join, a
			// change of writing direction blocks, differentMI joins, and an identifier next to a
			// non-identifier blocks.
			if (s1.Length != 0 && s2.Length != 0)
			{
				if (WCharacterBase.isDigit(i) && WCharacterBase.isDigit(x))
					return true;
					
				// Same writing direction
				if (WCharacterBase.isRTL(i) != WCharacterBase.isRTL(x)) 
					return false;

				if (differentMI)
					return true;

				// Both identifiers or both not identifiers
				if (WCharacterBase.isIdentifier(i) != WCharacterBase.isIdentifier(x))
					return false;
				
			}
			
			if (tb1.type == TextBox.TEXT_MI && tb2.type == TextBox.TEXT_MI)
			{
				
				if (WCharacterBase.isArabianString(s1) || WCharacterBase.isArabianString(s2))
				{
					if (reason == FormulaModel.STYLES_REASON) // user has pressed the i button
					{
						return false;
					}
				}
				
				// Separate two equal (but empty) boxes, because otherwise last format would be lost
				if (tb1 == tb2 && !tb1.styles.isFlagMask(BoxStyle.ITALIC_FLAG) && reason == FormulaModel.STYLES_REASON)
				{
					tb1.notifyStylesChanged();
					return false;
				}
				
				// With JOIN_NORMAL_MI on, neighbouring non-italic identifiers join; italic
				// identifiers that reach this point stay apart.
				if (InsertBox.JOIN_NORMAL_MI && !tb1.actualStyles.isFlag(BoxStyle.ITALIC_FLAG))
				{
					return true;
				}
			}
			
			// Comparing the same TextBox
			if (tb1 == tb2 && tb1.type == TextBox.TEXT_MO)
			{
				// A single operator box is never split against itself.
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Styles that new input at x0 should take on, or a fresh BoxStyle when no source box is
		/// returned.
		/// </summary>
		public BoxStyle getCurrentInsertStyle(AbstractBox top, int x0)
		{
			AbstractBox b = getCurrentInsertStyleBox(top, x0);
			return b != null? b.styles : new BoxStyle();
		}
		
		/// <summary>
		/// Chooses the box whose style new input at x0 should copy. In a row, the start is the
		/// child left of the caret, the first child at position 0, or the empty row itself. The
		/// scan then looks at that box and its left siblings, then at each ancestor and its left
		/// siblings. It wants a text box that is neither a reserved word nor a large operator, or
		/// else any mtext, and returns the start box when none is found.
		/// </summary>
		public AbstractBox getCurrentInsertStyleBox(AbstractBox top, int x0)
		{
			BoxPosition bp = BoxUtils.findBoxPosition(top, x0);
			
			AbstractBox b = bp.b;
			if (bp.b.isTokensBox())
			{
				if (bp.x > 0)
					b = b.getChild(bp.x - 1);
				else
				{
					if (b.getCount() > 0)
						b = b.getChild(0);
					else
					{
						// return the empty box itself
						return b;
					}
				}
			}
			
			AbstractBox first = b;
			
			// find the matching mi style
			for (AbstractBox p = b.getParent(); p != null; p = p.getParent())
			{
				int pos = b.childPos;
				// The scan includes b itself, so a start box that qualifies is returned at once.
				for (; pos >= 0; pos--)
				{
					AbstractBox ch = p.getChild(pos);
					if (ch.isTextBox() && (!InsertBox.STYLES_ONLY_MI || BoxUtils.getTag(ch, dsp).Equals("mi")))
					{
						TextBox tb = (TextBox) ch;
						if (!isReservedWord(tb.getText()) && !tb.isLargeOp(dsp) || tb.type == TextBox.TEXT_MTEXT)
						{
							return ch;
						}
					}
				}
				b = p;
			}
			
			return first;
		}
		
		/// <summary>
		/// Applies style to b and, when rec is set, to every descendant; without force the style is
		/// first narrowed against each box's own styles. The same BoxStyle object is passed down,
		/// so narrowing it or clearing MTEXT at a non-token, non-text box also affects every box
		/// visited later, including later siblings.
		/// </summary>
		private void setStyles(AbstractBox b, BoxStyle @style, bool force, bool rec)
		{
			var tag = BoxUtils.getTag(b, dsp);
			if (!force)
			{
				// restrict, perhaps
				@style.restrict(b.styles, true);
			}
			
			// A break occurs when finding tags that aren't 'mi'
			if (!InsertBox.STYLES_ONLY_MI || tag.Equals("mi"))
			{
				b.setStyles(@style, force, false);
			}
			
			if (rec)
			{
				if (@style.isFlag(BoxStyle.MTEXT_FLAG) && !b.isTokensBox() && !b.isTextBox())
				{
					@style.setFlag(BoxStyle.MTEXT_FLAG, false);
				}
				
				for (int i = 0; i < b.getCount(); i++)
				{
					setStyles(b.getChild(i), @style, force, rec);
				}
			}
		}

		/// <summary>
		/// Rebuilds the wrs_string class in container. Every child loses it, then each pair of
		/// quote operator boxes marks itself and everything between, all the way down. Example:
		/// [quote, a, b, quote, c] marks indices 0 to 3 and leaves c. A quote with no partner marks
		/// nothing, and other non-text children are scanned on their own only when recursive.
		/// </summary>
		public void forceFormulaStrings(AbstractBox container, bool recursive)
		{
			if (container == null)
				return;

			// Index of the opening quote, or -1 while outside a string.
			int index = -1;
			
			for (int i = 0; i < container.getCount(); i++)
			{
				AbstractBox ch = container.getChild(i);

				// Remove wrs_string from all elements (tokens box too)
				if (ch.styles.hasClassType("wrs_string"))
				{
					ch.styles.removeClassType("wrs_string");
					ch.notifyStylesChanged();
				}

				if (ch.isTextBox())
				{
					TextBox tb = (TextBox)ch;
					if (tb.type == TextBox.TEXT_MO && isFormulaStringQuotingCharacter(tb.getText()))
					{
						if (index == -1)
						{
							index = i;
						}
						else
						{
							for (int j = index; j <= i; j++)
							{
								recursiveAddStringStyle(container.getChild(j));
							}
							index = -1;
						}
					}
				}
				else if (recursive)
				{
					forceFormulaStrings(ch, recursive);
				}
			}
		}

		/// <summary>
		/// Adds the class to b and every descendant, notifying only the boxes that change.
		/// </summary>
		private void recursiveAddStringStyle(AbstractBox b)
		{
			if (!b.styles.hasClassType("wrs_string"))
			{
				b.styles.addClassType("wrs_string");
				b.notifyStylesChanged();
			}
			for (int i = 0; i < b.getCount(); i++)
			{
				recursiveAddStringStyle(b.getChild(i));
			}
		}

		/// <summary>
		/// Removes the class from every descendant of b, but not from b itself.
		/// </summary>
		public void forceRemoveFormulaStrings(AbstractBox b)
		{
			if (b != null)
			{
				for (int i=0; i<b.getCount(); i++)
				{
					AbstractBox ch = b.getChild(i);

					if (ch.styles.hasClassType("wrs_string"))
					{
						ch.styles.removeClassType("wrs_string");
						ch.notifyStylesChanged();
					}

					forceRemoveFormulaStrings(ch);
				}
			}
		}

		private bool isFormulaStringQuotingCharacter(string s)
		{
			return Utf8.getLength(s) == 1 && Utf8.charCodeAt(s, 0) == 34;
		}

		/// <summary>
		/// Merges a reserved word that ends just before x0 in row tb. It walks left joining the
		/// texts of non-mtext, non-reserved text boxes and merges as soon as the joined string is
		/// reserved; a non-text child stops the walk. Example: s, i, n with x0 = 3 gives n, in,
		/// then sin; if sin is reserved, boxes 1 and 2 are deleted, box 0 becomes sin and x0
		/// becomes 1.
		/// </summary>
		private void reservedWord(TokensBox tb, int x0)
		{
			string str = "";
			for (int i = x0 - 1; i >= 0; i--)
			{
				AbstractBox ch = tb.getChild(i);
				if (ch.isTextBox())
				{
					TextBox chTB = (TextBox) ch;
					if (chTB.type != TextBox.TEXT_MTEXT && !chTB.isReserved())
					{
						str = chTB.getText() + str;
						if (isReservedWord(str))
						{
							tb.delete(i + 1, x0 - i - 1);
							chTB.setText(str);
							// One-character reserved words lose italic.
							if (str.Length == 1)
							{
								chTB.styles.setFlag(BoxStyle.ITALIC_FLAG, false);
							}
							chTB.notifyStylesChanged();
							x0 -= x0 - i - 1;
						}
					}
				}
				else
				{
					break;
				}
			}
		}

		/// <summary>
		/// Splits non reserved words containing more than one token into individual tokens </summary>
		public void forceSplitNotReservedWords(AbstractBox container, bool recursive)
		{
			// Each identifier that is not a reserved word, has no positionable flag and is not
			// marked reserved loses its italic setting. If it has more than one code point, it is
			// replaced by one box per code point with the same styles. Example: ab at i becomes
			// [ab, b], then [ab, a, b], the original is deleted and i skips past the new boxes.
			if (container == null)
				return;

			for (int i = 0; i < container.getCount(); i++)
			{
				AbstractBox ch = container.getChild(i);
				if (ch.isTextBox() && ((TextBox)ch).type == TextBox.TEXT_MI)
				{
					TextBox chTB = (TextBox)ch;
					string st = chTB.getText();
					if (!isReservedWord(st) && !ch.styles.isFlagMask(BoxStyle.POSITIONABLE_FLAG) && !chTB.isReserved())
					{
						ch.styles.removeFromFlag(BoxStyle.ITALIC_FLAG);
						if (Utf8.getLength(st) > 1)
						{
							for (int j = Utf8.getLength(st) - 1; j >= 0; j--)
							{
								TextBox split = new TextBox();
								split.setText(Utf8.sub(st, j, 1));
								split.setStyles(ch.styles, true, true);
								BoxUtils.initBox(split, dsp);
								container.insertBox(i + 1, split);
							}
							container.delete(i, 1);
							i += Utf8.getLength(st) - 1;
						}
					}
				}
				else if (recursive)
				{
					forceSplitNotReservedWords(ch, true);
				}
			}
		}

		/// <summary>
		/// Force existing reserved words to be validated (like pi, infinity...).
		/// </summary>
		public void forceReservedWords(AbstractBox container, bool recursive)
		{
			// f(sin(x)+cos(x))+pin (where pin -> pi*n)
			if (container == null)
				return;

			// Scans container for runs of identifier text boxes, where a number may continue a run
			// that has already started; the run's text builds up in word from index sidx. When a
			// run ends, its boxes are split and merged so each reserved word it contains sits in
			// exactly one box, and j is moved to follow the inserted and deleted boxes. Example:
			// p, i, n with pi reserved ends as pi, n.
			int sidx = 0; // index for candidate reservedWords
			int j = 0;
			string word = "";
			while (sidx < container.getCount())
			{
				AbstractBox child = j < container.getCount()? container.getChild(j) : null;
				TextBox textBoxChild = (child != null && child.isTextBox()) ? (TextBox) child : null;
				
				if (textBoxChild != null && (textBoxChild.type == TextBox.TEXT_MI || (textBoxChild.type == TextBox.TEXT_MN && word.Length > 0)) && !textBoxChild.isReserved())
				{
					string s = ((TextBox) child).getText();
					word = word + (s);
					// Fix serif variants for single italic characters
					if (child.styles.getFlagsMask() == BoxStyle.ITALIC_FLAG && !child.styles.isFlag(BoxStyle.ITALIC_FLAG))
					{
						// An identifier whose style mask holds only the italic flag, set to false,
						// has that flag removed from the mask.
						child.styles.removeFromFlag(BoxStyle.ITALIC_FLAG);
						child.notifyStylesChanged();
					}
				}
				else
				{
					// check for reserved words
					Iterator<string> i = reservedWords.iterator();
					while (i.hasNext())
					{
						String rw = i.next();
						int pos = word.IndexOf(rw);
						// pos starts as a character offset in word. The loops below turn it into
						// box x0 and an offset inside that box, and turn the end into box x1 with
						// y1 characters into it.
						while (pos >= 0)
						{
							int y0 = pos;
							int x0 = sidx;
							while (pos >= ((TextBox) container.getChild(x0)).getTextLength())
							{
								pos -= ((TextBox) container.getChild(x0)).getTextLength();
								x0++;
							}
							
							int y1 = pos + rw.Length;
							int x1 = x0;
							while (y1 > ((TextBox) container.getChild(x1)).getTextLength())
							{
								y1 -= ((TextBox) container.getChild(x1)).getTextLength();
								x1++;
							}
							
							// If the word starts inside box x0, that box is cut at pos, and the
							// rest becomes a new box with the same styles that now starts the
							// word.
							if (pos > 0)
							{
								// split in two conservant style, the one before
								// pos as the current x0
								TextBox @new = (TextBox) container.getChild(x0);
								TextBox newbox = new TextBox();
								newbox.setText(@new.getText().Substring(pos));
								@new.setText(@new.getText().Substring(0, pos));
								newbox.setStyles(@new.styles, true, true);
								BoxUtils.initBox(newbox, dsp);
								container.insertBox(x0 + 1, newbox);

								x0++;
								x1++;
								j++;
								if (x0 == x1)
								{
									y1 -= @new.getText().Length;
								}
							}
							
							TextBox lastAtX1 = (TextBox) container.getChild(x1);
							// If the word ends inside box x1, its first y1 characters move into a
							// new box placed before it.
							if (y1 < (lastAtX1.getText().Length))
							{
								TextBox @new = new TextBox();
								@new.setText(lastAtX1.getText().Substring(0, y1));
								lastAtX1.setText(lastAtX1.getText().Substring(y1));
								@new.setStyles(lastAtX1.styles, true, true);
								BoxUtils.initBox(@new, dsp);
								container.insertBox(x1, @new);
								j++;
							}
							
							TextBox last = (TextBox) container.getChild(x0);
							// Boxes x0 to x1 are merged into box x0, which holds the word.
							if (x1 != x0)
							{
								last.setText(rw);
								container.delete(x0 + 1, x1 - x0);
								j -= x1 - x0;
							}
							
							// Reset italic
							if (rw.Length == 1)
							{
								last.styles.setFlag(BoxStyle.ITALIC_FLAG, false);
							}
							last.notifyStylesChanged();
							
							// The next occurrence is searched for after the end of this one, in
							// the same word string.
							pos = word.IndexOf(rw, y0 + rw.Length);
						}
					}
					// The next run starts after the child that ended this one. That child is
					// recursed into when recursive; a null child past the end is passed on and
					// ignored there.
					sidx = j + 1;
					word = "";
					
					if (recursive)
					{
						forceReservedWords(child, true);
					}
				}
				++j;
			}
		}
		
		/// <summary>
		/// Exact match against reservedWords, otherwise the single-character table.
		/// </summary>
		public bool isReservedWord(string str)
		{
			Iterator<string> i = reservedWords.iterator();
			while (i.hasNext())
			{
				if (i.next().Equals(str))
				{
					return true;
				}
			}
			
			return isReservedChar(str);
		}

		public bool isReservedChar(string str)
		{
			if (Utf8.getLength(str) == 1)
			{
				// return true for all the initial
				// set of chars. This works when str just
				// has a char, which is most of the 
				// cases.
				int c = Utf8.charCodeAt(str, 0);
				for (int i = 0; i < reservedChars.Length; i++)
				{
					if (c == reservedChars[i])
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Decides whether the box left of the caret may fill an argument placeholder. Without
		/// autoformat anything qualifies; with it, only non-text boxes, non-operator text and
		/// single-character operators listed in MACTION_REPLACE_OPERATORS.
		/// </summary>
		private bool canReplaceActionBox(AbstractBox box)
		{
			if (!dsp.getAutoformat()) // old editor compatibility
			{
				return true;
			}
			else if (!box.isTextBox())
			{
				return true;
			}
			else
			{
				TextBox textBox = (TextBox) box;
				if (!(textBox.type == TextBox.TEXT_MO))
				{
					return true;
				}
				else
				{
					string s = textBox.getText();
					// The @ delimiters make s match a whole entry rather than part of one.
					if (s.Length == 1 && MACTION_REPLACE_OPERATORS.IndexOf("@" + s + "@") >= 0)
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// @-separated list of operator characters read by canReplaceActionBox.
		/// </summary>
		public static String MACTION_REPLACE_OPERATORS = ("@)@]@}@|@'@" + Std.fromCharCode(0xfffd) + "@");

		/// <summary>
		/// True when a and b share an MROW that is the control of an under/over box. When that MROW
		/// is inside an under/over box but is not its control, the result is false without checking
		/// scripts. Otherwise it is true when the child right after the later of the two is a
		/// SubSupBox.
		/// </summary>
		private bool isJoinInSubsupOrUnderoverBase(TextBox a, TextBox b)
		{
			if (a.parent == null || b.parent == null || a.parent != b.parent || !a.parent.isTokensBox() || ((TokensBox) a.parent).type != TokensBox.MROW)
			{
				return false;
			}
			TokensBox contained = (TokensBox) a.parent;
			if (contained.parent != null && contained.parent.isUnderOver())
			{
				return ((UnderOverBox) contained.parent).getControl() == contained;
			}
			int next = IntegerTools.max(a.childPos,b.childPos) + 1;
			return next < contained.getCount() && contained.getChild(next) is SubSupBox;
		}
	}
}
