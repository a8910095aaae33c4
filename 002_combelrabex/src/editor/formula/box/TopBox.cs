using System;
using com.belrabex.system;
using com.belrabex.util.type;
using com.belrabex.util.xml;
using com.belrabex.system;
using com.belrabex.system;
namespace com.belrabex.editor.formula.box
{
    /*
     * Box that encloses a single formula.
     */
    public class TopBox : AbstractBox
    {
        public static string MATHML_XMLNS = "http://www.w3.org/1998/Math/MathML";
        /// <summary>
        /// Case-insensitive lookup in the @-delimited list below. Wrapping the name in @ rules out
        /// partial hits: "dir" matches, "di" does not. attributeName must not be null.
        /// </summary>
        public static bool attributeIsSupported(string attributeName) {
            return SUPPORTED_ATTRIBUTES.IndexOf("@" + attributeName.ToLower() + "@") >= 0;
        }
        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#onCalc(com.belrabex.editor.graphic.GraphicsContext)
         */
        public override void onCalc(GraphicsContext gc) {
            // Simply a wrapper box for an underlying box.
            width = getChild(0).width;
            // Reads child 0, so at least one child must exist by the time onCalc runs.
            height = getChild(0).height;
            baseline = getChild(0).baseline;
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#trimChildren()
         */
        public override void trimChildren() {
            // We need a TokensBox whatever is inside.
            BoxUtils.ensureTokensBox(this);

            // Tokens inside a math cannot be highlighted.
            int count = getCount();
            int pos = 0;
            // Children whose getSelectableBox returns null are skipped. The count is read once,
            // after ensureTokensBox.
            while (pos < count)
            {
                SelectableBox sb = getChild(pos).getSelectableBox();
                if (sb != null)
                {
                    sb.canBeHighlighted = false;
                }
                pos++;
            }

            // We don't trim inner tokens, as we are gonna merge
            // all tokens inside the formula box at serialization.
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#onSerialize(com.belrabex.editor.formula.box.Serializer)
         */
        public override void onSerialize(Serializer s) {
            s.beginTag(this, "math");

            // Flash always expects xmlns. But other platforms don't.
            if (!com.belrabex.settings.PlatformSettings.IS_FLASH)
            {
                // Only platforms other than Flash reach this call.
                s.exchangeString("xmlns", MATHML_XMLNS, "");
            }
            s.serializeChildren(this);
            s.endTag("math");
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#cloneBox()
         */
        public override AbstractBox cloneBox() {
            TopBox output = new TopBox();
            onCloneBox(output);
            return output;
        }

        /*
         * @see com.belrabex.editor.formula.box.AbstractBox#isTopBox()
         */
        public override bool isTopBox() {
            return true;
        }

        /// <summary>
        /// Lowercase names, each enclosed by @ including the first and last, so
        /// attributeIsSupported can match whole names only.
        /// </summary>
        public static string SUPPORTED_ATTRIBUTES = "@dir@display@indentalign@style@wrs:positionable@xmlns:wrs@";
    }
}
