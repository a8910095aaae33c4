/*
 * Converts mathematical formulas between MathML and LaTeX in both directions using a chart-parsing
 * grammar read from a storage. The LaTeX-to-MathML grammar is loaded first, and the
 * MathML-to-LaTeX grammar is built by inverting it. Both are cached in instance fields, built
 * lazily under a lock, and dropped when the grammar storage changes. MathML input is normalized,
 * tokenized, parsed under an edge limit, and transformed into LaTeX tokens that are joined into a
 * string. LaTeX input is parsed and transformed into MathML, then postprocessed to undo that
 * normalization.
 */
using System;
using com.belrabex.std;
using com.belrabex.chartparsing;
using com.belrabex.tokens;
using com.belrabex.util.xml;
using com.belrabex.util.type;
using com.belrabex.system;

namespace com.belrabex.interop {
#pragma warning disable 109
	public class MathML2Latex {
		/// <summary>
		/// Matches an empty math element, optionally with the MathML default namespace, either
		/// self-closed or closed right after its opening tag. It is tested against the
		/// re-serialized preprocessing output, not the raw input.
		/// </summary>
		private static EReg emptyMmlRe=new EReg("<math(\\s+xmlns\\s*=\\s*\"http://www.w3.org/1998/Math/MathML\")?\\s*((/>)|(></math>))","");
		
		/// <summary>
		/// Built from l2m by loadM2L on first use; setGrammarStorage sets it back to null.
		/// </summary>
		public Grammar m2l;
		
		/// <summary>
		/// Built from the grammar storage by loadL2M; setGrammarStorage sets it back to null.
		/// </summary>
		public Grammar l2m;
		
		/// <summary>
		/// Whitelist used by stripAttributes; any other attribute is dropped during preprocessing.
		/// Only membership is tested, so repeated entries change nothing.
		/// </summary>
		private Array<string> knownAttributes;
		
		/// <summary>
		/// Converted by memoryToEdges, so the default allows 600000 parser edges.
		/// </summary>
		public static int DEFAULT_INPUT_MEMORY_LIMIT = 60;
			
		private int inputLengthLimit;
		
		/// <summary>
		/// A value of zero or less disables the edge limit in both conversions.
		/// </summary>
		private int inputMemoryLimit;
		
		/// <summary>
		/// Filled lazily on the first isInferredMrow call and shared by all instances.
		/// </summary>
		private static string[] inferredMrows;
		
		private static string DEFAULT_LATEX_TO_MATHML_GRAMMAR_FILE = "latex_to_mathml.txt";
		
		/// <summary>
		/// Guards the lazy grammar builds; a C# lock is reentrant, so loadM2L can call loadL2M
		/// while holding it.
		/// </summary>
		private object thisLock_=new object();
		public Storage grammarStorage;
		
		public Storage defaultGrammarStorage;
		
		/// <summary>
		/// Prefixes declared with xmlns: on the most recently preprocessed math element;
		/// descendants lose attributes that use these prefixes.
		/// </summary>
		private Array<string> namespaces;
		
		public MathML2Latex() {
			setInputMemoryLimit(DEFAULT_INPUT_MEMORY_LIMIT);
            knownAttributes = new Array<string>(new string[] { "xmlns", "display", "style", "dir", "mathsize", "mathvariant"
		, "largeop", "bevelled", "displaystyle", "linethickness", "stretchy"
		, "accent", "close", "open", "separators", "rowlines", "rowspacing"
		, "frame", "columnalign", "indentalign", "linebreak", "notation"
		, "mathcolor", "mathsize", "actiontype", "width", "linethickness" });
        }
		
		public void setInputLengthLimit(int limit) {
			this.inputLengthLimit = limit;
		}
		
		public int getInputLengthLimit() {
			return inputLengthLimit;
		}
		
		public void setInputMemoryLimit(int limit) {
			this.inputMemoryLimit = limit;
		}
		
		public int getInputMemoryLimit() {
			return inputMemoryLimit;
		}
		
