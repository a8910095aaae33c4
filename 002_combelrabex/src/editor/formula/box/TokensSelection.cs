/*
 * Represents a selection of the children from index x0 up to but not including x1 inside one
 * SelectableBox. Optional left and right sub-selections cover partly selected content at each end.
 * Deleting, copying and position queries delegate to those sub-selections where they exist and
 * handle the local range themselves. After insertBox or deleteSelection, x0 and x1 are updated so
 * the selection spans the new content or collapses to a caret at x0.
 */
namespace com.belrabex.editor.formula.box {
    
    
    public class TokensSelection : AbstractSelection {
        
        public SelectableBox box;
        
        public static com.belrabex.editor.formula.box.TokensSelection newTokensSelection0(com.belrabex.editor.formula.box.SelectableBox box, int x0, int x1, com.belrabex.editor.formula.box.AbstractSelection left, com.belrabex.editor.formula.box.AbstractSelection right) {
            com.belrabex.editor.formula.box.TokensSelection c = new com.belrabex.editor.formula.box.TokensSelection();
            c.box = box;
            c.x0 = x0;
            c.x1 = x1;
            c.left = left;
            c.right = right;
            return c;
        }
        
        public static com.belrabex.editor.formula.box.TokensSelection newTokensSelection1(com.belrabex.editor.formula.box.TextSelection sel) {
            return null;
        }
        
        /// <summary>
        /// The cast means b must be a TokensBox; anything else throws InvalidCastException.
        /// </summary>
        public override void insertBox(com.belrabex.editor.formula.box.AbstractBox b) {
            com.belrabex.editor.formula.box.TokensBox tb = ((com.belrabex.editor.formula.box.TokensBox)(b));
            if ((!tb.trimeable)) {
                // ha copiado un arbol no limpiable. siempre lo inserta tal cual
                this.box.insertBox(this.x0, b);
                // The selection then moves into the inserted box and spans all of its children.
                this.box = tb;
                this.x0 = 0;
                this.x1 = this.box.getCount();
                this.box.notifyChange();
            }
            else {
                int nc = b.getCount();
                int np = this.box.getCount();
                bool isVerticalBox = (this.box.parent is com.belrabex.editor.formula.box.StackBox);
                int reallyadded = 0;
                for (int i = 0; (i < nc); i++) {
                    com.belrabex.editor.formula.box.AbstractBox bt = b.getChild(i);
                    // The child's own style is copied before the container's style is joined into
                    // it, then joined back in, so both contribute.
                    com.belrabex.util.graphics.BoxStyle stylest = bt.styles.cloneStyle();
                    bt.styles.joinMe(b.styles);
                    bt.styles.joinMe(stylest);
                    this.box.insertBox(this.x0 + i, bt);
                    reallyadded++;
                }
                // x1 ends just after the inserted children: with x0 2 and three children, x1
                // becomes 5.
                this.x1 = this.x0 + reallyadded;
                this.box.notifyChange();
            }
        }
        
        public override bool deleteSelection(bool beforeInsert) {
            // Edge sub-selections are deleted first, each through its own deleteSelection.
            if ((this.left != null)) {
                this.left.deleteSelection(beforeInsert);
            }
            if ((this.right != null)) {
                this.right.deleteSelection(beforeInsert);
            }
{
                // delete
                this.box.delete(this.x0, (this.x1 - this.x0));
                this.x1 = this.x0;
                this.box.notifyChange();
            }
            if ((this.deselection != null)) {
                // A pending deselection's box is put back at x0, and insertBox then sets x1 to
                // cover it.
                this.insertBox(this.deselection.getBox());
            }
            return true;
        }
        
        public override com.belrabex.editor.formula.box.SelectableBox getBox() {
            return this.box;
        }
        
        public override int getBeginPosition() {
            if ((this.left != null)) {
                return this.left.getBeginPosition();
            }
            else {
                // Counts every position inside each child before x0, plus the positions before
                // this box, plus one per child boundary passed. Example: children of 3 and 0
                // positions, 5 positions to the top and x0 2 give 3 + 0 + 5 + 2 = 10.
                int bPos = 0;
                for (int i = 0; (i < this.x0); i++) {
                    bPos += com.belrabex.editor.formula.box.BoxUtils.getAllPositions(this.box.getChild(i));
                }
                return ((bPos + com.belrabex.editor.formula.box.BoxUtils.getPositionToTop(this.box)) + this.x0);
            }
        }
        
        public override int getEndPosition() {
            if ((this.right != null)) {
                return this.right.getEndPosition();
            }
            else {
                // Same count as getBeginPosition, taken up to x1.
                int bPos = 0;
                for (int i = 0; (i < this.x1); i++) {
                    bPos += com.belrabex.editor.formula.box.BoxUtils.getAllPositions(this.box.getChild(i));
                }
                return ((bPos + com.belrabex.editor.formula.box.BoxUtils.getPositionToTop(this.box)) + this.x1);
            }
        }
        
        public override bool isEditable() {
            return this.box.isEditableLocalPosition(this.x0, false);
        }
        
        public override com.belrabex.editor.formula.box.AbstractBox getSelectionBox(com.belrabex.editor.formula.DefaultStylesProvider dsp) {
            com.belrabex.editor.formula.box.TokensBox tb = new com.belrabex.editor.formula.box.TokensBox();
            if ((this.left != null)) {
                tb.appendBox(this.left.getSelectionBox(dsp));
            }
            for (
            int i = this.x0; (i < this.x1); i++) {
                // Children in range are added as clones through cloneBox, and the document's own
                // boxes stay where they are.
                tb.appendBox(this.box.getChild(i).cloneBox());
            }
            if ((this.right != null)) {
                tb.appendBox(this.right.getSelectionBox(dsp));
            }
            com.belrabex.editor.formula.box.BoxUtils.copyStyles(this.box, tb);
            return tb;
        }
        
        public override bool fillToRight() {
            return this.parseFillValue(base.fillToRight());
        }
        
        public override bool fillToLeft() {
            return this.parseFillValue(base.fillToLeft());
        }
        
        public bool parseFillValue(bool value) {
            // Fill requests keep the base result only in MSROW and MSCARRIES token boxes; every
            // other box answers false.
            if ((this.box.isTokensBox() && ((((com.belrabex.editor.formula.box.TokensBox)(this.box)).type == com.belrabex.editor.formula.box.TokensBox.MSROW) 
                        || (((com.belrabex.editor.formula.box.TokensBox)(this.box)).type == com.belrabex.editor.formula.box.TokensBox.MSCARRIES)))) {
                return value;
            }
            return false;
        }
        
        public override void deselect(com.belrabex.editor.formula.box.AbstractSelection unselectedArea) {
            // Skipped when the unselected area's box is a direct child of this box.
            if ((!(this.box == unselectedArea.getBox().parent))) {
                base.deselect(unselectedArea);
            }
        }
    }
}
