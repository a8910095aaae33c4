/*
 * Converts MathML into Omega command text by walking the parsed XML tree recursively. transform is
 * the entry point for a session document. It first calls setTranslator, which switches the
 * translator when the language changes. It then calls getSessionCommands, which parses the XML and
 * collects one command per "input" element through getCommandsFromXml. casmathml2omega does the
 * same for a single formula. toOmega dispatches on the element name and joins generic children
 * through sumStrings, whose spacing depends on the isPreviousMi and isCurrentMi flags that the
 * recursion shares. An mfenced around a table sets isSetOrMatrix and isMatrix just before
 * converting it, and the mtable branch clears them when it finishes.
 */
using System;

namespace com.belrabex.interop
{
public class CASMathML2Omega : MathML2Omega, Session2Omega
{
    /// <summary>
    /// Stays null until setTranslatorProvider is called; while it is null, setTranslator leaves
    /// translator and tokensInitiated unchanged.
    /// </summary>
    private com.belrabex.util.lang.TranslatorProvider translatorProvider;
    /// <summary>
    /// Language of the current translator; it starts as "" so the first call with a non-empty
    /// language does a lookup.
    /// </summary>
    private string lastLang;
    /// <summary>
    /// When set, mtable separates cells and rows with "," instead of a newline.
    /// </summary>
    private bool isSetOrMatrix;
    /// <summary>
    /// When set, mtable wraps every row in brackets, even a row with a single cell.
    /// </summary>
    private bool isMatrix;
    /// <summary>
    /// Copied from isCurrentMi each time sumStrings joins two pieces, so it describes the piece
    /// that was appended last.
    /// </summary>
    private bool isPreviousMi;
    /// <summary>
    /// Set when a leaf mi, mn or mtext (or an mi/mn inside a quoted script) is converted;
    /// sumStrings resets it after each join.
    /// </summary>
    private bool isCurrentMi;

    public CASMathML2Omega()
    {
        isMatrix = false;
        isSetOrMatrix = false;
        lastLang = "";
        isPreviousMi = false;
        isCurrentMi = false;
    }

    /// <summary>
    /// Called when a new specific provider must be selected.
    /// </summary>
	/// <param name="translatorProvider">TranslatorProvider for choose different language plugins</param>
    public void setTranslatorProvider(com.belrabex.util.lang.TranslatorProvider translatorProvider)
    {
        this.translatorProvider = translatorProvider;
    }

    /// <summary>
    /// Transforms a session in a xml format into an array of strings that are the session commands in a math omega format.
    /// </summary>
	/// <param name="session">The session in xml format</param>
    public string[] transform(string session, string lang)
    {
        string[] vector = null;
        // Empty, null or literal "null" input yields one empty command instead of an error.
        if (session == null || session.Equals("") || session.Equals("null"))
        {
            return new string[] { "" };
        }

        // setTranslator must run before getSessionCommands: on a language change it clears
        // tokensInitiated, and getSessionCommands then calls initTokens.
        setTranslator(lang);
        try
        {
            vector = getSessionCommands(session);
        }
        catch (Exception e)
        {
            // Any failure is wrapped in one error whose message holds the original message
            // followed by the full session text.
            throw new com.belrabex.std.Error("Error in translation from MathML 2 Omega\n" + e.Message + "\n" + session);
        }

        return vector;
    }

    /// <summary>
    /// Returns false for every session, whatever its content.
    /// </summary>
    public bool isCalc(string session)
    {
        return false;
    }

    /// <summary>
    /// A new translator is fetched only when a provider exists and the language differs from the
    /// last one, so repeated calls with the same language keep the current token state.
    /// </summary>
    private void setTranslator(string lang)
    {
        if (translatorProvider != null)
        {
            if (!lastLang.Equals(lang))
            {
                lastLang = lang;
                translator = translatorProvider.getTranslator(lang);
                tokensInitiated = false;
            }
        }

    }

    /// <summary>
    /// Converts one whole MathML string; it does not call setTranslator, so it uses whatever
    /// translator is current.
    /// </summary>
    public string casmathml2omega(string mathml)
    {
        initTokens();
        com.belrabex.std.Xml math = com.belrabex.util.xml.WXmlUtils.parseXML(mathml);
        string result = toOmega(math);
        return result;
    }



