/*
 * Rewrites presentation MathML tokens while a chart-parse tree is transformed, working on the
 * token arrays of a node's children once they have been transformed. It wraps nested E0
 * subexpressions in mfenced/mrow when their rule priority or a repeated minus calls for
 * parentheses. It fences the fourth child of certain six-child A0 msup rules. It also attaches
 * derivative orders to differential operators as msup superscripts. The order is gathered from
 * DIFFVAR/PARTDIFFVAR nodes into the shared field diffOpDegree. It is then consumed at the first
 * later node that has a DIFFOP/PARTDIFFOP child, so the result depends on the order in which the
 * transformer fires the callbacks.
 */
using System;

namespace com.belrabex.interop
{
    public class ContentToPresentationTransformHandler : com.belrabex.chartparsing.TransformEventHandler
    {
        private com.belrabex.chartparsing.Grammar grammar = null;
        public ContentToPresentationTransformHandler(com.belrabex.chartparsing.Grammar g)
        {
            grammar = g;
        }

        /// <summary>
        /// Resets the pending order to null at the start of a non-terminal DIFFOP or PARTDIFFOP
        /// node that has at least one child, so accumulation for this operator starts empty.
        /// </summary>
        public void startNodeTransform(com.belrabex.chartparsing.ChartNode n)
        {
            if (!n.isTerminal)
            {
                for (int i = 0; i < n.children.Length; ++i)
                {
                    if (n.isEqual("DIFFOP") || n.isEqual("PARTDIFFOP"))
                    {
                        diffOpDegree = null;
                    }
                }
            }
        }

        /// <summary>
        /// Rule property key; when a grammar rule defines it, both the E0 parenthesizing step and
        /// the A0 msup fencing step skip nodes built by that rule.
        /// </summary>
        public static readonly string NO_PARENTHESES = "noparentheses";

        /// <summary>
        /// Order collected for the current differential operator. Null means none is pending. An
        /// empty array means one PARTDIFFVAR with no explicit order has been seen, so order 1 is
        /// implied and no superscript is added. Otherwise it holds the tokens of the order, such as
        /// &lt;mn&gt;2&lt;/mn&gt;.
        /// </summary>
        private com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> diffOpDegree = null;

