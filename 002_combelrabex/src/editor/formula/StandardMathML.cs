/*
 * Converts a formula tree both ways between standard MathML and the editor's own formula markup.
 * Both converters change the given Xml tree in place and return the same root. standardToFormula
 * first rewrites namespace-prefixed names to plain MathML names. It then walks the tree, rewriting
 * legacy constructs before visiting an element's children and applying each element's own rules
 * after them: scripts become a base followed by a sub/sup box, relation tables become one line
 * sequence, and stack rows get padding spaces. formulaToStandard first drops or hoists redundant
 * display styles, then walks the tree the other way, rebuilding msub/mmultiscripts, relation
 * mtables and mstyle wrappers, and declares the wrs namespace if any wrs: name remains. Two
 * instance flags, set before a call, control number merging and the default display of top-level
 * math.
 */
namespace com.belrabex.editor.formula {
    
    
    /// <summary>
    /// An instance holds only the two option flags. Every conversion works on the tree passed in
    /// and keeps no per-tree state, so one instance can serve several trees as long as the flags
    /// suit each call.
    /// </summary>
    public class StandardMathML {
        
        /// <summary>
        /// Defaults: numbers are not merged with adjacent punctuation on output, and a top-level
        /// math without a display attribute is left as block.
        /// </summary>
        public StandardMathML() {
            this.joinNumbersWithSeparators = false;
            this.isDefaultDisplayBlock = true;
        }
        
        /// <summary>
        /// Namespace stripping must run first because the conversion matches bare names such as
        /// "msub"; a prefixed "m:msub" would pass through it untouched. The new empty Hash means
        /// only declarations found inside this tree are known. The returned node is n itself, now
        /// mutated.
        /// </summary>
        public com.belrabex.std.Xml standardToFormula(com.belrabex.std.Xml n) {
            this.stripMathMLNamespaces(n, 0, new com.belrabex.std.Hash<string>());
            this.standardToFormulaImpl(n, 0);
            return n;
        }
        
        /// <summary>
        /// currentDisplayStyle is the display state the caller's context already has (true means
        /// block). optimizeStyles must run before the conversion, because the conversion wraps
        /// every remaining displaystyle attribute in an mstyle; removing redundant ones first
        /// avoids extra wrappers. The wrs check looks only under n.firstChild(), and the
        /// declaration is placed on that same child.
        /// </summary>
        public com.belrabex.std.Xml formulaToStandard(com.belrabex.std.Xml n, bool currentDisplayStyle) {
            this.optimizeStyles(n, currentDisplayStyle);
            this.formulaToStandardImpl(n, 0);
            if (this.isWRSNamespaceRequired(n.firstChild())) {
                com.belrabex.util.xml.WXmlUtils.setAttribute(n.firstChild(), "xmlns:wrs", com.belrabex.editor.formula.StandardMathML.BELRABEX_XMLNS);
            }
            return n;
        }
        
        /// <summary>
        /// AUTO turns merging of numbers with "." and "," on. ALL returns early and leaves the flag
        /// as it was. Any other mode turns merging off. The flag is read in formulaToStandardImpl.
        /// </summary>
        public void setDecimalSeparatorJoinMode(int mode) {
            if (mode == FormulaModel.DIGIT_SEPARATOR_JOIN_AUTO) {
                this.joinNumbersWithSeparators = true;
            }
            else {
                if (mode == FormulaModel.DIGIT_SEPARATOR_JOIN_ALL) {
                    return;
                }
                this.joinNumbersWithSeparators = false;
            }
        }
        
        /// <summary>
        /// With blockDefault false, standardToFormulaImpl writes display="inline" onto a top-level
        /// math that has no display attribute. With true, such math is left without one.
        /// </summary>
        public void setDefaultDisplayStyle(bool blockDefault) {
            this.isDefaultDisplayBlock = blockDefault;
        }
        