    /// <summary>
    /// Gets the session commands.
    /// </summary>
    /// <returns>The subsession commands.</returns>
    /// <param name="xml">Xml.</param>
    public string[] getSessionCommands(string xml)
    {
        initTokens();
        com.belrabex.std.Xml sessionxml = com.belrabex.util.xml.WXmlUtils.parseXML(xml);
        com.belrabex.std.Array<string> commands = getCommandsFromXml(sessionxml);
        return toJavaArray(commands);
    }

    /// <summary>
    /// Copies the library array into a plain string array, keeping the order.
    /// </summary>
    private string[] toJavaArray(com.belrabex.std.Array<string> list)
    {
        string[] items = new string[list.Length];
        for (int i = 0; i < list.Length; i++)
        {
            items[i] = list[i];
        }
        return items;
    }

    /// <summary>
    /// Collects commands in document order. A Document node recurses into its first child, and a
    /// non-element node gives an empty list. An "input" element contributes only its first child
    /// element. Any other element concatenates the lists of all its children. For example, a root
    /// holding two "input" elements, each wrapping a math element, gives two commands.
    /// </summary>
    private com.belrabex.std.Array<String> getCommandsFromXml(com.belrabex.std.Xml xml)
    {
        if (xml.nodeType == com.belrabex.std.Xml.Document) return getCommandsFromXml(xml.firstChild());
        if (xml.nodeType != com.belrabex.std.Xml.Element) return new com.belrabex.std.Array<String>();

        com.belrabex.std.Iterator<com.belrabex.std.Xml> it = xml.elements();

        if (xml.nodeName.Equals("input"))
        {
            // single command input
            if (it.hasNext())
            {
                com.belrabex.std.Xml input = it.next();

                string command = toOmega(input);
                com.belrabex.std.Array<String> array = new com.belrabex.std.Array<String>();
                array.push(command);

                return array;
            }
        }

        com.belrabex.std.Array<String> list = new com.belrabex.std.Array<String>();

        while (it.hasNext())
        {
            com.belrabex.std.Xml hi = it.next();

            com.belrabex.std.Array<string> commands = getCommandsFromXml(hi);
            for (int i = 0; i < commands.Length; i++)
            {
                list.push(commands[i]);
            }
        }

        return list;
    }

    /// <summary>
    /// sumStrings joins two pieces without a space if the last character of the left piece or the
    /// first character of the right piece is in this set. For example, "x" and "+" become "x+".
    /// </summary>
    private static readonly string nospace = "+-*/()[]{}=<>:^_',.; ?|\u00A0&·\"#";