		/// <summary>
		/// Runs preprocess, empty check, tokenize, grammar reduction, parse, and transform in that
		/// order. Every failure is rethrown with the MathML appended when keepMathML is true. Empty
		/// MathML yields an empty string plus the optional comment.
		/// </summary>
		public string mathML2Latex(string mathml, bool keepMathML) {
			try {
				// Malformed XML fails here, and the catch still sees the caller's original string
				// because the assignment never happened.
				mathml = preprocessMathML(mathml);
			}
			catch (Exception e) {
				throw new Exception(this.keepMathML("Error: " + e.Message,mathml,keepMathML) , e);
			}
			
			string latex;
			if (isMathMLEmpty(mathml)) {
				latex = "";
			}
			else {
                loadM2L();
                Tokens t;
                try {
					RichTextSaxTokens st = new RichTextSaxTokens(SAXTokenizer.newSAXTokenizer(mathml.Trim(), "MathML input"));
					// $, # and % are LaTeX special characters; they are registered on the token
					// stream before it is reduced and parsed.
					st.pushSpecialChar("$");
					st.pushSpecialChar("#");
					st.pushSpecialChar("%");
					t = st;
				}
				catch (Exception e) {
					throw new Exception(this.keepMathML("Error: " + e.Message,mathml,keepMathML) , e);
				}
				
				CategoryChooser cc = new LatexCategoryChooser();
				
				// The grammar is reduced against this token stream with the same category chooser
				// that the parser receives below, so both classify tokens alike.
				Grammar m2lReduced =new com.belrabex.chartparsing.GrammarReducedBuilder().reduce(m2l,t,cc);
				
				TopDownParser pmml=TopDownParser.newTopDownParser(m2lReduced, "math");
				if (inputMemoryLimit > 0) {
					// Once the limit is exceeded, the result reports a ChartParsingMemoryException
					// instead of a tree.
					pmml.setEdgeLimit(memoryToEdges(inputMemoryLimit));
				}
                pmml.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
				pmml.setRuleFilterHandler(new OptionalRuleFilterHandler(new string[] { "mathmldeprecated" }));
				try {
					pmml.setCategoryChooser(cc);
					pmml.parse(t);
				}
                catch (Exception e) {
					throw new Exception(this.keepMathML("Error: " + e.Message , mathml,keepMathML), e);
				}
				
				ParserResult pmmlResult=pmml.getResultTree();
				
				// A parse can return without throwing and still be unfinished; the cause is then
				// read from the result.
				if (!pmmlResult.parserFinished()) {
					ChartParsingException pmmlException=pmmlResult.getException();
					if (pmmlException is ChartParsingMemoryException) {
						latex = "Error: Exhausted memory limit when converting from MathML to LaTeX.";
					}
					else {
						latex = pmmlException.getShortMessage();
					}
					throw new Exception(this.keepMathML(latex, mathml, keepMathML),pmmlException);
				}
				
				Transformer tranM2l=pmmlResult.getTransformer();
				tranM2l.addEventHandler(new ToLatexTransformEventHandler());
				tranM2l.transform();
				
				Array<object> latexTokens=tranM2l.getVector();
				latex=latexTokensToString(latexTokens);
			}
			latex = this.keepMathML(latex, mathml, keepMathML);
			return latex;
		}
		
		/// <summary>
		/// Flattens line breaks so that the whole MathML sits on a single % comment line. For
		/// example, latex "x" with "&lt;math&gt;\n&lt;mi&gt;a&lt;/mi&gt;&lt;/math&gt;" becomes
		/// "x\n%&lt;math&gt; &lt;mi&gt;a&lt;/mi&gt;&lt;/math&gt;\n".
		/// </summary>
		private string keepMathML(string latex, string mathml, bool keepMathML) {
			if (keepMathML) {
				mathml = mathml.Replace('\n', ' ');
				mathml = mathml.Replace('\r', ' ');
				latex += "\n%" + mathml + "\n";
			}
			return latex;
		}
		
		/// <summary>
		/// The output is the serialized DOM, so the empty check and the tokenizer see this
		/// normalized form.
		/// </summary>
		private string preprocessMathML(string mml) {
			Xml xml=WXmlUtils.parseXML(mml);
			preprocessMathMLxml(xml,0);
			mml=WXmlUtils.serializeXML(xml);
			return mml;
		}
		
