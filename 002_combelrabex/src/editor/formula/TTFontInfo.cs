/*
 * Keeps a lazily built static lookup from a font type letter and a character code to that
 * character's position within its font, read from the characters.xml resource. Each public query
 * first calls init, which loads and walks the XML only on its first run. It then maps the font
 * name to its letter with translateFontName and forms the key letter:code. The count and t0 fields
 * carry state across the recursive process calls, so positions are numbered in document order.
 */
namespace com.belrabex.editor.formula {
    
    
    public class TTFontInfo {
        
        private static int count;
        
        private static void init() {
            if (!initialized) {
                initialized = true;
                com.belrabex.system.ResourceLoader resource = new com.belrabex.system.ResourceLoader();
                string str = resource.loadResource("characters.xml");
                com.belrabex.std.Xml xml = com.belrabex.util.xml.WXmlUtils.parseXML(str);
                process(xml);
            }
        }
        
        /// <summary>
        /// Keys are the t attribute, a colon and the c attribute as written in the XML. A lookup
        /// with an int only matches when c holds that same number as decimal text, for example 65.
        /// </summary>
        private static com.belrabex.std.Hash<int> hi = new com.belrabex.std.Hash<int>();
        
        private TTFontInfo() {
        }
        
        private static void process(com.belrabex.std.Xml xml) {
            {
                if ((xml.nodeType == com.belrabex.std.Xml.Element)) {
                    if (xml.nodeName.Equals("char")) {
                        string c = xml.@get("c");
                        string t = xml.@get("t");
                        // A char element without a t attribute is filed under the empty type,
                        // giving keys such as :65.
                        if ((t == null)) {
                            t = "";
                        }
                        // Numbering restarts at 0 whenever t differs from the previous char
                        // element's t, so positions count within each run. Example: char elements
                        // m/65, m/66, b/40 store m:65 as 0, m:66 as 1 and b:40 as 0.
                        if (!t0.Equals(t)) {
                            count = 0;
                            t0 = t;
                        }
                        hi.@set(((t + ":") + c), count);
                        count++;
                    }
                }
                // The recursion walks child elements depth first, starting from the document node,
                // so char elements nested at any depth are numbered in order.
                if (((xml.nodeType == com.belrabex.std.Xml.Element) 
                            || (xml.nodeType == com.belrabex.std.Xml.Document))) {
                    com.belrabex.std.Iterator<com.belrabex.std.Xml> ites = xml.elements();
                    while (ites.hasNext()) {
                        process(ites.next());
                    }
                }
            }
        }
        
        private static string t0 = "";
        
        /// <summary>
        /// Names that match nothing return null. C# concatenation treats null as empty, so callers
        /// then look up keys with an empty type, the same keys used for chars that had no t
        /// attribute.
        /// </summary>
        public static string translateFontName(string n) {
            if (n.Equals("script")) {
                return "c";
            }
            else {
                if (n.Equals("fraktur")) {
                    return "f";
                }
                else {
                    if (n.Equals("double-struck")) {
                        return "d";
                    }
                    else {
                        if ((n.Equals("math1") || n.Equals("Math Font"))) {
                            return "m";
                        }
                        else {
                            if ((n.Equals("brackets") || n.Equals("Brackets full size"))) {
                                return "b";
                            }
                            else {
                                if ((n.Equals("brack_sm") || n.Equals("Brackets small size"))) {
                                    return "s";
                                }
                                else {
                                    if ((n.Equals("horizontal") || n.Equals("Horizontal Font"))) {
                                        return "h";
                                    }
                                    else {
                                        if (n.Equals("a")) {
                                            return "a";
                                        }
                                        else {
                                            if (n.Equals("stix")) {
                                                return "x";
                                            }
                                            else {
                                                return null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        public static int getCharPosition(string fontName, int c) {
            init();
            string fontType = translateFontName(fontName);
            return (hi.@get(((fontType + ":") + c)));
        }
        
        public static bool canDisplay(string fontName, int c) {
            init();
            string fontType = translateFontName(fontName);
            // True only when the table holds an entry for this font type and character code.
            return hi.exists(((fontType + ":") + c));
        }
        
        private static bool initialized = false;
    }
}
