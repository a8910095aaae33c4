/*
 * Record node of the parsed tree, holding a record code from the R_ constants, a list of string
 * options, a nudge offset, and links to the size, color, font-style and ruler records that apply
 * to it. The setters for those links accept only records of the right kind, and accept font style
 * and ruler only on char and line records. When no font style was set, getFontStyle builds one
 * from an "fn" option and the owning equation's preferences record. Copies go through the virtual
 * newNode so that subclasses keep their own class.
 */
namespace com.belrabex.mtef.parser {
    using System;
    using com.belrabex.std;

    public class RecordNode : MtefNode {
        public static readonly int R_END = 0; // End of data and second 0
	    public static readonly int R_LINE = 1; // Line (=starts with pile records)
	    public static readonly int R_CHAR = 2; // Char
	    public static readonly int R_TMPL = 3; // Template
	    public static readonly int R_PILE = 4; // Pile
	    public static readonly int R_MATRIX = 5; // Matrix
	    public static readonly int R_EMBELL = 6; // Embellishment
	    public static readonly int R_RULER = 7; // Ruler/Tabs
	    public static readonly int R_FONT_STYLE_DEF = 8; // Named Style (start
		                                                // style in MT3.0)
	    public static readonly int R_SIZE = 9; // Size Distance. This
		                                    // as a sibling just after another record is
		                                    // interpreted as a change to a different
		                                    // size.
	    public static readonly int R_FULL = 10; // Full (normal) Size
	    public static readonly int R_SUB = 11; // Subscript (Small) size
	    public static readonly int R_SUB2 = 12; // Sub-subscript (Very small)
	    public static readonly int R_SYM = 13; // Symbol size
	    public static readonly int R_SUBSYM = 14; // Sub-Symbol Size
	
	    public static readonly int R_COLOR = 15; // Set Color (MT3.0 only)
	    public static readonly int R_COLOR_DEF = 16; // Color Definition in
		                                            // Stylesheet
	    public static readonly int R_FONT_DEF = 17; // Font Definition in
		                                        // StyleTable
	    public static readonly int R_EQN_PREFS = 18; // Equation Preferences
		                                            // Record in Stylesheet
	    public static readonly int R_ENCODING_DEF = 19; // Font encoding
		                                                // definition (used
		                                                // under FutureSplash)
	
	    public static readonly int R_IMAGE_PROPS = 100; // Image properties
	    public static readonly int R_BACK_COLOR = 101; // Background color
	    public static readonly int R_INPUT_REPRESENTATION = 102; // Input
		                                                        // representation
	    public static readonly int R_RANGE_START = 103; // Range start (lower
		                                                // bound)
	    public static readonly int R_MATH_EXTENSION = 104; // Extended fonts
		                                                // (private tag to
		                                                // support regions)
	    public static readonly int R_STRING_TABLE = 105; // String table for
		                                                // polyline/polygon
		                                                // templates
	
	    public static readonly int R_MATRIX2 = 200; // Extended matrix (MT4 and
		                                            // above)
	
	    public static readonly int R_UNKNOWN_TEMPLATE = 300; // Unknown template
		                                                    // (in MT3.0x or
		                                                    // below, from MTEF
		                                                    // V. 5 or above)

        public static readonly string[] recordNames = new string[] {
            "END",
            "LINE",
            "CHAR",
            "TMPL",
            "PILE",
            "MATRIX",
            "EMBELL",
            "RULER",
            "FONT_STYLE_DEF",
            "SIZE",
            "FULL",
            "SUB",
            "SUB2",
            "SYM",
            "SUBSYM",
            "COLOR",
            "COLOR_DEF",
            "FONT_DEF",
            "EQN_PREFS",
            "ENCODING_DEF" };
        /// <summary>
        /// The record's own code, separate from the node type, which is always T_RECORD for this
        /// class.
        /// </summary>
        private int recordType;
        /// <summary>
        /// Created on the first setOption or getOptions call; hasOption treats a missing list as
        /// empty.
        /// </summary>
        private Array<string> options;
        /// <summary>
        /// Linked records are not children; the setters below store them only when their code fits.
        /// </summary>
        private RecordNode size;
        private RecordNode color;
        private RecordNode fontStyle;
        private RecordNode ruler;
        /// <summary>
        /// Horizontal and vertical offsets, both 0 until setNudge is called.
        /// </summary>
        private int nudgex;
        private int nudgey;
        
        public RecordNode(int type) : base(MtefNode.T_RECORD){
            recordType = type;
            nudgex = 0;
            nudgey = 0;
        }
        
        /// <summary>
        /// True for the six codes 9 to 14: the size distance record and the five named sizes.
        /// </summary>
        public static bool isSizeRecord(int type) {
            return type == R_SIZE 
                || type == R_FULL
                || type == R_SUB
                || type == R_SUB2
                || type == R_SYM
                || type == R_SUBSYM;
        }
        
        public void setSize(RecordNode size) {
            // A null or non-size record is ignored without error, and the previous size stays.
            if (size != null && isSizeRecord(size.getRecordType())) {
                this.size = size;
            }
        }
        
        public void setColor(RecordNode color) {
            if (color != null && (color.recordType == R_COLOR)) {
                this.color = color;
            }
        }
        
        public void setFontStyle(RecordNode style) {
            // Requires both a FONT_STYLE_DEF record and this node being a CHAR record; otherwise
            // the call does nothing.
            if (style != null && style.recordType == R_FONT_STYLE_DEF && recordType == R_CHAR) {
                fontStyle = style;
            }
        }
        
        public void setRuler(RecordNode ruler) {
            // Follows the same pattern: only a RULER record is stored, and only on a LINE record.
            if (ruler != null && (ruler.recordType == R_RULER) && recordType == R_LINE) {
                this.ruler = ruler;
            }
        }
        
