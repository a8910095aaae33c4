/*
 * Represents a selection inside one TextBox, where x0 and x1 are character offsets into its text.
 * Editing rebuilds the text from leftText and rightText around the change and then calls
 * notifyChange. When the text left over has a space at either end, that outermost space becomes a
 * non-breaking space.
 */
using System;

namespace com.belrabex.editor.formula.box {
	public class TextSelection : AbstractSelection {

		public TextBox box;

		public TextSelection() {
		}

		public static TextSelection newTextSelection0(TextBox box, int x0, int x1, AbstractSelection left, AbstractSelection right) {
			TextSelection selection = new TextSelection();
			selection.box = box;
			selection.x0 = x0;
			selection.x1 = x1;
			selection.left = left;
			selection.right = right;
			return selection;
		}

		public override void insertBox(AbstractBox insertedBox) {
			TextBox textBox = (TextBox)insertedBox;
			// The inserted text replaces the text between x0 and x1, and x1 moves to x0 plus the
			// inserted length so the selection covers the new text.
			this.box.setText(this.box.leftText(x0) + textBox.getText() + this.box.rightText(x1));
			x1 = x0 + textBox.getTextLength();
			this.box.notifyChange();
		}

		public override bool deleteSelection(bool beforeInsert) {
			String remaining = this.box.leftText(x0) + this.box.rightText(x1);
			this.box.setText(preserveSpaceAffixes(remaining));
			x1 = x0;
			this.box.notifyChange();
			return true;
		}

		public override SelectableBox getBox() {
			return this.box;
		}

		public override int getBeginPosition() {
			return BoxUtils.getPositionToTop(this.box) + x0;
		}

		public override int getEndPosition() {
			return BoxUtils.getPositionToTop(this.box) + x1;
		}

		public override bool isEditable() {
			return true;
		}

		public override bool fillToLeft() {
			x0 = -1;
			return true;
		}

		public override bool fillToRight() {
			x1 = this.box.getTextLength() - 1;
			return true;
		}

		public override AbstractBox getSelectionBox(DefaultStylesProvider dsp) {
			String selectedText = this.box.midText(x0, x1);
			if (this.box.type == TextBox.TEXT_MTEXT) {
				selectedText = preserveSpaceAffixes(selectedText);
			}
			TextBox textBox = new TextBox();
			textBox.setText(selectedText);
			BoxUtils.copyStyles(this.box, textBox);
			return textBox;
		}

		/// <summary>
		/// Replaces only the first and last characters, and only when they are spaces: "  a "
		/// becomes NBSP, " a", NBSP. A lone " " becomes a single NBSP, because the trailing check
		/// requires a length above 1.
		/// </summary>
		private static String preserveSpaceAffixes(String s) {
			int length = s.Length;
			bool leadingSpace = com.belrabex.std.StringTools.StartsWith(s, " ");
			bool trailingSpace = com.belrabex.std.StringTools.EndsWith(s, " ") && length > 1;
			if (leadingSpace && trailingSpace && s.Length > 1) {
				return NBSP + s.Substring(1, length - 2) + NBSP;
			} else if (leadingSpace) {
				return NBSP + s.Substring(1);
			} else if (trailingSpace) {
				return s.Substring(0, length - 1) + NBSP;
			} else {
				return s;
			}
		}

		private static String NBSP = com.belrabex.std.Std.fromCharCode(160);
	}
}
