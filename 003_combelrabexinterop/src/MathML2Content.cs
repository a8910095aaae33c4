/*
 * Converts MathML in both directions between Presentation and Content markup by parsing with one
 * grammar and transforming the parse result. The presentation-to-content grammar is loaded from
 * storage, then inverted to get the content-to-presentation grammar, and both are cached under the
 * storage's string key. Each conversion first normalises the XML tree, tokenizes it, parses from
 * the "math" start symbol with a filter for optional rules, runs a transform handler, and joins
 * the resulting tokens back into markup. Any failure is rethrown as an exception whose message is
 * a MathML document holding an merror element.
 */
using System;
using com.belrabex.chartparsing;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.util.xml;
using com.belrabex.tokens;
using com.belrabex.util.type;

namespace com.belrabex.interop {
    public class MathML2Content {
        
                private static string DEFAULT_PRESENTATION_TO_CONTENT_GRAMMAR_FILE = "grammar_content.txt";
        
        /// <summary>
        /// Sets how many grammars each of the two caches holds.
        /// </summary>
        private static int GRAMMAR_CACHE_CAPACITY = 5;
        
        /// <summary>
        /// Caches parse grammars keyed by grammar storage string, filled and read only inside the
        /// lock on thisLock.
        /// </summary>
        public Cache<Grammar> m2c;
        
        /// <summary>
        /// Caches inverted grammars, built from the m2c grammar for the same storage key, so both
        /// caches use matching keys.
        /// </summary>
        public Cache<Grammar> c2m;
        
        /// <summary>
        /// Guards cache lookup and fill. Monitor locks are re-entrant, so getC2M can call getM2C
        /// while already holding this lock.
        /// </summary>
        public object thisLock;
        
        /// <summary>
        /// Names of optional grammar rules enabled while parsing presentation input. The setter
        /// replaces this array wholesale and affects later calls.
        /// </summary>
        private string[] m2cOptionals;
        
        private string[] c2mOptionals;
        
        private Storage grammarStorage;
        
        /// <summary>
        /// Namespace prefixes gathered from xmlns: attributes on the most recent math element.
        /// Later elements use them to find prefixed attributes to remove.
        /// </summary>
        private com.belrabex.std.Array<string> namespaces;
        
        /// <summary>
        /// Attribute names that stripAttributes keeps. Any other attribute is removed from
        /// presentation input before parsing.
        /// </summary>
        private com.belrabex.std.Array<string> knownAttributes;
        
        public MathML2Content() {
            this.thisLock = new object();
            this.m2c = new Cache<Grammar>(MathML2Content.GRAMMAR_CACHE_CAPACITY);
            this.c2m = new Cache<Grammar>(MathML2Content.GRAMMAR_CACHE_CAPACITY);
            this.m2cOptionals = new string[] {
                        "contentValidation",
                        "vector"};
            this.c2mOptionals = new string[] {
                        "interval",
                        "vectorproduct",
                        "scalarproduct",
                        "scalarproduct",
                        "cartesianproduct",
                        "skipPresentation",
                        "vector",
                        "cncomplex"};
            this.addKnownAttributes(new com.belrabex.std.Array<string>(new string[] {
                        "xmlns",
                        "display",
                        "style",
                        "dir",
                        "mathsize",
                        "mathvariant",
                        "largeop",
                        "bevelled",
                        "displaystyle",
                        "linethickness",
                        "stretchy",
                        "accent",
                        "close",
                        "open",
                        "separators",
                        "rowlines",
                        "rowspacing",
                        "frame",
                        "columnalign",
                        "indentalign",
                        "linebreak",
                        "notation",
                        "mathcolor",
                        "mathsize",
                        "actiontype",
                        "width",
                        "linethickness",
                        "columnspacing",
                        "id"}));
        }
        
        public void setMathML2ContentOptionalRules(string[] m2cOptionals) {
            this.m2cOptionals = m2cOptionals;
        }
        
        public void setContent2MathMLOptionalRules(string[] c2mOptionals) {
            this.c2mOptionals = c2mOptionals;
        }
        