		/// <summary>
		/// Recurses through the tree. Namespace attributes are removed before children are visited,
		/// so the math element records its prefixes before its descendants are checked. All other
		/// rewrites run after the children. pos is the node's index among all of its parent's
		/// children, text nodes included, and doMstyle uses it to put the wrapper back in the same
		/// place.
		/// </summary>
		private void preprocessMathMLxml(Xml n, int pos) {
			if (n.nodeType == Xml.Element || n.nodeType == Xml.Document) {
				if (n.nodeType == Xml.Element) {
					removeNamespaceAttributes(n);
				}
				Iterator<Xml> it = n.iterator();
				int i = 0;
				while (it.hasNext()) {
					preprocessMathMLxml(it.next(),i++);
				}
				if (n.nodeType == Xml.Element) {
					extractMpaddeds(n);

					// Color attributes may stay on math, mstyle, mi, mo and mn. mathsize may stay
					// only on math and mstyle. On any other element these attributes move to a
					// wrapping mstyle.
					doMstyle(n, pos, "mathcolor", new string[] { "math", "mstyle", "mi", "mo", "mn" });
					doMstyle(n, pos, "mathbackground", new string[] { "math", "mstyle", "mi", "mo", "mn" });
					doMstyle(n, pos, "mathsize", new string[] { "math", "mstyle" });

					if (n.nodeName.Equals("mstyle")) {
						// Separate mstyle with 2+ attributes in several disjoint mstyle nodes.
						Iterator<string> itAttr = n.attributes();
						Array<string> attrArray = new Array<string>();
						while (itAttr.hasNext()) {
							insertInSortedArray(itAttr.next(), attrArray);
						}
						if (attrArray.Length > 1) {
							itAttr = attrArray.iterator();
							itAttr.next();
							while (itAttr.hasNext()) {
								doMstyle(n, pos, itAttr.next(), new string[0]);
							}
						}
					}

					if (n.get("columnspacing") != null) {
						n.remove("columnspacing");
					}
					if (n.get("rowalign") != null) {
						n.remove("rowalign");
					}
					if (n.get("class") != null) {
						n.remove("class");
					}
					// frame is on the whitelist, so its none value has to be removed explicitly
					// here.
					if (n.get("frame") != null && n.get("frame").Equals("none")) {
						n.remove("frame");
					}

					// This might change the meaning of ligatures created with 
					// mathvariant="normal": "oe", "ff", etc.
					if (n.nodeName.Equals("mi") && n.get("mathvariant") == null && n.firstChild() != null 
							&& com.belrabex.system.Utf8.getLength(WXmlUtils.getNodeValue(n.firstChild())) > 1) {
						// Counts characters, not bytes. postprocessMathMxml removes this
						// mathvariant again in the other direction.
						n.set("mathvariant", "normal");
					}

					if (n.nodeName.Equals("mtable")) {
						// Moves the table-level lists onto the rows; the listed values are the
						// ones treated as defaults and not copied.
						pushRowAttribute(n, "rowspacing", new string[] { "auto", "0" });
						pushRowAttribute(n, "rowlines", new string[] { "none" });

						// Folds columnlines into columnalign. For example, columnlines="solid
						// none" with no columnalign and three cells in the first row gives
						// [center, center, center]. Only index 0 is inserted, producing "center
						// solid center center".
						string columnLines = n.get("columnlines");
						if (columnLines != null) {
							Array<string> lines = Std.Split(columnLines, " ");
							string align = n.get("columnalign");
							if (align == null)
								align = "center";
							Array<string> alignList = Std.Split(align, " ");

							int cols = 0;
							// The column count is taken from the element children of the first
							// element child, which is the first row.
							Iterator<Xml> it2 = n.firstElement().elements();
							while (it2.hasNext()) {
								it2.next();
								cols++;
							}
							int k;
							// Pads the list by repeating its last value until there is one
							// alignment per column.
							for (k = alignList.Length; k < cols; k++) {
								alignList.push(alignList[alignList.Length - 1]);
							}

							// Caps the lines at one per gap between columns. Going downward keeps
							// the insert positions for lower indexes valid.
							int max = lines.Length - 1;
							if (max > alignList.Length - 2)
								max = alignList.Length - 2;
							for (k = max; k >= 0; k--) {
								if (!lines[k].Equals("none")) {
									alignList.insert(k + 1, lines[k]);
								}
							}
							
							n.set("columnalign", alignList.join(" "));
							n.remove("columnlines");
						}
					}

					// Runs last, so any attribute written above survives only if it is
					// whitelisted.
					stripAttributes(n);
				}
			}
		}
		
		/// <summary>
		/// Splits a space-separated list into one value per row except the last row, reusing the
		/// final value when the list is short. For example, rowspacing="1ex 2ex" on four rows gives
		/// 1ex, 2ex and 2ex, and nothing on the last row. Values in def are not written, and the
		/// table attribute is removed.
		/// </summary>
		private void pushRowAttribute(Xml n, string name, string[] def) {
			if (n.get(name) != null) {
				Array<string> a = Std.Split(n.get(name), " ");
				Iterator<Xml> lit = n.elements();
				int j = 0;
				while (lit.hasNext()) {
					Xml node = lit.next();
					if (lit.hasNext()) {
						string value = j < a.Length ? a[j] : a[a.Length - 1];
						bool isDef = false;
						for (int i = 0; i < def.Length; i++) {
							if (value.Equals(def[i])) {
								isDef = true;
							}
						}
						if (!isDef) {
							node.set(name, value);
						}
					}
					j++;
				}
				n.remove(name);
			}
		}
		
