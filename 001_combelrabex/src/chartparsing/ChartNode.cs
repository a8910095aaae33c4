using com.belrabex.std;


namespace com.belrabex.chartparsing
{
     /// <summary>
     /// Node of a parse tree taken from the chart: either a terminal over a token span, or a
     /// category with children.
     /// </summary>
     public class ChartNode
    {
        public bool isTerminal;

        public Category category;

        public Terminal terminal;

        /**
         * null for terminal nodes.
         */
        public ChartNode[] children;

        /**
         * Start point in char or word stream.
         */
        public int start;

        /**
         * End point in char or word stream.
         */
        public int end;

        /**
         * Index of the parsing rule applied in the chart.<br>
         * -1 for terminal nodes.
         */
        public int rule;

        public ChartNode()
        {
            this.rule = -1;
        }

        /// <summary>
        /// A terminal spanning zero tokens, as produced by the empty category.
        /// </summary>
        public bool isEmpty()
        {
            return this.isTerminal && this.start == this.end;
        }

        /// <summary>
        /// Terminals compare by token value and other nodes by category name, so isEqual("x")
        /// matches either kind.
        /// </summary>
        public bool isEqual(object str)
        {
            if (this.isTerminal)
            {
                return this.terminal.isValueEqual(str);
            }
            else
            {
                return this.category.name.Equals(str);
            }
        }

        public override string ToString()
        {
            return this.isTerminal == true ? this.terminal.value.ToString() : this.category.name;
        }
    }

}