        /// <summary>
        /// Creates the list on first use, then appends the given names, so callers can extend the
        /// constructor's defaults.
        /// </summary>
        public void addKnownAttributes(com.belrabex.std.Array<string> newAttributes) {
            if (null == this.knownAttributes) {
                this.knownAttributes = new com.belrabex.std.Array<string>();
            }
            this.knownAttributes.addAll(newAttributes);
        }
        
        /// <summary>
        /// Normalises the XML and tokenizes the trimmed text. It reduces the cached grammar to the
        /// categories these tokens need, then parses from "math". After that it transforms with a
        /// handler that gets the original token vector, and joins the output without escaping text
        /// tokens.
        /// </summary>
        public string mathml2content(string mathml) {
            try {
                mathml = this.preprocessPresentationMathML(mathml);
                Tokens t = new XMLIdTokens(SAXTokenizer.newSAXTokenizer(StringTools.trim(mathml), "Presentation MathML input"));
                Grammar grammar = this.getM2C();
                GrammarReducedBuilder builder = new GrammarReducedBuilder();
                // The reduced grammar is built per call from the shared cached grammar, so parsing
                // works on a grammar fitted to this input.
                Grammar grammarReduced = builder.reduce(grammar, t, new CategoryChooser());
                TopDownParser parser = TopDownParser.newTopDownParser(grammarReduced, "math");
                parser.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
                parser.setRuleFilterHandler(new OptionalRuleFilterHandler(m2cOptionals));
                parser.parse(t);
                ParserResult rt = parser.getResultTree();
                // An unfinished parse surfaces the parser's own exception with its short message.
                // The catch below then wraps that into the MathML error form.
                if (!rt.parserFinished()) {
                    ChartParsingException cpe = rt.getException();
                    throw new Exception(cpe.getShortMessage(), cpe);
                }
                Transformer transformer = rt.getTransformer();
                transformer.addEventHandler(new PresentationToContentTransformHandler(t.getVector()));
                transformer.transform();
                com.belrabex.std.Array<object> res = transformer.getVector();
                // Content output is joined with escapeStrings false, so text tokens are written
                // exactly as produced.
                string str = this.XMLTokensToString(res, false);
                return str;
            }
            catch( Exception ex ) {
                // Every exception, including preprocessing XML errors, is rethrown with its
                // message rendered as a MathML error document and the original exception as cause.
                throw new Exception(this.mathMLError(ex.Message), ex);
            }
        }
        
        /// <summary>
        /// Unlike mathml2content, no grammar reduction happens here. The full inverted grammar is
        /// parsed with a content-specific tokenizer and category chooser, and the transform handler
        /// receives that grammar.
        /// </summary>
        public string content2mathml(string content) {
            try {
                content = this.preprocessContentMathML(content);
                Grammar grammar = this.getC2M();
                SAXTokenizer toks = SAXTokenizer.newSAXTokenizer(StringTools.trim(content), "Content MathML input");
                ContentMathMLTokenizer ctci = new ContentMathMLTokenizer(toks);
                CategoryChooser cc = new ContentMathMLCategoryChooser();
                TopDownParser parser = TopDownParser.newTopDownParser(grammar, "math");
                parser.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
                parser.setRuleFilterHandler(new OptionalRuleFilterHandler(c2mOptionals));
                parser.setCategoryChooser(cc);
                parser.parse(ctci);
                ParserResult rt = parser.getResultTree();
                if (!rt.parserFinished()) {
                    ChartParsingException cpe = rt.getException();
                    throw new Exception(cpe.getShortMessage(), cpe);
                }
                Transformer transformer = rt.getTransformer();
                transformer.addEventHandler(new ContentToPresentationTransformHandler(grammar));
                transformer.transform();
                // Presentation output escapes plain string tokens so text content becomes valid
                // XML.
                string str = this.XMLTokensToString(transformer.getVector(), true);
                return str;
            }
            catch( Exception ex ) {
                throw new Exception(this.mathMLError(ex.Message), ex);
            }
        }
        