		/// <summary>
		/// Replaces each mpadded child with its content and discards the padding. A single element
		/// is copied as is. Several elements are copied into a new mrow, and the children of an
		/// mrow grandchild are lifted one level. An mpadded without elements simply disappears.
		/// </summary>
		public static void extractMpaddeds(Xml node) {
			Iterator<Xml> it = node.iterator();
			int i = 0;
			Array<Xml> remove = new Array<Xml>();
			while (it.hasNext()) {
				Xml child = it.next();
				if (child.nodeType == Xml.Element && child.nodeName.Equals("mpadded")) {
					Array<Xml> grandChildren = WXmlUtils.getElements(child);
					if (grandChildren.Length > 0) {
						if (grandChildren.Length > 1) {
							Xml mrow = node.createElement("mrow");
							for (int k = 0; k < grandChildren.Length; k++) {
								Xml grandChild = grandChildren[k];
								if (grandChild.nodeName.Equals("mrow")) {
									Iterator<Xml> itGrandChild = grandChild.elements();
									while (itGrandChild.hasNext()) {
										Xml mrowChild = WXmlUtils.copyXml(itGrandChild.next());
										mrow.addChild(mrowChild);
									}
								}
								else {
									mrow.addChild(WXmlUtils.copyXml(grandChild));
								}
							}
							// After an insert at i, the increment makes i point at the mpadded
							// again, which the loop's own increment then passes.
							node.insertChild(mrow, i++);
						}
						else {
							node.insertChild(WXmlUtils.copyXml(grandChildren[0]), i++);
						}
					}
					remove.push(child);
				}
				i++;
			}
			// Removal waits until iteration over the children has ended.
			for (int j = 0; j < remove.Length; j++) {
				node.removeChild(remove[j]);
			}
		}
		
		/// <summary>
		/// On math, every xmlns:prefix declaration is removed and its prefix is remembered; the
		/// default xmlns has no colon and stays. Elsewhere, prefixed attributes with a remembered
		/// prefix are removed. For example, xmlns:wrs on math and wrs:valign on mfenced both go.
		/// </summary>
		private void removeNamespaceAttributes(Xml node) {
			Iterator<string> it = node.attributes();
			Array<string> rem = new Array<string>();
			if (node.nodeName.Equals("math")) {
				namespaces = new Array<string>();
				while (it.hasNext()) {
					string name = it.next();
					if (StringTools.StartsWith(name, "xmlns:")) {
						rem.push(name);
						namespaces.push(name.Substring("xmlns:".Length));
					}
				}
			}
			else {
				while (it.hasNext()) {
					string name = it.next();
					int c = name.IndexOf(":");
					if (c > -1) {
						string prefix = name.Substring(0, c);
						if (namespaces != null && Arrays.contains<string>(namespaces, prefix)) {
							rem.push(name);
						}
					}
				}
			}
			for (int i = 0; i < rem.Length; i++) {
				node.remove(rem[i]);
			}
		}
		
		/// <summary>
		/// Collects names first and removes them afterwards, so the attribute iterator does not
		/// walk a set that is changing.
		/// </summary>
		private void stripAttributes(Xml node) {
			Iterator<string> it = node.attributes();
			Array<string> rem = new Array<string>();
			while (it.hasNext()) {
				string name = it.next();
				if (!knownAttributes.contains(name)) rem.push(name);
			}
			for (int i = 0; i < rem.Length; i++) {
				node.remove(rem[i]);
			}
		}
        
		/// <summary>
		/// Exceptions from parsing or serializing are wrapped in an Error.
		/// </summary>
		private string postprocessMathML(string mml) {
			try {
				Xml xml=WXmlUtils.parseXML(mml);
				postprocessMathMxml(xml,0);
				mml=WXmlUtils.serializeXML(xml);
			}
			catch (Exception e) {
				throw new Error(e);
			}
			return mml;
		}
		
