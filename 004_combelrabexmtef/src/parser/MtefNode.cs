/*
 * Generic tree node for the parsed equation, holding a type code, a parent link set at most once,
 * an ordered child list created on first use, and a flag on the last child. addChild sets the
 * child's parent and moves the last-child flag onto the new node. Subclasses override copyNode,
 * setParent, addChild and ToString. values and records give type-filtered views of the direct
 * children.
 */
namespace com.belrabex.mtef.parser {
    using System;
    using com.belrabex.std;
    using com.belrabex.util.xml;

    public class MtefNode {
        private MtefNode parent;
        private int type;
        /// <summary>
        /// Null until an accessor or addChild first needs it, and then created empty.
        /// </summary>
        private Array<MtefNode> children;
        /// <summary>
        /// True only for the child most recently appended to its parent.
        /// </summary>
        private bool last;
    
        public static readonly int T_RECORD = 0;
        public static readonly int T_VALUE = 1;
        public static readonly int T_HEADER = 2;
        public static readonly int T_EQUATION = 3;

        public MtefNode(int type) {
            this.type = type;
            last = false;
        }

        public bool isLastNode() {
            return last;
        }

        public MtefNode getParent() {
            return parent;
        }

        public Iterator<MtefNode> getChildren() {
            if (children == null) {
                children = new Array<MtefNode>();
            }
            return children.iterator();
        }
        
        public virtual void setParent(MtefNode p) {
            if (parent == null) {
                parent = p;
            }
            else {
                // Setting a parent a second time throws, even when it is the same parent;
                // removeChild clears the link so the node can be attached again.
                throw new Exception("This node has already a parent!");
            }
        }
        
        public virtual void addChild(MtefNode n) {
            if (children == null) children = new com.belrabex.std.Array<com.belrabex.mtef.parser.MtefNode>();
		    try {
                // The flag goes on the new child, and the previous last child then loses it, so
                // only the newest child carries it.
                n.last = true;
                n.setParent(this);
                if (children.Length > 0) children.peek().last = false;
                children.push(n);
            }catch(Exception){
                // Any exception in this block, including one from an overriding setParent, is
                // reported as the node already having a parent.
                throw new Exception("The node "+n+" cannot be appended: it already has a parent");
            }
        }
        
        public void removeChild(MtefNode n) {
            if (children != null) {
                children.remove(n);
                // Clearing the parent lets the removed node be added elsewhere.
                n.parent = null;
            }
        }

        public int getType() {
            return type;
        }
        
        public virtual MtefNode copyNode() {
            // The base copy keeps only the type and a deep copy of each child; a child whose copy
            // cannot be attached is dropped without error.
            MtefNode node = new MtefNode(getType());
            Iterator<MtefNode> it = getChildren();
            while (it.hasNext()) {
                MtefNode child = it.next();
                try {
                    node.addChild(child.copyNode());
                } catch (Exception) { }
            }
            return node;
        }
        
        public override string ToString() {
            StringBuf summary = new StringBuf();
		    if (type == MtefNode.T_HEADER) summary.add("_HEADER");
		    Iterator<MtefNode> it = getChildren();
		    // Read before the loop drains the iterator, so "_END" is added only for nodes that had
		    // children and are not value nodes; a header with children a and b prints "_HEADER a b
		    // _END".
		    bool checkEnd = it.hasNext();
            while (it.hasNext()) {
                summary.addChar(SAXParser.CHAR_SPACE);
                summary.add(it.next());
            }
		    if (checkEnd && type != MtefNode.T_VALUE) {
                summary.addChar(SAXParser.CHAR_SPACE);
                summary.add("_END");
            }
            return summary.ToString();
        }

        public Iterator<ValueNode> values() {
            if (children == null) {
                children = new Array<MtefNode>();
            }
            // A new array is built at call time, so the iterator lists only the value children
            // present then, in order; records works the same way for record children.
            Array<ValueNode> values = new Array<ValueNode>();
		    int i = 0;
		    while (i < children.Length) {
                MtefNode node = children[i++];
			    if (node.getType() == MtefNode.T_VALUE) values.push((ValueNode)node);
            }
            return values.iterator();
        }
        
        public Iterator<RecordNode> records() {
            if (children == null) {
                children = new Array<MtefNode>();
            }
            Array<RecordNode> records = new Array<RecordNode>();
		    int i = 0;
		    while (i < children.Length) {
                MtefNode node = children[i++];
			    if (node.getType() == MtefNode.T_RECORD) records.push((RecordNode)node);
            }
            return records.iterator();
        }
    }
}