        public void
        endChildrenTransform(com.belrabex.chartparsing.ChartNode n, com.belrabex.std.Array<com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken>> childrenTransformation)
        {
		
            if (!n.isTerminal && (n.category.name.Equals("E0") || n.category.name.EndsWith("_E0")))
            {
                if (grammar.rules[n.rule].getProperty(NO_PARENTHESES) == null)
                {
                    // Priority of the parent rule; 0 when the rule has no "priority" property.
                    int priority = getPriority(n);
                    for (int i = 0; i < n.children.Length; ++i)
                    {
                        com.belrabex.chartparsing.ChartNode son = n.children[i];
                        if (son.isEqual("E0") && son.children.Length > 1)
                        {
                            // A child is fenced when its rule priority number is higher than the
                            // parent's, or when both are minus operations. For example, with a
                            // parent priority of 1 and a child priority of 2, the child is fenced;
                            // minus in both gives a-(b-c) rather than a-b-c.
                            if (getPriority(son) > priority || ("<minus>".Equals(getOperation(n)) && "<minus>".Equals(getOperation(son))))
                            {
                                com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> trans = childrenTransformation[i];
                                // Opening tags take the start of the child's first token and
                                // closing tags take the end of its last token, so source positions
                                // still cover the fenced span.
                                long startPos = trans[0].start;
                                long endPos = trans[trans.Length - 1].end;
                                com.belrabex.chartparsing.TransformedToken mfencedOpen = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("mfenced",
                                    com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), startPos, startPos);
                                com.belrabex.chartparsing.TransformedToken mrowOpen = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("mrow",
                                    com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), startPos, startPos);
                                com.belrabex.chartparsing.TransformedToken mrowClose = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("mrow",
                                    com.belrabex.tokens.XMLToken.END_ELEMENT), endPos, endPos);
                                com.belrabex.chartparsing.TransformedToken mfencedClose = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("mfenced",
                                    com.belrabex.tokens.XMLToken.END_ELEMENT), endPos, endPos);
                                // Inserting at 0 and then at 1, and pushing the closing tags in
                                // reverse, yields mfenced, mrow, child tokens, /mrow, /mfenced.
                                trans.insert(0, mfencedOpen);
                                trans.insert(1, mrowOpen);
                                trans.push(mrowClose);
                                trans.push(mfencedClose);
                            }
                        }
                    }
                }
            }

            // This code allows mml-stylish output for x^{-1} and similars.

            if (!n.isTerminal && n.category.name.Equals("A0") && grammar.rules[n.rule].getProperty(NO_PARENTHESES) == null && childrenTransformation.Length == 6)
            {
                // The rule's "transformation" property is read as an object array whose first
                // entry must print as <msup>; the fourth child's tokens are fenced only when they
                // already begin with <mrow>.
                object transformation = grammar.rules[n.rule].getProperty("transformation");
                if (transformation != null)
                {
                    object[] transformationArray = (object[])transformation;
                    if (transformationArray.Length > 0 && transformationArray[0].ToString().Equals("<msup>"))
                    {
                        com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> trans = childrenTransformation[3];
                        if (trans[0].token.ToString().Equals("<mrow>"))
                        {
                            long startPos = trans[0].start;
                            long endPos = trans[trans.Length - 1].end;
                            trans.insert(0, new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                                "mfenced", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), startPos, startPos));
                            trans.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                                "mfenced", com.belrabex.tokens.XMLToken.END_ELEMENT), endPos, endPos));
                        }
                    }
                }
            }

            // The order is taken from the A0 child; with several A0 children the last one wins,
            // and with none it stays null. A DIFFVAR replaces the pending order outright, while a
            // PARTDIFFVAR is added to it through updatePartDiffOp.
            if (n.isEqual("DIFFVAR") || n.isEqual("PARTDIFFVAR"))
            {
                com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> diffVarDegree = null;
                for (int i = 0; i < n.children.Length; ++i)
                {
                    if (n.children[i].isEqual("A0"))
                    {
                        diffVarDegree = childrenTransformation[i];
                    }
                }
                if (n.isEqual("PARTDIFFVAR"))
                {
                    updatePartDiffOp(diffVarDegree);
                }
                else
                {
                    diffOpDegree = diffVarDegree;
                }
            }
            // An empty order (a single implicit first-order partial) is left unmarked here and
            // stays pending.
            if (diffOpDegree != null && diffOpDegree.Length > 0 && !n.isTerminal)
            {
                // Only the first DIFFOP/PARTDIFFOP child is wrapped; when the node has none, the
                // order stays pending for a later node.
                int ordIndex = -1;
                for (int i = 0; i < n.children.Length; ++i)
                {
                    if (n.children[i].isEqual("DIFFOP") || n.children[i].isEqual("PARTDIFFOP"))
                    {
                        ordIndex = i;
                        break;
                    }
                }
                if (ordIndex != -1)
                {
                    long startPos = childrenTransformation[ordIndex][0].start;
                    long endPos = childrenTransformation[ordIndex][childrenTransformation[ordIndex].Length - 1].end;
                    com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> token = childrenTransformation[ordIndex];
                    com.belrabex.chartparsing.TransformedToken msupOpen = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("msup", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT),
                        startPos, startPos);
                    com.belrabex.chartparsing.TransformedToken msupClose = new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken("msup", com.belrabex.tokens.XMLToken.END_ELEMENT),
                        endPos, endPos);
                    // Produces <msup>, operator tokens, order tokens, </msup>, so the order
                    // becomes the superscript of the operator.
                    token.insert(0, msupOpen);

                    com.belrabex.util.type.Arrays.addAll(token, diffOpDegree);
                    token.push(msupClose);

                    // Cleared after use so the same order is not attached to another operator.
                    diffOpDegree = null;
                }
            }
        }
        /// <summary>
        /// Reads the rule's "priority" property as an integer string, returning 0 when it is
        /// absent.
        /// </summary>
        private int getPriority(com.belrabex.chartparsing.ChartNode n)
        {
            string val = (string) grammar.rules[n.rule].getProperty("priority");
            int prio = ((object)val == null) ? 0 : com.belrabex.std.Std.parseInt(val);
            return prio;
        }
        /// <summary>
        /// Returns the string form of the rule's second right-hand-side symbol when that symbol is
        /// a terminal, such as the operator in E0 minus E0; otherwise returns null.
        /// </summary>
        private string getOperation(com.belrabex.chartparsing.ChartNode n)
        {
            com.belrabex.chartparsing.Rule rule = null;
            rule = grammar.rules[n.rule];
            if (rule.rhs != null && rule.rhs.Length > 1)
            {
                int operation = rule.rhs[1];
                if (grammar.isTerminalCategory(operation))
                {
                    return grammar.getTerminal(operation).ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Does nothing at this stage; all rewriting happens in endChildrenTransform.
        /// </summary>
        public void
        endNodeTransform(com.belrabex.chartparsing.ChartNode n, com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> transformation)
        {            
        }

        /// <summary>
        /// Adds one partial variable's order to the pending total. Without explicit orders,
        /// successive calls move null to empty, then to &lt;mn&gt;2&lt;/mn&gt;, then to
        /// &lt;mn&gt;3&lt;/mn&gt;. A first variable of order k gives k itself. A second one with no
        /// order turns an empty total into k+1 by way of sumDegree, and two explicit orders a and b
        /// give mrow(a, +, b).
        /// </summary>
        private void updatePartDiffOp(com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> diffVarDegree)
        {
            if (diffOpDegree == null)
            {
                if (diffVarDegree == null)
                {
                    diffOpDegree = new com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken>();
                }
                else
                {
                    diffOpDegree = diffVarDegree;
                }
            }
            else if (diffOpDegree.Length == 0)
            {
                if (diffVarDegree == null)
                {
                    diffOpDegree = new com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken>();
                    // These tokens have no source text, so they are placed at position 0.
                    long p = 0;
                    diffOpDegree.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                            "mn", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), p, p));
                    diffOpDegree.push(new com.belrabex.chartparsing.TransformedToken("2", p, p));
                    diffOpDegree.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                            "mn", com.belrabex.tokens.XMLToken.END_ELEMENT), p, p));
                }
                else
                {
                    diffOpDegree = sumDegree(diffVarDegree, 1);
                }
            }
            else
            {
                if (diffVarDegree == null)
                {
                    diffOpDegree = sumDegree(diffOpDegree, 1);
                }
                else
                {
                    diffOpDegree = sumDegreeImpl(diffOpDegree, diffVarDegree);
                }
            }
        }

        /// <summary>
        /// Adds n to an order. When the order is exactly &lt;mn&gt;k&lt;/mn&gt;, the result is a copy
        /// with the number rewritten, so 2 plus 1 gives 3 and the variable's own order is kept.
        /// Otherwise the result is a new mrow of deg + n, such as mrow(k, +, 1) for a symbolic order.
        /// </summary>
        private com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> sumDegree(com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> deg, int n)
        {
            bool complete = false;
            // The numeric shortcut applies only to the three-token shape <mn>, digits, </mn>.
            if (deg.Length == 3)
            {
                if (deg[0].token.ToString().Equals("<mn>") && deg[2].token.ToString().Equals("</mn>"))
                {
                    string str = deg[1].token.ToString();
                    try
                    {
                        int number = com.belrabex.std.Std.parseInt(str) + n;
                        // Copied before editing so the caller's array, which may be the variable's
                        // own order tokens, keeps its original number.
                        deg = com.belrabex.util.type.Arrays.copyArray(deg);
                        deg[1] = new com.belrabex.chartparsing.TransformedToken("" + number, deg[1].start, deg[1].end);
                        complete = true;
                    }
                    catch (Exception)
                    {
                        complete = false;
                    }
                }
            }
            if (!complete)
            {
                com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> number = new
                    com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken>();
                // The added constant is positioned at the end of the existing order.
                long pos = deg[deg.Length - 1].end;
                number.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                        "mn", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), pos, pos));
                number.push(new com.belrabex.chartparsing.TransformedToken("" + n, pos, pos));
                number.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                        "mn", com.belrabex.tokens.XMLToken.END_ELEMENT), pos, pos));
                deg = sumDegreeImpl(deg, number);
            }
            return deg;
        }

        /// <summary>
        /// Builds &lt;mrow&gt; s1 &lt;mo&gt;+&lt;/mo&gt; s2 &lt;/mrow&gt;, with the opening at s1's
        /// start, the plus at s1's end and the closing at s2's end; both arrays must be non-empty
        /// for these positions to exist.
        /// </summary>
        private com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> sumDegreeImpl(com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> s1, com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> s2)
        {
            com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken> trans = new
                com.belrabex.std.Array<com.belrabex.chartparsing.TransformedToken>();
            long startPos = s1[0].start;
            trans.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                "mrow", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), startPos, startPos));
            com.belrabex.util.type.Arrays.addAll(trans, s1);
            long endPos = s1[s1.Length - 1].end;
            trans.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                "mo", com.belrabex.tokens.XMLToken.BEGIN_ELEMENT), endPos, endPos));
            trans.push(new com.belrabex.chartparsing.TransformedToken("+", endPos, endPos));
            trans.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                "mo", com.belrabex.tokens.XMLToken.END_ELEMENT), endPos, endPos));
            com.belrabex.util.type.Arrays.addAll(trans, s2);
            endPos = s2[s2.Length - 1].end;
            trans.push(new com.belrabex.chartparsing.TransformedToken(new com.belrabex.tokens.XMLToken(
                "mrow", com.belrabex.tokens.XMLToken.END_ELEMENT), endPos, endPos));
            return trans;
        }
    }
}