		/// <summary>
		/// Post-order reversal of the preprocessing, plus number merging and mtext blank handling.
		/// </summary>
		private void postprocessMathMxml(Xml n, int pos) {
			if (n.nodeType==Xml.Element || n.nodeType==Xml.Document) {
				Iterator<Xml> it=n.iterator();
				int i=0;
				while (it.hasNext()) {
					postprocessMathMxml(it.next(),i++);
				}
				if (n.nodeType==Xml.Element) {
					if (n.nodeName.Equals("mstyle")) {
						Iterator<Xml> it3 = n.elements();
						// Applies only when the mstyle has exactly one element child.
						if (it3.hasNext() && it3.next() != null && !it3.hasNext()) {
							Xml child = n.firstElement();
							// A nested mstyle is merged into its parent, with the child's values
							// overriding the parent's, and its children are lifted.
							if (child.nodeName.Equals("mstyle")) {
								Iterator<string> it2 = child.attributes();
								while (it2.hasNext()) {
									string name = it2.next();
									n.set(name, child.get(name));
								}
								n.removeChild(child);
								while (child.firstChild() != null) {
									Xml moved = child.firstChild();
									child.removeChild(moved);
									n.addChild(moved);
								}
							}
							Iterator<string> it4 = n.attributes();
							// An mstyle whose only attribute is mathcolor is removed, and its
							// color goes onto its first child, which takes the mstyle's place at
							// pos.
							if (it4.hasNext() && it4.next().Equals("mathcolor") && !it4.hasNext()) {
								Xml inner = n.firstChild();
								inner.set("mathcolor", n.get("mathcolor"));
								Xml parent = n.parent();
								parent.removeChild(n);
								parent.insertChild(inner, pos);
							}
						}
					}
					// Ligatures with mathvariant="normal" are restored.
					else if (n.nodeName.Equals("mi") && "normal".Equals(n.get("mathvariant")) && n.firstChild() != null 
							&& com.belrabex.system.Utf8.getLength(WXmlUtils.getNodeValue(n.firstChild())) > 1) {
						n.remove("mathvariant");
					}
					else if (n.nodeName.Equals("mtable")) {
						popRowAttribute(n, "rowspacing", "auto");
						popRowAttribute(n, "rowlines", "none");

						// Separates line values from alignments. Removing an item shifts the next
						// one past j, and that skip is what drops the alignment that followed. For
						// example, "center solid center center" gives lineList [solid, none] and
						// alignList all center. columnalign is then removed and columnlines
						// becomes "solid none".
						string align = n.get("columnalign");
						if (align != null) {
							Array<string> alignList = Std.Split(align, " ");
							Array<string> lineList = new Array<string>();
							for (int j = 1; j < alignList.Length; j++) {
								string s = alignList[j];
								if (inArray(s, new string[] { "left", "center", "right" })) {
									lineList.push("none");
								}
								else {
									alignList.remove(s);
									lineList.push(s);
								}
							}
							align = normalizeMultiAttribute(alignList, "center");
							if (align == null) {
								n.remove("columnalign");
							}
							else {
								n.set("columnalign", align);
							}
							string lines = normalizeMultiAttribute(lineList, "none");
							if (lines != null) {
								n.set("columnlines", lines);
							}
						}
					}
					// Merges runs of attribute-free mn siblings, so 1 and 2 become 12. An mn
					// followed by an attribute-free msub, msup or msubsup whose base is mn is
					// prepended to that base, so 1 then msup(2, x) becomes msup(12, x).
					if (isInferredMrow(n.nodeName)) {
						Iterator<Xml> it5 = n.elements();
						Array<Xml> merged = new Array<Xml>();
						bool mn = false;
						bool modified = false;
						while (it5.hasNext()) {
							Xml node = it5.next();
							if (node.nodeName.Equals("mn") && !node.attributes().hasNext()) {
								if (mn) {
									Xml old = merged[merged.Length - 1];
									Xml text = old.firstChild();
									old.removeChild(text);
									old.addChild(WXmlUtils.createPCData(n,WXmlUtils.getNodeValue(text) 
											+ WXmlUtils.getNodeValue(node.firstChild())));
									modified = true;
								}
								else {
									mn = true;
									merged.push(node);
								}
							}
							else {
								if (mn && (node.nodeName.Equals("msub") || node.nodeName.Equals("msup") 
										|| node.nodeName.Equals("msubsup"))) {
									Xml first = node.firstElement();
									if (first.nodeName.Equals("mn") && !node.attributes().hasNext()) {
										Xml old = merged[merged.Length - 1];
										merged.remove(old);
										Xml text = first.firstChild();
										first.removeChild(text);
										first.addChild(WXmlUtils.createPCData(n, WXmlUtils.getNodeValue(old.firstChild()) 
												+ WXmlUtils.getNodeValue(text)));
										modified = true;
									}
								}
								// Any other element ends the run, so an mn that follows an msup is
								// not merged into it.
								mn = false;
								merged.push(node);
							}
						}
						// Children are rebuilt only after a merge. An mrow left with one child is
						// replaced by that child at pos.
						if (modified) {
							while (n.firstChild() != null) {
								n.removeChild(n.firstChild());
							}
							for (int j = 0; j < merged.Length; j++) {
								n.addChild(merged[j]);
							}
							if (merged.Length == 1 && n.nodeName.Equals("mrow")) {
								Xml parent = n.parent();
								parent.removeChild(n);
								parent.insertChild(merged[0], pos);
							}
						}
					}
					// A blank at the start or at the end of mtext becomes a non-breaking space.
					if (n.nodeName.Equals("mtext") && n.firstChild() != null && !"".Equals(WXmlUtils.getNodeValue(n.firstChild()))) {
						Xml t = n.firstChild();
						string s = WXmlUtils.getNodeValue(t);
						Iterator<int> itChars = Utf8.getIterator(s);
						StringBuf b = new StringBuf();
						int value = -1;
						if (itChars.hasNext() && ((value = itChars.next()) == ' ' || value == '\n' || value == '\t' || value == '\r')) {
							value = '\u00a0';
						}
						if (itChars.hasNext()) {
							do {
								b.addChar(value);
								value = itChars.next();
							} while (itChars.hasNext());
							if (value == ' ' || value == '\n' || value == '\t' || value == '\r') {
								value = '\u00a0';
							}
						}
						b.addChar(value);
						n.removeChild(n.firstChild());
						Xml text = WXmlUtils.createPCData(n, b.ToString());
						n.addChild(text);
					}
				}
			}
		}

