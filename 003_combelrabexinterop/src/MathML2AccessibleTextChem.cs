/*
 * Turns chemistry MathML into spoken-style accessible text, and accessible text back into MathML,
 * by parsing with a chart-parser grammar chosen per language. Both directions follow the same
 * steps: load the grammar, tokenize the input, reduce the grammar against those tokens, parse
 * top-down from "math", stop on an unfinished parse, then transform the chart tree into output
 * tokens and serialize them. Before parsing, MathML gets chemistry preprocessing: identifier runs
 * such as "NaCl" are split into one identifier per element symbol, element symbols are set upright
 * and other single-letter identifiers italic. A lazily built static table of element symbols is
 * shared by every instance.
 */
namespace com.belrabex.interop {
	public class MathML2AccessibleTextChem : com.belrabex.interop.MathML2AccessibleText {
		/// <summary>
		/// Added to the base class's grammar list by getGrammarFiles and returned by
		/// getGrammarFile.
		/// </summary>
		static string MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE_CHEM = "mathml_to_accessibletext_chem.txt";
		public MathML2AccessibleTextChem() : base() {}
		/// <summary>
		/// Null until the first getChemElements call, then holds the same 118-symbol table for all
		/// instances.
		/// </summary>
		static string[] chemElements;
		/// <summary>
		/// Builds the table on first use and reuses it afterwards; index i holds the symbol for
		/// atomic number i+1, so b[5] is "C". Order matters to splitElementsImpl, whose scan keeps
		/// the last one-letter match and stops at the first two-letter match.
		/// </summary>
		private string[] getChemElements() {
            if(MathML2AccessibleTextChem.chemElements == null) {
				string[] b = new string[118];
				b[0] = "H";
				b[1] = "He";
				b[2] = "Li";
				b[3] = "Be";
				b[4] = "B";
				b[5] = "C";
				b[6] = "N";
				b[7] = "O";
				b[8] = "F";
				b[9] = "Ne";
				b[10] = "Na";
				b[11] = "Mg";
				b[12] = "Al";
				b[13] = "Si";
				b[14] = "P";
				b[15] = "S";
				b[16] = "Cl";
				b[17] = "Ar";
				b[18] = "K";
				b[19] = "Ca";
				b[20] = "Sc";
				b[21] = "Ti";
				b[22] = "V";
				b[23] = "Cr";
				b[24] = "Mn";
				b[25] = "Fe";
				b[26] = "Co";
				b[27] = "Ni";
				b[28] = "Cu";
				b[29] = "Zn";
				b[30] = "Ga";
				b[31] = "Ge";
				b[32] = "As";
				b[33] = "Se";
				b[34] = "Br";
				b[35] = "Kr";
				b[36] = "Rb";
				b[37] = "Sr";
				b[38] = "Y";
				b[39] = "Zr";
				b[40] = "Nb";
				b[41] = "Mo";
				b[42] = "Tc";
				b[43] = "Ru";
				b[44] = "Rh";
				b[45] = "Pd";
				b[46] = "Ag";
				b[47] = "Cd";
				b[48] = "In";
				b[49] = "Sn";
				b[50] = "Sb";
				b[51] = "Te";
				b[52] = "I";
				b[53] = "Xe";
				b[54] = "Cs";
				b[55] = "Ba";
				b[56] = "La";
				b[57] = "Ce";
				b[58] = "Pr";
				b[59] = "Nd";
				b[60] = "Pm";
				b[61] = "Sm";
				b[62] = "Eu";
				b[63] = "Gd";
				b[64] = "Tb";
				b[65] = "Dy";
				b[66] = "Ho";
				b[67] = "Er";
				b[68] = "Tm";
				b[69] = "Yb";
				b[70] = "Lu";
				b[71] = "Hf";
				b[72] = "Ta";
				b[73] = "W";
				b[74] = "Re";
				b[75] = "Os";
				b[76] = "Ir";
				b[77] = "Pt";
				b[78] = "Au";
				b[79] = "Hg";
				b[80] = "Tl";
				b[81] = "Pb";
				b[82] = "Bi";
				b[83] = "Po";
				b[84] = "At";
				b[85] = "Rn";
				b[86] = "Fr";
				b[87] = "Ra";
				b[88] = "Ac";
				b[89] = "Th";
				b[90] = "Pa";
				b[91] = "U";
				b[92] = "Np";
				b[93] = "Pu";
				b[94] = "Am";
				b[95] = "Cm";
				b[96] = "Bk";
				b[97] = "Cf";
				b[98] = "Es";
				b[99] = "Fm";
				b[100] = "Md";
				b[101] = "No";
				b[102] = "Lr";
				b[103] = "Rf";
				b[104] = "Db";
				b[105] = "Sg";
				b[106] = "Bh";
				b[107] = "Hs";
				b[108] = "Mt";
				b[109] = "Ds";
				b[110] = "Rg";
				b[111] = "Cn";
				b[112] = "Nh";
				b[113] = "Fl";
				b[114] = "Mc";
				b[115] = "Lv";
				b[116] = "Ts";
				b[117] = "Og";
				MathML2AccessibleTextChem.chemElements = b;
			}
            return MathML2AccessibleTextChem.chemElements;
		}
		public override string mathML2AccessibleText(string chemMath, string lang) {
			// The normalized language picks the grammar in loadM2A.
			lang = this.normalizeLang(lang);
			string result = null;
			chemMath = this.preprocessMathML(chemMath);
			com.belrabex.chartparsing.Grammar grammar;
			try {
				grammar = this.loadM2A(lang);
			}
			catch(System.Exception e) {
				throw new System.Exception("Error: Grammar could not be loaded.", e);
			}
			com.belrabex.tokens.Tokens tokens;
			try {
				// Input is trimmed before SAX tokenizing; a parse failure is rethrown with a fixed
				// message, keeping the cause.
				tokens = new com.belrabex.interop.RichTextSaxTokens(com.belrabex.tokens.SAXTokenizer.newSAXTokenizer(chemMath.Trim(), "MathML input"));
			}
			catch(System.Exception e1) {
				throw new System.Exception("Error: Input XML could not be parsed.", e1);
			}
			//MathML to AccessibleText parsing step
			com.belrabex.chartparsing.ParserResult parserResult;
			try {
				// The same chooser instance is used both to reduce the grammar and by the parser,
				// so both classify tokens the same way.
				com.belrabex.chartparsing.CategoryChooser chooser = new com.belrabex.chartparsing.LatexCategoryChooser();
				com.belrabex.chartparsing.Grammar reducedGrammar1 = (new com.belrabex.chartparsing.GrammarReducedBuilder()).reduce(grammar, tokens, chooser);
				com.belrabex.chartparsing.TopDownParser parser = com.belrabex.chartparsing.TopDownParser.newTopDownParser(reducedGrammar1, "math");
				// A memory limit of zero or less sets no edge limit; otherwise the limit is
				// converted to an edge count.
				bool b = this.getInputMemoryLimit() > 0;
				if(b) {
					parser.setEdgeLimit(this.memoryToEdges(this.getInputMemoryLimit()));
				}
				parser.setAmbiguitiesHandler(new com.belrabex.chartparsing.PriorityAmbiguitiesHandler());
				// Rules tagged "mathmldeprecated" are handed to an optional-rule filter; the
				// reverse direction uses "accessibletextdeprecated".
				parser.setRuleFilterHandler(new com.belrabex.chartparsing.OptionalRuleFilterHandler(new string[]{"mathmldeprecated"}));
				parser.setCategoryChooser(chooser);
				parser.parse(tokens);
				parserResult = parser.getResultTree();
				// Hook receiving the reduced grammar and the result; it runs before the finished
				// check, so it also sees failed parses.
				this.onParse(reducedGrammar1, parserResult);
			}
			catch(System.Exception e2) {
				throw new System.Exception("Error: " + e2.Message, e2);
			}
			//Parsing errors exit
			bool b1 = !parserResult.parserFinished();
			// An unfinished parse always throws: memory exhaustion gets a fixed message, any other
			// failure the exception's short message.
			if(b1) {
				com.belrabex.chartparsing.ChartParsingException parserEx = parserResult.getException();
				bool b2 = parserEx is com.belrabex.chartparsing.ChartParsingMemoryException;
				if(b2) {
					result = "Error: Exhausted memory limit when generating accessible text from MathML.";
				}
				else {
					result = "Error: " + parserEx.getShortMessage();
				}
				throw new System.Exception(result, parserEx);
			}
			//Transformation of chart tree into AccessibleText tokens
			try {
				com.belrabex.chartparsing.Transformer transformer = parserResult.getTransformer();
				// The handler gets the full grammar, not the reduced one, plus the input token
				// vector. The cast requires loadM2A to return a GrammarIdentsBuilder; otherwise
				// the cast failure is rethrown below as an "Error: " exception.
				transformer.addEventHandler(new com.belrabex.interop.MathMLToAccessibleTextTransformHandler((com.belrabex.chartparsing.GrammarIdentsBuilder)grammar, tokens.getVector()));
				transformer.transform();
				com.belrabex.std.Array<object> resultTokens = transformer.getVector();
				result = this.textTokensToString(resultTokens);
			}
			catch(System.Exception e3) {
				throw new System.Exception("Error: " + e3.Message, e3);
			}
			return result;
		}
		public override string accessibleText2mathML(string accessibleText, string lang) {
			lang = this.normalizeLang(lang);
			//Returns an empty math XML
			bool b = !accessibleText.Equals("");
			if(!b) {
				return "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"></math>";
			}
			//Load the grammar
			com.belrabex.chartparsing.Grammar grammar;
			try {
				grammar = this.loadA2M(lang);
			}
			catch(com.belrabex.chartparsing.ChartParsingException e) {
				throw new System.Exception(this.mathMLError("Grammar could not be loaded."), e);
			}
			//Reduce the grammar and parse
			com.belrabex.chartparsing.ParserResult parserResult;
			try {
				// Tokenizing and the category chooser both depend on the language, through the
				// reservedWords and categoryChoosers maps.
				com.belrabex.tokens.Tokens tokens1 = com.belrabex.interop.AccessibleTextTokens.newAccessibleText(accessibleText, this.reservedWords.get(lang));
				com.belrabex.chartparsing.CategoryChooser chooser = this.categoryChoosers.get(lang);
				com.belrabex.chartparsing.Grammar reducedGrammar = (new com.belrabex.chartparsing.GrammarReducedBuilder()).reduce(grammar, tokens1, chooser);
				com.belrabex.chartparsing.TopDownParser parser = com.belrabex.chartparsing.TopDownParser.newTopDownParser(reducedGrammar, "math");
				b = this.getInputMemoryLimit() > 0;
				if(b) {
					parser.setEdgeLimit(this.memoryToEdges(this.getInputMemoryLimit()));
				}
				parser.setAmbiguitiesHandler(new com.belrabex.chartparsing.PriorityAmbiguitiesHandler());
				parser.setCategoryChooser(chooser);
				parser.setRuleFilterHandler(new com.belrabex.chartparsing.OptionalRuleFilterHandler(new string[]{"accessibletextdeprecated"}));
				parser.parse(tokens1);
				parserResult = parser.getResultTree();
			}
			catch(System.Exception e1) {
				throw new System.Exception(this.mathMLError(e1.Message), e1);
			}
			string result = null;
			//Parsing errors exit
			b = !parserResult.parserFinished();
			if(b) {
				com.belrabex.chartparsing.ChartParsingException parserEx = parserResult.getException();
				b = parserEx is com.belrabex.chartparsing.ChartParsingMemoryException;
				string errorMsg;
				if(b) {
					errorMsg = "Exhausted memory limit when recreating MathML from accessible text.";
				}
				else {
					errorMsg = parserEx.getShortMessage();
				}
				// Failure messages in this direction are formatted by mathMLError rather than
				// prefixed with "Error: ".
				throw new System.Exception(this.mathMLError(errorMsg), parserEx);
			}
			//Transformation of chart tree into MathML tokens
			try {
				com.belrabex.chartparsing.Transformer transformer = parserResult.getTransformer();
				// Unlike the other direction, no event handler is attached before transforming.
				transformer.transform();
				result = this.mathMLTokensToString(transformer.getVector());
			}
			catch(System.Exception e2) {
				throw new System.Exception(this.mathMLError(e2.Message), e2);
			}
			return result;
		}
		public override string getGrammarFile() {
			return MathML2AccessibleTextChem.MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE_CHEM;
		}
		/// <summary>
		/// Hides the base static method and returns a comma-separated list: the base files followed
		/// by the chemistry grammar.
		/// </summary>
		public static new string getGrammarFiles() {
			return com.belrabex.interop.MathML2AccessibleText.getGrammarFiles() + "," + MathML2AccessibleTextChem.MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE_CHEM;
		}
		/// <summary>
		/// Order matters: splitting comes before the style passes, and enforceStraight runs before
		/// enforceItalic, so a one-letter symbol such as "C" is set "normal" and then skipped by
		/// enforceItalic. "x" ends up italic. Each pass looks only at the given node and its direct
		/// children.
		/// </summary>
		public override void preprocessMathMLImpl(com.belrabex.std.Xml mathml) {
			base.preprocessMathMLImpl(mathml);
			this.splitElements(mathml);
			this.enforceStraight(mathml);
			this.enforceItalic(mathml);
		}
		/// <summary>
		/// Only direct children are visited. Inside msub/msup/msubsup, a script child whose base
		/// splits is replaced by an mrow, so the parent keeps its child count. Elsewhere, pieces
		/// are inserted beside the script or identifier.
		/// </summary>
		private void splitElements(com.belrabex.std.Xml math) {
			bool b = (math.nodeType == com.belrabex.std.Xml.Element);
			if(b) {
				bool b1 = ((math.nodeName.Equals("msub")) || (math.nodeName.Equals("msup"))) || (math.nodeName.Equals("msubsup"));
				if(b1) {
					int i = 0;
					{
						com.belrabex.std.Iterator<com.belrabex.std.Xml> it = math.iterator();
						while(it.hasNext()) {
							com.belrabex.std.Xml child = it.next();
							bool b2 = child.nodeType == com.belrabex.std.Xml.Element && (((child.nodeName.Equals("msub")) || (child.nodeName.Equals("msup"))) || (child.nodeName.Equals("msubsup")));
							if(b2) {
								com.belrabex.std.Xml n = child.firstElement();
								com.belrabex.std.Array<com.belrabex.std.Xml> splits = this.splitElementsImpl(n);
								bool b3 = splits.Length > 1;
								if(b3) {
									// The old base is removed before copying, so post holds only
									// the scripts; the last piece becomes its new base below.
									child.removeChild(n);
									com.belrabex.std.Xml post = com.belrabex.util.xml.WXmlUtils.copyXml(child);
									math.removeChild(child);
									com.belrabex.std.Xml mrow2 = math.createElement("mrow");
									// The mrow takes the script child's position i, with the
									// leading pieces followed by the rebuilt script.
									math.insertChild(mrow2, i);
									int j;
									for(j = 0; j < splits.Length - 1; ) {
										mrow2.addChild(splits[j]);
										++j;
									}
									post.insertChild(splits[j], 0);
									mrow2.addChild(post);
								}
							}
							i++;
						}
					}
				}
				else {
					int i = 0;
					{
						com.belrabex.std.Iterator<com.belrabex.std.Xml> it = math.iterator();
						while(it.hasNext()) {
							com.belrabex.std.Xml child = it.next();
							bool b4 = child.nodeType == com.belrabex.std.Xml.Element && (((child.nodeName.Equals("msub")) || (child.nodeName.Equals("msup"))) || (child.nodeName.Equals("msubsup")));
							if(b4) {
								com.belrabex.std.Xml n = child.firstElement();
								com.belrabex.std.Array<com.belrabex.std.Xml> splits = this.splitElementsImpl(n);
								bool b5 = splits.Length > 1;
								if(b5) {
									child.removeChild(n);
									int j;
									for(j = 0; j < splits.Length - 1; j++) {
										// Leading pieces go in before the script and i advances
										// past each one. For example, msub(mi "NaCl", mn 2)
										// becomes mi "Na" followed by msub(mi "Cl", mn 2), so the
										// subscript applies only to the last element.
										math.insertChild(splits[j], i++);
									}
									// The last piece becomes the script's new base in place of the
									// removed one.
									child.insertChild(splits[j], 0);
								}
							}
							else {
								com.belrabex.std.Array<com.belrabex.std.Xml> splits = this.splitElementsImpl(child);
								bool b6 = splits.Length > 1;
								if(b6) {
									math.removeChild(child);
									int j;
									for(j = 0; j < splits.Length; j++) {
										math.insertChild(splits[j], i++);
									}
									// Moves i back onto the last inserted piece, so the i++ below
									// lands on the next sibling. "NaCl" at index 0 is inserted at
									// 0 and 1, leaving i=2, then 1, then 2.
									i--;
								}
							}
							i++;
						}
					}
					//Check if mfenced has something inside it when its splitted out
					this.fixMfenced(math);
				}
			}
		}
		/// <summary>
		/// Returns the element-symbol pieces of an mi's text, or an empty array when the node is
		/// not an mi, the text is empty, or any remainder matches no symbol. A single symbol gives
		/// one piece, which callers treat as nothing to split.
		/// </summary>
		private com.belrabex.std.Array<com.belrabex.std.Xml> splitElementsImpl(com.belrabex.std.Xml mi) {
			com.belrabex.std.Array<com.belrabex.std.Xml> result = new com.belrabex.std.Array<com.belrabex.std.Xml>();
			bool b = (mi.nodeType == com.belrabex.std.Xml.Element) && mi.nodeName.Equals("mi");
			if(b) {
				//Separate tokens to split
				string text = com.belrabex.util.xml.WXmlUtils.getNodeValue(mi.firstChild());
				string[] chemicalElements = this.getChemElements();
				//Break up the string into all valid matching elements
				com.belrabex.std.Array<string> elements = new com.belrabex.std.Array<string>();
				bool found = true;
				while(text.Length > 0 && found) {
					string matchingElement = null;
					int i = 0;
					// Scans the whole table but stops once a two-letter match is found, so "Co"
					// beats "C". "NaCl" gives "Na", then "Cl"; "CO" gives "C", then "O", since
					// matching is case-sensitive.
					for(i = 0; i < chemicalElements.Length && (matchingElement == null || matchingElement.Length < 2); i++) {
						string element = chemicalElements[i];
						bool b1 = text.StartsWith(element);
						if(b1) {
							matchingElement = element;
						}
					}
					bool b2 = matchingElement == null;
					if(b2) {
						// One unmatched remainder discards every match so far: "NaX" yields no
						// pieces.
						found = false;
					}
					else {
						elements.push(matchingElement);
						text = text.Substring(matchingElement.Length);
					}
				}
				bool b3 = found;
				if(b3) {
					int i = 0;
					while(i < elements.Length) {
						com.belrabex.std.Xml node = mi.createElement("mi");
						node.addChild(mi.createPCData(elements[i]));
						// Each new piece is a known symbol, so it is set upright at once.
						this.enforceStraight(node);
						result.push(node);
						i++;
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Sets mathvariant "normal" only when the whole text exactly equals a symbol: "Fe"
		/// changes, while "fe" or "Fex" do not.
		/// </summary>
		private void enforceStraight(com.belrabex.std.Xml mi) {
			bool b = (mi.nodeType == com.belrabex.std.Xml.Element) && mi.nodeName.Equals("mi");
			if(b) {
				string text = com.belrabex.util.xml.WXmlUtils.getNodeValue(mi.firstChild());
				string mathvariant = com.belrabex.util.xml.WXmlUtils.getAttribute(mi, "mathvariant");
				bool b1 = "normal".Equals(mathvariant);
				if(!b1) {
					string[] chemicalElements = this.getChemElements();
					bool b2 = com.belrabex.util.type.Arrays.containsArray<string>(chemicalElements, text);
					if(b2) {
						mi.set("mathvariant", "normal");
					}
				}
			}
		}
		/// <summary>
		/// Acts only when the node is an mfenced. It wraps the element children in one new mrow
		/// appended to the mfenced, unless there is exactly one child and it is already an mrow.
		/// Several arguments collapse into one, so mfenced no longer places separators between
		/// them.
		/// </summary>
		private void fixMfenced(com.belrabex.std.Xml mfenced) {
			bool b = (mfenced.nodeType == com.belrabex.std.Xml.Element) && mfenced.nodeName.Equals("mfenced");
			if(b) {
				com.belrabex.std.Array<com.belrabex.std.Xml> children = com.belrabex.util.xml.WXmlUtils.getElements(mfenced);
				bool b1 = (children.Length) > 1 || (((children.Length) == 1 && (!children[0].nodeName.Equals("mrow"))));
				if(b1) {
					com.belrabex.std.Xml mrow = mfenced.createElement("mrow");
					int i;
					for(i = 0; i < children.Length; ) {
						// Children are copied into the mrow and the originals removed, emptying
						// the mfenced before the mrow is added.
						com.belrabex.std.Xml e = com.belrabex.util.xml.WXmlUtils.copyXml(children[i]);
						mfenced.removeChild(children[i]);
						mrow.addChild(e);
						++i;
					}
					mfenced.addChild(mrow);
				}
			}
		}
		private void enforceItalic(com.belrabex.std.Xml mi) {
			// Skips non-mi nodes and mi nodes already marked "normal"; any other mathvariant, bold
			// included, is overwritten.
			bool b = !((mi.nodeType == com.belrabex.std.Xml.Element) && mi.nodeName.Equals("mi")) || "normal".Equals(com.belrabex.util.xml.WXmlUtils.getAttribute(mi, "mathvariant"));
			if(!b) {
				string text = com.belrabex.util.xml.WXmlUtils.getNodeValue(mi.firstChild());
				// Only one-character text becomes italic; longer identifiers are left as they are.
				bool b1 = text.Length == 1;
				if(b1) {
					mi.set("mathvariant", "italic");
				}
			}
		}
	}
}
