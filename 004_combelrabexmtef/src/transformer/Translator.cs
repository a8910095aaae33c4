/*
 * Loads a translator definition text, named by the constructor argument and read through resource
 * storage, and turns its lines into settings and rules. The settings are the escape, separator and
 * indent strings, the variable delimiters, variables and text-mode typefaces. readTDL splits the
 * text into lines, readLine joins continued lines and handles settings, and parseRule splits each
 * rule into name, left side, output and error text. Non-run rules are filed by category, and run
 * rules go into their own list. Both lists are kept ordered by insertSorted. A setting affects
 * only the lines parsed after it, and indentLevel persists between escapeChars calls.
 */
using System;
using com.belrabex.mtef;
using com.belrabex.system;
using com.belrabex.mtef.transformer;
using com.belrabex.util.xml;
using com.belrabex.util.type;
using com.belrabex.mtef.parser;
using com.belrabex.util.sys;
using com.belrabex.std;
/**
 * Translator
 *
 * When the escapeChars method escapes the string, it does not account the '+', 
 * '-' and '0' occurences that are inside pure data chars ({@link #eqnDataChars}) groups ".
 * Therefore increasing or decreasing the indentation level will occur even if this chars are inside the string. 
 */
namespace com.belrabex.mtef.transformer{
	public class Translator {	
		/// <summary>
		/// Character codes compared with the code points returned by Utf8 iterators in escapeChars;
		/// CHAR_ZERO is also subtracted from each digit in parseOctal.
		/// </summary>
		public static readonly int CHAR_DOLLAR=36;
		public static readonly int CHAR_n=110;
		public static readonly int CHAR_t=116;
		public static readonly int CHAR_PLUS=43;
		public static readonly int CHAR_MINUS=45;
		public static readonly int CHAR_ZERO=48;
		public static readonly int CHAR_EQUALS=61;

		private static readonly string DEFAULT_CATEGORY="default";
		private static readonly string EMBELL_CATEGORY="embellishment";
		private static readonly string TEMPLATE_CATEGORY="template";
		/// <summary>
		/// Each entry becomes a key of rulesByCategory; a rule whose name equals one of these goes
		/// straight into that list.
		/// </summary>
		public static readonly string[] categories={DEFAULT_CATEGORY, "slot", "char", TEMPLATE_CATEGORY, EMBELL_CATEGORY, "pile", "matrix", "matrow", "matelem"};
		/// <summary>
		/// Rule names listed here, plus "deftmpl", are filed under the template category by
		/// parseRule.
		/// </summary>
		public static readonly string[] templates={"abrack", "paren", "brace", "brack", "bar", "dbar", "floor", "ceil", "obrack",
			"intval", "root", "frac", "ubar", "obar", "arrow", "int", "sum", "prod", "coprod", "union", "inter", "intop", "sumop",
			"lim", "hbrace", "hbrack", "ldiv", "sub", "sup", "subsup", "braket", "vec", "tilde", "hat", "arc", "jstat", "strike", "box"};							
		/// <summary>
		/// Rule names listed here, plus "defemb", are filed under the embellishment category.
		/// </summary>
		public static readonly string[] embellishments={"edot","eprime","etilde","ehat","evec","eobar","eubar","earc","enot","estrike"};
		/// <summary>
		/// isTextMode(RecordNode) treats any font whose name is not in this list as text mode.
		/// </summary>
		private static readonly string[] mathFonts={"Euclid Math One", "Euclid Math Two"};
		/// <summary>
		/// Definition lines starting with any of these prefixes are dropped once their ';' has been
		/// removed.
		/// </summary>
		private static readonly string[] toIgnore={"eolchars", "clipboard", "mathextnamespaces"};
		