		/// <summary>
		/// Linear lookup in the lazily filled list of element names whose children are merged as a
		/// row.
		/// </summary>
		private bool isInferredMrow(string element) {
			if (inferredMrows == null) {
				inferredMrows = new string[] { "math", "msqrt", "mstyle", "merror", "mpadded", "mphantom", "mtd", "mrow" };
			}
			for (int i = 0; i < inferredMrows.Length; i++) {
				if (inferredMrows[i].Equals(element)) {
					return true;
				}
			}
			return false;
		}
        
		/// <summary>
		/// Collapses a list to one value when all items are equal, otherwise joins the items with
		/// spaces. Returns null when the list is empty or the result equals def. For example, [1ex,
		/// 1ex] gives "1ex", and [none] with def none gives null.
		/// </summary>
		private string normalizeMultiAttribute(Array<string> spaces, string def) {
			string s = null;
			if (spaces.Length > 0) {
				bool same = true;
				for (int i = 1; i < spaces.Length; i++) {
					same = same && spaces[i].Equals(spaces[0]);
				}
				if (same) {
					s = spaces[0];
				}
				else {
					s = spaces.join(" ");
				}
				if (s.Equals(def)) s = null;
			}
			return s;
		}
		
		/// <summary>
		/// Collects the value from every row but the last, using def where it is missing, and
		/// strips the values from the rows. The normalized list is set on the table only when it is
		/// not null.
		/// </summary>
		private void popRowAttribute(Xml n, string name, string def) {
			Iterator<Xml> it = n.elements();
			Array<string> a = new Array<string>();
			while (it.hasNext()) {
				Xml node = it.next();
				string v = node.get(name);
				if (v == null) {
					v = def;
				}
				else {
					node.remove(name);
				}
				if (it.hasNext()) {
					a.push(v);
				}
			}
			string s = normalizeMultiAttribute(a, def);
			if (s != null) {
				n.set(name, s);
			}
		}
		
		private bool inArray(string o, string[] a) {
			for (int i = 0; i < a.Length; i++) {
				if (a[i].Equals(o)) return true;
			}
			return false;
		}
        
		/// <summary>
		/// Empty or blank LaTeX gives an empty math element. Errors are thrown with a MathML merror
		/// document as their message. When keepLatex is true, the result is wrapped in semantics
		/// with the source as an annotation.
		/// </summary>
		public string latex2MathML(string latex, bool keepLatex) {
			string mathml;
			if (isLatexEmpty(latex)) {
				mathml="<math xmlns=\"http://www.w3.org/1998/Math/MathML\"></math>";
			}
			else {
				loadL2M();
				LaTeXTokens t=new LaTeXTokens(latex.Trim());
				CategoryChooser cc=new LatexCategoryChooser();
                Grammar l2mReduced = new GrammarReducedBuilder().reduce(l2m, t, cc);
                TopDownParser pl2m=TopDownParser.newTopDownParser(l2mReduced, "math");
				if (inputMemoryLimit > 0) {
					pl2m.setEdgeLimit(memoryToEdges(inputMemoryLimit));
				}
                pl2m.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
                pl2m.setRuleFilterHandler(new OptionalRuleFilterHandler(new string[] { "latexdeprecated" }));
				try {
					pl2m.setCategoryChooser(cc);
    				pl2m.parse(t);
				}
				catch (Exception e) {
					throw new Exception(mathMLError(e.Message, latex, keepLatex),e);
				}
				ParserResult pl2mResult=pl2m.getResultTree();
				
				if (!pl2mResult.parserFinished()) {
					ChartParsingException pl2mException=pl2mResult.getException();
					string msg;
					if (pl2mException is ChartParsingMemoryException) {
						msg = "Error: Exhausted memory limit when converting from LaTeX to MathML.";
					}
					else {
						msg = pl2mException.getShortMessage() ;
					}
					
					System.Console.WriteLine(pl2mException.ToString());
					
					throw new Exception(mathMLError(msg,latex,keepLatex),pl2mException);
				}
				
				Transformer tranL2m=pl2mResult.getTransformer();
				tranL2m.addEventHandler(new ToMathMLTransformEventHandler(this));
				tranL2m.transform();
				
				Array<object> mathmlTokens=tranL2m.getVector();
				mathml=mathMLTokensToString(mathmlTokens);
				mathml=postprocessMathML(mathml);	
			}
			if (keepLatex) {
				mathml=doSemantics(mathml,latex);
			}
			return mathml;
		}
		
		/// <summary>
		/// The message is HTML-escaped inside merror/mtext, and the source LaTeX is added as an
		/// annotation when requested.
		/// </summary>
		private string mathMLError(string msg, string latex, bool keepLatex) {
			string str="<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><merror><mtext>" 
					+ WXmlUtils.htmlEscape(msg) + "</mtext></merror></math>";
			if (keepLatex) {
				str=doSemantics(str,latex);
			}
			return str;
		}
		
