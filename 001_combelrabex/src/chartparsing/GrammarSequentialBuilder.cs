/*
 * Reads a line-based grammar text, with one rule per line written as lhs ::= symbols, into
 * ParsedRule records, and then into the inherited categories and rules arrays. parse runs a small
 * state machine over the UTF-8 characters. It splits words with getWord and a one-character
 * pushback flag. A # starts a comment, @import pulls in another file, attributes lines push
 * property hashes, and a bracketed list after a rule's symbols becomes that rule's transformation.
 * An import runs a fresh builder that shares this builder's rule list, category set, import list
 * and attribute stack, so the grammar is built once, from everything, by the builder that started.
 * The idents subclass adds symbol:name labels and replaces transformations with text taken from
 * XML.
 */
namespace com.belrabex.chartparsing {
	public class GrammarSequentialBuilder : GrammarBuilder {
		private string s;
		private com.belrabex.std.Iterator<int> it;
		/// <summary>
		/// Current code point, or -1 once the input is used up.
		/// </summary>
		private int current;
		private static readonly int STATE_PARSING = 0;
		private static readonly int STATE_PARSING_ATTRIBUTES = 1;
		private static readonly int STATE_PARSING_RESULT = 2;
		private static readonly int STATE_PARSING_RHS = 3;
		private static readonly int STATE_PARSING_IMPORT = 4;
		/// <summary>
		/// When set, the next nextChar call returns current again instead of advancing, which gives
		/// one character of pushback.
		/// </summary>
		private bool reuseChar;
		private int state;
		private com.belrabex.std.Array<string> imported;
		/// <summary>
		/// True while the top attribute hash applies only to the next rule; a [ turns it into a
		/// block that lasts until the matching ].
		/// </summary>
		private bool particularAttribute;
		/// <summary>
		/// Index of the top of currentAttributes, kept equal to its Length - 1.
		/// </summary>
		private int attributeLevel;
		private com.belrabex.system.Storage storage;
		public com.belrabex.std.Array<ParsedRule> parsedRules;
		public VectorSet<string> cat;
		/// <summary>
		/// Stack of attribute hashes; each archived rule gets the merge of all levels.
		/// </summary>
		private com.belrabex.std.Array<com.belrabex.std.Hash<object>> currentAttributes;
		/// <summary>
		/// Words of the current rule's transformation, or null when it has none.
		/// </summary>
		private com.belrabex.std.Array<object> currentTransformation;
		/// <summary>
		/// Key that a following = value assigns to.
		/// </summary>
		private string lastAttribute;
		private ParsedRule currentRule;
		public GrammarSequentialBuilder ( ) {
			parsedRules = new com.belrabex.std.Array<ParsedRule>();
			cat = new VectorSet<string>();
			imported = new com.belrabex.std.Array<string>();
			currentAttributes = new com.belrabex.std.Array<com.belrabex.std.Hash<object>>();
			// -1 matches the empty attribute stack.
			attributeLevel = -1;
		}
		/// <summary>
		/// Can be use to reuse an already processed chunk file.
		/// </summary>
		public void importFileFromStorage (com.belrabex.system.Storage storage, com.belrabex.std.Array<ParsedRule> rules, VectorSet<string> cat, com.belrabex.std.Array<string> imported, com.belrabex.std.Array<com.belrabex.std.Hash<object>> attributes ) {
			// Null arguments keep this builder's own collections. Arguments that are passed are
			// shared by reference, so the rules and categories found here land in the caller's
			// collections.
			if (cat != null) {
				this.cat = cat;
			}
			if (rules != null) {
				parsedRules = rules;
			}
			if (imported != null) {
				this.imported = imported;
			}
			if (attributes != null) {
				currentAttributes = attributes;
				attributeLevel = currentAttributes.Length - 1;
			}
			this.storage = storage;
			if (storage != null) {
				s = storage.read();
				// Only parses; turning the parsed rules into a grammar is left to the builder that
				// started the import.
				parse();
			}
		}
		/// <summary>
		/// Parsing, including every import, must finish before the grammar arrays are built.
		/// </summary>
		private void load () {
			parse();
			parsedRules2Grammar();
		}
		public void loadString (string s) {
			this.s = s;
			load();
		}
		public void loadStorage (com.belrabex.system.Storage storage) {
			this.storage = storage;
			s = storage.read();
			load();
		}
		private void parse () {
			// Each parse starts in the plain state with an empty rule, but keeps any attribute
			// stack carried in by an importer.
			state = STATE_PARSING;
			it = com.belrabex.system.Utf8.getIterator(s);
			currentRule = new ParsedRule();
			while (nextChar()) {
				// A # discards the rest of the line. The line break that ends the comment is
				// consumed here, so the rule-ending logic below never sees it.
				if (current == com.belrabex.util.xml.SAXParser.CHAR_HASH) {
					while (nextChar() && !isLineBreak()) {
					}
				} else {
					// An @ is followed by a directive word; only import changes the state, and any
					// other word is read and dropped.
					if (current == com.belrabex.util.xml.SAXParser.CHAR_AT) {
						nextChar();
						string word = getWord();
						if (word.Equals("import")) {
							state = STATE_PARSING_IMPORT;
						}
					} else {
						if (isWhiteSpace()) {
							continue;
						}
						// A line break ends an attributes line without creating a rule, and
						// otherwise ends the current rule; blank lines have no lhs and are
						// skipped.
						if (isLineBreak()) {
							if (state == STATE_PARSING_ATTRIBUTES) {
								state = STATE_PARSING;
							} else {
								if (state == STATE_PARSING_RHS) {
									state = STATE_PARSING;
								}
								if (currentRule.lhs == null) {
									continue;
								}
								archiveCurrentRule();
							}
						} else {
							// A [ opens an attribute block when it follows an attributes line, on
							// the same line or the next one. After right-hand-side symbols it
							// opens a transformation instead.
							if (current == com.belrabex.util.xml.SAXParser.CHAR_OPEN_BRACKET) {
								if (state == STATE_PARSING_ATTRIBUTES || (state == STATE_PARSING && currentAttributes.Length > 0)) {
									state = STATE_PARSING;
									particularAttribute = false;
								} else {
									if (state == STATE_PARSING_RHS) {
										state = STATE_PARSING_RESULT;
										currentTransformation = new com.belrabex.std.Array<object>();
									}
								}
							} else {
								// A ] closes a transformation; otherwise it pops one attribute
								// level, which ends a block.
								if (current == com.belrabex.util.xml.SAXParser.CHAR_CLOSE_BRACKET) {
									if (state == STATE_PARSING_RESULT) {
										state = STATE_PARSING;
									} else {
										state = STATE_PARSING;
										currentAttributes.pop();
										attributeLevel--;
										particularAttribute = false;
									}
								} else {
									// Any other character starts a word, which runs up to the next
									// blank or line break.
									string word = getWord();
									if (state == STATE_PARSING_IMPORT) {
										importFile(word);
										state = STATE_PARSING;
									} else {
										if (state == STATE_PARSING) {
											// attributes pushes a new hash, which applies to the
											// next rule only unless a [ follows.
											if (word.Equals("attributes")) {
												state = STATE_PARSING_ATTRIBUTES;
												attributeLevel++;
												currentAttributes.push(new com.belrabex.std.Hash<object>());
												particularAttribute = true;
											} else {
												parseLhs(word);
											}
										} else {
											if (state == STATE_PARSING_ATTRIBUTES) {
												// The = must stand as its own word. The word after
												// it replaces the true value of the last attribute
												// named, so attributes optional level = 2 gives
												// optional=true and level=2.
												if (word.Equals("=")) {
													skipBlanks();
													string value = getWord();
													currentAttributes[attributeLevel].set(lastAttribute, value);
												} else {
													currentAttributes[attributeLevel].set(word, "true");
													lastAttribute = word;
												}
											} else {
												if (state == STATE_PARSING_RHS) {
													// Right-hand-side symbols are kept as written and
													// are not added to cat, so only left-hand sides
													// become categories.
													currentRule.rhs.push(word);
												} else {
													if (state == STATE_PARSING_RESULT) {
														currentTransformation.push(word);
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
			}
			// Archives a last rule when the input does not end in a line break.
			if (currentRule.lhs != null) archiveCurrentRule();
		}
		private void parseLhs (string word) {
			// Every word before ::= is added to cat and becomes the lhs, so the last one wins.
			if (word.Equals("::=")) {
				state = STATE_PARSING_RHS;
			} else {
				cat.push(word);
				currentRule.lhs = word;
			}
		}
		/// <summary>
		/// Categories are built before rules, and the idents subclass relies on this order.
		/// </summary>
		private void parsedRules2Grammar () {
			setCategoriesArray();
			packCategories();
			setRulesArray();
			packRules();
		}
		/// <summary>
		/// Creates one Category per distinct left-hand side, in order of first appearance.
		/// </summary>
		virtual public void setCategoriesArray () {
			com.belrabex.std.Array<string> v = cat.getVector();
			categories = new Category[v.Length];
			for (int i = 0; i < v.Length; i++) {
				categories[i] = new Category(v[i]);
			}
		}
		virtual public void setRulesArray () {
			rules = new Rule[parsedRules.Length];
			for (int i = 0; i < parsedRules.Length; i++) {
				Rule rule = newRule6(parsedRules[i].lhs, toJavaArray(parsedRules[i].rhs));
				rule.properties = parsedRules[i].properties;
				// The optional flag is true whenever the key exists, whatever its value.
				if (rule.properties != null) rule.isOptional = rule.properties.exists("optional");
				rules[i] = rule;
			}
		}
		/// <summary>
		/// Starts from the character already in current, then reads until a blank, a line break or
		/// the end of input. The stopping character is pushed back so parse handles it next.
		/// </summary>
		private string getWord () {
			com.belrabex.std.StringBuf buf = new com.belrabex.std.StringBuf();
			if (current != -1) {
				buf.addChar(current);
			}
			while (nextChar() && !isLineBreak() && !isWhiteSpace()) {
				buf.addChar(current);
			}
			reuseChar = current != -1;
			return buf.ToString();
		}
		/// <summary>
		/// A CR LF pair counts as one break, and a lone CR pushes back the character after it, so
		/// this check can advance the input.
		/// </summary>
		private bool isLineBreak () {
			if (current == com.belrabex.util.xml.SAXParser.CHAR_LINE_FEED) return true;
			if (current == com.belrabex.util.xml.SAXParser.CHAR_CARRIAGE_RETURN) {
				if (nextChar() && current != com.belrabex.util.xml.SAXParser.CHAR_LINE_FEED) {
					reuseChar = true;
				}
				return true;
			}
			return false;
		}
		private bool isWhiteSpace () {
			return current == com.belrabex.util.xml.SAXParser.CHAR_SPACE || current == com.belrabex.util.xml.SAXParser.CHAR_TAB;
		}
		/// <summary>
		/// Each file name is imported at most once per shared imported list, which stops repeated
		/// and circular imports. The path is resolved against the parent of the current storage.
		/// </summary>
		private void importFile (string file) {
			if (contains(imported,file) == false) {
				imported.push(file);
				com.belrabex.system.Storage newStorage = com.belrabex.system.Storage.newStorageWithParent(storage.getParent(),file);
				new GrammarSequentialBuilder().importFileFromStorage(newStorage,parsedRules,cat,imported,currentAttributes);
			}
		}
		private bool contains (com.belrabex.std.Array<string> array, string s) {
			for (int i = 0; i < array.Length; i++) {
				string v = array[i];
				if (s.Equals(v)) {
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// At the end of input, current becomes -1 and the method returns false.
		/// </summary>
		private bool nextChar () {
			if (reuseChar) {
				reuseChar = false;
				return true;
			} else {
				if (it.hasNext()) {
					current = it.next();
					return true;
				} else {
					current = -1;
					return false;
				}
			}
		}
		private string[] toJavaArray (com.belrabex.std.Array<string> v) {
			string[] array = new string[v.Length];
			for (int i = 0; i < v.Length; i++) {
				array[i] = v[i];
			}
			return array;
		}
		private object[] toJavaObjectArray (com.belrabex.std.Array<object> v) {
			object[] array = new object[v.Length];
			for (int i = 0; i < v.Length; i++) {
				array[i] = v[i];
			}
			return array;
		}
		/// <summary>
		/// Leaves current on the first non-blank character, with no pushback, so the getWord that
		/// follows starts from it.
		/// </summary>
		private void skipBlanks () {
			while (nextChar() && isWhiteSpace());
		}
		/// <summary>
		/// Later hashes overwrite earlier keys, so inner attribute levels win over outer ones.
		/// </summary>
		private com.belrabex.std.Hash<object> addAllHashes (com.belrabex.std.Array<com.belrabex.std.Hash<object>> ha) {
			com.belrabex.std.Hash<object> h = new com.belrabex.std.Hash<object>();
			for (int i = 0; i < ha.Length; i++) {
				com.belrabex.std.Hash<object> t = ha[i];
				for (com.belrabex.std.Iterator<string> keys = t.keys(); keys.hasNext(); ) {
					string key = keys.next();
					h.set(key, t.get(key));
				}
			}
			return h;
		}
		private void archiveCurrentRule () {
			// A rule read with no attributes on the stack keeps its properties unset.
			if (currentAttributes != null && currentAttributes.Length > 0) {
				currentRule.properties = addAllHashes(currentAttributes);
				// A one-rule attributes hash is dropped once its rule is archived.
				if (particularAttribute) {
					currentAttributes.pop();
					particularAttribute = false;
					attributeLevel--;
				}
			}
			if (currentTransformation != null) {
				// The transformation words are stored as a plain object array under the key
				// transformation.
				currentRule.properties.set("transformation",toJavaObjectArray(currentTransformation));
				currentTransformation = null;
			}
			parsedRules.push(currentRule);
			currentRule = new ParsedRule();
		}
	}
	/// <summary>
	/// Lets symbols carry labels written as symbol:name. The labels are stripped from the grammar
	/// symbols and kept as lhsname and rhsnames for named parameters in transformations.
	/// </summary>
	public class GrammarSequentialIdentsBuilder : GrammarSequentialBuilder, GrammarIdentsBuilder {
		/// <summary>
		/// Maps text ids read from XML to reformatted transformation text.
		/// </summary>
		private com.belrabex.std.Hash<string> translation;
		public GrammarSequentialIdentsBuilder ( ) : base() {
			translation = new com.belrabex.std.Hash<string>();
		}
		/// <summary>
		/// cat is replaced with the stripped names, so a and a:x merge into one category.
		/// </summary>
		override public void setCategoriesArray () {
			VectorSet<string> v = new VectorSet<string>();
			com.belrabex.std.Iterator<string> ite = cat.iterator();
			while (ite.hasNext()) {
				string rawName = ite.next();
				string[] names = splitName(rawName);
				string name = names[0];
				v.push(name);
			}
			cat = v;
			base.setCategoriesArray();
		}
		override public void setRulesArray () {
			rules = new Rule[parsedRules.Length];
			for (int i = 0; i < parsedRules.Length; i++) {
				ParsedRule pr = parsedRules[i];
				string[] lhsNames = splitName(pr.lhs);
				string lhs = lhsNames[0];
				string lname = null;
				if (lhsNames.Length > 1) lname = lhsNames[1];
				string[] ss = new string[pr.rhs.Length];
				string[] names = new string[pr.rhs.Length];
				for (int j = 0; j < pr.rhs.Length; j++) {
					string[] rhsNames = splitName(pr.rhs[j]);
					ss[j] = rhsNames[0];
					names[j] = rhsNames.Length > 1 ? rhsNames[1] : null;
				}
				// An unlabeled rule with a single symbol that is not a category takes that symbol
				// as its lhsname; for example, op ::= plus gives lhsname plus. This works because
				// setCategoriesArray has already stripped the labels from cat.
				if (lname == null && ss.Length == 1 && cat.contains(ss[0]) == false) {
					lname = ss[0];
				}
				Rule rule = newRule6(lhs, ss);
				rule.lhsname = lname;
				rule.rhsnames = names;
				rule.properties = pr.properties;
				if (rule.properties != null) rule.isOptional = rule.properties.exists("optional");
				rules[i] = rule;
			}
		}
		public void addTranslation (com.belrabex.std.Xml n) {
			// Recurses through documents and through elements other than text. Each text element
			// maps its id attribute to its first child's value, or to empty text when it has no
			// child.
			if (n.nodeType == com.belrabex.std.Xml.Document || (n.nodeType == com.belrabex.std.Xml.Element && !n.nodeName.Equals("text"))) {
				for (com.belrabex.std.Iterator<com.belrabex.std.Xml> tokens = n.iterator();tokens.hasNext(); ) {
					addTranslation(tokens.next());
				}
			} else {
				if (n.nodeType == com.belrabex.std.Xml.Element && n.nodeName.Equals("text")) {
					string id = n.get("id");
					com.belrabex.std.Xml xroundtrip = n.firstChild();
					string text = xroundtrip != null ? com.belrabex.util.xml.WXmlUtils.getNodeValue(xroundtrip) : "";
					text = reformatText(text);
					translation.set(id,text);
				}
			}
		}
		/// <summary>
		/// Rewrites ${word} placeholders with the replacement pattern $$$1. It also puts a
		/// backslash before (, ) and , when they follow a space, so f (x becomes f \(x.
		/// </summary>
		private string reformatText (string text) {
			com.belrabex.std.EReg regex = new com.belrabex.std.EReg("\\$\\{(\\w+)\\}", "g");
			text = regex.replace(text, "$$$1");
			text = text.Replace(" (", " \\(");
			text = text.Replace(" )", " \\)");
			text = text.Replace(" ,", " \\,");
			return text;
		}
		/// <summary>
		/// Splits at the first colon that is not escaped and not at position 0, then unescapes \:
		/// in every part. For example, expr:left gives expr and left, x:y:z gives x and y:z, and
		/// a\:b gives the single part a:b.
		/// </summary>
		private string[] splitName (string str) {
			string[] parts;
			int i = -1;
			bool found = false;
			do {
				i = str.IndexOf(":", i + 1);
				found = (i > 0 && str[i - 1] == '\\');
			}while (found);
			if (i > 0) {
				parts = new string[2];
				parts[0] = str.Substring(0, i);
				parts[1] = str.Substring(i + 1);
			} else {
				parts = new string[]{str};
			}
			for (int j = 0; j < parts.Length; j++) {
				parts[j] = com.belrabex.std.StringTools.replace(parts[j], "\\:", ":");
			}
			return parts;
		}
		/// <summary>
		/// Must run after the rules array exists and translations are added. Only rules with a
		/// lhsname, a matching translation and an existing transformation get that transformation
		/// replaced by the tokens parsed from the text.
		/// </summary>
		public void translate () {
			for (int i = 0; i < rules.Length; i++) {
				Rule r = rules[i];
				if (r.lhsname != null && translation.exists(r.lhsname) && r.getProperty("transformation") != null) {
					string str = translation.get(r.lhsname);
					com.belrabex.tokens.Tokens tl = com.belrabex.tokens.GrammarTokens.newGrammarTokens(str);
					com.belrabex.std.Array<object> v = tl.getVector();
					object[] o = new object[v.Length];
					v.copyInto(o);
					r.setProperty("transformation",o);
				}
			}
		}
		public string getTranslation (string id) {
			return translation.get(id);
		}
	}
}