		//MEMBER VARIABLES
		private com.belrabex.std.Hash<com.belrabex.std.Array<Rule>> rulesByCategory;
		/// <summary>
		/// Rules from lines starting with run, func, number or deffunc, ordered by insertSorted.
		/// </summary>
		private com.belrabex.std.Array<RunRule> runRules;
		/// <summary>
		/// Run rules indexed by their name; a later rule with the same name replaces the earlier
		/// entry.
		/// </summary>
		public Hash<RunRule> namedRuns;
		/// <summary>
		/// Values from var/ lines are expanded when defined, so a value can only use variables
		/// defined on earlier lines.
		/// </summary>
		private com.belrabex.std.Hash<string> variables;
		/// <summary>
		/// replaceVars uses only the first character of each entry as the opening and closing
		/// delimiter.
		/// </summary>
		private string[] vardelims={"<",">"};
		private string escchar="$";
		private string sepchar="#";
		private string eqndatachars="!+-";
		private string name;
		private string description;
		/// <summary>
		/// Holds a line that ends in a quote but lacks ';'; the next line must then start with a
		/// quote and is joined onto it.
		/// </summary>
		private string incomplete_line;
		/// <summary>
		/// Raised and lowered by the + and - escapes in escapeChars; the newline escape writes the
		/// indent string this many times.
		/// </summary>
		private int indentLevel;
		private string indent;
		private com.belrabex.std.Array<string> textModeTypes;
		private bool ignoreEndOfLine;
		public bool mathmlTranslator=false;
		
		/// <summary>
		/// The containers and default typefaces are created before readTDL because parsing lines
		/// writes into them. The mathml flag tests the definition name itself, case-insensitively,
		/// not its content.
		/// </summary>
		public Translator (string tdl, bool ignoreEOL) {
			ignoreEndOfLine=ignoreEOL;
			variables=new com.belrabex.std.Hash<string>();
			variables.set("StdStartCmt", "");
			variables.set("StdEndCmt", "");
			initRulesByCategory();
			runRules=new com.belrabex.std.Array<RunRule>();
			namedRuns=new Hash<RunRule>();
			indentLevel=0;
			indent=Utf8.uchr(SAXParser.CHAR_TAB);
			initTypefaceModes();
			readTDL(tdl);
			if (tdl.ToLower().IndexOf("mathml")>-1) {
				mathmlTranslator=true;
			}
		}
		
		/// <summary>
		/// Returns the index of the first "//" outside double quotes, or -1. Inside quotes the
		/// escape character skips the next character, so an escaped quote does not end the quote.
		/// On the escchar line this skipping is off, because its quoted value is the escape
		/// character itself. Example: for a = "x//y"; //c the result is the index of the second
		/// "//".
		/// </summary>
		private int indexOfComment(string line) {
			bool inQuote=false;
			for(int k=0; k<line.Length; k++) {
				char ch=line[k];
				if(inQuote && escchar!=null && escchar.Length>0 && ch==escchar[0] && !line.StartsWith("escchar")) {
					k++;
				}else if(ch=='"') {
					inQuote=!inQuote;
				}else if(!inQuote && ch=='/' && k+1<line.Length && line[k+1]=='/') {
					return k;
				}
			}
			return -1;
		}

		private Rule newRule(string lhs, string rhs, string error) {
			return new Rule(lhs, rhs, error, this);
		}

		private RunRule newRun(string lhs, string rhs, string error) {
			return new RunRule(lhs, rhs, error, this);
		}
		
		public string getSepChar() {
			return sepchar;
		}
		
		public string getEscChar() {
			return escchar;
		}

		public string getEqnDataChars() {
			return eqndatachars;
		}
		
		private void initRulesByCategory() {
			if(rulesByCategory==null) {
				rulesByCategory=new com.belrabex.std.Hash<com.belrabex.std.Array<Rule>>();
				for(int i=0; i<categories.Length; i++)
					rulesByCategory.set(categories[i], new com.belrabex.std.Array<Rule>());
			}
		}
		
