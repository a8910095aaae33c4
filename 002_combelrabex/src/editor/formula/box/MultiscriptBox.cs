/*
 * Models a MathML multiscript as a right-aligned sub/superscript box whose prescript form is kept
 * in the inherited type field.
 */
using com.belrabex.system;
using com.belrabex.util.type;

namespace com.belrabex.editor.formula.box
{
    /* Box to represent a MathML 2 mmultiscript. */
    public class MultiscriptBox : SubSupBox
    {
        public MultiscriptBox()
            : base()
        {
            alignRight = true;
        }

        /// <summary>
        /// Returns the sibling that directly follows this box in its parent, found through the
        /// inherited childPos index, or null when this box is the last child.
        /// </summary>
        public override AbstractBox getControl()
        {
            AbstractBox parent = getParent();

            if (childPos + 1 < parent.getCount())
            {
                AbstractBox next = getParent().getChild(childPos + 1);
                return next;
            }

            return null;
        }

        /* Serializes the prescript variants (presub, presup, presubsup). */
        public override void onSerialize(Serializer s)
        {
            // Each beginTagQ call pairs one prescript tag name with a type constant, and its
            // result is stored back in type. The calls sit between the beginTagQFirst and
            // beginTagQLast brackets.
            s.beginTagQFirst();

            type = s.beginTagQ(this, "presub", type, SUB);
            type = s.beginTagQ(this, "presup", type, SUP);
            type = s.beginTagQ(this, "presubsup", type, SUB_SUP);
            s.beginTagQLast(this);

            s.serializeChildren(this);

            s.endTagQ();
        }

        /* Enables cloning box. @see com.belrabex.editor.formula.box.AbstractBox#cloneBox() */
        public override AbstractBox cloneBox()
        {
            MultiscriptBox output = new MultiscriptBox();
            // type is copied before onCloneBox so the clone keeps the same prescript form.
            output.type = type;
            onCloneBox(output);
            return output;
        }
    }
}
