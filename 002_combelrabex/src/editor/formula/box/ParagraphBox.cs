using com.belrabex.system;
using com.belrabex.util.type;

namespace com.belrabex.editor.formula.box
{
    /*
     * Box that represents a paragraph (<em>p</em>) element.
     */
    public class ParagraphBox : AbstractBox
    {
        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#onCalc(com.belrabex.editor.graphic.GraphicsContext)
         */
        public override void onCalc(GraphicsContext gc)
        {
            // Simply a wrapper box for an underlying box.
            width = getChild(0).width;
            // Reads child 0, so at least one child must exist. trimChildren guarantees this by
            // appending an empty TokensBox.
            height = getChild(0).height;
            baseline = getChild(0).baseline;
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#trimChildren()
         */
        public override void trimChildren()
        {
            // We need a TokensBox whatever is inside.
            BoxUtils.ensureTokensBox(this);


            // Fallback for when ensureTokensBox leaves the box empty, so onCalc always finds a
            // child 0.
            if (getCount() == 0)
            {
                appendBox(new TokensBox());
            }

            // We don't trim inner tokens, as we are gonna merge
            // all tokens inside the formula box at serialization.
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#onSerialize(com.belrabex.editor.formula.box.Serializer)
         */
        public override void onSerialize(Serializer s)
        {
            s.beginTag(this, "p");
            s.serializeChildren(this);
            s.endTag("p");
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#cloneBox()
         */
        public override AbstractBox cloneBox()
        {
            ParagraphBox output = new ParagraphBox();
            onCloneBox(output);
            return output;
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#isTopBox()
         */
        public override bool isTopBox()
        {
            // Reports true like TopBox, so a paragraph is treated as a top-level box.
            return true;
        }
    }
}
