namespace com.belrabex.editor.formula.box {
    
    
    /// <summary>
    /// Selection inside a stack box, where each child is a row.
    /// </summary>
    public class StackSelection : com.belrabex.editor.formula.box.TokensSelection {
        
        public static com.belrabex.editor.formula.box.StackSelection newStackSelection0(com.belrabex.editor.formula.box.SelectableBox box, int x0, int x1, com.belrabex.editor.formula.box.AbstractSelection left, com.belrabex.editor.formula.box.AbstractSelection right) {
            com.belrabex.editor.formula.box.StackSelection s = new com.belrabex.editor.formula.box.StackSelection();
            s.box = box;
            s.x0 = x0;
            s.x1 = x1;
            s.left = null;
            s.right = null;
            bool fix0 = false;
            bool fix1 = false;
            // Fix for the case when selecting an invisible empty backwards element in a stack.
            // When it is backwards, it has to be the right extreme always,
            // and the deletion and styling of the box adds it to the selection in the generic code.
            // Instead we fix the selection so that it doesn't happen.
            // Also for the style colors
            if ((right != null && right.getBox().getCount() == 0 && right.backwards == true)) {
                fix1 = true;
                s.x1++;
                right = null;
            }
            // The empty left row is not absorbed when the backwards case above already collapsed a
            // caret.
            if (!(fix1 && x0 == x1))if ((left != null && left.getBox().getCount() == 0)) {
                fix0 = true;
                s.x0--;
                left = null;
            }
            // All these cases are for fixing the case when selecting a block and its internal empty block
            // and the position of the borders.
            if ((!fix1 && left != null && left.x0 != left.x1)) {
                s.x0--;
                left = null;
            }
            if ((right != null && (right.x0 != right.x1 || !(right.getBox().getCount() != 0 || fix0)))) {
                s.x1++;
                right = null;
            }
            return s;
        }
        
        /// <summary>
        /// Keeps the edge selections as given, without the adjustments made by newStackSelection0.
        /// </summary>
        public static com.belrabex.editor.formula.box.StackSelection newStackSelection1(com.belrabex.editor.formula.box.SelectableBox box, int x0, int x1, com.belrabex.editor.formula.box.AbstractSelection left, com.belrabex.editor.formula.box.AbstractSelection right) {
            com.belrabex.editor.formula.box.StackSelection s = new com.belrabex.editor.formula.box.StackSelection();
            s.box = box;
            s.x0 = x0;
            s.x1 = x1;
            s.left = left;
            s.right = right;
            return s;
        }
        
        public override void deselect(com.belrabex.editor.formula.box.AbstractSelection unselectedArea) {
        }
        
        /// <summary>
        /// Edge selections are wrapped in tokens boxes so each becomes one row of the copied stack.
        /// </summary>
        public override com.belrabex.editor.formula.box.AbstractBox getSelectionBox(com.belrabex.editor.formula.DefaultStylesProvider dsp) {
            com.belrabex.editor.formula.box.StackBox sb = new com.belrabex.editor.formula.box.StackBox();
            if ((this.left != null)) {
                sb.appendBox(com.belrabex.editor.formula.box.TokensBox.newTokensBox0(this.left.getSelectionBox(dsp)));
            }
            for (
            int i = this.x0; (i < this.x1); i++) {
                sb.appendBox(this.box.getChild(i).cloneBox());
            }
            if ((this.right != null)) {
                com.belrabex.editor.formula.box.AbstractBox abox = this.right.getSelectionBox(dsp);
                sb.appendBox(com.belrabex.editor.formula.box.TokensBox.newTokensBox0(abox));
            }
            com.belrabex.editor.formula.box.BoxUtils.copyStyles(this.box, sb);
            return sb;
        }
        
        public override void insertBox(com.belrabex.editor.formula.box.AbstractBox b) {
            // A pasted stack gives its rows one by one, each keeping its own styles over the
            // stack's; anything else is inserted as a single row.
            if ((b is com.belrabex.editor.formula.box.StackBox)) {
                int p = 0;
                int nc = b.getCount();
                while ((p < nc)) {
                    com.belrabex.editor.formula.box.AbstractBox ebn = b.getChild(p);
                    com.belrabex.util.graphics.BoxStyle est = ebn.styles.cloneStyle();
                    ebn.styles.joinMe(b.styles);
                    ebn.styles.joinMe(est);
                    this.box.insertBox((this.x0 + p), ebn);
                    p++;
                }
                this.x1 = (this.x0 + nc);
            }
            else {
                this.box.insertBox(this.x0, b);
                this.x1 = (this.x0 + 1);
            }
            this.box.notifyChange();
        }
    }
}