        /// <summary>
        /// Returns the cached grammar for the current storage, building and storing it on a miss,
        /// all under the lock.
        /// </summary>
        private Grammar getM2C() {
            lock (this.thisLock) {
                Storage sg = this.getGrammarStorage();
                string key = sg.ToString();
                if (!this.m2c.exists(key)) {
                    this.m2c.set(key, this.loadM2CGrammar(sg));
                }
                return this.m2c.get(key);
            }
        }
        
        /// <summary>
        /// Loads the rule text from the current grammar storage, applies the greedy XML and tree
        /// conversions, and merges duplicates. The builder itself is returned as the grammar. Any
        /// failure is rethrown as an Error.
        /// </summary>
        private Grammar loadM2CGrammar(Storage s) {
            GrammarSequentialBuilder builder = new GrammarSequentialBuilder();
            try {
                builder.loadStorage(this.getGrammarStorage());
                GreedyXMLConverter.convert(builder);
                TreeConverter.convert(builder, false, true);
                builder.fixDuplicates();
                return builder;
            }
            catch( Exception e ) {
                throw new com.belrabex.std.Error(e);
            }
        }
        
        /// <summary>
        /// Overridable way to turn a storage into a token stream. It is not called inside this
        /// class.
        /// </summary>
        public virtual Tokens getGrammarTokens(Storage s) {
            return StorageTokens.newStorageTokens(s);
        }
        
        /// <summary>
        /// On a miss the inverted grammar is built from the presentation grammar. The nested getM2C
        /// call may load and cache that grammar too.
        /// </summary>
        private Grammar getC2M() {
            lock (this.thisLock) {
                Storage sg = this.getGrammarStorage();
                string key = sg.ToString();
                if (!this.c2m.exists(key)) {
                    Grammar grammar = this.getM2C();
                    this.c2m.set(key, this.loadC2MGrammar(grammar));
                }
                return this.c2m.get(key);
            }
        }
        
        /// <summary>
        /// Inverts the rules so content markup can be parsed. It then reapplies the greedy XML
        /// conversion and merges duplicates, as the forward load does.
        /// </summary>
        public Grammar loadC2MGrammar(Grammar m2c) {
            GrammarInverseBuilder builder = new GrammarInverseBuilder();
            Grammar g = builder.invert(m2c);
            GreedyXMLConverter.convert(g);
            g.fixDuplicates();
            return g;
        }
        
        /// <summary>
        /// Lazily falls back to the bundled resource grammar file. Because cache keys come from
        /// this storage's ToString, setGrammarStorage with a different storage leads to a new cache
        /// entry on the next conversion.
        /// </summary>
        public virtual Storage getGrammarStorage() {
            if (null == this.grammarStorage) {
                this.grammarStorage = Storage.newResourceStorage(MathML2Content.DEFAULT_PRESENTATION_TO_CONTENT_GRAMMAR_FILE);
            }
            return this.grammarStorage;
        }
        
        public void setGrammarStorage(Storage s) {
            this.grammarStorage = s;
        }
        
        /// <summary>
        /// Parses the input into a tree, rewrites it in place starting at position 0, and
        /// serialises it back to text for the tokenizer.
        /// </summary>
        private string preprocessPresentationMathML(string mathml) {
            Xml xml = WXmlUtils.parseXML(mathml);
            this.preprocessPresentationMathMLXml(xml, 0);
            mathml = WXmlUtils.serializeXML(xml);
            return mathml;
        }
        