		/// <summary>
		/// The inverted grammar is converted for XML input and deduplicated before the field is
		/// set.
		/// </summary>
		private void loadM2L() {
			lock(thisLock_) {
				if (m2l == null) {
					loadL2M();
					GrammarInverseBuilder gb = new GrammarInverseBuilder();
					m2l = gb.invert(l2m);
					XMLConverter.convert(m2l);
					m2l.fixDuplicates();
				}
			}
		}
		
		/// <summary>
		/// A failing load is wrapped in an Error. l2m is assigned only after every step succeeds,
		/// so a failed load is tried again on the next call.
		/// </summary>
		private void loadL2M() {
			lock(thisLock_) {
				if(l2m == null) {
                    GrammarSequentialBuilder gb = new GrammarSequentialBuilder();
                    try {
                        gb.loadStorage(getGrammarStorage());
                        LaTeXConverter.convert(gb);
                        TreeConverter.convert(gb, false, true);
                        gb.fixDuplicates();
                    }
                    catch(Exception e) {
						throw new Error(e);
					}
                    l2m = gb;
                }
			}
		}

		/// <summary>
		/// Joins tokens while tracking whether the current position is inside a tag and inside a
		/// quoted value, toggled by each quote token. For example, the tokens &lt;mi, mathvariant,
		/// =, ", normal, " and &gt; become &lt;mi mathvariant="normal" &gt;. A space follows a tag
		/// opener and a closing quote, and two letter tokens are separated only inside quotes.
		/// </summary>
		private string mathMLTokensToString(Array<object> v) {
			StringBuf sb=new StringBuf();
			Iterator<object> it=v.iterator();
			bool insideString=false;
			bool tagBegins=false;
			string lastToken=null;
			while (it.hasNext()) {
				object o=it.next();
				if (o!=null) {
					string actualToken=lastToken;
					lastToken=o.ToString();
					if (lastToken.StartsWith("<")) tagBegins=true;
					if (lastToken.EndsWith(">")) tagBegins=false;
					if (tagBegins && lastToken.Equals("\"")) insideString=!insideString;
					if (actualToken!=null) {
						int t=actualToken.Length;
						if (insideString && com.belrabex.util.xml.WCharacterBase.isLetter(actualToken[t-1]) && 
								com.belrabex.util.xml.WCharacterBase.isLetter(lastToken[0])) {
							sb.add(" ");
						}
					}
					sb.add(lastToken);
					if ((tagBegins && lastToken.StartsWith("<")) || 
							(lastToken.Equals("\"") && !insideString)) {
						sb.add(" ");
					}
				}
			}
			return sb.ToString();
		}
		