		/// <summary>
		/// An unknown category name falls back to the default category's list.
		/// </summary>
		public com.belrabex.std.Array<Rule> getRulesByCategory(string category) {
			initRulesByCategory();
			if(rulesByCategory.exists(category))
				return rulesByCategory.get(category);
			return rulesByCategory.get(DEFAULT_CATEGORY);
		}
		
		public com.belrabex.std.Array<RunRule> getRunRules() {
			return Arrays.copyArray(runRules);
		}
		
		// Default text modes: Text, Text-FE, User 1 & User 2
		private void initTypefaceModes() {
			textModeTypes=new com.belrabex.std.Array<string>();
			textModeTypes.push("text");
			textModeTypes.push("text_fe");
			textModeTypes.push("user1");
			textModeTypes.push("user2");
		}
		
		/// <summary>
		/// An include line calls this again with the same state, so included rules and settings
		/// merge into this translator. Trimming each line also drops a trailing carriage return.
		/// </summary>
		private void readTDL(string file) {
			Storage st=Storage.newResourceStorage(file);
			string cont=st.read();
			com.belrabex.std.Array<string> lines=Std.Split(cont, "\n");
			int i=0;
			while(i<lines.Length) {
				readLine(lines[i++].Trim());
			}
		}
		
		/// <summary>
		/// Blank lines and lines starting with "//" are skipped without touching incomplete_line.
		/// </summary>
		private void readLine(string line){
			if(line!=null && line.Length>0 && !line.StartsWith("//")){			
				if(incomplete_line!=null){
					if(!line.StartsWith("\"")){
						throw new Exception("Expected ';' at the end of line "+incomplete_line);
					}
					// The closing quote of the saved part and the opening quote of the new line
					// are removed. For example, a = "foo" followed by "bar"; becomes a =
					// "foobar";.
					line=incomplete_line.Substring(0, incomplete_line.Length-1)+line.Substring(1);
				}
				// Name and description are the first two quoted strings after the first colon.
				// Each is set only once, so headers of included files do not replace them.
				if(line.StartsWith("MathType Output Translator")){
					string aux=line.Substring(line.IndexOf(":")+1);
					int i=aux.IndexOf("\"")+1;
					int j=aux.IndexOf("\"", i);
					if(name==null){
						name=aux.Substring(i, j-i);
					}
					aux=aux.Substring(j+1);
					i=aux.IndexOf("\"")+1;
					j=aux.IndexOf("\"", i);
					if(description==null){
						description=aux.Substring(i, j-i);
					}
				}else{
					// Cuts a trailing comment; a "//" inside a quoted value is kept.
					int i=indexOfComment(line);
					if(i>-1){
						line=line.Substring(0,i).Trim();
					}
					// A line without ';' is accepted only when it ends in a quote, as the first
					// part of a continued value.
					if(!line.EndsWith(";")){
						if(line.EndsWith("\"")){
							incomplete_line=line;					
						}else{
							throw new Exception("Missing ';' at the end of line: "+line);
						}
					}else{					
						incomplete_line=null;
						line=line.Substring(0, line.Length-1);
						// Reuses i as a loop index; a matching prefix ends processing of the line.
						for(i=0; i<toIgnore.Length; i++) {
							if(line.StartsWith(toIgnore[i])) {
								return;
							}
						}
						if(line.StartsWith("include")){
							i=line.IndexOf("\"")+1;
							int j=line.IndexOf("\"", i);
							readTDL(line.Substring(i, j-i));
						}else if(line.StartsWith("vardelims")){
							i=line.IndexOf("=")+1;
							i=line.IndexOf("\"",i)+1;
							int j=line.IndexOf("\"",i);
							string aux=line.Substring(i, j-i);
							// The first character becomes the opening delimiter and the rest the
							// closing one; for example "<>" gives "<" and ">".
							vardelims=new string[] {aux.Substring(0, 1), aux.Substring(1)};
						}else if(line.StartsWith("escchar")){
							i=line.IndexOf("=")+1;
							i=line.IndexOf("\"",i)+1;
							int j=line.IndexOf("\"",i);
							escchar=line.Substring(i, j-i);					
						}else if(line.StartsWith("sepchar")){
							i=line.IndexOf("=")+1;
							i=line.IndexOf("\"",i)+1;
							int j=line.IndexOf("\"",i);
							sepchar=line.Substring(i, j-i);
						}else if(line.StartsWith("indent")){
							i=line.IndexOf("=")+1;
							i=line.IndexOf("\"",i)+1;
							int j=line.IndexOf("\"",i);
							indent=line.Substring(i, j-i);
						}else if(line.StartsWith("eqndatachars")){
							i=line.IndexOf("=")+1;
							i=line.IndexOf("\"",i)+1;
							int j=line.IndexOf("\"",i);
							eqndatachars=line.Substring(i, j-i);
						}else if(line.StartsWith("var/")){
							i=line.IndexOf("\"")+1;
							int j=line.IndexOf("\"",i);
							string aa=line.Substring(i, j-i);
							i=line.IndexOf("=",j);
							i=line.IndexOf("\"",i)+1;
							j=line.IndexOf("\"",i);
							string ab=line.Substring(i, j-i);
							ab=replaceVars(ab);
							variables.set(aa, ab);
						}else if(line.StartsWith("styletype")) {
							i=line.IndexOf("/")+1;
							int j=line.IndexOf("=", i);
							string tface=line.Substring(i, j-i).Trim();
							i=j+1;
							string ttype=line.Substring(i).Trim();
							if(ttype.Equals("textmode")) {
								if(!textModeTypes.contains(tface))
									textModeTypes.push(tface);
							}else {
								if(textModeTypes.contains(tface))
									textModeTypes.remove(tface);
							}
						}else if(line.StartsWith("run")||line.StartsWith("func")||line.StartsWith("number")||line.StartsWith("deffunc")){
							parseRule(line,true);
						}else{
							parseRule(line,false);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// The left side is everything before the first '='. If a '|' appears earlier, the text
		/// before it is the rule name; otherwise the whole left side is the name. After '=', quoted
		/// strings alternate with gaps. A quoted string following a gap that contains "error"
		/// becomes the error text, and otherwise it becomes the output. An escape character is kept
		/// together with the character after it, so an escaped quote stays in the text for
		/// escapeChars to handle later.
		/// </summary>
		private void parseRule(string line, bool runRule) {
			if(line==null || line.Length==0) {
				return;
			}
			if(escchar==null) {
				throw new Error("Escape character not defined!");
			}
			int escapeChar=Utf8.charCodeAt(escchar, 0);
			com.belrabex.std.Iterator<int> it=Utf8.getIterator(line);
			StringBuf sb=new StringBuf();
			string lhs=null, ruleName=null;
			while(lhs==null && it.hasNext()) {
				int c=it.next();
				//If it's the rule name
				if(ruleName==null && c == SAXParser.CHAR_BAR) {
					ruleName=sb.ToString().Trim();
				}
				//If it's the LHS
				if(c == CHAR_EQUALS) {
					lhs=sb.ToString().Trim();
				}else {
					sb.addChar(c);
				}
			}
			//If there is no rule name, the LHS is used
			if(ruleName==null) {
				ruleName=lhs;
			}
			string rhs=null, error=null;
			sb=new StringBuf();
			bool isRHS=false, hasError=false, escaped=false;
			while(it.hasNext()) {
				int c=it.next();
				if(escaped) {
					sb.addChar(c);
					escaped=false;
				}else if(c==SAXParser.CHAR_DOUBLE_QUOT) {
					if(isRHS) {
						if(!hasError) {
							rhs=sb.ToString();
						}else {
							error=sb.ToString();
						}
					}else {
						//IF IT IS AN ERROR
						string str=sb.ToString().Trim();
						if(str.IndexOf("error")>-1) {
							hasError=true;
						}
					}
					sb=new StringBuf();
					// Each quote toggles between gap text and quoted text, which is why the buffer
					// is reset on every quote.
					isRHS=!isRHS;					
				}else if(c==escapeChar) {
					escaped=true;
					sb.addChar(c);
				}else {
					sb.addChar(c);
				}
			}
			// Variables are replaced only after both strings are complete; an absent error stays
			// null.
			rhs=replaceVars(rhs);
			error=replaceVars(error);
			if(runRule) {
				RunRule rule=newRun(lhs, rhs, error);
				insertSorted<RunRule>(runRules, rule);
				if(rule.getName()!=null) {
					namedRuns.set(rule.getName(), rule);
				}
			}else {
				Rule rule=newRule(lhs, rhs, error);
				// Rules that report isScanPreRule are not stored in any category.
				if(rule.isScanPreRule()) {
					return;
				}
				// Categories are checked in order, so a name that is itself a category wins over
				// the template and embellishment lists.
				string category=null;
				if(Arrays.indexOfElementArray<string>(categories, ruleName)>-1) {
					category=ruleName;
				}else if(Arrays.indexOfElementArray<string>(templates, ruleName)>-1 || ruleName.Equals("deftmpl")) {
					category=TEMPLATE_CATEGORY;
				}else if(Arrays.indexOfElementArray<string>(embellishments, ruleName)>-1 || ruleName.Equals("defemb")) {
					category=EMBELL_CATEGORY;
				}else if(ruleName.Equals("defmathchar") || ruleName.Equals("deftextchar")) {
					//add rule to a specific category defined by the user
					category="char";
				}else {
					category=DEFAULT_CATEGORY;
				}
				insertSorted<Rule>(rulesByCategory.get(category), rule);
			}
		}
		
		public void addVariable(string name, string value) {
			if(variables==null) {
				variables=new com.belrabex.std.Hash<string>();
			}
			variables.set(name, value);
		}
		
		/**
		* Rule addition algorithm. A new rule is added always after or instead of
		* another rule with an equal or greater length than the new rule. Using
		* this algorithm when parsing an MTEF tree causes that the larger patterns
		* also get larger rules and a simpler subtree identification algorithm
		* (linear instead of polynomial complexity).
		*/
		public void insertSorted<R>(com.belrabex.std.Array<R> array, R rule) where R : Rule {
			int length = rule.getLength();
			if(length==0) {
				return;
			}
			//If the new rule is the first rule, always insert it in the first place
			if(array.Length == 0) {
				array.push(rule);
			} else if(length == 1) {
				string lhs = rule.getLHS()[0];
				string prefix = "def";
				bool is_def = lhs.StartsWith(prefix);
				// Single-element rules whose left side starts with "def" are appended at the very
				// end.
				if(is_def) { //definitions go after the builtin commands
					array.push(rule);
				} else {
					int i;
					// Walks back over the trailing run of single "def" rules and inserts the new
					// rule just before that run. Example: for [A(3), b(1), defc(1)], a new e(1)
					// stops at b and gives [A, b, e, defc]. If every rule is a single def, i ends
					// at -1 and the rule goes first.
					for(i=array.Length-1; i>=0; i--) {
						R test_rule;
						test_rule = array[i];
						if(test_rule.getLength() > 1) {
							break;
						}
						string test_lhs = test_rule.getLHS()[0];
						
						is_def = test_lhs.StartsWith(prefix);
						
						if(!is_def) {
							break;
						}
					}
					array.insert(i+1, rule);
				}
			} else {
				for(int i=0; i<array.Length; i++) {
					R test_rule=array[i];
					if(test_rule.getLength()<length) {
						array.insert(i, rule);
						return;
					}
				}
				array.push(rule);
			}
		}

		/// <summary>
		/// Text outside escapes is copied unchanged. After the escape character, '#' gives sepchar,
		/// '$' gives the escape character and '"' gives a quote. 'n' gives a newline followed by
		/// indentLevel copies of indent, 't' gives a tab, and '+' and '-' only change indentLevel.
		/// '0' reads the next three characters as an octal code. Any other character is dropped
		/// together with the escape. With ignoreEndOfLine set, 'n' and 't' produce nothing.
		/// </summary>
		public string escapeChars(string text) {
			if(escchar==null) {
				throw new Error("Escape character not defined!");
			}
			if(sepchar==null) {
				throw new Error("Separator character not defined!");
			}
			if(text==null || text.Length==0) {
				return text;
			}
			StringBuf result=new StringBuf();
			int escapeChar=Utf8.charCodeAt(escchar, 0);
			com.belrabex.std.Iterator<int> it=Utf8.getIterator(text);
			bool inEscapeSequence=false;
			while(it.hasNext() ) {
				int c=it.next();
				if(inEscapeSequence) {
					if(c == SAXParser.CHAR_HASH) {
						result.add(sepchar);
					}else if(c == CHAR_DOLLAR) {
						result.addChar(escapeChar);
					}else if(c == SAXParser.CHAR_DOUBLE_QUOT) {
						result.addChar(SAXParser.CHAR_DOUBLE_QUOT);
					}else if(c == CHAR_n && !ignoreEndOfLine) {
						result.addChar(SAXParser.CHAR_LINE_FEED);	
						// If indentLevel has gone negative, no indent is written.
						for(int i=0; i<indentLevel; i++) {
							result.add(indent);
						}
					}else if(c == CHAR_t && !ignoreEndOfLine) {
						result.addChar(SAXParser.CHAR_TAB);
					}else if(c == CHAR_PLUS) {
						indentLevel++;
					}else if(c == CHAR_MINUS) {
						indentLevel--;
					}else if(c == CHAR_ZERO) {
						// For example, the escape followed by 0101 reads "101", which parseOctal
						// turns into 65.
						StringBuf sb=new StringBuf();
						for(int i=0; i<3; i++) {
							sb.addChar(it.next());
						}
						result.addChar(parseOctal(sb.ToString()));
					}
					inEscapeSequence=false;
				}else {
					if(c == escapeChar) {
						inEscapeSequence=true;
					}else {
						result.addChar(c);
					}
				}
			}
			return result.ToString();
		}
		
		public string replaceVars(string text) {
			return replaceVars(text, variables);
		}
		
		/// <summary>
		/// Example with delimiters "&lt;" and "&gt;": a&lt;x&gt;b with x set to 1 gives a1b. An
		/// unknown &lt;y&gt; is written back unchanged, and a closing delimiter outside a variable
		/// is copied as is.
		/// </summary>
		public string replaceVars(string text, com.belrabex.std.Hash<string> variables) {
			if(vardelims==null || vardelims.Length<2) {
				throw new Error("No variables delimiters defined!");
			}
			if(text==null || text.Length==0 || variables==null) {
				return text;
			}
			StringBuf result=new StringBuf();
			int beginChar=vardelims[0][0];
			int endChar=vardelims[1][0];
			StringBuf sb=new StringBuf();
			com.belrabex.std.Iterator<int> it=Utf8.getIterator(text);
			bool insideDelim=false;
			while(it.hasNext()) {
				int c = it.next();
				if(c == beginChar) {
					// For <a<b> the first opening is written back with "a", and b is then read as
					// the variable.
					if(insideDelim) {	//A begin delimiter within an open variable probably is the end delimiter of a previous unclosed variable and the begin char corresponds to another variable
						result.addChar(beginChar);
						result.add(sb);
						sb=new StringBuf();
					}else {
						insideDelim=true;
					}
				} else if(c==endChar) {
					if(insideDelim) {
						string key=sb.ToString();
						if(variables.exists(key)) {
							result.add(variables.get(key));
						}else {
							// Unknown variable: it is written as is, with its delimiters
							result.addChar(beginChar);
							result.add(key);
							result.addChar(endChar);
						}
						sb=new StringBuf();
						insideDelim=false;
					}else {
						result.addChar(c);
					}
				} else if(insideDelim) {	//A variable is accumulated inside the string buffer
					sb.addChar(c);
				}else {	//A char is added to the characters anterior to a closed variable
					result.addChar(c);
				}
			}
			string remaining=sb.ToString();
			// A variable still open at the end is written back with its opening delimiter and
			// collected text.
			if(insideDelim) {	//The complete variable string has to be appended to the result
				result.addChar(beginChar);
			}
			if(remaining.Length>0) {
				result.add(remaining);
			}
			return result.ToString();
		}
		
		/// <summary>
		/// Only names starting with "fn" can be text mode; for example "fnText" checks "text"
		/// against textModeTypes.
		/// </summary>
		public bool isTextMode(string typeface) {
			if(typeface.StartsWith("fn")) {
				string aux=typeface.Substring(2);
				aux=aux.ToLower();
				return textModeTypes.contains(aux);
			}
			return false;
		}
		
		/// <summary>
		/// Takes the first font-definition child of a font-style record and the first string value
		/// in it as the font name. The result is true when that name is not one of mathFonts. Any
		/// other record type, or null, gives false, and a missing font definition or name throws.
		/// </summary>
		public bool isTextMode(RecordNode fontStyleDef) {
			if(fontStyleDef!=null && fontStyleDef.getRecordType()==RecordNode.R_FONT_STYLE_DEF) {
				RecordNode fd=null;
				com.belrabex.std.Iterator<RecordNode> it=fontStyleDef.records();
				while(fd==null && it.hasNext()) {
					RecordNode aux=it.next();
					if(aux.getRecordType()==RecordNode.R_FONT_DEF) {
						fd=aux;
					}
				}
				if(fd==null) {
					throw new Error("Font style definition node without the font definition: "+fontStyleDef.ToString());
				}
				com.belrabex.std.Iterator<ValueNode> valuesIt=fd.values();
				string fn=null;
				while(fn==null && valuesIt.hasNext()) {
					ValueNode vn=valuesIt.next();
					object value=vn.getValue();
					if(value is string) {
						fn=(string) value;
					}
				}
				if(fn==null) {
					throw new Error("Font definition without the font name: "+fd.ToString());
				}
				return Arrays.indexOfElementArray<string>(mathFonts, fn)==-1;
			}
			return false;
		}
		
		
		/// <summary>
		/// Accumulates base-8 digits from left to right: "101" gives ((1*8+0)*8+1) = 65.
		/// </summary>
		public static int parseOctal(string number) {
			com.belrabex.std.Iterator<int> iterator=Utf8.getIterator(number);
			int multiplier=0;			
			while(iterator.hasNext()) {
				multiplier *= 8;	//'octal_base'
				multiplier += iterator.next() - CHAR_ZERO;
			}
			return multiplier;
		}
		
		/// <summary>
		/// Returns the first value of a character record when it is a string, and null for any
		/// other record, value or type.
		/// </summary>
		public static string getCharValue(RecordNode node) {
			if(node==null || node.getRecordType()!=RecordNode.R_CHAR) {
				return null;
			}
			ValueNode vn=node.values().hasNext() ? node.values().next() : null;
			object value=vn==null ? null : vn.getValue();
			if(value==null || !(value is string)) {
				return null;
			}
			string ret=(string) value;
			return ret;
		}
		
		/// <summary>
		/// Undefined names, and a translator without variables, give an empty string.
		/// </summary>
		public string getVariable(string key) {
			if(variables!=null && variables.exists(key)) {
				return variables.get(key);
			}
			return "";
		}
	}
}