        /// <summary>
        /// Skips every node that is neither an element nor a document. Namespace attributes are
        /// removed before recursing, so a math element's prefixes are recorded before its
        /// descendants are checked. The other rewrites run after the children, bottom-up. pos is
        /// the index the parent's loop gave this node.
        /// </summary>
        private void preprocessPresentationMathMLXml(Xml n, int pos) {
            if (Xml.Element != n.nodeType && Xml.Document != n.nodeType) {
                return;
            }
            if (Xml.Element == n.nodeType) {
                this.removeNamespaceAttributes(n);
            }
{
                com.belrabex.std.Iterator<Xml> children = n.iterator();
                int i = 0;
                while (children.hasNext()) {
                    this.preprocessPresentationMathMLXml(children.next(), i);
                    i++;
                }
            }
            if (Xml.Element == n.nodeType) {
                MathML2Latex.extractMpaddeds(n);
                // An mi whose first child's text is longer than one character gets mathvariant
                // normal; for example, three characters give length 3 > 1. The attribute is in the
                // known list, so stripAttributes keeps it.
                if (n.nodeName.Equals("mi") && null == n.get("mathvariant") && null != n.firstChild()) {
                    if (Utf8.getLength(WXmlUtils.getNodeValue(n.firstChild())) > 1) {
                        n.set("mathvariant", "normal");
                    }
                }
                // Unknown attributes are stripped before the mrow check, so an mrow carrying only
                // unknown attributes still counts as attribute-free and can be unwrapped.
                this.stripAttributes(n);
                if (n.nodeName.Equals("mrow")) {
                    com.belrabex.std.Iterator<Xml> elemIt = n.elements();
                    // True only when the mrow has exactly one element child and no attributes. The
                    // mrow is then replaced in its parent by that child at index pos.
                    if (elemIt.hasNext() && null != elemIt.next()&& !elemIt.hasNext() && !n.attributes().hasNext()) {
                        Xml parent = n.parent();
                        parent.removeChild(n);
                        parent.insertChild(n.firstElement(), pos);
                    }
                }
            }
        }
        
        /// <summary>
        /// Collects names first and deletes afterwards, so the attribute iterator is not changed
        /// while it is being walked.
        /// </summary>
        private void stripAttributes(Xml node) {
{
                com.belrabex.std.Iterator<string> it = node.attributes();
                com.belrabex.std.Array<string> toDelete = new com.belrabex.std.Array<string>();
                while (it.hasNext()) {
                    string attr = it.next();
                    if (!this.knownAttributes.contains(attr)) {
                        toDelete.push(attr);
                    }
                }
{
                    int i = 0;
                    while (i < toDelete.Length) {
                        node.remove(toDelete[i]);
                        i++;
                    }
                }
            }
        }
        
        private void removeNamespaceAttributes(Xml node) {
{
                com.belrabex.std.Iterator<string> it = node.attributes();
                com.belrabex.std.Array<string> toDelete = new com.belrabex.std.Array<string>();
                // A math element resets the prefix list. Each xmlns:p attribute is deleted and its
                // p is recorded; for example, xmlns:m records "m".
                if (node.nodeName.Equals("math")) {
                    this.namespaces = new com.belrabex.std.Array<string>();
                    while (it.hasNext()) {
                        string attr = it.next();
                        if (StringTools.StartsWith(attr, "xmlns:")) {
                            toDelete.push(attr);
                            this.namespaces.push(attr.Substring("xmlns:".Length));
                        }
                    }
                }
                else {
                    // On other elements, an attribute whose text before the first colon is a
                    // recorded prefix is deleted; for example, "m:foo" goes when "m" was recorded.
                    // Without a prior math element, nothing is removed here.
                    while (it.hasNext()) {
                        string attr = it.next();
                        int colon = attr.IndexOf(":");
                        if (colon > -1) {
                            string attrns = attr.Substring(0, colon);
                            if (null != this.namespaces && Arrays.contains(this.namespaces, attrns)) {
                                toDelete.push(attr);
                            }
                        }
                    }
                }
{
                    int i = 0;
                    while (i < toDelete.Length) {
                        node.remove(toDelete[i]);
                        i++;
                    }
                }
            }
        }
        
        /// <summary>
        /// Same parse, rewrite and serialise round trip as for presentation input, using content
        /// rules.
        /// </summary>
        private string preprocessContentMathML(string mathml) {
            Xml xml = WXmlUtils.parseXML(mathml);
            this.preprocessContentMathMLXml(xml, 0);
            mathml = WXmlUtils.serializeXML(xml);
            return mathml;
        }
        
