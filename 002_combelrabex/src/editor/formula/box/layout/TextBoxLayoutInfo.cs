/*
 * Holds an optional width, height and baseline, each with a flag that says whether it should be
 * used; the getters return the stored values unchanged. The constructor sets every value to -1 and
 * every flag to false, so nothing is used until setInfo replaces all six at once.
 */
using System;

namespace com.belrabex.editor.formula.box.layout {
    public class TextBoxLayoutInfo : TextBoxLayoutInfoInterface
    {

        public TextBoxLayoutInfo()
        {
            setInfo(-1, -1, -1, false, false, false);
        }

        public void setInfo(int width, int height, int baseline, Boolean useWidth, Boolean useHeight, Boolean useBaseline)
        {
            this.width = width;
            this.height = height;
            this.baseline = baseline;
            this.useWidth = useWidth;
            this.useHeight = useHeight;
            this.useBaseline = useBaseline;
        }

        private int width;
        private int height;
        private int baseline;
        private Boolean useWidth;
        private Boolean useHeight;
        private Boolean useBaseline;

        public int getWidth()
        {
            return width;
        }

        public int getHeight()
        {
            return height;
        }

        public int getBaseline()
        {
            return baseline;
        }

        public Boolean shouldUseWidth()
        {
            return useWidth;
        }

        public Boolean shouldUseHeight()
        {
            return useHeight;
        }

        public Boolean shouldUseBaseline()
        {
            return useBaseline;
        }
    }
}
