/*
 * Builds small fixed formula trees out of box objects, wraps each in a new FormulaModel through
 * setBox, and also gives a bare subscript box for insertion. The first three methods place
 * children with insertBox at explicit indexes. getFormula4 builds nested token rows with
 * appendBox, so there the order of the calls decides the child order. getFormula3 does not build
 * its own text boxes; it takes them from getFormula2 results.
 */
namespace com.belrabex.editor.formula {
    
    
    public class DemoFormula {
        
        public static com.belrabex.editor.formula.FormulaModel getFormula1() {
            com.belrabex.editor.formula.box.AbstractBox v = new com.belrabex.editor.formula.box.VerticalBox();
            com.belrabex.editor.formula.box.TextBox t = new com.belrabex.editor.formula.box.TextBox();
            t.setText("x");
            v.insertBox(0, t);
            com.belrabex.editor.formula.FormulaModel formula = new com.belrabex.editor.formula.FormulaModel();
            formula.setBox(v);
            return formula;
        }
        
        public static com.belrabex.editor.formula.FormulaModel getFormula2() {
            // In this fraction, index 0 takes the xy text box and index 1 takes the 2, so the
            // fraction is xy over 2.
            com.belrabex.editor.formula.box.FractionBox v = new com.belrabex.editor.formula.box.FractionBox();
            com.belrabex.editor.formula.box.TextBox t = new com.belrabex.editor.formula.box.TextBox();
            t.setText("xy");
            v.insertBox(0, t);
            t = new com.belrabex.editor.formula.box.TextBox();
            t.setText("2");
            v.insertBox(1, t);
            com.belrabex.editor.formula.FormulaModel formula = new com.belrabex.editor.formula.FormulaModel();
            formula.setBox(v);
            return formula;
        }
        
        public static com.belrabex.editor.formula.FormulaModel getFormula3() {
            // Two separate calls give two distinct models, so each slot of the fraction below gets
            // a different text box object. Both boxes hold the text xy, so the result is xy over
            // xy.
            com.belrabex.editor.formula.FormulaModel f02 = com.belrabex.editor.formula.DemoFormula.getFormula2();
            com.belrabex.editor.formula.FormulaModel f2 = com.belrabex.editor.formula.DemoFormula.getFormula2();
            com.belrabex.editor.formula.FormulaModel formula;
{
                com.belrabex.editor.formula.box.AbstractBox v = new com.belrabex.editor.formula.box.FractionBox();
                // getChild(0) of a getFormula2 box is its first text box, the one set to xy.
                v.insertBox(0, f02.getBox().getChild(0));
                v.insertBox(1, f2.getBox().getChild(0));
                formula = new com.belrabex.editor.formula.FormulaModel();
                formula.setBox(v);
            }
            return formula;
        }
        
        public static com.belrabex.editor.formula.FormulaModel getFormula4() {
            com.belrabex.editor.formula.FormulaModel formula;
            com.belrabex.editor.formula.box.AbstractBox fraction;
            // y+{(x-1)/2}
            com.belrabex.editor.formula.box.TokensBox mainTokens = new com.belrabex.editor.formula.box.TokensBox();
            mainTokens.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0("y"));
            mainTokens.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0("+"));
            fraction = new com.belrabex.editor.formula.box.FractionBox();
            com.belrabex.editor.formula.box.TokensBox numeratorTokens = new com.belrabex.editor.formula.box.TokensBox();
            numeratorTokens.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0("x"));
            numeratorTokens.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0(com.belrabex.std.Std.fromCharCode(8722)));
            numeratorTokens.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0("1"));
            // The numerator row is appended before the plain text box for 2, so it becomes the
            // fraction's first child. The whole fraction is then the third token of the main row,
            // after y and +.
            fraction.appendBox(numeratorTokens);
            fraction.appendBox(com.belrabex.editor.formula.box.TextBox.newTextBox0("2"));
            mainTokens.appendBox(fraction);
            formula = new com.belrabex.editor.formula.FormulaModel();
            formula.setBox(mainTokens);
            return formula;
        }
        
        public static com.belrabex.editor.formula.box.AbstractBox getBoxSub() {
            com.belrabex.editor.formula.box.SubSupBox subbox = new com.belrabex.editor.formula.box.SubSupBox();
            // Marks the box as a subscript; the empty TokensBox appended next gives it one empty
            // row to hold the subscript content.
            subbox.type = com.belrabex.editor.formula.box.SubSupBox.SUB;
            subbox.appendBox(new com.belrabex.editor.formula.box.TokensBox());
            return subbox;
        }
    }
}