    /// <summary>
    /// Checks run in a fixed order. Named constants and number sets are handled first, whatever
    /// their children. Next come leaves with no child elements, then structured elements that
    /// return directly. Last is the generic path, which concatenates the children and may wrap them
    /// for msqrt or mfenced.
    /// </summary>
    private string toOmega(com.belrabex.std.Xml x)
    {
        if (x.nodeType == com.belrabex.std.Xml.Document) return toOmega(x.firstChild());
        com.belrabex.std.Iterator<com.belrabex.std.Xml> it = x.elements();

        if (x.nodeName.Equals("csymbol"))
        {
            // csymbol2Omega receives both the trimmed text and the definitionURL attribute.
            string definitionURL = x.get("definitionURL");
            string text = getText(x);
            return csymbol2Omega(text, definitionURL);
        }

        if (x.nodeName.Equals("pi"))
        {
            // The constants are fixed strings that do not go through t;
            // checkEndsSpecialIdentifiers relies on exactly these endings.
            return "Pi_";
        }

        if (x.nodeName.Equals("exponentiale"))
        {
            return "E_";
        }
        if (x.nodeName.Equals("imaginaryi"))
        {
            return "i_";
        }

        if (x.nodeName.Equals("naturalnumbers"))
        {
            return t("Natural");
        }

        if (x.nodeName.Equals("integers"))
        {
            return t("Integer");
        }


        if (x.nodeName.Equals("rationals"))
        {
            return t("Rational");
        }

        if (x.nodeName.Equals("reals"))
        {
            return t("Real");
        }

        if (x.nodeName.Equals("complexes"))
        {
            return t("Complex");
        }

        // Leaf path: the element has no child elements, so its own text is what gets converted.
        if (!it.hasNext())
        {
            if (x.nodeName.Equals("math"))
            {
                return "";
            }

            // The flag is raised before the text is examined, so sumStrings sees it when this
            // piece is joined to its neighbour.
            if (x.nodeName.Equals("mi") || x.nodeName.Equals("mn") || x.nodeName.Equals("mtext"))
            {
                isCurrentMi = true;
            }
            string text = getText(x);



            // An empty trimmed text returns here, so charCodeAt below always has a first
            // character. Only that first character is compared, so a longer text that starts with
            // one of the symbols maps the same way as the symbol alone.
            if (text.Equals("")) return "";

            //single character tokens
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8747)
            { // "\u222B", -> alone integral
                return t("alone_integral_operator");
            }

            if (text.Equals("\u00A0"))
            {
                // A non-breaking space becomes an ordinary space.
                return " ";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 176)
            { // "\u00b0", -> "º"
                return t("angle_degree");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8518)
            { // "\u2146", -> "ⅆ"
                return t("differential_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8744)
            { // "\u2228", -> "∨"
                return t("vee_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8743)
            { // "\u2227", -> "∧"
                return t("wedge_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8721)
            { // "\u2211", -> "∑" sum operator
                return t("sum_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8719)
            { // "\u220F", -> "∏" product operator
                return t("product_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8712)
            { // "\u2208", -> belongs operator
                return t("belongs_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8713)
            { // "\u2209", -> not belongs operator
                return t("not_belongs_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 215)
            { // "\u00D7", -> times or cross operator
                return t("times_cross_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 10878 || com.belrabex.system.Utf8.charCodeAt(text, 0) == 8805)
            { // "\u2A7E/u2265", -> ">="
                // Both code points listed for each comparison give the same plain operator,
                // without translation.
                return ">=";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 10877 || com.belrabex.system.Utf8.charCodeAt(text, 0) == 8804)
            { // "\u2A7D/u2264", -> "<="
                return "<=";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8800)
            { // "\u2260", -> "!="
                return "!=";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8658)
            { // "\u21D2", -> "=>"
                return "=>";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8594)
            { // "\u2192", -> "->"
                return "->";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8614)
            { // "\u21A6", -> "-->"
                return "-->";
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8745)
            { // "\u2229", -> intersection operator
                return t("intersection_operator");
            }
            if (com.belrabex.system.Utf8.charCodeAt(text, 0) == 8746)
            { // "\u222A", -> union operator
                return t("union_operator");
            }
            if (text.Length == 2 && text.StartsWith(":") && (com.belrabex.system.Utf8.charCodeAt(text, 1) == 8656 || com.belrabex.system.Utf8.charCodeAt(text, 1) == 8658))
            { // "\u21D0|21D2", -> ":=>"
                // Matches exactly two characters: a colon followed by either of the two arrows.
                return ":=>";
            }

            if (text.Length == 2 && com.belrabex.system.Utf8.charCodeAt(text, 1) == 8734)
            { // "\u221E|-\u221E|+u221E", -> "infinity"
                // Applies only to two-character text ending in the infinity sign. For example,
                // "-∞" gives "-" followed by t("infinity"), while a first character other than +
                // or - gives the unsigned form. A lone "∞" has length 1 and is returned unchanged.
                if (text.StartsWith("+")) return t("infinity");
                else if (text.StartsWith("-")) return "-" + t("infinity");
                else return t("unsigned_infinity");
            }

            // Any other leaf text, such as "x" or "12", passes through unchanged.
            return text;
        }

        string result = "";

        if (x.nodeName.Equals("mfrac"))
        {
            // Both parts are wrapped in parentheses. For example, numerator "a+1" and denominator
            // "2" give "((a+1)/(2))".
            return "((" + toOmega(it.next()) + ")/(" + toOmega(it.next()) + "))";
        }
        else if (x.nodeName.Equals("munder"))
        {
            com.belrabex.std.Xml elem = it.next();
            // The base is converted first. A "lim" base reads its under-script's first three
            // children as variable, direction and bound.
            string opid = toOmega(elem);
            if (opid.Equals("lim") && it.hasNext())
            {
                com.belrabex.std.Xml expression = it.next();
                com.belrabex.std.Iterator<com.belrabex.std.Xml> inner = expression.elements();
                string variable = toOmega(inner.next());
                string dir = toOmega(inner.next());
                string bound = toOmega(inner.next());

                if (com.belrabex.system.Utf8.charCodeAt(dir, 0) == 8600)
                { // "\u2198", -> to
                    // For example, x with the down-right arrow and 0 gives the limit operator
                    // applied to "(x,0,1)"; the up-right arrow gives ",-1", and any other
                    // direction gives only the two arguments.
                    return (t("limit_operator") + "(" + variable + "," + bound + ",1)");
                }

                if (com.belrabex.system.Utf8.charCodeAt(dir, 0) == 8599)
                { // "\u2197", -> from
                    return (t("limit_operator") + "(" + variable + "," + bound + ",-1)");
                }

                return (t("limit_operator") + "(" + variable + "," + bound + ")");
            }
            else if (opid.Equals(t("sum_operator")) || (opid.Equals(t("product_operator")) && it.hasNext()))
            {
                // The under-script becomes the single argument, for example the sum operator
                // followed by "(i)".
                return opid + "(" + toOmega(it.next()) + ")";
            }
            // Any other munder restarts the iterator so that the generic path concatenates the
            // base together with its script.
            it = x.elements();
        }

        else if (x.nodeName.Equals("msup"))
        {
            string a1 = toOmega(it.next());
            string a2 = toOmega(it.next());
            // A superscript of exactly "T" becomes a postfix quote, so "A" with "T" gives "A'".
            // Otherwise "x" with "2" gives "x", a space, the superindex operator and "(2)".
            if (a2.Equals("T"))
            { // transpose
                return a1 + "'";
            }
            return a1 + " " + t("superindex_operator") + "(" + a2 + ")";
        }
        else if (x.nodeName.Equals("msub"))
        {
            com.belrabex.std.Xml xmlbase = it.next();
            // Only an ident base whose definitionURL equals the exact value tested here becomes an
            // identity matrix sized by the subscript.
            if (xmlbase.nodeName.Equals("ident") &&
                xmlbase.get("definitionURL").Equals("http://www.belrabex.com/XML/csymbol"))
            {
                return t("identity_matrix") + "(" + toOmega(it.next()) + ")";
            }
            return toOmega(xmlbase) +
                " " + t("subindex_operator") + "(" + toOmega(it.next()) + ")";
        }
        else if (x.nodeName.Equals("msubsup"))
        {
            // The base is consumed by this test. If it is the lone integral, the next two children
            // are the lower and upper limits. The generic path of a parent later swaps this token
            // for the defined integral when a differential follows.
            if (it.hasNext() && toOmega(it.next()).Equals(t("alone_integral_operator")))
            {
                return t("defined_alone_integral_operator") + "(" + toOmega(it.next()) + "," + toOmega(it.next()) + ")";
            }
            it = x.elements();
        }
        else if (x.nodeName.Equals("munderover"))
        {
            com.belrabex.std.Xml elem = it.next();
            string opid = toOmega(elem);
            if (opid.Equals(t("sum_operator")) || (opid.Equals(t("product_operator")) && it.hasNext()))
            {
                string a1 = toOmega(it.next());
                string a2 = toOmega(it.next());
                // Every "=" in the lower script is replaced, so under "i=1" and over "n" give the
                // operator followed by "(i " + t("in") + " 1..n)".
                a1 = a1.Replace("=", " " + t("in") + " ");
                return opid + "(" + a1 + ".." + a2 + ")";
            }
            it = x.elements();
        }
        else if (x.nodeName.Equals("mroot"))
        {
            // MathML order is kept, so the base is the first argument and the root index is the
            // second.
            return t("do_root") + "(" + toOmega(it.next()) + "," + toOmega(it.next()) + ")";
        }
        else if (x.nodeName.Equals("apply"))
        {
            com.belrabex.std.Array<string> as_text = new com.belrabex.std.Array<string>();
            com.belrabex.std.Array<string> as_mathml = new com.belrabex.std.Array<string>();
            // The attributes of the apply element are copied so that operate receives them.
            com.belrabex.std.Hash<string> attributes = new com.belrabex.std.Hash<string>();
            com.belrabex.std.Iterator<string> keys = x.attributes();
            while (keys.hasNext())
            {
                string key = keys.next();
                attributes.set(key, x.get(key));
            }
            var inner = it.next();
            // The operator is the first child's element name, for example "plus"; a csymbol is
            // converted instead, so its text serves as the operator.
            string operatorOmega = inner.nodeName;
            if (operatorOmega.Equals("csymbol"))
            {
                operatorOmega = toOmega(inner);
            }

            // The two lists stay parallel: the converted text and the element name of each child,
            // both starting with the operator.
            as_text.push(operatorOmega);
            as_mathml.push(operatorOmega);

            // Programming constructs return here. A name in programmingCommands2Omega that has no
            // branch below returns "".
            if (programmingCommands2Omega.exists(operatorOmega))
            {// special cases
                result = "";
                if (operatorOmega.Equals("if"))
                {
                    // Children are read as condition, action, condition, action, and an optional
                    // last else action. Index 0 is the first condition, and odd indexes are
                    // actions. An even index after 0 is the else action if it is the last child,
                    // and an else-if condition otherwise. For example, c1,a1,c2,a2,a3 gives "if c1
                    // then a1\n else_if c2 then a2\n else a3\n end", with each keyword taken from
                    // t.
                    int i = 0;
                    while (it.hasNext())
                    {
                        com.belrabex.std.Xml xmlcontent = it.next();

                        if (i == 0)
                        {
                            result = t("if") + " " + toOmega(xmlcontent) + " " + t("then") + " ";
                        }
                        else if (i % 2 == 0)
                        {

                            if (!it.hasNext())
                            {
                                result += t("else") + " " + parseProgrammingActions(xmlcontent);
                            }
                            else
                            {
                                result += t("else_if") + " " + toOmega(xmlcontent) + " " + t("then") + " ";
                            }
                        }
                        else
                        {
                            result += parseProgrammingActions(xmlcontent);
                        }
                        i++;
                    }
                    result += t("end");
                    return result;
                }
                else if (operatorOmega.Equals("for") || operatorOmega.Equals("while"))
                {
                    // The first child is the loop header and the second is the body; each action
                    // line ends with a newline before the end keyword.
                    result = t(operatorOmega) + " ";
                    result += toOmega(it.next());
                    result += " " + t("do") + " ";
                    com.belrabex.std.Xml xmlcontent = it.next();
                    result += parseProgrammingActions(xmlcontent);
                    result += t("end");
                    return result;
                }
                else if (operatorOmega.Equals("begin"))
                {
                    result = t(operatorOmega) + " ";
                    com.belrabex.std.Xml xmlcontent = it.next();
                    result += parseProgrammingActions(xmlcontent);
                    result += t("end");
                    return result;
                }
                else if (operatorOmega.Equals("local"))
                {
                    // The declarations are followed by ";" and no end keyword.
                    result = t(operatorOmega) + " " + parseProgrammingActions(it.next()) + ";";
                    return result;
                }
                else if (operatorOmega.Equals("repeat"))
                {
                    // The body comes first, then the until keyword and the condition taken from
                    // the third child.
                    result = t(operatorOmega) + " ";
                    com.belrabex.std.Xml xmlcontent = it.next();
                    result += parseProgrammingActions(xmlcontent);
                    result = result + t("until") + " " + toOmega(it.next());
                    return result;
                }
                return result;
            }

            // Generic apply: every remaining child is converted, and the lists go to operate
            // tagged "apply".
            while (it.hasNext())
            {
                com.belrabex.std.Xml xmlcontent = it.next();
                as_text.push(toOmega(xmlcontent));
                as_mathml.push(xmlcontent.nodeName);
            }
            return operate("apply", as_text, as_mathml, attributes);
        }
        else if (x.nodeName.Equals("mfenced"))
        {
            // A fenced table sets both flags before converting the table, so cells are separated
            // by "," and rows are bracketed. For example, a 2x2 table in parentheses gives
            // "[[1,2],[3,4]]". Vertical bars wrap the same brackets in the determinant. Braces
            // clear isMatrix, so single-cell rows stay unbracketed inside "{...}". Other fence
            // pairs continue to the generic path below.
            if (x.firstElement().nodeName.Equals("mtable"))
            {
                string open = com.belrabex.util.xml.WXmlUtils.getAttribute(x, "open");
                string close = com.belrabex.util.xml.WXmlUtils.getAttribute(x, "close");
                if (open == null) open = "(";
                if (close == null) close = ")";
                isSetOrMatrix = true;
                isMatrix = true;

                if (open.Equals("(") && close.Equals(")"))
                {
                    return "[" + toOmega(x.firstElement()) + "]";
                }
                else if (open.Equals("|") && close.Equals("|"))
                {
                    return t("determinant") + "([" + toOmega(x.firstElement()) + "])";
                }
                else if (open.Equals("{") && close.Equals("}"))
                {
                    isMatrix = false;
                    return "{" + toOmega(x.firstElement()) + "}";
                }
            }

        }
        else if (x.nodeName.Equals("mtable"))
        {
            string a = "";
            int i = 0;
            // Outside a fenced table, rows are separated by newlines. For example, two single-cell
            // rows "a" and "b" give "a\nb".
            var sep = isSetOrMatrix ? "," : "\n";
            while (it.hasNext())
            {
                string b = "";

                var row = it.next();
                var elem = row.elements();
                int j = 0;
                while (elem.hasNext())
                {
                    var csep = j == 0 ? "" : sep;
                    b += csep + toOmega(elem.next());
                    j++;
                }
                // A row with more than one cell is always bracketed, so an unfenced row of 1 and 2
                // gives "[1\n2]".
                if (isMatrix || j > 1) b = "[" + b + "]";
                var csep2 = i == 0 ? "" : sep;
                a += csep2 + b;
                i++;

            }
            // The flags are cleared only after every row is converted, so a table nested inside a
            // cell still sees them set.
            isSetOrMatrix = false;
            isMatrix = false;
            return a;
        }
        while (it.hasNext())
        {
            com.belrabex.std.Xml element = it.next();

            var tranformed = toOmega(element);
            // A differential rewrites the integral tokens already gathered into their
            // integral-with-differential forms; the differential itself is then appended.
            if (tranformed.Equals(t("differential_operator")))
            {
                result = result.Replace(t("alone_integral_operator"), t("integral_operator"));
                result = result.Replace(t("defined_alone_integral_operator"), t("defined_integral_operator"));
            }
            else if (tranformed.Equals("\"")) {
                // An opening quote hands the remaining siblings to scriptQuotedExpression, which
                // consumes them, so the loop ends after this piece.
                tranformed = scriptQuotedExpression(it);
            }
            result = sumStrings(result, tranformed);
        }

        if (x.nodeName.Equals("msqrt"))
        {
            result = t("sqrt") + "(" + result + ")";
        }
        else if (x.nodeName.Equals("mfenced"))
        {
            string open = com.belrabex.util.xml.WXmlUtils.getAttribute(x, "open");
            string close = com.belrabex.util.xml.WXmlUtils.getAttribute(x, "close");
            if (open == null) open = "(";
            if (close == null) close = ")";

            // Vertical bars give absolute value. The double bar, floor and ceiling pairs map to
            // their functions, and any other pair is kept literally. For example, "[" and "]"
            // around x and y give "[x,y]", with no spaces because "," is in nospace.
            if (open.Equals("|") && close.Equals("|"))
            {
                result = t("absolute") + "(" + result + ")";
            }
            else if (com.belrabex.system.Utf8.charCodeAt(open, 0) == 8214 &&
                      com.belrabex.system.Utf8.charCodeAt(close, 0) == 8214)
            { // "\u2016", -> open–close norm
                result = t("norm") + "(" + result + ")";
            }
            else if (com.belrabex.system.Utf8.charCodeAt(open, 0) == 8970 &&
                      com.belrabex.system.Utf8.charCodeAt(close, 0) == 8971)
            { // "\u230A\u230B", -> open–close floor
                result = t("floor") + "(" + result + ")";
            }
            else if (com.belrabex.system.Utf8.charCodeAt(open, 0) == 8968 &&
                      com.belrabex.system.Utf8.charCodeAt(close, 0) == 8969)
            { // "\u2308\u2309", -> open–close ceil
                result = t("ceil") + "(" + result + ")";
            }

            else
            {
                result = open + result + close;
            }
        }
        return result;
    }


    /// <summary>
    /// Builds the rest of a quoted string from the following siblings, stopping at the first quote
    /// not preceded by a backslash. mi and mn are converted, and plain ASCII operators are copied.
    /// Anything else is embedded as serialized MathML inside &lt;math&gt; tags. For example, a
    /// quote, "hello" and a quote give "\"hello\"". If the siblings run out first, the text is
    /// returned without quotes.
    /// </summary>
    private String scriptQuotedExpression(com.belrabex.std.Iterator<com.belrabex.std.Xml> it)
    {

        var script = new com.belrabex.std.StringBuf();
        while (it.hasNext())
        {
            bool success = false;
            var element = it.next();
            if (element.nodeName.Equals("mi") || element.nodeName.Equals("mn"))
            {
                isCurrentMi = true;
                script.add(toOmega(element));
                success = true;
            }
            else if (element.nodeName.Equals("mo"))
            {
                string tex= getText(element);

                if (tex.Equals("\"")) {
                    // A backslash before the quote keeps the quote as text and continues the
                    // string.
                    if (script.ToString().EndsWith("\\"))
                    {
                        script.add("\"");
                        success = true;
                    }
                    else {
                        return "\""+script.ToString()+"\"";
                    }
                        
                }
                else if (tex != null && !tex.Equals("") && com.belrabex.system.Utf8.charCodeAt(tex, 0) <= 128 && !isException(tex))
                {
                    // Characters with a code of at most 128, other than =, *, + and -, are copied
                    // as they are; the excluded operators and non-ASCII symbols are embedded as
                    // MathML below.
                    script.add(tex);
                    success = true;
                }
                else if (tex.Equals("\u00A0"))
                { // "\xA0" -> "&nbsp;"
                    script.add(" ");
                    success = true;
                }
            }
            else if (element.nodeName.Equals("msup") || element.nodeName.Equals("msub"))
            {

                // In a script element, the base is written as plain text when possible. The script
                // part is always embedded as serialized MathML inside a sup or sub tag.
                string operatorUsed = element.nodeName.Equals("msup") ? "sup" : "sub";
                com.belrabex.std.Iterator<com.belrabex.std.Xml> inner = element.elements();
                com.belrabex.std.Xml innerbase = inner.next();
                string innerTex = "";
                bool innerSuccess = false;

                if (innerbase.nodeName.Equals("mi") || innerbase.nodeName.Equals("mn"))
                {
                    isCurrentMi = true;
                    innerTex = toOmega(innerbase);
                    innerSuccess = true;
                }
                else if (innerbase.nodeName.Equals("mo"))
                {

                    string tex= getText(innerbase);

                    if (tex.Equals("\""))
                    {
                        // A quote as the base closes the string. The superindex or subindex
                        // operator is then applied to the converted script, and the text built so
                        // far is returned at once.
                        innerTex = "\"";
                        script.add(innerTex);
                        string op = element.nodeName.Equals("msup") ? t("superindex_operator") : t("subindex_operator");
                        script.add(op + "(");
                        script.add(toOmega(inner.next()));
                        script.add(")");
                        return script.ToString();
                    }
                    else if (tex!=null && !tex.Equals("") && com.belrabex.system.Utf8.charCodeAt(tex, 0) <= 128 && !isException(tex))
                    {
                        innerTex = tex;
                        innerSuccess = true;

                    }
                    else if (tex.Equals("\u00A0"))
                    { // "\xA0" -> "&nbsp;"
                        innerTex = " ";
                        innerSuccess = true;
                    }

                }

                if (innerSuccess)
                {
                    script.add(innerTex);
                }
                else
                {
                    // A base that cannot be written as plain text is embedded as serialized
                    // MathML.
                    script.add("<math>");
                    script.add(attributesToSimpleQuotes(com.belrabex.util.xml.WXmlUtils.serializeXML(innerbase)));
                    script.add("</math>");
                }
                script.add("<math>");
                script.add("<" + operatorUsed + ">");
                script.add(attributesToSimpleQuotes(com.belrabex.util.xml.WXmlUtils.serializeXML(inner.next())));
                script.add("</" + operatorUsed + ">");
                script.add("</math>");
                success = true;

            }

            if (!success)
            {
                // Elements with no plain-text form, including excluded operators, are embedded as
                // serialized MathML with single-quoted attributes.
                script.add("<math>");
                script.add(attributesToSimpleQuotes(com.belrabex.util.xml.WXmlUtils.serializeXML(element)));
                script.add("</math>");
            }
            
        }
        // The siblings ran out without a closing quote.
        return script.ToString();

    }

    /// <summary>
    /// These operators are embedded as MathML rather than copied inside quoted scripts.
    /// </summary>
    private bool isException(string s) {
        return s.Equals("=") || s.Equals("*") || s.Equals("+") || s.Equals("-");
    }

    /// <summary>
    /// Decides the space between two pieces. For example, after mn "2" the mi "x" gives "2x",
    /// because both pieces come from mi/mn/mtext. "Pi_" followed by "x" gives "Pi_ x": "_" is in
    /// nospace, but checkEndsSpecialIdentifiers keeps the space.
    /// </summary>
    private string sumStrings(string a, string b)
    {

        // An empty side adds no separator, yet the flags still advance so the next join compares
        // the right pieces.
        if (a.Length == 0)
        {
            isPreviousMi = isCurrentMi;
            isCurrentMi = false;
            return b;
        }

        if (b.Length == 0)
        {
            isPreviousMi = isCurrentMi;
            isCurrentMi = false;
            return a;
        }

        // Only the last character of the left piece and the first character of the right piece are
        // compared with nospace.
        string a2 = com.belrabex.system.Utf8.characterAt(a, a.Length - 1);
        string b2 = com.belrabex.system.Utf8.characterAt(b, 0);

        string sep = " ";
        //detect not to be necessary spaces
        if ((nospace.IndexOf(a2) != -1 || nospace.IndexOf(b2) != -1 || (isPreviousMi && isCurrentMi)) && !(checkEndsSpecialIdentifiers(a)))
        {
            sep = "";
        }
        // The flag of the piece just appended becomes the previous flag for the next join.
        isPreviousMi = isCurrentMi;
        isCurrentMi = false;
        return a + sep + b;
    }

    private bool checkEndsSpecialIdentifiers(string a)
    {
        // Keeps these constants from merging with what follows, since their trailing "_" is in
        // nospace.
        return a.EndsWith("Pi_") || a.EndsWith("E_") || a.EndsWith("i_");
    }

    /// <summary>
    /// A table yields one line per row, with the row's cells concatenated directly (not through
    /// sumStrings) and followed by a newline. For example, rows "x:=1" and "y:=2" give
    /// "x:=1\ny:=2\n". Any other element is converted as one line.
    /// </summary>
    private string parseProgrammingActions(com.belrabex.std.Xml actions)
    {
        string ret = "";
        if (actions.nodeName.Equals("mtable"))
        {
            com.belrabex.std.Iterator<com.belrabex.std.Xml> it = actions.elements();
            while (it.hasNext())
            {
                string line = "";
                com.belrabex.std.Xml e = it.next();
                com.belrabex.std.Iterator<com.belrabex.std.Xml> inner = e.elements();
                while (inner.hasNext())
                {
                    line += toOmega(inner.next());
                }
                line += "\n";
                ret += line;
            }
        }
        else
        {
            ret = toOmega(actions) + "\n";
        }

        return ret;
    }

    /// <summary>
    /// Replaces double quotes with single quotes only between "&lt;" and "&gt;", so attribute
    /// values lose the double quote that delimits the script string, while text content is
    /// unchanged. For example, &lt;mi a="b"&gt;"x"&lt;/mi&gt; becomes &lt;mi
    /// a='b'&gt;"x"&lt;/mi&gt;.
    /// </summary>
    private string attributesToSimpleQuotes(string xml)
    {

        string newxml = "";
        // c marks the position just after a "<", and cf marks the position just after the matching
        // ">" (or 0 at the start).
        int c, cf = 0;
        while ((c = xml.IndexOf("<", cf)) != -1)
        {
            c++;
            newxml += xml.Substring(cf, c - cf);

            cf = xml.IndexOf(">", c);
            // A "<" with no later ">" raises an error.
            if (cf == -1)
            {
                throw new com.belrabex.std.Error("Malformed XML.");
            }
            cf++;
            newxml += com.belrabex.std.StringTools.replace(xml.Substring(c, cf - c), "\"", "'");
        }
        // Copies the text after the last tag unchanged.
        newxml += xml.Substring(cf);
        return newxml;
    }



    /// <summary>
    /// Gets the merged text of recursively all children nodes.
    /// </summary>
    /// <param name="elem">Element.</param>
    private static string getText(com.belrabex.std.Xml elem)
    {
        // The values of CData and PCData child nodes are concatenated and the result is trimmed,
        // so whitespace around a token is dropped.
        com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
        com.belrabex.std.Iterator<com.belrabex.std.Xml> ch = elem.iterator();
        while (ch.hasNext())
        {
            com.belrabex.std.Xml xch = ch.next();
            if (xch.nodeType == com.belrabex.std.Xml.CData || xch.nodeType == com.belrabex.std.Xml.PCData)
            {
                sb.add(com.belrabex.util.xml.WXmlUtils.getNodeValue(xch));
            }
        }
        return com.belrabex.std.StringTools.Trim(sb.ToString());
    }

    public string getInitialGeometryFile(string session)
    {
        // Returns null for every session.
        return null;
    }
}
}