        /// <summary>
        /// Children are rewritten first, then the element itself, so nested times chains and sets
        /// are already normalised when their parent is processed.
        /// </summary>
        private void preprocessContentMathMLXml(Xml n, int pos) {
            if (Xml.Element != n.nodeType && Xml.Document != n.nodeType) {
                return;
            }
{
                com.belrabex.std.Iterator<Xml> children = n.iterator();
                int i = 0;
                while (children.hasNext()) {
                    this.preprocessContentMathMLXml(children.next(), i);
                    i++;
                }
            }
            if (Xml.Element == n.nodeType) {
                // Presentation elements embedded in content input are removed from their parent.
                if (ContentMathMLTokenizer.isPresentationMathMLTag(n.nodeName)) {
                    n.parent().removeChild(n);
                }
                // In a set whose first elements are bvar, condition and a third element that is
                // not ci, the bvar is removed. A set whose third element is ci keeps its bvar.
                if (n.nodeName.Equals("set")) {
                    com.belrabex.std.Iterator<Xml> it = n.elements();
                    if (it.hasNext()) {
                        Xml node1 = it.next();
                        if (node1.nodeName.Equals("bvar")) {
                            Xml node2 = it.next();
                            if (node2.nodeName.Equals("condition") && it.hasNext()) {
                                {
                                    Xml node3 = it.next();
                                    if (!node3.nodeName.Equals("ci")) {
                                        n.removeChild(node1);
                                    }
                                }
                            }
                        }
                    }
                }
                // Turns an n-ary times apply into nested binary ones. For apply(times,a,b,c), b
                // and c move into a new apply(times,b,c) inserted at child index 2, giving
                // apply(times,a,apply(times,b,c)). With a fourth operand d, the loop repeats on
                // the new apply, giving apply(times,a,apply(times,b,apply(times,c,d))).
                if (n.nodeName.Equals("apply")) {
                    com.belrabex.std.Iterator<Xml> it = n.elements();
                    if (it.hasNext()) {
                        Xml node1 = it.next();
                        if (node1.nodeName.Equals("times") && it.hasNext()) {
                            it.next();
                            if (it.hasNext()) {
                                Xml node = it.next();
                                while (it.hasNext()) {
                                    Xml newapply = n.createElement("apply");
                                    newapply.addChild(n.createElement("times"));
                                    n.removeChild(node);
                                    newapply.addChild(node);
                                    node = it.next();
                                    node.parent().removeChild(node);
                                    newapply.addChild(node);
                                    n.insertChild(newapply, 2);
                                    // Later operands are nested inside the newest apply, so the
                                    // chain grows to the right.
                                    n = newapply;
                                }
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Joins token strings into markup. after_open stays true from a token starting with "&lt;"
        /// until a token ending with "&gt;". Inside that span, a quote token toggles in_string.
        /// </summary>
        private string XMLTokensToString(com.belrabex.std.Array<object> tokens, bool escapeStrings) {
            StringBuf sb = new StringBuf();
            bool after_open = false;
            bool in_string = false;
            {
                int index = 0;
                int count = tokens.Length;
                while (index < count) {
                    int i = index++;
                    object obj = tokens[i];
                    string str = obj.ToString();
                    if (str.StartsWith("<")) {
                        after_open = true;
                    }
                    if (str.Equals("\"") && after_open) {
                        in_string = !in_string;
                    }
                    // Inside a tag but outside a quoted value, a token starting with a letter gets
                    // a leading space, which separates names and attributes.
                    if (after_open && !in_string && str.Length > 0 && WCharacterBase.isLetter(str[0])) {
                        sb.add(" ");
                    }
                    string tmp = sb.ToString();
                    // Inside a quoted value, a token starting with a letter that does not follow a
                    // quote gets a space, so consecutive words stay apart.
                    if (in_string && !str.Equals("\"") && tmp[tmp.Length - 1] != '"' && WCharacterBase.isLetter(str[0])) {
                        sb.add(" ");
                    }
                    // Only plain string tokens are escaped, with ampersand first so later entities
                    // are not double-escaped. For example, "a<b" becomes "a&lt;b". Other token
                    // objects are written as their ToString text.
                    if (escapeStrings && obj is string) {
                        str = StringTools.replace(str, "&", "&amp;");
                        str = StringTools.replace(str, "<", "&lt;");
                        str = StringTools.replace(str, ">", "&gt;");
                        str = StringTools.replace(str, "\"", "&quot;");
                    }
                    sb.add(str);
                    if (str.EndsWith(">")) {
                        after_open = false;
                    }
                }
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Wraps the HTML-escaped message in an merror and mtext inside a MathML math element, so
        /// callers get renderable error markup.
        /// </summary>
        private string mathMLError(string msg) {
            return "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><merror><mtext>" + WXmlUtils.htmlEscape(msg) + "</mtext></merror></math>";
        }
        
        /// <summary>
        /// Lists the grammar's singleton terminals whose text passes isWord, in terminal order.
        /// This can trigger a grammar load under the lock.
        /// </summary>
        public string[] presentationReservedWords() {
            Grammar grammar = this.getM2C();
            Terminal[] tt = grammar.terminal;
            com.belrabex.std.Array<string> resultArray = new com.belrabex.std.Array<string>();
{
                int index = 0;
                while (index < tt.Length) {
                    int i = index++;
                    if (tt[i].isSingleton()) {
                        string text = tt[i].ToString();
                        if (this.isWord(text)) {
                            resultArray.push(text);
                        }
                    }
                }
            }
            string[] result = new string[resultArray.Length];
            resultArray.copyInto(result);
            return result;
        }
        
        /// <summary>
        /// Null or empty text gives false. Otherwise every code point, counted with Utf8, must pass
        /// isLetter. For example, "sin" gives true and "x2" gives false.
        /// </summary>
        public bool isWord(string str) {
            if (null == str || str.Length < 1) {
                return false;
            }
            int len = Utf8.getLength(str);
{
                int index = 0;
                while (index < len) {
                    int i = index++;
                    if (!MathML2Content.isLetter(Utf8.charCodeAt(str, i))) {
                        return false;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Checks the code point against fixed ranges plus a list of single values. For example,
        /// 100 falls in the second range and gives true, while 215 lies inside the third range but
        /// is excluded and gives false.
        /// </summary>
        private static bool isLetter(int c) {
            if (65 <= c && c <= 90) {
                return true;
            }
            if (97 <= c && c <= 122) {
                return true;
            }
            if (192 <= c && c <= 696 && c != 215 && c != 247) {
                return true;
            }
            if (867 <= c && c <= 1521) {
                return true;
            }
            if (1552 <= c && c <= 8188) {
                return true;
            }
            switch (c) {
            case 8450:
            case 8461:
            case 8469:
            case 8472:
            case 8473:
            case 8474:
            case 8477:
            case 8484:{
                
                return true;
            }
            }
            if (13312 <= c && c <= 40959) {
                return true;
            }
            return false;
        }
        
        /// <summary>
        /// Converts one sample presentation expression that uses mpadded wrappers and prints the
        /// content result.
        /// </summary>
        public static void main(string[] argv) {
            MathML2Content converter = new MathML2Content();
            Console.WriteLine(converter.mathml2content("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><msubsup>" + "<mo>&#x222B;</mo><mpadded lspace=\"+3px\">" + "<mo>-</mo><mn>1</mn></mpadded><mpadded lspace=\"-1px\">" + "<mn>1</mn></mpadded></msubsup><mfrac><mn>2</mn>" + "<mpadded voffset=\"+1px\"><msqrt><mpadded voffset=\"+1px\">" + "<mn>1</mn><mo>-</mo><msup><mi>x</mi><mn>2</mn>" + "</msup></mpadded></msqrt></mpadded></mfrac>" + "<mo>d</mo><mi>x</mi></math>"));
        }
    }
} // package com.belrabex.interop