        public RecordNode getSize() {
            return size;
        }

        public RecordNode getColor() {
            return color;
        }
        
        public RecordNode getFontStyle() {
	        
		    // The lookup runs on every call while no style is stored. It keeps its result only
		    // through setFontStyle, so on a non-CHAR record the built style is dropped and null is
		    // returned.
		    if(fontStyle==null){
			    // The FONT_STYLE_DEF is not present as a record node, create it as an empty 
			    // node and let it find it in the EQN_PREFS record node of the ownerEquation.
			    // First, check if the option fn* is present:
			    string fnop = null;
			    Iterator<string> options = getOptions();
			    // Takes the first option that starts with "fn"; later ones are ignored.
			    while(fnop==null && options.hasNext()){
				    string op = options.next();
				    if(StringTools.StartsWith(op, "fn")){
					    fnop = op;
				    }
			    }
			    if(fnop!=null){
				    // A node that is not under an equation has no owner, and the style stays null.
				    MtefEquation eq = getOwnerEquation();
				    if(eq!=null){
					    RecordNode eqnPrefs = null;
					    // Find the EQN_PREFS node
					    Iterator<RecordNode> recordit = eq.records();
					    // Only the equation's direct record children are searched, and the first
					    // EQN_PREFS record found is used.
					    while(eqnPrefs==null && recordit.hasNext()){
						    RecordNode node = recordit.next();
						    if(node.getRecordType()==R_EQN_PREFS){
							    eqnPrefs=node;
						    }
					    }
					    if(eqnPrefs!=null){
						    string[][] strings = null;
						    // Find the strings
						    Iterator<ValueNode> valueit = eqnPrefs.values();
						    while(strings==null && valueit.hasNext()){
							    ValueNode node = valueit.next();
							    object o = node.getValue();
							    // The first value child holding a two-dimensional string array is
							    // used as the style table.
							    if(o is string[][]){
								    strings = (string[][])o;
							    }
						    }
						    if(strings!=null){
							    int i=0;
							    string[] style = null;
							    while(i<strings.Length && style==null){
								    // Each row's first string must equal the whole option; with
								    // option "fn3", a row {"fn3", p, q} is chosen.
								    if(fnop.Equals(strings[i][0])){
									    style = strings[i];
								    }
								    i++;
							    }
                                if (style != null) {
                                    // The new record gets the row's second and third strings as
                                    // value children, p then q in that example.
                                    RecordNode record = new RecordNode(R_FONT_STYLE_DEF);
                                    // If the row has fewer than three entries, the indexing throws
                                    // and the exception is swallowed, leaving a record with only
                                    // the values already added.
                                    try {
                                        record.addChild(new ValueNode(style[1]));
                                        record.addChild(new ValueNode(style[2]));
                                    }
                                    catch(Exception) { }
                                    setFontStyle(record);
								}
							    
						    }
						    
					    }
				    }
			    }
		    }
		    return fontStyle;
        }
        
        public RecordNode getRuler() {
            return ruler;
        }
        
        public int getRecordType() {
            return recordType;
        }

        public void setNudge(int nudgex, int nudgey) {
            this.nudgex = nudgex;
            this.nudgey = nudgey;
        }

        public int getNudgeX() {
            return nudgex;
        }
        
        public int getNudgeY() {
            return nudgey;
        }
        
        public void setOption(string op) {
            if (options == null) {
                options = new Array<string>();
            }
            options.push(op);
        }
        
        public Iterator<string> getOptions() {
            if (options == null) {
                options = new Array<string>();
            }
            return options.iterator();
        }
        
        public bool hasOption(string op) {
            if (options == null) {
                return false;
            }
            // Exact string match, unlike the prefix match used for "fn" options in getFontStyle.
            return options.contains(op);
        }
        
        public MtefEquation getOwnerEquation() {
            MtefNode node = getParent();
            // Climbs parent links until it reaches a node typed as an equation; reaching a node
            // without a parent gives null.
            while (node != null && node.getType() != MtefNode.T_EQUATION) {
                node = node.getParent();
            }
            if (node == null) {
                return null;
            }
            MtefEquation eq = (MtefEquation)node;
            return eq;
        }
        
        /// <summary>The empty node that copyNode fills; subclasses give one of their own class.</summary>
        protected virtual RecordNode newNode() {
            return new RecordNode(getRecordType());
        }

        public override MtefNode copyNode() {
            // Virtual, so a copy of an EmbellNode starts as an EmbellNode.
            RecordNode node = newNode();
            Iterator<String> itop = getOptions();
            while (itop.hasNext()) {
                String op = itop.next();
                node.setOption(op);
            }
            // Options and nudge are copied; the size, color, font-style and ruler links are not,
            // so a copy starts with them null.
            node.setNudge(getNudgeX(), getNudgeY());
            Iterator<MtefNode> itn = getChildren();
            while (itn.hasNext()) {
                MtefNode n = itn.next();
                // A child that cannot be attached, such as a second child of an embellishment, is
                // dropped without error.
                try {
                    node.addChild(n.copyNode());
                } catch (Exception) { }
            }
            return node;
        }
        
        public override string ToString() {
            string summary = base.ToString();
            StringBuf buf = new StringBuf();
            // The name table only covers codes 0 to 19. Other codes are shown as their number.
            int type = getRecordType();
            // For example, a CHAR record with children a and b prints "_CHAR a b _END", and code
            // 100 prints "_100" followed by its children.
            buf.add("_" + (type >= 0 && type < recordNames.Length ? recordNames[type] : type.ToString()));
            buf.add(summary);
            return buf.ToString();
        }
    }
}
