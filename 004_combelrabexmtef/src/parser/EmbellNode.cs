/*
 * Represents an embellishment record as a record node that carries a text name, picked from a
 * fixed table by its numeric code. The table is built lazily and shared by all instances. The
 * constructor and getEmbellishments both call init, so the table exists before any lookup. A node
 * holds at most one child, and a copy goes through the RecordNode copy path, with the name set
 * afterwards.
 */
namespace com.belrabex.mtef.parser {
    using System;
    using com.belrabex.std;

    public class EmbellNode : RecordNode {
        /// <summary>
        /// Shared name table, indexed from 0 by embellishment code and built once, on first use, by
        /// init.
        /// </summary>
        private static string[] embellishments;

        private string value;

        public EmbellNode(int type) : base(R_EMBELL){
            init();
            // The code indexes the 36-entry table directly, so a code outside 0 to 35 throws
            // IndexOutOfRangeException; for example, code 7 gives "HAT".
            value = embellishments[type];
        }

        private static void init() {
            if (embellishments == null) {
                embellishments = new string[] {
                  "1DOT",
                  "2DOT",
                  "3DOT",
                  "1PRIME",
                  "2PRIME",
                  "BPRIME",
                  "TILDE",
                  "HAT",
                  "NOT",
                  "RARROW",
                  "LARROW",
                  "BARROW",
                  "R1ARROW",
                  "L1ARROW",
                  "MBAR",
                  "OBAR",
                  "3PRIME",
                  "FROWN",
                  "SMILE",
                  "X_BARS",
                  "UP_BAR",
                  "DOWN_BAR",
                  "4DOT",
                  "U_1DOT",
                  "U_2DOT",
                  "U_3DOT",
                  "U_4DOT",
                  "U_BAR",
                  "U_TILDE",
                  "U_FROWN",
                  "U_SMILE",
                  "U_RARROW",
                  "U_LARROW",
                  "U_BARROW",
                  "U_R1ARROW",
                  "U_L1ARROW" 
	            };
            }
        }

        public static string[] getEmbellishments() {
		    init();
		    // Returns the shared array itself, so writing into it changes the names that every
		    // node sees.
		    return embellishments;
	    }

        public string getValue() {
            return value;
        }
        
        public override void addChild(MtefNode n) {
            Iterator<MtefNode> it = getChildren();
            // Any existing child makes the call throw before the base method runs. When the node
            // is copied, RecordNode.copyNode swallows this exception, so at most one child is
            // carried over.
            if (it.hasNext()) {
                throw new Exception("An embellishment node cannot have more than one child");
            }
            base.addChild(n);
        }
        
        /// <summary>
        /// Code 0 is only a starting name: copyNode overwrites it right after the base copy creates
        /// this node.
        /// </summary>
        protected override RecordNode newNode() { return new EmbellNode(0); }

        /// <summary>
        /// The base copy builds a new EmbellNode through the virtual newNode, so this cast holds.
        /// The name is then copied across.
        /// </summary>
        public override MtefNode copyNode() {
            MtefNode node = base.copyNode();
            EmbellNode emb = (EmbellNode)node;
            emb.value = getValue();
            return emb;
        }
        
        public override string ToString() {
            // Prints "emb" followed by the name, for example "embHAT" for code 7.
            return "emb"+getValue();
        }
    }
}