        /// <summary>
        /// Depth-first search that stops at the first element whose own name or any attribute name
        /// starts with "wrs:". Text and other non-element nodes answer false, so only element
        /// subtrees are explored.
        /// </summary>
        private bool isWRSNamespaceRequired(com.belrabex.std.Xml node) {
            if (!(node.nodeType == com.belrabex.std.Xml.Element)) {
                return false;
            }
            if (com.belrabex.std.StringTools.StartsWith(node.nodeName, "wrs:")) {
                return true;
            }
            com.belrabex.std.Iterator<string> _g = node.attributes();
            while (_g.hasNext()) {
                string att = _g.next();
                if (com.belrabex.std.StringTools.StartsWith(att, "wrs:")) {
                    return true;
                }
            }
            com.belrabex.std.Iterator<com.belrabex.std.Xml> _g1 = node.iterator();
            while (_g1.hasNext()) {
                com.belrabex.std.Xml i = _g1.next();
                if (this.isWRSNamespaceRequired(i)) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// Matches only the two alignment elements. standardToFormulaImpl deletes any such child
        /// together with its content.
        /// </summary>
        public bool notSupported(string tag) {
            return (tag.Equals("maligngroup") || tag.Equals("malignmark"));
        }
        
        /// <summary>
        /// pos is n's index among all children of its parent, so a renamed element can be put back
        /// in the same slot. One spaces Hash is shared by the whole walk, so a prefix declared on
        /// any element visited earlier stays known for every later element, not just its
        /// descendants.
        /// </summary>
        private void stripMathMLNamespaces(com.belrabex.std.Xml n, int pos, com.belrabex.std.Hash<string> spaces) {
            string index;
            if (n.nodeType == com.belrabex.std.Xml.Element) {
                com.belrabex.std.Iterator<string> _g = n.attributes();
                while (_g.hasNext()) {
                    string att = _g.next();
                    // Attribute "xmlns" gives key "", the default namespace. "xmlns:m" gives key
                    // "m", because Substring(6) drops the six characters "xmlns:".
                    if (com.belrabex.std.StringTools.StartsWith(att, "xmlns")) {
                        index = "";
                        if ((att.Length > 5)) {
                            index = att.Substring(6);
                        }
                        string value = n.@get(att);
                        spaces.@set(index, value);
                        // A declaration bound to the MathML namespace is removed and replaced by a
                        // plain default xmlns, so the prefix no longer needs to be declared. For a
                        // default xmlns attribute this removes it and sets the same value again.
                        if (value.Equals(com.belrabex.editor.formula.box.TopBox.MATHML_XMLNS)) {
                            n.@remove(att);
                            n.@set("xmlns", com.belrabex.editor.formula.box.TopBox.MATHML_XMLNS);
                        }
                    }
                }
            }
            // Children are handled before n itself is renamed. count advances for every child,
            // text included, so each recursive call gets an index that matches insertChild on this
            // parent.
            com.belrabex.std.Iterator<com.belrabex.std.Xml> _it = n.iterator();
            int count = 0;
            while (_it.hasNext()) {
                com.belrabex.std.Xml c = _it.next();
                if (c.nodeType == com.belrabex.std.Xml.Element) {
                    this.stripMathMLNamespaces(c, count, spaces);
                }
                count = (count + 1);
            }
            // Renaming runs after the children, so children that are already renamed are the ones
            // moved into the new element.
            if (n.nodeType == com.belrabex.std.Xml.Element) {
                int colonPos = n.nodeName.IndexOf(":");
                if (!(colonPos == -1)) {
                    index = n.nodeName.Substring(0, colonPos);
                    string value = n.nodeName.Substring((colonPos + 1));
                    // A prefix is stripped if it was never declared during the walk or if it maps
                    // to MathML. Prefixes bound to any other namespace keep their names. Example:
                    // with "m" bound to MathML, "m:mfrac" becomes "mfrac".
                    if ((!spaces.exists(index) || spaces.@get(index).Equals(com.belrabex.editor.formula.box.TopBox.MATHML_XMLNS))) {
                        com.belrabex.std.Xml m = n.createElement(value);
                        // Passing the prefix makes joinAttributes copy "m:attr" as "attr".
                        this.joinAttributes(m, n, index);
                        com.belrabex.std.Xml i;
                        while ((i = n.firstChild()) != null) {
                            n.removeChild(i);
                            m.addChild(i);
                        }
                        com.belrabex.std.Xml parent = n.parent();
                        if ((parent != null)) {
                            parent.removeChild(n);
                            parent.insertChild(m, pos);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// pos is n's index in its parent, used to put any replacement in the same slot. The order
        /// is fixed: legacy rewrite, removal of unsupported children, replacement of empty tokens,
        /// recursion into children, then the element rules. Each rule that replaces n reassigns n,
        /// so later rules test the replacement instead.
        /// </summary>
        private void standardToFormulaImpl(com.belrabex.std.Xml n, int pos) {
            if ((n.nodeType == com.belrabex.std.Xml.Element || n.nodeType == com.belrabex.std.Xml.Document)) {
                if (n.nodeType == com.belrabex.std.Xml.Element) {
                    // backwardsCompatibility may return a new node that already sits in n's slot.
                    // Everything after this works on that node.
                    n = this.backwardsCompatibility(n, pos);
                    // Only a math directly under the Document node gets the inline default. Nested
                    // math elements are not touched.
                    if (((n.nodeName.Equals("math") && (n.parent() != null)) && n.parent().nodeType == com.belrabex.std.Xml.Document)) {
                        if (((!this.isDefaultDisplayBlock && (n.@get("display") == null)))) {
                            n.@set("display", "inline");
                        }
                    }
                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> it = n.iterator();
                com.belrabex.std.Xml child;
                while (it.hasNext()) {
                    child = it.next();
                    // After each removal the iterator restarts from the first child, because
                    // removing a node changes the list the iterator walks.
                    if (((child.nodeType == com.belrabex.std.Xml.Element && this.notSupported(child.nodeName)))) {
                        n.removeChild(child);
                        it = n.iterator();
                    }
                }
                it = n.iterator();
                int index = 0;
                while (it.hasNext()) {
                    child = it.next();
                    // A replaced token becomes an empty mrow, and the scan restarts at index 0.
                    // The loop ends because an mrow is never in tokenElements, so a replaced slot
                    // cannot match again.
                    if (this.isEmptyOrInvalidTokensElement(child)) {
                        com.belrabex.util.xml.WXmlUtils.replaceIndexSub(n, index, child, n.createElement("mrow"));
                        index = 0;
                        it = n.iterator();
                    }
                    else {
                        index = (index + 1);
                    }
                }
                // Children are converted before this element's own rules run. count gives each
                // child its current index.
                it = n.iterator();
                int count = 0;
                while (it.hasNext()) {
                    this.standardToFormulaImpl(it.next(), count++);
                }
                if (n.nodeType == com.belrabex.std.Xml.Element) {
                    // parent is captured once, before any rule replaces n. Replacements are
                    // inserted into it at pos.
                    com.belrabex.std.Xml parent = n.parent();
                    it = n.elements();
                    com.belrabex.std.Xml mrow;
                    // Lookup of "@name@1@" in numArgs finds single-argument elements. The > 0 test
                    // excludes mrow, which sits at index 0. If such an element has no element
                    // children, or at least two, all of its children are moved into one mrow.
                    // Example: msqrt [mi x, mn 2] becomes msqrt [mrow [x, 2]].
                    if (((numArgs.IndexOf((("@" + n.nodeName) + "@1@")) > 0) && (!it.hasNext() || ((it.hasNext() && ((it.next() != null) && it.hasNext())))))) {
                        mrow = n.createElement("mrow");
                        if ((n.@get("dir") != null)) {
                            mrow.@set("dir", n.@get("dir"));
                        }
                        while ((child = n.firstChild()) != null) {
                            n.removeChild(child);
                            mrow.addChild(child);
                        }
                        n.addChild(mrow);
                    }
                    // Every element listed in numArgs except mrow (index 0 again fails > 0) gets
                    // each element child that is not an mrow wrapped in its own mrow at the same
                    // index. Example: mfrac [mi a, mn 2] becomes mfrac [mrow [a], mrow [2]]. index
                    // counts text children too, so insertion lands in the original slot.
                    if ((numArgs.IndexOf((("@" + n.nodeName) + "@")) > 0)) {
                        it = n.iterator();
                        index = 0;
                        while (it.hasNext()) {
                            child = it.next();
                            if (((child.nodeType == com.belrabex.std.Xml.Element && !child.nodeName.Equals("mrow")))) {
                                mrow = n.createElement("mrow");
                                if ((n.@get("dir") != null)) {
                                    mrow.@set("dir", n.@get("dir"));
                                }
                                child.parent().removeChild(child);
                                mrow.addChild(child);
                                n.insertChild(mrow, index);
                            }
                            index = (index + 1);
                        }
                    }
                    // msub, msup and msubsup become an mrow holding the base followed by a script
                    // box. Example: msup [mi x, mn 2] becomes mrow [mi x, sup [mn 2]]. Non-element
                    // nodes before the base are moved into the mrow ahead of it.
                    if (com.belrabex.editor.formula.StandardMathML.msubs.IndexOf((("@" + n.nodeName) + "@")) != -1) {
                        mrow = n.createElement("mrow");
                        if ((n.@get("dir") != null)) {
                            mrow.@set("dir", n.@get("dir"));
                        }
                        for (child = n.firstChild(); child.nodeType != com.belrabex.std.Xml.Element; child = n.firstChild()) {
                            n.removeChild(child);
                            mrow.addChild(child);
                        }
                        n.removeChild(child);
                        mrow.addChild(child);
                        n.removeChild(child);
                        // Dropping the leading "m" gives sub, sup or subsup. That box takes n's
                        // attributes and every child left after the base, which are the scripts.
                        com.belrabex.std.Xml e2 = n.createElement(n.nodeName.Substring(1));
                        this.joinAttributes(e2, n, null);
                        while ((child = n.firstChild()) != null) {
                            n.removeChild(child);
                            e2.addChild(child);
                        }
                        mrow.addChild(e2);
                        parent.removeChild(n);
                        parent.insertChild(mrow, pos);
                        n = mrow;
                    }
                    // mmultiscripts becomes an mrow of an optional pre-script box, the base and an
                    // optional post-script box. The base is the first element child, and leading
                    // non-elements go into the mrow before it.
                    if (n.nodeName.Equals("mmultiscripts")) {
                        mrow = n.createElement("mrow");
                        if ((n.@get("dir") != null)) {
                            mrow.@set("dir", n.@get("dir"));
                        }
                        for (child = n.firstChild(); child.nodeType != com.belrabex.std.Xml.Element; child = n.firstChild()) {
                            n.removeChild(child);
                            mrow.addChild(child);
                        }
                        n.removeChild(child);
                        mrow.addChild(child);
                        com.belrabex.std.Xml subC = null;
                        com.belrabex.std.Xml supC = null;
                        it = n.iterator();
                        // Before mprescripts, the first element found is taken as the subscript
                        // and the second as the superscript. Later elements on this side are not
                        // picked up.
                        while (it.hasNext()) {
                            child = it.next();
                            if (child.nodeType == com.belrabex.std.Xml.Element) {
                                if (child.nodeName.Equals("mprescripts")) {
                                    break;
                                }
                                else {
                                    if ((subC == null)) {
                                        subC = child;
                                    }
                                    else {
                                        if ((supC == null)) supC = child;
                                    }
                                }
                            }
                        }
                        com.belrabex.std.Xml presubC = null;
                        com.belrabex.std.Xml presupC = null;
                        // The same iterator continues after mprescripts, so this loop reads only
                        // the pre-scripts, first subscript and then superscript.
                        while (it.hasNext()) {
                            child = it.next();
                            if (child.nodeType == com.belrabex.std.Xml.Element) {
                                if ((presubC == null)) {
                                    presubC = child;
                                }
                                else {
                                    if ((presupC == null)) presupC = child;
                                }
                            }
                        }
                        // buildScript gives null when both scripts of a side are missing or
                        // "none". Example: mmultiscripts [A, i, none, mprescripts, none, x] gives
                        // mrow [presup [x], A, sub [i]].
                        com.belrabex.std.Xml subsup = this.buildScript(n, subC, supC, false);
                        com.belrabex.std.Xml presubsup = this.buildScript(n, presubC, presupC, true);
                        if ((presubsup != null)) mrow.insertChild(presubsup, 0);
                        if ((subsup != null)) mrow.addChild(subsup);
                        parent.removeChild(n);
                        parent.insertChild(mrow, pos);
                        n = mrow;
                    }
                    // semantics is reduced to its presentation content. Non-element children,
                    // annotation and annotation-xml are dropped. An mrow child is opened up, so
                    // its children join the new mrow directly, while any other element is moved
                    // whole.
                    if (n.nodeName.Equals("semantics")) {
                        mrow = n.createElement("mrow");
                        if ((n.@get("dir") != null)) {
                            mrow.@set("dir", n.@get("dir"));
                        }
                        while ((child = n.firstChild()) != null) {
                            if ((child.nodeType != com.belrabex.std.Xml.Element || child.nodeName.Equals("annotation") || child.nodeName.Equals("annotation-xml"))) {
                                n.removeChild(child);
                            }
                            else {
                                if (!child.nodeName.Equals("mrow")) {
                                    n.removeChild(child);
                                    mrow.addChild(child);
                                }
                                else {
                                    n.removeChild(child);
                                    com.belrabex.std.Xml c;
                                    while ((c = child.firstChild()) != null) {
                                        child.removeChild(c);
                                        mrow.addChild(c);
                                    }
                                }
                            }
                        }
                        parent.removeChild(n);
                        parent.insertChild(mrow, pos);
                        n = mrow;
                    }
                    // Forward mapping: an open or close value listed on the left side of
                    // bracketChars is swapped for the right side.
                    if (n.nodeName.Equals("mfenced")) {
                        this.replaceAttribute(n, "open", bracketChars, false);
                        this.replaceAttribute(n, "close", bracketChars, false);
                    }
                    // Operator text longer than one character is trimmed, except for the carriage
                    // return plus line feed pair, which is kept for the newline rule below.
                    if (n.nodeName.Equals("mo")) {
                        child = n.firstChild();
                        if ((child != null)) {
                            string val = com.belrabex.util.xml.WXmlUtils.getNodeValue(child);
                            string underline = (com.belrabex.std.Std.fromCharCode(13) + com.belrabex.std.Std.fromCharCode(10));
                            if (((val.Length > 1) && !val.Equals(underline))) {
                                string valTrimmed = com.belrabex.std.StringTools.Trim(val);
                                if ((valTrimmed.Length < val.Length)) {
                                    n.removeChild(child);
                                    n.insertChild(com.belrabex.util.xml.WXmlUtils.createPCData(n, valTrimmed), 0);
                                }
                            }
                            // The three tables run in sequence, each on the output of the one
                            // before. Only the last can add largeop="true", and replaceTextContent
                            // sets it only when that table actually changed the text.
                            this.replaceTextContent(n, opChars, false, null);
                            this.replaceTextContent(n, readOpChars, false, null);
                            com.belrabex.std.Hash<string> atts = new com.belrabex.std.Hash<string>();
                            atts.@set("largeop", "true");
                            this.replaceTextContent(n, readLargeOpChars, false, atts);
                        }
                    }
                    // A token holding only a CR+LF pair or a single line feed is a line break. An
                    // mtext becomes an mspace with linebreak="newline", which the next rule at
                    // once turns into an mo. Other token types get a single no-break space (code
                    // 160) instead.
                    if (com.belrabex.editor.formula.StandardMathML.isToken(n.nodeName)) {
                        child = n.firstChild();
                        if ((child != null)) {
                            string val = com.belrabex.util.xml.WXmlUtils.getNodeValue(child);
                            string underline = (com.belrabex.std.Std.fromCharCode(13) + com.belrabex.std.Std.fromCharCode(10));
                            if (((val.Equals(underline) || ((val.Length == 1) && (val[0] == '\n'))))) {
                                if (n.nodeName.Equals("mtext")) {
                                    com.belrabex.std.Xml mspace = n.createElement("mspace");
                                    mspace.@set("linebreak", "newline");
                                    parent.insertChild(mspace, pos);
                                    parent.removeChild(n);
                                    n = mspace;
                                }
                                else {
                                    n.removeChild(child);
                                    n.insertChild(com.belrabex.util.xml.WXmlUtils.createPCData(n, com.belrabex.std.Std.fromCharCode(160)), 0);
                                }
                            }
                        }
                    }
                    // A newline mspace becomes an mo holding a line feed (code 10), which is how
                    // this markup stores line breaks. The variable named mrow here holds that mo.
                    // formulaToStandardImpl turns such an mo back into an mspace.
                    if (n.nodeName.Equals("mspace")) {
                        if ("newline".Equals(n.@get("linebreak"))) {
                            mrow = n.createElement("mo");
                            if ((n.@get("dir") != null)) {
                                mrow.@set("dir", n.@get("dir"));
                            }
                            child = com.belrabex.util.xml.WXmlUtils.createPCData(mrow, com.belrabex.system.Utf8.uchr(10));
                            mrow.addChild(child);
                            parent.insertChild(mrow, pos);
                            parent.removeChild(n);
                            n = mrow;
                        }
                    }
                    // A table that passes isRelationTable is flattened into one mstyle with
                    // indentalign "wrs_relation". Cell contents are laid out in order, with a
                    // line-feed mo between rows. Example: rows [a][=][b] and [ ][=][c] give mstyle
                    // [a, =, b, mo(LF), =, c].
                    if (this.isRelationTable(n)) {
                        mrow = n.createElement("mstyle");
                        mrow.@set(com.belrabex.editor.formula.StandardMathML.ATT_INDENTALIGN, "wrs_relation");
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> it2 = n.iterator();
                        com.belrabex.std.Array<com.belrabex.std.Xml> rows = com.belrabex.util.xml.WXmlUtils.getElements(n);
                        while (it2.hasNext()) {
                            com.belrabex.std.Xml mtr = it2.next();
                            if ((mtr.nodeType != com.belrabex.std.Xml.Element)) {
                                continue;
                            }
                            com.belrabex.std.Iterator<com.belrabex.std.Xml> it3 = mtr.iterator();
                            while (it3.hasNext()) {
                                com.belrabex.std.Xml mtd = it3.next();
                                if ((mtd.nodeType != com.belrabex.std.Xml.Element)) {
                                    continue;
                                }
                                com.belrabex.std.Xml m2;
                                while ((m2 = mtd.firstElement()) != null) {
                                    mtd.removeChild(m2);
                                    mrow.addChild(m2);
                                }
                            }
                            // The last row is found by reference against the element list, so no
                            // line feed is added after it.
                            if (mtr != rows[rows.Length - 1]) {
                                com.belrabex.std.Xml inner = n.createElement("mo");
                                inner.addChild(com.belrabex.util.xml.WXmlUtils.createPCData(inner, com.belrabex.system.Utf8.uchr(10)));
                                mrow.addChild(inner);
                            }
                        }
                        parent.insertChild(mrow, pos);
                        parent.removeChild(n);
                        n = mrow;
                    }
                    // Rows of every remaining mtable are padded to the same cell count.
                    if (n.nodeName.Equals("mtable")) {
                        this.equalizeColumns(n);
                    }
                    // A stray none, anywhere but inside mmultiscripts, becomes a no-break-space
                    // mo. Inside mmultiscripts it is kept, because the mmultiscripts rule and
                    // buildScript read "none" as an empty script.
                    if ((n.nodeName.Equals("none") && (((parent.nodeType == com.belrabex.std.Xml.Element) && !parent.nodeName.Equals("mmultiscripts"))))) {
                        mrow = this.createSpace(parent);
                        parent.insertChild(mrow, pos);
                        parent.removeChild(n);
                        n = mrow;
                    }
                    // An msline gets an msrow wrapper, and its length and position move onto that
                    // wrapper. n is not reassigned, so the msrow padding rule further down does
                    // not see the wrapper in this call.
                    if ((n.nodeName.Equals("msline") && parent.nodeType == com.belrabex.std.Xml.Element)) {
                        mrow = n.createElement("msrow");
                        string length = n.@get("length");
                        string position = n.@get("position");
                        if ((length != null)) {
                            n.@remove("length");
                            mrow.@set("length", length);
                        }
                        if ((position != null)) {
                            n.@remove("position");
                            mrow.@set("position", position);
                        }
                        parent.insertChild(mrow, pos);
                        parent.removeChild(n);
                        mrow.addChild(n);
                    }
                    if (n.nodeName.Equals("mlongdiv")) {
                        // For this long-division style, the third element is moved to the front.
                        // For any other style, the second element is moved to the start of the
                        // third. formulaToStandardImpl applies the reverse steps.
                        if (Styles.SHORT_STACKED_RIGHT_RIGHT.Equals(n.@get("longdivstyle"))) {
                            it = com.belrabex.util.xml.WXmlUtils.getElements(n).iterator();
                            it.next();
                            it.next();
                            com.belrabex.std.Xml quotient = it.next();
                            n.removeChild(quotient);
                            n.insertChild(quotient, 0);
                        }
                        else {
                            // getElements is called twice on purpose: both indices refer to the
                            // list before the divisor is moved.
                            com.belrabex.std.Xml divisor = com.belrabex.util.xml.WXmlUtils.getElements(n)[1];
                            com.belrabex.std.Xml substracts = com.belrabex.util.xml.WXmlUtils.getElements(n)[2];
                            n.removeChild(divisor);
                            substracts.insertChild(divisor, 0);
                        }
                    }
                    // A multi-character mn directly inside mscarries is wrapped in an mrow.
                    if (((n.nodeName.Equals("mn") && (com.belrabex.util.xml.WXmlUtils.getElementContent(n).Length > 1)) && ((parent != null) && parent.nodeType == com.belrabex.std.Xml.Element && parent.nodeName.Equals("mscarries")))) {
                        mrow = n.createElement("mrow");
                        parent.insertChild(mrow, pos);
                        parent.removeChild(n);
                        mrow.addChild(n);
                        n = mrow;
                    }
                    // An mscarry with one element child, where that child is a non-mn or a
                    // single-character mn, is replaced by the child itself. Otherwise its element
                    // children are gathered into a new mrow; any non-element children are left
                    // behind in n.
                    if (n.nodeName.Equals("mscarry")) {
                        com.belrabex.std.Array<com.belrabex.std.Xml> childs = com.belrabex.util.xml.WXmlUtils.getElements(n);
                        if (((childs.Length == 1) && (!childs[0].nodeName.Equals("mn") || (com.belrabex.util.xml.WXmlUtils.getElementContent(childs[0]).Length == 1)))) {
                            child = childs[0];
                            n.removeChild(child);
                            parent.insertChild(child, pos);
                            parent.removeChild(n);
                            n = child;
                        }
                        else {
                            mrow = n.createElement("mrow");
                            com.belrabex.std.Iterator<com.belrabex.std.Xml> _g_it = childs.iterator();
                            while (_g_it.hasNext()) {
                                com.belrabex.std.Xml x3 = _g_it.next();
                                n.removeChild(x3);
                                mrow.addChild(x3);
                            }
                            parent.insertChild(mrow, pos);
                            parent.removeChild(n);
                            n = mrow;
                        }
                    }
                    // position="k" turns into k no-break-space mo spaces. They go at the start
                    // when the nearest mstack has stackalign="left", and at the end otherwise.
                    // Example: position="2" under a right-aligned stack appends two spaces.
                    if ((n.nodeName.Equals("msrow") || n.nodeName.Equals("mscarries"))) {
                        bool alignLeft = "left".Equals(this.findStackAlign(n));
                        int position = 0;
                        string pstr = n.@get("position");
                        if ((pstr != null)) {
                            // parseInt is given the raw attribute text. The loop below runs zero
                            // times unless the result is positive.
                            position = com.belrabex.std.Std.parseInt(pstr);
                            n.@remove("position");
                        }
                        int i;
                        for (i = 0; (i < position); i++) {
                            if (alignLeft) {
                                n.insertChild(this.createSpace(n), 0);
                            }
                            else {
                                n.addChild(this.createSpace(n));
                            }
                        }
                    }
                    // An msgroup directly inside mstack or msgroup is dissolved into its parent.
                    // Each element child becomes an msrow, wrapped in one if needed, padded with
                    // position + shift*i spaces, and inserted at pos+i.
                    if (((n.nodeName.Equals("msgroup") && ((parent != null) && parent.nodeType == com.belrabex.std.Xml.Element && ((parent.nodeName.Equals("mstack") || parent.nodeName.Equals("msgroup"))))))) {
                        bool alignLeft = "left".Equals(this.findStackAlign(n));
                        int position = 0;
                        string pstr = n.@get("position");
                        if ((pstr != null)) {
                            position = com.belrabex.std.Std.parseInt(pstr);
                            n.@remove("position");
                        }
                        int shift = 0;
                        string sstr = n.@get("shift");
                        if ((sstr != null)) {
                            shift = com.belrabex.std.Std.parseInt(sstr);
                            n.@remove("shift");
                        }
                        com.belrabex.std.Array<com.belrabex.std.Xml> pos1 = com.belrabex.util.xml.WXmlUtils.getElements(n);
                        int i = 0;
                        while ((i < pos1.Length)) {
                            child = pos1[i];
                            n.removeChild(child);
                            if (!child.nodeName.Equals("msrow") && !child.nodeName.Equals("mscarries")) {
                                com.belrabex.std.Xml mscarrows = n.createElement("msrow");
                                mscarrows.addChild(child);
                                child = mscarrows;
                            }
                            int j;
                            // Example: position=1 and shift=2 give the first row 1 space, the
                            // second 3 and the third 5.
                            for (j = 0; (j < (position + (shift * i))); j++) {
                                if (alignLeft) {
                                    child.insertChild(this.createSpace(child), 0);
                                }
                                else {
                                    child.addChild(this.createSpace(child));
                                }
                            }
                            parent.insertChild(child, (pos + i));
                            i++;
                        }
                        parent.removeChild(n);
                        // n becomes the first moved row. These rows were already converted during
                        // recursion, so no later rule needs them.
                        n = pos1[0];
                    }
                }
            }
        }

        /// <summary>
        /// A relation table is an mtable with columnspacing "0px" and columnalign "right center
        /// left". Every row must have exactly three element cells. A table with no rows passes.
        /// </summary>
        private bool isRelationTable(com.belrabex.std.Xml n) {
            if ((n.nodeType != com.belrabex.std.Xml.Element || !"mtable".Equals(n.nodeName))) {
                return false;
            }
            if (!"0px".Equals(n.@get("columnspacing")) || !"right center left".Equals(n.@get("columnalign"))) {
                return false;
            }
            com.belrabex.std.Iterator<com.belrabex.std.Xml> mtrIt = n.elements();
            while (mtrIt.hasNext()) {
                com.belrabex.std.Xml mtr = mtrIt.next();
                com.belrabex.std.Array<com.belrabex.std.Xml> mtds = com.belrabex.util.xml.WXmlUtils.getElements(mtr);
                if (mtds.Length != 3) {
                    return false;
                }
                // A middle cell with no element child is accepted without further checks.
                com.belrabex.std.Xml mrow = mtds[1].firstElement();
                if (mrow != null) {
                    // Single-element mrow and mstyle wrappers are stepped through to reach the
                    // real content.
                    while ((mrow.nodeName.Equals("mrow") || mrow.nodeName.Equals("mstyle")) && com.belrabex.util.xml.WXmlUtils.getElements(mrow).Length == 1) {
                        mrow = mrow.firstChild();
                    }
                    // An empty mrow passes. Anything else must be an mo whose text is exactly one
                    // character, counted by Utf8.getLength, that WCharacterBase.isRelation
                    // accepts.
                    if (!mrow.nodeName.Equals("mrow") || mrow.firstChild() != null) {
                        if (!mrow.nodeName.Equals("mo")) {
                            return false;
                        }
                        string value = com.belrabex.util.xml.WXmlUtils.getNodeValue(mrow.firstChild());
                        if (value == null || com.belrabex.system.Utf8.getLength(value) != 1 || !com.belrabex.util.xml.WCharacterBase.isRelation(com.belrabex.system.Utf8.charCodeAt(value, 0))){ 
                            return false;
                        }
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Walks up through the ancestors to the nearest mstack and returns its stackalign. It
        /// returns null when none is found, which callers treat like any value other than "left".
        /// </summary>
        private string findStackAlign(com.belrabex.std.Xml node) {
            if ((node == null || node.nodeType == com.belrabex.std.Xml.Document)) {
                return null;
            }
            if (node.nodeName.Equals("mstack")) {
                return node.@get("stackalign");
            }
            return this.findStackAlign(node.parent());
        }
        
        /// <summary>
        /// The padding space is an mo holding one no-break space (code 160). formulaToStandardImpl
        /// turns such an mo back into none when it sits in msrow or mscarries.
        /// </summary>
        private com.belrabex.std.Xml createSpace(com.belrabex.std.Xml creator) {
            com.belrabex.std.Xml space = creator.createElement("mo");
            space.addChild(com.belrabex.util.xml.WXmlUtils.createPCData(space, com.belrabex.std.Std.fromCharCode(160)));
            return space;
        }
        
        /// <summary>
        /// First pass: counts mtd children per mtr and finds the maximum. Second pass: appends
        /// cells to short rows. list is indexed by mtr order only, so non-mtr children do not shift
        /// it. Example: rows with 3 and 1 cells give the second row two new cells.
        /// </summary>
        private void equalizeColumns(com.belrabex.std.Xml table) {
            int max = 0;
            com.belrabex.std.ArrayInt list = new com.belrabex.std.ArrayInt();
            com.belrabex.std.Iterator<com.belrabex.std.Xml> _it = table.iterator();
            while (_it.hasNext()) {
                com.belrabex.std.Xml c = _it.next();
                if ((c.nodeType == com.belrabex.std.Xml.Element && "mtr".Equals(c.nodeName))) {
                    com.belrabex.std.Iterator<com.belrabex.std.Xml> _g = c.iterator();
                    int count = 0;
                    while (_g.hasNext()) {
                        com.belrabex.std.Xml td = _g.next();
                        if ((td.nodeType == com.belrabex.std.Xml.Element && "mtd".Equals(td.nodeName))) {
                            count++;
                        }
                    }
                    list.push(count);
                    max = com.belrabex.util.type.IntegerTools.max(max, count);
                }
            }
            _it = table.iterator();
            int i = 0;
            while (_it.hasNext()) {
                com.belrabex.std.Xml c = _it.next();
                if (((c.nodeType == com.belrabex.std.Xml.Element) && "mtr".Equals(c.nodeName))) {
                    for (int j = 0; (j < (max - list[i])); j++) {
                        // Each padding cell holds an empty mspace and copies the row's dir.
                        com.belrabex.std.Xml mtd = c.createElement("mtd");
                        if (((c.@get("dir") != null))) {
                            mtd.@set("dir", c.@get("dir"));
                        }
                        com.belrabex.std.Xml e = c.createElement("mspace");
                        mtd.addChild(e);
                        c.addChild(mtd);
                    }
                    i++;
                }
            }
        }
        
        /// <summary>
        /// Rewrites legacy constructs before the children are visited. Any replacement is put into
        /// n's slot in the parent and returned, so the caller continues with it.
        /// </summary>
        private com.belrabex.std.Xml backwardsCompatibility(com.belrabex.std.Xml n, int pos) {
            com.belrabex.std.Xml parent = n.parent();
            // An mtable directly under math, with columnalign "left" and rowspacing "0", becomes
            // one mrow. The contents of all its cells follow each other, with a newline mspace
            // between rows.
            if ((n.nodeName.Equals("mtable") && parent != null && parent.nodeType == com.belrabex.std.Xml.Element && parent.nodeName.Equals("math") && "left".Equals(n.@get("columnalign")) && "0".Equals(n.@get("rowspacing")))) {
                com.belrabex.std.Xml mrow = n.createElement("mrow");
                if ((n.@get("dir") != null)) {
                    mrow.@set("dir", n.@get("dir"));
                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> rows = n.iterator();
                bool first = true;
                while (rows.hasNext()) {
                    com.belrabex.std.Xml mtr = rows.next();
                    if ((mtr.nodeType == com.belrabex.std.Xml.Element && mtr.nodeName.Equals("mtr"))) {
                        if ((!first)) {
                            com.belrabex.std.Xml mspace = mrow.createElement("mspace");
                            mspace.@set("linebreak", "newline");
                            mrow.addChild(mspace);
                        }
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> columns = mtr.iterator();
                        while (columns.hasNext()) {
                            com.belrabex.std.Xml mtdn = columns.next();
                            if ((mtdn.nodeType == com.belrabex.std.Xml.Element && mtdn.nodeName.Equals("mtd"))) {
                                com.belrabex.std.Xml c;
                                while ((c = mtdn.firstChild()) != null) {
                                    mtdn.removeChild(c);
                                    mrow.addChild(c);
                                }
                            }
                        }
                        first = false;
                    }
                }
                parent.insertChild(mrow, pos);
                parent.removeChild(n);
                n = mrow;
            }
            // Backward compatibility: csymbol
            if ((n.nodeName.Equals("csymbol"))) {
                com.belrabex.std.Xml mrow = n.createElement("mrow");
                if ((n.@get("dir") != null)) {
                    mrow.@set("dir", n.@get("dir"));
                }
                com.belrabex.std.Xml child;
                while ((child = n.firstChild()) != null) {
                    if (((child.nodeType == com.belrabex.std.Xml.Element))) { //children inside the csymbol
                        n.removeChild(child);
                        mrow.addChild(child);
                    }
                    else {
                        if (child.nodeType == com.belrabex.std.Xml.PCData || child.nodeType == com.belrabex.std.Xml.CData) {
                            // Text and CDATA inside csymbol are each wrapped in an mo (held by the
                            // variable named mi). Other non-element nodes are dropped.
                            com.belrabex.std.Xml mi = mrow.createElement("mo");
                            n.removeChild(child);
                            mi.addChild(child);
                            mrow.addChild(mi);
                        }
                        else {
                            n.removeChild(child);
                        }
                    }
                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> elements = mrow.iterator();
                // At this point mrow holds only elements. An empty csymbol gives an empty mrow.
                if ((elements.hasNext() && elements.next() != null && elements.hasNext() == false)) {
                    mrow = mrow.firstChild();//If it has more than one element it keeps the 'mrow' wrapper
                }
                parent.insertChild(mrow, pos);
                parent.removeChild(n);
                n = mrow;
            }
            // Backward compatibility: Templates
            if ((n.nodeName.Equals("template"))) {
                // A template becomes an argument placeholder: an maction with actiontype
                // "argument" around one empty mrow. Apart from dir, the template's attributes and
                // children are not carried over.
                com.belrabex.std.Xml maction = n.createElement("maction");
                if ((n.@get("dir") != null)) {
                    maction.@set("dir", n.@get("dir"));
                }
                maction.@set("actiontype", "argument");
                maction.addChild(maction.createElement("mrow"));
                parent.insertChild(maction, pos);
                parent.removeChild(n);
                n = maction;
            }
            return n;
        }
        
        /// <summary>
        /// n is the node the scripts are detached from. A script that is null or named "none"
        /// counts as empty, and with pre set the names get a "pre" prefix. Examples: empty sub with
        /// sup x gives sup [x] (or presup). Both present give subsup [sub, sup]. Both empty give
        /// null, and any "none" node stays in n.
        /// </summary>
        private com.belrabex.std.Xml buildScript(com.belrabex.std.Xml n, com.belrabex.std.Xml sub, com.belrabex.std.Xml sup, bool pre) {
            string prefix = pre ? "pre" : "";
            bool subIsEmpty = (sub == null || sub.nodeName.Equals("none"));
            bool supIsEmpty = (sup == null || sup.nodeName.Equals("none"));
            com.belrabex.std.Xml result = null;
            if ((subIsEmpty && !supIsEmpty)) {
                result = n.createElement((prefix + "sup"));
                n.removeChild(sup);
                result.addChild(sup);
            }
            else {
                if (((!subIsEmpty && supIsEmpty))) {
                    result = n.createElement((prefix + "sub"));
                    n.removeChild(sub);
                    result.addChild(sub);
                }
                else {
                    if (((!subIsEmpty && !supIsEmpty))) {
                        result = n.createElement((prefix + "subsup"));
                        n.removeChild(sub);
                        n.removeChild(sup);
                        result.addChild(sub);
                        result.addChild(sup);
                    }
                }
            }
            return result;
        }
        
        /// <summary>
        /// Only the first child is examined, and only when it is text or CDATA. When the rule
        /// changes the text, a new text node replaces it and every entry of atts is set on node.
        /// Unchanged text leaves atts unapplied.
        /// </summary>
        private void replaceTextContent(com.belrabex.std.Xml node, string rule, bool backwards, com.belrabex.std.Hash<string> atts) {
            com.belrabex.std.Xml child = node.firstChild();
            if ((child != null && (child.nodeType == com.belrabex.std.Xml.PCData || child.nodeType == com.belrabex.std.Xml.CData))) {
                string content = com.belrabex.util.xml.WXmlUtils.getNodeValue(child);
                string newContent = this.exchangeString(content, rule, backwards);
                if ((content != newContent)) {
                    node.removeChild(child);
                    node.insertChild(com.belrabex.util.xml.WXmlUtils.createPCData(node, newContent), 0);
                    if (atts != null) {//Set attributes after replacing
                        com.belrabex.std.Iterator<string> it_atts = atts.keys();
                        while (it_atts.hasNext()) {
                            string att = it_atts.next();
                            node.@set(att, atts.@get(att));
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// An absent attribute is left absent. It is written back only when the rule changed its
        /// value.
        /// </summary>
        private void replaceAttribute(com.belrabex.std.Xml node, string name, string rule, bool backwards) {
            string att = com.belrabex.util.xml.WXmlUtils.getAttribute(node, name);
            if ((att != null)) {
                string newAtt = this.exchangeString(att, rule, backwards);
                if ((att != newAtt)) {
                    com.belrabex.util.xml.WXmlUtils.setAttribute(node, name, newAtt);
                }
            }
        }
        
        private string exchangeString(string source, string rule, bool r) {
            com.belrabex.std.StringBuf expression1 = new com.belrabex.std.StringBuf();
            int i_ = 0;
            while ((i_ < com.belrabex.system.Utf8.getLength(source))) {
                if ((i_ > 0)) expression1.@add("-");
                // The key is the source's code points joined by "-". Example: a two-character
                // source with codes 65 and 66 gives "65-66".
                expression1.@add(com.belrabex.system.Utf8.charCodeAt(source, i_));
                i_++;
            }
            // Forward looks for "@key$" and backward for "$key@". The delimiters keep a key from
            // matching inside a longer entry.
            string expression = (((r ? "$" : "@") + expression1) + (r ? "@" : "$"));
            int pos = rule.IndexOf(expression);
            if (!(pos == -1)) {
                int startPos;
                if (r) {
                    // Backward takes the text from the "@" before the match up to the "$".
                    // Example: rule "@65$66-67@" with key "66-67" yields "65".
                    startPos = (rule.LastIndexOf("@", pos) + 1);
                }
                else {
                    // Forward takes the text from after "$" to the next "@". With the same rule
                    // and key "65" this yields "66-67", which becomes a two-character string with
                    // codes 66 and 67.
                    startPos = (pos + expression.Length);
                    pos = rule.IndexOf("@", startPos);
                }
                string exp2 = rule.Substring(startPos, (pos - startPos));
                string[] exp2b;
                com.belrabex.std.StringBuf result2;
                char[] _g11 = new char[1];
                _g11[0] = '-';
                exp2b = exp2.Split(_g11);

                result2 = new com.belrabex.std.StringBuf();
                i_ = 0;
                while ((i_ < exp2b.Length)) {
                    result2.@add(com.belrabex.system.Utf8.uchr(com.belrabex.std.Std.parseInt(exp2b[i_])));
                    i_++;
                }
                source = result2.ToString();
            }
            return source;
        }

        /// <summary>
        /// Joins an mo holding "." or "," with neighbouring mn elements that
        /// WXmlUtils.hasSameAttributes reports as matching. Example: mn 3, mo ".", mn 14 becomes mn
        /// "3.14". Every element child is detached during the loop and appended back at the end in
        /// array order.
        /// </summary>
        private void mergeNumbersWithPunctuation(com.belrabex.std.Xml parent) {
           com.belrabex.std.Array<com.belrabex.std.Xml> children = com.belrabex.util.xml.WXmlUtils.getElements(parent);

           for (int i = 0; i < children.Length; i++)
           {
              com.belrabex.std.Xml child = children[i];
              bool comma = com.belrabex.util.xml.WXmlUtils.getInnerText(child).Equals(",");
              if ("mo".Equals(child.nodeName) && ((com.belrabex.util.xml.WXmlUtils.getInnerText(child).Equals(".")) || comma))
              {
                // Each neighbour counts only when it is an mn. An mn on the far side of another
                // element is ignored.
                com.belrabex.std.Xml prev = (i > 0 && children[i - 1].nodeName.Equals("mn") ? children[i - 1] : null);
                com.belrabex.std.Xml next = (i + 1 < children.Length && children[i + 1].nodeName.Equals("mn") ? children[i + 1] : null);

                bool sameAttPrev = com.belrabex.util.xml.WXmlUtils.hasSameAttributes(child, prev);
                bool sameAttNext = com.belrabex.util.xml.WXmlUtils.hasSameAttributes(child, next);

                string child_str;
                // Both neighbours merge into prev. This is the only case a comma can use, so "1,2"
                // joins but "1," does not. splice drops the mo and next from the array, and --i
                // makes the next pass look at the element after them.
                if (prev != null && next != null && sameAttPrev && sameAttNext)
                {
                    //merge three children
                    child_str = com.belrabex.util.xml.WXmlUtils.getInnerText(prev) + com.belrabex.util.xml.WXmlUtils.getInnerText(child) + com.belrabex.util.xml.WXmlUtils.getInnerText(next);
                    com.belrabex.util.xml.WXmlUtils.setText(prev, child_str);
                    children.splice(i, 2);
                    parent.removeChild(next);
                    --i;
                }
                else if (prev != null && !comma && sameAttPrev)
                {
                    //Merge prev and child.
                    child_str = com.belrabex.util.xml.WXmlUtils.getInnerText(prev) + com.belrabex.util.xml.WXmlUtils.getInnerText(child);
                    // A trailing "." joins the previous number, as in "3." from mn 3 and mo ".".
                    // prev stays in the array and the mo is dropped.
                    com.belrabex.util.xml.WXmlUtils.setText(prev, child_str);
                    children.splice(i, 1);
                    --i;
                }
                else if (next != null && !comma && sameAttNext)
                {
                    //Merge child and next.
                    child_str = com.belrabex.util.xml.WXmlUtils.getInnerText(child) + com.belrabex.util.xml.WXmlUtils.getInnerText(next);
                    // A leading "." joins the following number, as in ".5". next stays in the
                    // array, now at index i, and is detached from parent here. Because i is not
                    // decremented, the next pass skips it.
                    com.belrabex.util.xml.WXmlUtils.setText(next, child_str);
                    children.splice(i, 1);
                    parent.removeChild(next);
                }
              }
              // Every visited element, merged or not, is detached. The loop below re-appends only
              // those still in the array.
              parent.removeChild(child);
           }

           for (int i = 0; i < children.Length; i++)
           {
               parent.addChild(children[i]);
           }
        }
        
        /// <summary>
        /// The element rules run before the children for style push-down and number merging, and
        /// after them for everything else. pos is n's index in its parent, where any replacement is
        /// inserted.
        /// </summary>
        private void formulaToStandardImpl(com.belrabex.std.Xml n, int pos) {
            if ((n.nodeType == com.belrabex.std.Xml.Document || n.nodeType == com.belrabex.std.Xml.Element)) {
                if (n.nodeType == com.belrabex.std.Xml.Element) {
                    // Only multichar-identifers can have double-struck style
                    string sty = n.@get("mathvariant");
                    // When every character of a double-struck mi is itself a double-struck
                    // character according to WCharacterBase, mathvariant is set to "normal", and
                    // that value is then passed to the style push-down below.
                    if (n.nodeName.Equals("mi") && "double-struck".Equals(sty) && n.firstChild() != null) {
                        bool double_struck = true;
                        string text = com.belrabex.util.xml.WXmlUtils.getNodeValue(n.firstChild());
                        int i = 0;
                        int n_ = com.belrabex.system.Utf8.getLength(text);
                        while (i < n_ && double_struck) {
                            int unicodeVal = com.belrabex.system.Utf8.charCodeAt(text, i);
                            if (!com.belrabex.util.xml.WCharacterBase.isDoubleStruck(unicodeVal)) {
                                double_struck = false;
                            }
                            i++;
                        }
                        if (double_struck) {
                            sty = "normal";
                            n.@set("mathvariant", sty);
                        }
                    }

                    string mathsize = n.@get("mathsize");
                    // tokens is searched with a plain IndexOf and no "@" delimiters. Elements not
                    // found there, other than math, hand mathvariant and mathsize down to each
                    // element child, overwriting the child's own, and then drop them.
                    if (com.belrabex.editor.formula.StandardMathML.tokens.IndexOf(n.nodeName) == -1 && !n.nodeName.Equals("math") && (sty != null || mathsize != null)) {
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> it_1 = n.iterator();
                        while (it_1.hasNext()) {
                            com.belrabex.std.Xml child = it_1.next();
                            if ((child.nodeType == com.belrabex.std.Xml.Element)) {
                                if (sty != null) child.@set("mathvariant", sty);
                                if (mathsize != null) child.@set(com.belrabex.editor.formula.StandardMathML.ATT_MATHSIZE, mathsize);
                            }
                        }
                        n.@remove("mathvariant");
                        n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_MATHSIZE);
                    }

                    if (this.joinNumbersWithSeparators) {
                        // Merging happens here, before the children are converted, so it sees the
                        // editor's flat mn/mo siblings.
                        this.mergeNumbersWithPunctuation(n);
                    }

                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> it = n.iterator();
                int count = 0;
                while (it.hasNext()) this.formulaToStandardImpl(it.next(), count++);
                // An element named "__document" gets none of the rules below.
                if ((n.nodeType == com.belrabex.std.Xml.Element && !n.nodeName.Equals("__document"))) {
                    com.belrabex.std.Xml parent = n.parent();
                    if ((n.nodeName.Equals("mlongdiv"))) {
                        com.belrabex.std.Xml child;
                        // Reverse of the reading step. For this style the first element goes back
                        // to the end. Otherwise the first element of the second child goes back to
                        // index 1, and an msrow there becomes an mrow.
                        if ((Styles.SHORT_STACKED_RIGHT_RIGHT.Equals(n.@get("longdivstyle")))) {
                            child = n.firstElement();
                            n.removeChild(child);
                            n.addChild(child);
                        }
                        else {
                            com.belrabex.std.Xml cont = com.belrabex.util.xml.WXmlUtils.getElements(n)[1];
                            com.belrabex.std.Xml substracts = cont.firstElement();
                            cont.removeChild(substracts);
                            if (substracts.nodeName.Equals("msrow")) {
                                com.belrabex.std.Xml mrow = substracts.createElement("mrow");
                                while ((substracts.firstChild() != null)) {
                                    child = substracts.firstChild();
                                    substracts.removeChild(child);
                                    mrow.addChild(child);
                                }
                                substracts = mrow;
                            }
                            n.insertChild(substracts, 1);
                        }
                    }
                    bool isMrow = n.nodeName.Equals("mrow");
                    bool isMstyle = n.nodeName.Equals("mstyle");
                    // Rebuilds standard scripts from the editor's base-then-script sequence inside
                    // an mrow or mstyle. count is the index of the child being examined. After
                    // every rebuild the scan restarts from the first child, because the child list
                    // has changed.
                    if (((isMrow || isMstyle) && n.firstElement() != null)) {
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> children = n.iterator();
                        count = 0;
                        while (children.hasNext()) {
                            com.belrabex.std.Xml child = children.next();
                            // Case of an mstyle whose first child is a sub, sup or subsup box. The
                            // msub-family element is built from that box, its base is taken from
                            // n's children before the mstyle, and the result is placed inside the
                            // mstyle so the style covers the whole script.
                            if (((child.nodeName.Equals("mstyle") && child.firstChild() != null && com.belrabex.editor.formula.StandardMathML.subs.IndexOf((("@" + child.firstChild().nodeName) + "@")) != -1))) {
                                com.belrabex.std.Xml element = child.createElement(("m" + child.firstChild().nodeName));
                                this.joinAttributes(element, child.firstChild(), null);
                                com.belrabex.std.Xml base__ = null;
                                it = n.iterator();
                                int count2 = 0;
                                // The base is the last element among the first count children,
                                // that is, the nearest element sibling before the script. Without
                                // one, an empty mrow is used as base.
                                while ((count2 < count)) {
                                    com.belrabex.std.Xml sibb = it.next();
                                    if (sibb.nodeType == com.belrabex.std.Xml.Element) {
                                        base__ = sibb;
                                    }
                                    count2++;
                                }
                                if ((base__ != null)) {
                                    n.removeChild(base__);
                                }
                                else {
                                    base__ = child.createElement("mrow");
                                }
                                element.addChild(base__);
                                com.belrabex.std.Xml e;
                                while ((e = child.firstChild().firstChild()) != null) {
                                    child.firstChild().removeChild(e);
                                    element.addChild(e);
                                }
                                child.removeChild(child.firstChild());
                                child.insertChild(element, 0);
                                children = n.iterator();
                                count = 0;
                            }
                            else {
                                // A plain sub/sup/subsup becomes msub/msup/msubsup with the
                                // previous element sibling as base. Example: mrow [mi x, sup [mn
                                // 2]] becomes mrow [msup [x, 2]].
                                if ((com.belrabex.editor.formula.StandardMathML.subs.IndexOf((("@" + child.nodeName) + "@")) != -1)) {
                                    com.belrabex.std.Xml element = child.createElement(("m" + child.nodeName));
                                    this.joinAttributes(element, child, null);
                                    com.belrabex.std.Xml base__ = null;
                                    it = n.iterator();
                                    int count2 = 0;
                                    while ((count2 < count)) {
                                        com.belrabex.std.Xml sibb = it.next();
                                        if (sibb.nodeType == com.belrabex.std.Xml.Element) {
                                            base__ = sibb;
                                        }
                                        count2++;
                                    }
                                    if ((base__ != null)) {
                                        n.removeChild(base__);
                                    }
                                    else {
                                        base__ = child.createElement("mrow");
                                        // No sibling was removed, so count is raised to make
                                        // count-1 in the insert below equal the script's old
                                        // index.
                                        count++;
                                    }
                                    element.addChild(base__);
                                    com.belrabex.std.Xml e;
                                    while ((e = child.firstChild()) != null) {
                                        child.removeChild(e);
                                        element.addChild(e);
                                    }
                                    n.removeChild(child);
                                    n.insertChild(element, (count - 1));
                                    children = n.iterator();
                                    count = 0;
                                }
                                else {
                                    // A presub, presup or presubsup becomes mmultiscripts. The
                                    // base is the run of following elements, up to and including
                                    // the first one that is not a pre-script.
                                    if ((com.belrabex.editor.formula.StandardMathML.presubs.IndexOf((("@" + child.nodeName) + "@")) != -1)) {
                                        com.belrabex.std.Xml element = child.createElement("mmultiscripts");
                                        this.joinAttributes(element, child, null);
                                        com.belrabex.std.Array<com.belrabex.std.Xml> preElements = new com.belrabex.std.Array<com.belrabex.std.Xml>();
                                        while (children.hasNext()) {
                                            com.belrabex.std.Xml e = children.next();
                                            if (e.nodeType == com.belrabex.std.Xml.Element) {
                                                preElements.push(e);
                                                if (com.belrabex.editor.formula.StandardMathML.presubs.IndexOf((("@" + e.nodeName) + "@")) < 0)
                                                    break;
                                            }
                                        }
                                        com.belrabex.std.Xml sibling = null;
                                        // The next element after the base is checked as a possible
                                        // post-script box.
                                        while (children.hasNext()) {
                                            com.belrabex.std.Xml e = children.next();
                                            if (e.nodeType == com.belrabex.std.Xml.Element) {
                                                sibling = e;
                                                break;
                                            }
                                        }
                                        com.belrabex.std.Xml base__ = null;
                                        if (preElements.Length > 0) {
                                            com.belrabex.std.Iterator<com.belrabex.std.Xml> fit = preElements.iterator();
                                            while (fit.hasNext()) {
                                                n.removeChild(fit.next());
                                            }
                                            if ((preElements.Length == 1)) {
                                                base__ = preElements[0];
                                            }
                                            else {
                                                base__ = child.createElement("mrow");
                                                com.belrabex.std.Iterator<com.belrabex.std.Xml> fit2 = preElements.iterator();
                                                while (fit2.hasNext()) {
                                                    base__.addChild(fit2.next());
                                                }
                                            }
                                        }
                                        else {
                                            base__ = child.createElement("mrow");
                                        }
                                        element.addChild(base__);
                                        // A following sub/sup/subsup provides the post-scripts,
                                        // with none filling the missing side. A sup-only box gets
                                        // none before it and a sub-only box gets none after it, so
                                        // scripts stay in sub, sup pairs.
                                        if ((sibling != null && com.belrabex.editor.formula.StandardMathML.subs.IndexOf((("@" + sibling.nodeName) + "@")) != -1)) {
                                            n.removeChild(sibling);
                                            if ((sibling.nodeName.Equals("sup"))) {
                                                element.addChild(element.createElement("none"));
                                            }
                                            com.belrabex.std.Xml e;
                                            while ((e = sibling.firstChild()) != null) {
                                                sibling.removeChild(e);
                                                element.addChild(e);
                                            }
                                            if (sibling.nodeName.Equals("sub")) {
                                                element.addChild(element.createElement("none"));
                                            }
                                        }
                                        // Example: presup [x], mi A, sub [i] become mmultiscripts
                                        // [A, i, none, mprescripts, none, x].
                                        element.addChild(element.createElement("mprescripts"));
                                        if ((child.nodeName.Equals("presup"))) element.addChild(element.createElement("none"));
                                        com.belrabex.std.Xml scriptChild;
                                        while ((scriptChild = child.firstChild()) != null) {
                                            child.removeChild(scriptChild);
                                            element.addChild(scriptChild);
                                        }
                                        if (child.nodeName.Equals("presub")) element.addChild(element.createElement("none"));
                                        n.removeChild(child);
                                        n.insertChild(element, count);
                                        // The new mmultiscripts is converted at once, because its
                                        // base and scripts were gathered from siblings and may
                                        // still hold editor markup.
                                        this.formulaToStandardImpl(element, 0);
                                        children = n.iterator();
                                        count = 0;
                                    }
                                    else {
                                        count++;
                                    }
                                }
                            }
                        }
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> _it;
                        _it = n.elements();
                        com.belrabex.std.Xml onlyChild = _it.next();
                        // An mrow with exactly one element child, no class and no wrs:positionable
                        // is replaced by that child. joinAttributes fills in only the attributes
                        // the child lacks. A child that is itself a positionable mrow blocks this.
                        if (((isMrow && !_it.hasNext()) && n.@get(com.belrabex.editor.formula.StandardMathML.ATT_CLASS) == null && n.@get("wrs:positionable") == null && ((!onlyChild.nodeName.Equals("mrow") || (onlyChild.@get("wrs:positionable") == null))))) {
                            parent.removeChild(n);
                            parent.insertChild(onlyChild, pos);
                            this.joinAttributes(onlyChild, n, null);
                            n = onlyChild;
                        }
                    }
                    // On math, displaystyle becomes display: "false" gives inline and any other
                    // value gives block. On other elements except mstyle, it moves onto a new
                    // mstyle wrapper.
                    string displayStyle = n.@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                    if (displayStyle != null) {
                        if (n.nodeName.Equals("math")) {
                            string val = displayStyle.Equals("false") ? "inline" : "block";
                            n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                            n.@set("display", val);
                        }
                        else {
                            if (!n.nodeName.Equals("mstyle")) {
                                com.belrabex.std.Xml mstyle = n.createElement("mstyle");
                                mstyle.@set(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE, displayStyle);
                                n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                                parent.removeChild(n);
                                mstyle.addChild(n);
                                parent.insertChild(mstyle, pos);
                                n = mstyle;
                            }
                        }
                    }
                    // indentalign is allowed only on mstyle and math. Any other element is wrapped
                    // in an mstyle that takes the attribute.
                    string indentAlign = n.@get(com.belrabex.editor.formula.StandardMathML.ATT_INDENTALIGN);
                    if (!n.nodeName.Equals("mstyle") && !n.nodeName.Equals("math") && indentAlign != null) {
                        com.belrabex.std.Xml mstyle = n.createElement("mstyle");
                        mstyle.@set(com.belrabex.editor.formula.StandardMathML.ATT_INDENTALIGN, indentAlign);
                        n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_INDENTALIGN);
                        parent.removeChild(n);
                        mstyle.addChild(n);
                        parent.insertChild(mstyle, pos);
                        n = mstyle;
                    }
                    // A "wrs_relation" line sequence is rebuilt as a three-column relation mtable,
                    // the reverse of the reading step. On math, its content is first put into an
                    // mstyle. init steps through single-mrow wrappers to the real sequence.
                    if ("wrs_relation".Equals(indentAlign)) {
                        if (n.nodeName.Equals("math")) {
                            com.belrabex.std.Xml mstyle = n.createElement("mstyle");
                            mstyle.@set(com.belrabex.editor.formula.StandardMathML.ATT_INDENTALIGN, indentAlign);
                            com.belrabex.std.Xml child;
                            while ((child = n.firstChild()) != null) {
                                n.removeChild(child);
                                mstyle.addChild(child);
                            }
                            n.addChild(mstyle);
                            n = mstyle;
                        }
                        com.belrabex.std.Xml init = n;
                        while (com.belrabex.util.xml.WXmlUtils.getElements(init).Length == 1) {
                            com.belrabex.std.Xml child = init.firstChild();
                            if (child.nodeName.Equals("mrow")) {
                                init = child;
                            }
                            else {
                                break;
                            }
                        }
                        com.belrabex.std.Xml mtable = n.createElement("mtable");
                        mtable.@set("columnspacing", "0px");
                        mtable.@set("columnalign", "right center left");
                        com.belrabex.std.Xml current_mtr = n.createElement("mtr");
                        mtable.addChild(current_mtr);
                        current_mtr.addChild(n.createElement("mtd"));
                        // cnt is the number of empty cells the current row still needs at its
                        // front. 2 means no relation has been found in this row yet and only one
                        // cell exists.
                        int cnt = 2;
                        com.belrabex.std.Array<com.belrabex.std.Xml> childrenArr = com.belrabex.util.xml.WXmlUtils.getElements(init);
                        // Children are read from last to first, so each one is inserted at the
                        // front of a cell. Example: [a, =, b]: b goes into the cell, = creates [ ,
                        // =, b], and a fills the first cell, giving [a][=][b].
                        for (int j = childrenArr.Length - 1; (j >= 0); j--) {
                            com.belrabex.std.Xml child = childrenArr[j];
                            init.removeChild(child);
                            // A newline mspace closes the row, is not kept, and starts a new row
                            // above. A row with no relation gets two empty cells in front, so its
                            // content lands in the right column.
                            if (child.nodeName.Equals("mspace") && "newline".Equals(child.@get("linebreak"))) {
                                while ((cnt > 0)) {
                                    current_mtr.insertChild(n.createElement("mtd"), 0);
                                    cnt--;
                                }
                                current_mtr = n.createElement("mtr");
                                mtable.insertChild(current_mtr, 0);
                                current_mtr.addChild(n.createElement("mtd"));
                                cnt = 2;
                            }
                            else {
                                if (cnt == 2) {
                                    if (child.nodeName.Equals("mo")) {
                                        string childText = child.firstChild() != null ? com.belrabex.util.xml.WXmlUtils.getNodeValue(child.firstChild()) : null;
                                        if (childText != null && com.belrabex.system.Utf8.getLength(childText) == 1 && com.belrabex.util.xml.WCharacterBase.isRelation(com.belrabex.system.Utf8.charCodeAt(childText, 0))) {
                                            com.belrabex.std.Xml mtdchild = n.createElement("mtd");
                                            current_mtr.insertChild(mtdchild, 0);
                                            mtdchild.addChild(child);
                                            current_mtr.insertChild(n.createElement("mtd"), 0);
                                            cnt = 0;
                                        } else {
                                            com.belrabex.std.Xml mtdchild = current_mtr.firstChild();
                                            mtdchild.insertChild(child, 0);
                                        }
                                    }
                                    else {
                                        com.belrabex.std.Xml mtdchild = current_mtr.firstChild();
                                        mtdchild.insertChild(child, 0);
                                    }
                                }
                                else {
                                    // A further relation to the left becomes the new middle cell.
                                    // The old middle operator and all of the left cell's content
                                    // move to the front of the right cell, so the leftmost
                                    // relation ends up in the middle column.
                                    if (child.nodeName.Equals("mo")) {
                                        string childText = child.firstChild() != null ? com.belrabex.util.xml.WXmlUtils.getNodeValue(child.firstChild()) : null;
                                        if (childText != null && com.belrabex.system.Utf8.getLength(childText) == 1 && com.belrabex.util.xml.WCharacterBase.isRelation(com.belrabex.system.Utf8.charCodeAt(childText, 0))) {
                                            com.belrabex.std.Iterator<com.belrabex.std.Xml> it2 = current_mtr.iterator();
                                            com.belrabex.std.Xml l1 = it2.next();
                                            com.belrabex.std.Xml m1 = it2.next();
                                            com.belrabex.std.Xml r1 = it2.next();
                                            com.belrabex.std.Xml inner = m1.firstChild();
                                            m1.removeChild(inner);
                                            r1.insertChild(inner, 0);
                                            com.belrabex.std.Array<com.belrabex.std.Xml> olc = com.belrabex.util.xml.WXmlUtils.getElements(l1);
                                            for (int k = olc.Length - 1; (k >= 0); k--) {
                                                com.belrabex.std.Xml lchild = olc[k];
                                                l1.removeChild(lchild);
                                                r1.insertChild(lchild, 0);
                                            }
                                            m1.addChild(child);
                                        }
                                        else {
                                            com.belrabex.std.Xml mtdchild = current_mtr.firstChild();
                                            mtdchild.insertChild(child, 0);
                                        }
                                    }
                                    else {
                                        com.belrabex.std.Xml mtdchild = current_mtr.firstChild();
                                        mtdchild.insertChild(child, 0);
                                    }
                                }
                            }
                        }
                        // The topmost row, the last one built, is padded the same way.
                        while ((cnt > 0)) {
                            current_mtr.insertChild(n.createElement("mtd"), 0);
                            cnt--;
                        }
                        parent.removeChild(n);
                        parent.insertChild(mtable, pos);
                        n = mtable;
                    }
                    // mathsize on math moves onto a new mstyle that wraps all of math's element
                    // children.
                    string size = n.@get(com.belrabex.editor.formula.StandardMathML.ATT_MATHSIZE);
                    if (n.nodeName.Equals("math") && size != null) {
                        com.belrabex.std.Xml mstyle = n.createElement("mstyle");
                        mstyle.@set(com.belrabex.editor.formula.StandardMathML.ATT_MATHSIZE, size);
                        n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_MATHSIZE);
                        com.belrabex.std.Iterator<com.belrabex.std.Xml> mrows = com.belrabex.util.xml.WXmlUtils.getElements(n).iterator();
                        while (mrows.hasNext()) {
                            com.belrabex.std.Xml mrow = mrows.next();
                            n.removeChild(mrow);
                            mstyle.addChild(mrow);
                        }
                        n.addChild(mstyle);
                    }
                    // Single-argument elements (the "@1@" entries, mrow included here since the
                    // test is != -1) are rebuilt with the same name and attributes. An
                    // attribute-less mrow child is opened up when it is the only element child or
                    // is empty. Example: msqrt [mrow [x, 2]] becomes msqrt [x, 2].
                    if ((com.belrabex.editor.formula.StandardMathML.numArgs.IndexOf((("@" + n.nodeName) + "@1@")) != -1)) {
                        it = n.iterator();
                        com.belrabex.std.Xml element = n.createElement(n.nodeName);
                        this.joinAttributes(element, n, null);
                        int numChildren = com.belrabex.util.xml.WXmlUtils.getElements(n).Length;
                        com.belrabex.std.Xml child;
                        while ((child = n.firstChild()) != null) {
                            bool removeMrow = false;
                            if (((child.nodeType == com.belrabex.std.Xml.Element && child.nodeName.Equals("mrow") && !child.attributes().hasNext()))) {
                                if ((numChildren == 1)) removeMrow = true;
                                if ((child.firstChild() == null)) removeMrow = true;
                            }
                            if ((removeMrow)) {
                                n.removeChild(child);
                                com.belrabex.std.Xml c;
                                while ((c = child.firstChild()) != null) {
                                    child.removeChild(c);
                                    element.addChild(c);
                                }
                            }
                            else {
                                n.removeChild(child);
                                element.addChild(child);
                            }
                        }
                        parent.removeChild(n);
                        parent.insertChild(element, pos);
                        n = element;
                    }
                    if ((n.nodeName.Equals("mfenced"))) {
                        // Backward mapping: bracket values are turned back from the editor form to
                        // the form listed on the left of bracketChars.
                        this.replaceAttribute(n, "open", bracketChars, true);
                        this.replaceAttribute(n, "close", bracketChars, true);
                    }
                    // A single-character token with a line feed becomes a newline mspace. One with
                    // WCharacterBase.NEGATIVE_THIN_SPACE becomes an mspace of width "-0.2em".
                    if ((com.belrabex.editor.formula.StandardMathML.isToken(n.nodeName))) {
                        string val = com.belrabex.util.xml.WXmlUtils.getNodeValue(n.firstChild());
                        if (com.belrabex.system.Utf8.getLength(val) == 1) {
                            int uVal = com.belrabex.system.Utf8.charCodeAt(val, 0);
                            if ((uVal == 10)) {
                                com.belrabex.std.Xml mspace = n.createElement("mspace");
                                mspace.@set("linebreak", "newline");
                                parent.insertChild(mspace, pos);
                                parent.removeChild(n);
                                n = mspace;
                            }
                            else {
                                if ((uVal == com.belrabex.util.xml.WCharacterBase.NEGATIVE_THIN_SPACE)) {
                                    com.belrabex.std.Xml mspace = n.createElement("mspace");
                                    mspace.@set("width", "-0.2em");
                                    parent.insertChild(mspace, pos);
                                    parent.removeChild(n);
                                    n = mspace;
                                }
                            }
                        }
                    }
                    if ((n.nodeName.Equals("mo"))) {
                        // Only opChars is mapped back. The read-only tables readOpChars and
                        // readLargeOpChars have no reverse step.
                        this.replaceTextContent(n, opChars, true, null);
                        string val = com.belrabex.util.xml.WXmlUtils.getNodeValue(n.firstChild());
                        // A lone no-break-space mo inside msrow or mscarries is a padding space
                        // from the reading step and becomes none again.
                        if ((val.Length == 1 && com.belrabex.system.Utf8.charCodeAt(val, 0) == 160 && (n.parent().nodeName.Equals("msrow") || n.parent().nodeName.Equals("mscarries")))) {
                            com.belrabex.std.Xml none = n.createElement("none");
                            parent.insertChild(none, pos);
                            parent.removeChild(n);
                            n = none;
                        }
                    }
                    if ((n.nodeName.Equals("math"))) {
                        // dir="ltr" on math is dropped. Other dir values stay.
                        if (("ltr".Equals(n.@get("dir")))) {
                            n.@remove("dir");
                        }
                    }
                    // An mstyle with no attributes is removed. Its children are inserted into the
                    // parent from pos on, in their original order. count is reused as the
                    // insertion index.
                    if ((n.nodeName.Equals("mstyle") && !n.attributes().hasNext())) {
                        parent.removeChild(n);
                        count = pos;
                        com.belrabex.std.Xml child;
                        while ((child = n.firstChild()) != null) {
                            n.removeChild(child);
                            parent.insertChild(child, count);
                            count++;
                        }
                    }
                    // An msrow with one element child and no position or length is replaced by
                    // that child.
                    if ((n.nodeName.Equals("msrow") && (com.belrabex.util.xml.WXmlUtils.getElements(n).Length == 1) && n.@get("position") == null && n.@get("length") == null)) {
                        com.belrabex.std.Xml child = n.firstElement();
                        n.removeChild(child);
                        parent.insertChild(child, pos);
                        parent.removeChild(n);
                        n = child;
                    }
                    // An msrow holding only an msline is replaced by the msline, which takes the
                    // row's length and position. This reverses the wrapping done when reading.
                    if ((n.nodeName.Equals("msrow"))) {
                        it = n.iterator();
                        if ((it.hasNext())) {
                            com.belrabex.std.Xml child = it.next();
                            if ((!it.hasNext() && child.nodeName.Equals("msline"))) {
                                string length = n.@get("length");
                                string position = n.@get("position");
                                if ((length != null)) {
                                    child.@set("length", length);
                                }
                                if ((position != null)) {
                                    child.@set("position", position);
                                }
                                n.removeChild(child);
                                parent.insertChild(child, pos);
                                parent.removeChild(n);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Covers mn, mi, mo and mtext. ms is not included here, although tokenElements has it.
        /// </summary>
        private static bool isToken(string name) {
            return (name.Equals("mn") || name.Equals("mi") || name.Equals("mo") || name.Equals("mtext"));
        }
        
        /// <summary>
        /// True means the token should become an empty mrow. That happens when it holds a child
        /// element, or when its text is empty after WXmlUtils.normalizeWhitespace. An mo marked
        /// largeop and an mtext or mo holding only a line break are kept. Example: mi " " gives
        /// true, while mtext "\n" gives false.
        /// </summary>
        private bool isEmptyOrInvalidTokensElement(com.belrabex.std.Xml node) {
            if (node.nodeType == com.belrabex.std.Xml.Element && com.belrabex.editor.formula.StandardMathML.tokenElements.contains(node.nodeName)) {
                com.belrabex.std.Iterator<com.belrabex.std.Xml> it = node.iterator();
                string content = "";
                while (it.hasNext()) {
                    com.belrabex.std.Xml c = it.next();
                    if (c.nodeType == com.belrabex.std.Xml.Element) {
                        return true;
                    }
                    if (c.nodeType == com.belrabex.std.Xml.CData || c.nodeType == com.belrabex.std.Xml.PCData) {
                        string nodeValue = com.belrabex.util.xml.WXmlUtils.getNodeValue(c);
                        if (nodeValue != null) {
                            content = content + nodeValue;
                        }
                    }
                }
                if (node.nodeName.Equals("mo") && node.@get("largeop") != null) {
                    return false;
                }
                else if ((("mtext".Equals(node.nodeName) || "mo".Equals(node.nodeName)) && com.belrabex.editor.formula.StandardMathML.WEBEQ_TOKENS_COMPATIBILITY_REGEX.match(content))) {
                    return false;
                }
                else {
                    return com.belrabex.util.xml.WXmlUtils.normalizeWhitespace(content).Equals("");
                }
            }
            else {
                return false;
            }
        }
        
        /// <summary>
        /// currentDisplayStyle is the display state inherited from above, true meaning block.
        /// Attributes that only repeat it are removed. After the children are done, a displaystyle
        /// shared by all element children of a single-argument element is hoisted onto that
        /// element.
        /// </summary>
        private void optimizeStyles(com.belrabex.std.Xml n, bool currentDisplayStyle) {
            string att = null;
            if (n.nodeType == com.belrabex.std.Xml.Document || n.nodeType == com.belrabex.std.Xml.Element) {
                if (n.nodeType == com.belrabex.std.Xml.Element) {
                    if (n.nodeName.Equals("math")) {
                        att = n.@get("display");
                        // An inline or block display on math that matches the inherited state is
                        // removed. Either way, it becomes the state its descendants inherit.
                        if (att != null && (att.Equals("inline") || att.Equals("block"))) {
                            bool env = !att.Equals("inline");
                            if ((currentDisplayStyle == env)) {
                                n.@remove("display");
                            }
                            currentDisplayStyle = env;
                        }
                    }
                    else {
                        // Any displaystyle value other than "true" counts as false. A value equal
                        // to the inherited state is removed; otherwise it becomes the new state
                        // for the subtree.
                        att = n.@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                        if ((att != null)) {
                            bool val = att.Equals("true");
                            if ((currentDisplayStyle == val)) {
                                n.@remove(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                            }
                            else {
                                currentDisplayStyle = val;
                            }
                        }
                    }
                    // Children of mfrac are checked against false, so an explicit
                    // displaystyle="false" inside a fraction is removed.
                    if ((n.nodeName.Equals("mfrac"))) {
                        currentDisplayStyle = false;
                    }
                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> it = n.iterator();
                while (it.hasNext()) {
                    this.optimizeStyles(it.next(), currentDisplayStyle);
                }
                com.belrabex.std.Iterator<com.belrabex.std.Xml> it2;
                if (n.nodeType == com.belrabex.std.Xml.Element) {
                    it2 = n.elements();
                    bool useDefault;
                    // Hoisting applies to single-argument elements whose first element child has
                    // displaystyle, and the >= 0 test includes mrow. For math, useDefault stays
                    // true, so nothing is hoisted onto math.
                    if ((((com.belrabex.editor.formula.StandardMathML.numArgs.IndexOf((("@" + n.nodeName) + "@1@")) >= 0) && it2.hasNext() && (att = it2.next().@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE)) != null))) {
                        useDefault = n.nodeName.Equals("math");
                    }
                    else {
                        useDefault = true;
                    }
                    if ((!useDefault)) {
                        // n's own displaystyle must be absent or equal. count counts the element
                        // children compared, starting with the first.
                        bool allSame = (n.@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE) == null || n.@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE).Equals(att));
                        int count = 1;
                        while ((allSame && it2.hasNext())) {
                            allSame = att.Equals(it2.next().@get(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE));
                            count++;
                        }
                        // At least two element children must share the value. Example: mrow [mi
                        // (displaystyle=true), mn (displaystyle=true)] becomes mrow
                        // displaystyle=true [mi, mn].
                        if (((allSame && count >= 2))) {
                            it2 = n.elements();
                            while ((it2.hasNext())) {
                                it2.next().@remove(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE);
                            }
                            n.@set(com.belrabex.editor.formula.StandardMathML.ATT_DISPLAYSTYLE, att);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Copies n's attributes onto m, but never overwrites one m already has. With ns given, the
        /// "ns:" prefix is cut from matching names. Example: ns "m" turns "m:mathcolor" into
        /// "mathcolor".
        /// </summary>
        private void joinAttributes(com.belrabex.std.Xml m, com.belrabex.std.Xml n, string ns) {
            com.belrabex.std.Iterator<string> it_atts = n.attributes();
            while (it_atts.hasNext()) {
                string att = it_atts.next();
                string idx = att;
                if ((ns != null)) {
                    if ((com.belrabex.std.StringTools.StartsWith(att, (ns + ":")))) {
                        idx = att.Substring((com.belrabex.system.Utf8.getLength(ns) + 1));
                    }
                }
                if ((m.@get(idx) == null)) {
                    m.@set(idx, n.@get(att));
                }
            }
        }
        
        /// <summary>
        /// Element names checked by isEmptyOrInvalidTokensElement.
        /// </summary>
        private static readonly com.belrabex.std.Array<string> tokenElements = com.belrabex.util.type.Arrays.fromCSV("mi,mn,mtext,mo,ms");
        
        /// <summary>
        /// Matches text made only of optional spaces or tabs, one line break (optionally preceded
        /// by a carriage return), and optional spaces or tabs.
        /// </summary>
        private static readonly com.belrabex.std.EReg WEBEQ_TOKENS_COMPATIBILITY_REGEX = new com.belrabex.std.EReg("^[ \\t]*\\r?\\n[ \\t]*$", "");
        
        /// <summary>
        /// Set by setDecimalSeparatorJoinMode and read by formulaToStandardImpl to call
        /// mergeNumbersWithPunctuation.
        /// </summary>
        private bool joinNumbersWithSeparators;
        
        /// <summary>
        /// Set by the constructor and setDefaultDisplayStyle, and read only by
        /// standardToFormulaImpl.
        /// </summary>
        private bool isDefaultDisplayBlock;
        
        private static string numArgs = "@mrow@1@math@1@mfrac@2@msqrt@1@mroot@2@mstyle@1@merror@1@mpadded@1@mphantom@1@msub@2@msup@2@msubsup@3@munder@2@mover@2@munderover@3@mtd@1@menclose@1@";
        
        /// <summary>
        /// Standard script element names, delimited by "@" so IndexOf("@" + name + "@") matches
        /// whole names only.
        /// </summary>
        private static string msubs = "@msub@msup@msubsup@";
        
        /// <summary>
        /// Editor script box names, the msub family without its leading "m". formulaToStandardImpl
        /// adds the "m" back.
        /// </summary>
        private static string subs = "@sub@sup@subsup@";
        
        /// <summary>
        /// Editor pre-script box names, which are rebuilt as mmultiscripts.
        /// </summary>
        private static string presubs = "@presub@presup@presubsup@";
        
        /// <summary>
        /// Searched without "@" delimiters in formulaToStandardImpl, so a name matches as any
        /// substring of this list.
        /// </summary>
        public static readonly string tokens = "@mi@mn@mo@mtext@ms@mspace@mphantom@mstyle@";
        
        private static string ATT_DISPLAYSTYLE = "displaystyle";
        
        private static string ATT_DISPLAY = "display";
        
        private static string ATT_INDENTALIGN = "indentalign";
        
        private static string ATT_CLASS = "class";
        
        private static string ATT_MATHSIZE = "mathsize";
        
        private static string bracketChars = "@60$10216@62$10217@124-124$8214@9001$10216@9002$10217@";
        
        /// <summary>
        /// Operator rule applied forward when reading and backward when writing.
        /// </summary>
        private static string opChars = "@126$8764@168$8229@";
        
        /// <summary>
        /// Operator rule applied only when reading, so these mappings are not undone on output.
        /// </summary>
        private static string readOpChars = "@65079$9182@65080$9183@65077$9180@65078$9181@9001$10216@9002$10217@770$94@771$8764@772$175@773$175@776$8229@775$729@780$711@732$8764@8242$39@8243$39-39@8244$39-39-39@8232$10@";
        
        /// <summary>
        /// Applied only when reading. A replacement made by this rule also sets largeop="true" on
        /// the mo.
        /// </summary>
        private static string readLargeOpChars = "@8898$8745@8899$8746@";
        
        /// <summary>
        /// Namespace value that formulaToStandard declares as xmlns:wrs when wrs: names remain in
        /// the output.
        /// </summary>
        public static string BELRABEX_XMLNS = "http://www.belrabex.com/xml/mathml-extension";
    }
}
