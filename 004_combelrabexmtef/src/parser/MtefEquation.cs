/*
 * Root node of a parsed equation tree. It refuses a parent, prints its children between
 * "_EQUATION" and "_END" markers, and finds its header child.
 */
namespace com.belrabex.mtef.parser {
    using System;
    using com.belrabex.std;
    using com.belrabex.util.xml;

    public class MtefEquation : MtefNode {
        public MtefEquation() : base(MtefNode.T_EQUATION){

        }
        
        public override void setParent(MtefNode parent) {
            // Always throws, so an equation can never be placed under another node;
            // MtefNode.addChild reports this as its "already has a parent" error.
            throw new Exception("The equation element does not have a parent!");
        }
        
        public override string ToString() {
            StringBuf summary = new StringBuf();
            summary.add("_EQUATION");
            Iterator<MtefNode> it = getChildren();
            while (it.hasNext()) {
                summary.addChar(SAXParser.CHAR_SPACE);
                summary.add(it.next());
            }
            // The "_END" marker is written even when there are no children, giving "_EQUATION
            // _END".
            summary.addChar(SAXParser.CHAR_SPACE);
            summary.add("_END");
            return summary.ToString();
        }

        public MtefNode getHeader() {
            Iterator<MtefNode> it = getChildren();
            while (it.hasNext()) {
                MtefNode n = it.next();
                // Returns the first direct child typed as a header, or null if there is none;
                // deeper descendants are not searched.
                if (n.getType() == MtefNode.T_HEADER) {
                    return n;
                }
            }
            return null;
        }
    }
}