		/// <summary>
		/// Adds a space before a token starting with a letter when the previous token ends in a
		/// letter but does not start with one, so \alpha then x gives "\alpha x" while a then b
		/// gives "ab". Inside the braces after \style, level counts nesting, and every
		/// letter-to-letter boundary gets a space.
		/// </summary>
		private string latexTokensToString(Array<object> v) {
			StringBuf sb=new StringBuf();
			Iterator<object> it=v.iterator();
			int level = 0;
			bool style = false;
			string lastToken=null;
			while (it.hasNext()) {
				object o=it.next();
				if (o!=null) {
					string actualToken=lastToken;
					lastToken=o.ToString();
					if (actualToken!=null) {
						int t=actualToken.Length-1;
						if (com.belrabex.util.xml.WCharacterBase.isLetter(lastToken[0])) {
							if (com.belrabex.util.xml.WCharacterBase.isLetter(actualToken[t]) && 
								!com.belrabex.util.xml.WCharacterBase.isLetter(actualToken[0])) {
								sb.add(" ");
							}
						}
						if (actualToken.Equals("\\style")) {
							style = true;
						}
						if (style) {
							if (lastToken.Equals("{")) level++;
							if (lastToken.Equals("}")) level--;
							if (level == 0) style = false;
							if (com.belrabex.util.xml.WCharacterBase.isLetter(actualToken[t]) && 
								com.belrabex.util.xml.WCharacterBase.isLetter(lastToken[0])) {
								sb.add(" ");
							}
						}
					}
					sb.add(lastToken);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Strips the outer math tags by taking the text from the second &lt; to the last &gt;
		/// before the final character. For example, &lt;math
		/// ...&gt;&lt;mi&gt;x&lt;/mi&gt;&lt;/math&gt; yields &lt;mi&gt;x&lt;/mi&gt;, which is then
		/// placed in a semantics element with an escaped LaTeX annotation.
		/// </summary>
		private string doSemantics(string mathml, string latex) {
			mathml=mathml.Trim();
			if (mathml.StartsWith("<math")) {
				int iinit=mathml.IndexOf("<",1);
				int iend=mathml.LastIndexOf(">",mathml.Length-2);
				mathml=mathml.Substring(iinit,iend-iinit+1);
			}
			StringBuf sb=new StringBuf();
			sb.add("<math xmlns=\"http://www.w3.org/1998/Math/MathML\">");
			sb.add("<semantics>");
			sb.add("\n");
			sb.add("<mrow>");
			sb.add(mathml);
			sb.add("</mrow>");
			sb.add("\n");
			sb.add("<annotation encoding=\"LaTeX\">");
			sb.add(WXmlUtils.htmlEscape(latex));
			sb.add("</annotation>");
			sb.add("\n");
			sb.add("</semantics>");
			sb.add("</math>");
			return sb.ToString();
		}
		
		/// <summary>
		/// Converts a sample with nested fractions and a foreign-namespace attribute, and prints
		/// the result.
		/// </summary>
		public static void main(string[] argv) {
			MathML2Latex m=new MathML2Latex();
			string mathml="<math xmlns=\"http://www.w3.org/1998/Math/MathML\" xmlns:wrs=\"http://www.mathext.example/xml/mathml-extension\"><mn>1</mn><mo>+</mo><mfenced wrs:valign=\"middle-baseline\"><mfrac><mstyle displaystyle=\"true\"><mfrac><mstyle displaystyle=\"true\"><mfrac><mn>1</mn><mn>2</mn></mfrac></mstyle><mn>3</mn></mfrac></mstyle><mn>4</mn></mfrac></mfenced><mo>+</mo><mfenced wrs:valign=\"middle-baseline\"><mfrac><mn>1</mn><mstyle displaystyle=\"true\"><mfrac><mn>2</mn><mstyle displaystyle=\"true\"><mfrac><mn>3</mn><mn>4</mn></mfrac></mstyle></mfrac></mstyle></mfrac></mfenced></math>";
			System.Console.WriteLine(m.mathML2Latex(mathml,false));
		}
		
		private bool isMathMLEmpty(string m) {
			return emptyMmlRe.match(m);
		}
		
		private bool isLatexEmpty(string l) {
			return l.Trim().Equals("");
		}
		
		/// <summary>
		/// 10000 edges per unit; the default of 60 gives 600000.
		/// </summary>
		private int memoryToEdges(int mb){
			return 10000 * mb;
		}
		
		/// <summary>
		/// If attribute name is present and n is not one of elems, moves it to a new mstyle that
		/// takes n's place at pos. For example, an mfrac with mathcolor="red" becomes mstyle
		/// mathcolor="red" around the mfrac.
		/// </summary>
		private void doMstyle(Xml n, int pos, string name, string[] elems) {
			string s = n.get(name);
			if (s != null) {
				if (!inArray(n.nodeName, elems)) {
					Xml parent = n.parent();
					Xml mstyle = parent.createElement("mstyle");
					mstyle.set(name, s);
					n.remove(name);
					n.parent().removeChild(n);
					mstyle.addChild(n);
					parent.insertChild(mstyle, pos);
				}
			}
		}

		/// <summary>
		/// Linear insertion before the first item that is not smaller, so a duplicate lands before
		/// its equal.
		/// </summary>
		private void insertInSortedArray(string s, Array<string> a) {
			int i = 0;
			while (i < a.Length && compareStrings(a[i], s) < 0) {
				i++;
			}
			if (i == a.Length) {
				a.push(s);
			}
			else {
				a.insert(i, s);
			}
		}
		
		/// <summary>
		/// Compares by character code and puts a shorter prefix first, so "ab" sorts before "abc".
		/// </summary>
		private int compareStrings(string a, string b) {
			int l1 = a.Length;
			int l2 = b.Length;
			int l = Math.Min(l1, l2);
			for (int i = 0; i < l; i++) {
				if (a[i] < b[i]) return -1;
				if (a[i] > b[i]) return 1;
			}
			if (l1 < l2) return -1;
			if (l1 > l2) return 1;
			return 0;
		}
		
		/// <summary>
		/// Storages are compared by their string form. A null storage counts as a change only if
		/// the current storage differs from the default. On a change, both grammars are cleared so
		/// that they are rebuilt from the new source.
		/// </summary>
		public void setGrammarStorage(Storage s) {
			Storage gs = getGrammarStorage();
			if (s != null && !gs.ToString().Equals (s.ToString()) || s == null && !gs.ToString().Equals(getDefaultGrammarStorage().ToString())) {
				grammarStorage = s;
				m2l = null;
				l2m = null;
			}
		}
		
		/// <summary>
		/// Falls back to the default storage and caches it in the field.
		/// </summary>
		public virtual Storage getGrammarStorage()
		{
			if (grammarStorage == null) {
				grammarStorage = getDefaultGrammarStorage();
			}
			return grammarStorage;
		}

		public Storage getDefaultGrammarStorage()
		{
			if (defaultGrammarStorage == null) {
				defaultGrammarStorage = Storage.newResourceStorage(DEFAULT_LATEX_TO_MATHML_GRAMMAR_FILE);
			}
			return defaultGrammarStorage;
		}
		
	}
}
