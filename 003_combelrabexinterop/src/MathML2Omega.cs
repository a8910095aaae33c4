/*
 * Converts a MathML string into a text expression: presentation MathML is first turned into
 * content MathML, the XML is parsed, and toOmega walks the tree bottom-up, handing each element's
 * name, converted children, child node names and attributes to operate. operate picks an output
 * form from the element name, the first child's converted text and the child count, using the
 * lookup tables that initTokens builds once under thisLock. Words in the output pass through t,
 * which defers to an optional Translator. initTokens must run before operate or csymbol2Omega is
 * called directly, because the tables stay null until then; mathml2omega calls it itself.
 */
using com.belrabex.system;
using com.belrabex.std;
using com.belrabex.util.type;
using com.belrabex.util.xml;
using com.belrabex.util.lang;

namespace com.belrabex.interop
{
	/// <summary>
	/// Holds one lazily created content converter and seven lookup tables shared by every
	/// conversion made through the instance.
	/// </summary>
	public class MathML2Omega {
		
		/// <summary>
		/// Created on first use by getMathML2Content unless a caller supplies one through
		/// setMathML2Content.
		/// </summary>
		private MathML2Content m2c = null;
	    /// <summary>
	    /// When null, t returns each word unchanged.
	    /// </summary>
	    public Translator translator = null;
		
		/// <summary>
		/// Guards both the one-time table build and the lazy creation of m2c.
		/// </summary>
		private object /*@CONST*/ thisLock;
		
		/// <summary>
		/// Maps content element names of functions to output names; used when an apply's first
		/// child is not matched by any earlier rule.
		/// </summary>
		private Hash<string> /*@String*/ contentNames2OmegaNames;
		/// <summary>
		/// Maps content operator names to the separator that nary puts between operands.
		/// </summary>
		private Hash<string> /*@String*/ contentOps2OmegaOps;
		/// <summary>
		/// Used only for childless elements, such as constants and number sets.
		/// </summary>
		private Hash<string> /*@String*/ contentTokens2OmegaTokens;
		/// <summary>
		/// Fallback names for csymbol elements whose definitionURL is not a key of
		/// csymbolDefs2Omega.
		/// </summary>
		private Hash<string> /*@String*/ csymbolNames2Omega;
		/// <summary>
		/// Maps the text after '#' in a csymbol definitionURL to a prefix word put before the unit
		/// name.
		/// </summary>
		private Hash<string> /*@String*/ modifiers2Omega;
		/// <summary>
		/// Keys are definitionURL values with any '#' suffix already removed.
		/// </summary>
		private Hash<string> /*@String*/ csymbolDefs2Omega;
	    /// <summary>
	    /// Its keys are also checked raw in operate and for csymbol, so its untranslated entries
	    /// such as "range" keep their own spelling in the output.
	    /// </summary>
	    public Hash<string> /*@String*/ programmingCommands2Omega;
	    /// <summary>
	    /// Set before the tables are filled, but only inside the lock, so other callers of
	    /// initTokens wait rather than see partly built tables.
	    /// </summary>
	    public bool tokensInitiated = false;

	    public MathML2Omega()
	    {
	        thisLock = new object();
	        tokensInitiated = false;
	    }
	    
	    public void setOmegaTranslator(Translator /*@NN*/ translator) {
	    	this.translator = translator;
	    }

	    /// <summary>
	    /// Builds every table on the first call and does nothing on later calls. Translated values
	    /// are fixed at that point, so a translator set afterwards changes only the words operate
	    /// translates directly, not the table entries.
	    /// </summary>
	    public void initTokens()
	    {
	        lock (thisLock) {
	            if (!tokensInitiated)
	            {
	                tokensInitiated = true;
	                contentNames2OmegaNames = getNamesTranslation();
	                contentOps2OmegaOps = getOpsTranslation();
	                contentTokens2OmegaTokens = getTokensTranslation();
	                csymbolNames2Omega = getCsymbolNamesTranslation();
	                modifiers2Omega = getModifiersTranslation();
	                csymbolDefs2Omega = getCsymbolDefsTranslation();
	                programmingCommands2Omega = getProgrammingCommandsTranslation();
	            }
	        }
	    }
	    
	    /// <summary>
	    /// Consulted only when an element has no children; for example, an empty pi element yields
	    /// "Pi_" whatever translator is set.
	    /// </summary>
	    private Hash<string> /*@String*/ getTokensTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
			h.set("imaginaryi", "i_");
			h.set("exponentiale", "E_");
			h.set("pi", "Pi_");
			h.set("emptyset", "{}");
			h.set("naturalnumbers", t("Natural"));
			h.set("integers", t("Integer"));
			h.set("rationals", t("Rational"));
			h.set("reals", t("Real"));
			h.set("complexes", t("Complex"));
			h.set("true", t("true"));
			h.set("false", t("false"));
			h.set("infinity", t("infinity"));
			return h;
	    }
	    
	    
	    /// <summary>
	    /// The output name can differ from the key; for example "ceiling" maps to t("ceil") and
	    /// "arcsinh" to t("arsinh").
	    /// </summary>
	    private Hash<string> /*@String*/ getNamesTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
	    	h.set("exp", t("exp"));
	    	h.set("ln", t("ln"));
	    	h.set("log", t("log"));
	    	h.set("sin", t("sin"));
	    	h.set("cos", t("cos"));
	    	h.set("tan", t("tan"));
	    	h.set("sec", t("sec"));
	    	h.set("csc", t("csc"));
	    	h.set("cot", t("cot"));
	    	h.set("arcsin", t("arcsin"));
	    	h.set("arccos", t("arccos"));
	    	h.set("arctan", t("arctan"));
	    	h.set("arcsec", t("arcsec"));
	    	h.set("arccsc", t("arccsc"));
	    	h.set("arccot", t("arccot"));
	    	h.set("sinh", t("sinh"));
	    	h.set("cosh", t("cosh"));
	    	h.set("tanh", t("tanh"));
	    	h.set("sech", t("sech"));
	    	h.set("csch", t("csch"));
	    	h.set("coth", t("coth"));
	    	h.set("arcsinh", t("arsinh"));
	    	h.set("arccosh", t("arcosh"));
	    	h.set("arctanh", t("artanh"));
	    	h.set("arcsech", t("arsech"));
	    	h.set("arccsch", t("arcsch"));
	    	h.set("arccoth", t("arcoth"));

	    	h.set("not", t("not"));
	    	
	    	h.set("max", t("max"));
	        h.set("min", t("min"));
	    	h.set("gcd", t("gcd"));
	    	h.set("lcm", t("lcm"));
	    	h.set("floor", t("floor"));
	    	h.set("ceiling", t("ceil"));
	    	h.set("round", t("round"));
	    	h.set("determinant", t("determinant"));
	    	h.set("real", t("real_part"));
	    	h.set("imaginary", t("imaginary_part"));
	    	h.set("abs", t("absolute"));
	    	h.set("diff", t("differentiate"));
	    	h.set("conjugate", t("conjugate"));
	    	h.set("transpose", t("transpose"));
	    	
	    	return h;
	    }
	    
	    /// <summary>
	    /// Symbolic operators are emitted as they stand. Word operators go through t, and sequence
	    /// adds spaces around them only where the operator starts or ends with an identifier
	    /// character. vectorproduct is padded with spaces here because of that rule.
	    /// </summary>
	    private Hash<string> /*@String*/ getOpsTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
			h.set("times", "*");
			h.set("plus", "+");
			h.set("eq", "==");
			h.set("neq", "!=");
			h.set("gt", ">");
			h.set("geq", ">=");
			h.set("lt", "<");
			h.set("leq", "<=");
			h.set("or", t("vee_operator"));
			h.set("and", t("wedge_operator"));
			h.set("intersect", t("intersection_operator"));
			h.set("union", t("union_operator"));
			h.set("setdiff", "/");
			h.set("in", t("belongs_operator"));
			h.set("notin", t("not_belongs_operator"));
			h.set("vectorproduct", " " + t("times_cross_operator") + " ");
			h.set("scalarproduct", "*");
			h.set("times_cross_operator", t("times_cross_operator"));
			h.set("concatenation_horizontal", "|");
			h.set("concatenation_vertical", "&");
	    	return h;
	    }
	    
	    /// <summary>
	    /// "plusminus" maps to the untranslated "plus_minus" because operate matches that exact
	    /// spelling as an apply head.
	    /// </summary>
	    private Hash<string> /*@String*/ getCsymbolNamesTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
	    	h.set("C", t("combinations"));
	    	h.set("V", t("variations"));
	    	h.set("P", t("permutations"));
	    	h.set("CR", t("combinations_with_repetition"));
	    	h.set("VR", t("variations_with_repetition"));
	    	h.set("PR", t("permutations_with_repetition"));
	    	h.set("binomial_coefficient", t("combinations"));
	    	h.set("point", t("point"));
	    	h.set("norm", t("norm"));
	    	h.set("identity_matrix", t("identity_matrix"));
	    	h.set("plusminus", "plus_minus");
	    	return h;
	    }
	    
	    /// <summary>
	    /// Keys are case-sensitive, so "m" and "M" give different prefixes.
	    /// </summary>
	    private Hash<string> /*@String*/ getModifiersTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
	    	h.set("y", t("yocto"));
	    	h.set("z", t("zepto"));
	    	h.set("a", t("atto"));
	    	h.set("f", t("femto"));
	    	h.set("p", t("pico"));
	    	h.set("n", t("nano"));
	    	h.set("u", t("micro"));
	    	h.set("m", t("milli"));
	    	h.set("c", t("centi"));
	    	h.set("d", t("deci"));
	    	h.set("da", t("deka"));
	    	h.set("h", t("hecto"));
	    	h.set("k", t("kilo"));
	    	h.set("M", t("mega"));
	    	h.set("G", t("giga"));
	    	h.set("T", t("tera"));
	    	h.set("P", t("peta"));
	    	h.set("E", t("exa"));
	    	h.set("Z", t("zetta"));
	    	h.set("Y", t("yotta"));
	    	return h;
	    }
	    
	    /// <summary>
	    /// An entry is used only when a csymbol's definitionURL, with any '#' part cut off, equals
	    /// the key exactly.
	    /// </summary>
	    private Hash<string> /*@String*/ getCsymbolDefsTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
	    	h.set("http://.../units/meter", t("meter"));
	    	h.set("http://.../units/gram", t("gram"));
	    	h.set("http://.../units/second", t("second"));
	    	h.set("http://.../units/ampere", t("ampere"));
	    	h.set("http://.../units/kelvin", t("kelvin"));
	    	h.set("http://.../units/mole", t("mol"));
	    	h.set("http://.../units/candela", t("candela"));
	    	h.set("http://.../units/degree/angular", t("angle_degree"));
	    	h.set("http://.../units/minute/angular", t("angle_minute"));
	    	h.set("http://.../units/second/angular", t("angle_second"));
	    	h.set("http://.../units/radian", t("radian"));
	    	h.set("http://.../units/steradian", t("steradian"));
	    	h.set("http://.../units/hour", t("hour"));
	    	h.set("http://.../units/minute", t("minute"));
	    	h.set("http://.../units/liter", t("liter"));
	    	h.set("http://.../units/newton", t("newton"));
	    	h.set("http://.../units/hertz", t("hertz"));
	    	h.set("http://.../units/pascal", t("pascal"));
	    	h.set("http://.../units/watt", t("watt"));
	    	h.set("http://.../units/joule", t("joule"));
	    	h.set("http://.../units/coulomb", t("coulomb"));
	    	h.set("http://.../units/volt", t("volt"));
	    	h.set("http://.../units/ohm", t("ohm"));
	    	h.set("http://.../units/farad", t("farad"));
	    	h.set("http://.../units/siemens", t("siemens"));
	    	h.set("http://.../units/weber", t("weber"));
	    	h.set("http://.../units/bar", t("bar"));
	    	h.set("http://.../units/henry", t("henry"));
	    	h.set("http://.../units/tesla", t("tesla"));
	    	h.set("http://.../units/lux", t("lux"));
	    	h.set("http://.../units/lumen", t("lumen"));
	    	h.set("http://.../units/gray", t("gray"));
	    	h.set("http://.../units/becquerel", t("becquerel"));
	    	h.set("http://.../units/sievert", t("sievert"));
	    	h.set("http://.../units/katal", t("katal"));
	    	h.set("http://.../units/bitcoin", t("bitcoin"));
	    	h.set("http://.../units/dollar", t("dollar"));
	    	h.set("http://.../units/euro", t("euro"));
	    	h.set("http://.../units/franc", t("franc"));
	    	h.set("http://.../units/kroner", t("kroner"));
	    	h.set("http://.../units/pound", t("pound"));
	    	h.set("http://.../units/rupee", t("rupee"));
	    	h.set("http://.../units/ruble", t("ruble"));
	    	h.set("http://.../units/won_currency", t("won_currency"));
	    	h.set("http://.../units/y_currency", t("y_currency"));
	    	h.set("http://www.belrabex.com/xml/mathml-extension/imaginaryj", "j_");
	    	return h;
	    }
	    
	    /// <summary>
	    /// Each value is what programmingCommand emits for its keyword. The last four entries keep
	    /// their key so operate can still recognise them by their raw names.
	    /// </summary>
	    private Hash<string> /*@String*/ getProgrammingCommandsTranslation() {
	    	Hash<string> /*@String*/ h = new Hash<string>();
	    	h.set("if", t("if"));
	    	h.set("else", t("else"));
	    	h.set("else_if", t("else_if"));
	    	h.set("begin", t("begin"));
	    	h.set("for", t("for"));
	    	h.set("repeat", t("repeat"));
	    	h.set("while", t("while"));
	    	h.set("local", t("local"));
	    	h.set("parameter", t("parameter"));
	    	h.set("return", t("return"));
	    	
	    	h.set("range", "range");
	    	h.set("iterator", "iterator");
	    	h.set("setdefinition", "setdefinition");
	    	h.set("arraydefinition", "arraydefinition");
	    	return h;
	    }
		
		
		/**
		  * Converts mathml to omega expression.
		  */
		/*@NN*/ public string mathml2omega(/*@NN*/ string mathml) {
	        // The tables must exist before toOmega reaches operate.
	        initTokens();
			MathML2Content c = getMathML2Content();
			// Content MathML skips this step and is parsed as given.
			if (MathMLUtils.isPresentationMathML(mathml)) {
				try {
					mathml = c.mathml2content(mathml);
					// The converter reports failures as merror markup rather than by throwing.
					// Stripping every tag leaves only the message text, and the catch below wraps
					// it with the inner exception kept as the cause.
					if (mathml.IndexOf("<merror") != -1) {
						EReg reg = new EReg("<[^>]*>", "g");
						/*@NN*/ string content = reg.replace(mathml, "");
						throw new System.Exception(content);
					}
				} catch (System.Exception e) {
					throw new System.Exception("MathML could not be converted into content MathML.", e);
				}
			}
			// Any failure in parsing or in operate, including an unknown operation, is rethrown
			// with the full MathML text in its message.
			try {
				Xml /*@NN*/ doc = WXmlUtils.parseXML(mathml);
				/*@NN*/ string s = toOmega(doc);
				return s;
			} catch (System.Exception e) {
				throw new System.Exception("Could not convert MathML to BELRABEX omega: \"" + mathml + "\".", e);
			}
		}
		
		
		/*@Nullable*/ private string toOmega(/*@NN*/ Xml math) {
			// A document node passes straight to its root element.
			if (math.nodeType == Xml.Document) {
				return toOmega(math.firstElement());
			}
			if (math.nodeType == Xml.Element) {
				/*@NN*/ string op = math.nodeName;
				// Copies the attributes into a hash so operate can read values such as type and
				// definitionURL.
				Iterator<string /*@NN*/> /*@NN*/ it = math.attributes();
				Hash<string /*@NN*/> /*@NN*/ atts = new Hash<string>();
				while (it.hasNext()) {
					/*@NN*/ string att = it.next();
					atts.set(att, math.get(att));
				}
				/*@NN*/ Array<Xml> xml = EvalMathML.getChildren(math);
				/*@NN*/ Array<string> args = new Array<string>();
				/*@NN*/ Array<string> types = new Array<string>();
				// Children are converted first, so operate always receives finished text. types
				// keeps each child's element name, which lets operate tell, say, a degree child
				// from an ordinary operand.
				for (int i = 0; i < xml.Length; i++) {
					args.push(toOmega(xml[i]));
					types.push(xml[i].nodeName);
				}
				return operate(op, args, types, atts);
			}
			// Text content, such as the digits inside cn, is returned as its raw value.
			if (math.nodeType == Xml.CData || math.nodeType == Xml.PCData) {
				return WXmlUtils.getNodeValue(math);
			}
			// Other node kinds give null, which ends up in the parent's argument list.
			return null;
		}
		
		/*@Nullable*/ public string operate(/*@NN*/ string op, /*@NN*/ Array<string> args, /*@NN*/ Array<string> types, /*@NN*/ Hash<string> atts) {
			// A childless element names itself. Its name becomes the parent's args entry, so an
			// empty plus element turns into the string "plus" that the apply rules below match.
			if (args.Length == 0) {
				if (contentTokens2OmegaTokens.exists(op)) {
					return contentTokens2OmegaTokens.get(op);
				}
				// Folds the direction into the name, so "tendsto" with type "above" becomes
				// "tendsto+", which the three-argument apply rule turns into a "(x->a),1" form.
				if (op.Equals("tendsto")) {
					/*@NN*/ string dir = atts.get("type");
					if ("below".Equals(dir)) {
						op += "-";
					} else if ("above".Equals(dir)) {
						op += "+";
					}
				}
	            if (op.Equals("set")) {
	                op = "{}";
	            } else if (op.Equals("math")) {
	                op = "";
	            }
				return op;
			} else {
				// For apply, args[0] is the converted first child, normally the operator name, and
				// the rest are operands. Rules are tried by exact argument count first and then by
				// the general fallbacks after these blocks.
				if (op.Equals("apply")) {
					if (args.Length == 5) {
						// With bvar, lowlimit, uplimit and body, args sum, i, 1, n, f give
						// "(sum_operator(i in 1..n)f)" when no translator is set.
						if (args[0].Equals("sum")) {
							return "(" + t("sum_operator") + "(" + args[1] + " " + t("in") + " " + args[2] + ".." + args[3] + ")" + args[4] + ")";
						}
						if (args[0].Equals("product")) {
							return "(" + t("product_operator") + "(" + args[1] + " " + t("in") + " " + args[2] + ".." + args[3] + ")" + args[4] + ")";
						}
						if (args[0].Equals("int")) {
							// Arguments are reordered so the integrand comes first, then the
							// variable and the two limits.
							return t("integrate") + "(" + args[4] + "," + args[1] + "," + args[2] + "," + args[3] + ")";
						}
						// When args[1] is "withwhere", the text after args[2] is t("with") and the
						// text after args[3] is t("where"); for any other args[1] the order is
						// where, then with.
						if (args[0].Equals("setdefinition") || args[0].Equals("arraydefinition")) {
							/*@NN*/ string bvar;
							if (args[1].Equals("withwhere")) {
								bvar = "with";
							} else {
								bvar = "where";
							}
							/*@NN*/ string cond;
							if (bvar.Equals("where")) {
								cond = "with";
							} else {
								cond = "where";
							}
							/*@NN*/ string left = args[0].Equals("setdefinition")? "{" : "[";
							/*@NN*/ string right = args[0].Equals("setdefinition")? "}" : "]";
							return left + args[2] + " " + t(bvar) + " " + args[3] + " " + t(cond) + " " + args[4] + right;
						}
					}
					if (args.Length == 4) {
						if (args[0].Equals("assign")) {
							// args [assign, a, b, c] give "a check c=b", with check passed through
							// t.
							return args[1] + " " + t("check") + " " + args[3] + "=" + args[2];
						}
						if (args[0].Equals("setdefinition") || args[0].Equals("arraydefinition")) {
							/*@NN*/ string left = args[0].Equals("setdefinition")? "{" : "[";
							/*@NN*/ string right = args[0].Equals("setdefinition")? "}" : "]";
							return left + args[2] + " " + t(args[1]) + " " + args[3] + right;
						}
						if (args[0].Equals("range")) {
							return args[1] + ".." + args[2] + ".." + args[3]; 
						}
						if (args[0].Equals("int")) {
							return t("integrate") + "(" + args[3] + "," + args[1] + "," + args[2] + ")";
						}
					}
					if (args.Length == 3) {
						if (args[0].Equals("minus")) {
							return "(" + args[1] + "-" + args[2] + ")";
						}
						if (args[0].Equals("plus_minus")) {
							return "(" + args[1] + " plus_minus " + args[2] + ")";
						}
						if (args[0].Equals("divide")) {
							return "(" + args[1] + "/" + args[2] + ")";
						}
						// Requires the first child's element name to be power as well, so a power
						// name produced by some other child is not treated as an exponent.
						if (args[0].Equals("power") && types[0].Equals("power")) {
							return "(" + args[1] + "^" + args[2] + ")";
						}
						if (args[0].Equals("root")) {
							// A degree child ahead of the radicand is swapped so the radicand is
							// always the first argument of do_root.
							if (types[1].Equals("degree")) {
								return t("do_root") + "(" + args[2] + "," + args[1] + ")";
							}
							return t("do_root") + "(" + args[1] + "," + args[2] + ")";
						}
						if (args[0].Equals("log")) {
							// The logbase child is moved to the second position, so the output
							// puts the argument first and the base second.
							if (types[1].Equals("logbase")) {
								return t("log") + "(" + args[2] + "," + args[1] + ")";
							}
							return t("log") + "(" + args[1] + "," + args[2] + ")";
						}
						if (args[0].Equals("int")) {
							return t("integrate") + "(" + args[2] + "," + args[1] + ")";
						}
						if (args[0].Equals("diff")) {
							return t("differentiate") + "(" + args[2] + "," + args[1] + ")";
						}
						if (args[0].Equals("limit")) {
							return t("limit") + "(" + args[2] + "," + args[1] + ")";
						}
						if (args[0].Equals("tendsto")) {
							return "(" + args[1] + "->" + args[2] + ")";
						}
						if (args[0].Equals("tendsto+")) {
							return "(" + args[1] + "->" + args[2] + "),1";
						}
						if (args[0].Equals("tendsto-")) {
							return "(" + args[1] + "->" + args[2] + "),-1";
						}
						if (args[0].Equals("assign")) {
							return args[1] + " = " + args[2];
						}
						if (args[0].Equals("define")) {
							return args[1] + " := " + args[2];
						}
						if (args[0].Equals("is_factor_of")) {
							return args[1] + "|?" + args[2];
						}
						if (args[0].Equals("range")) {
							return args[1] + ".." + args[2];
						}
						if ( args[0].Equals( "range_exclusion") ) {
							return "(" + args[1] + ")/" + args[2];
						}
						if (args[0].Equals("mod")) {
							return "(" + args[1] + " mod " + args[2] + ")";
						}
						if (args[0].Equals("iterator")) {
							return args[1] + " " + t("in") + " " + args[2];
						}
	                    // Wraps the bound part in parentheses only when it is not already
	                    // parenthesised, so "(i in S)" is not wrapped twice.
	                    bool parenthesis1 = StringTools.StartsWith(args[1], "(");
						if (args[0].Equals("sum")) {
							if (parenthesis1) {
								return "(" + t("sum_operator") + args[1] + args[2] + ")";
							}
							return "(" + t("sum_operator") + "(" + args[1] + ")" + args[2] + ")";
						}
						if (args[0].Equals("product")) {
							if (parenthesis1) {
								return "(" + t("product_operator") + args[1] + args[2] + ")";
							}
							return "(" + t("product_operator") + "(" + args[1] + ")" + args[2] + ")";
						}
					} else {
						// Reached only when the count is not three.
						if (args.Length == 2) {
							// Only these six names are inverted. Any other inverse falls through
							// to the general path, so args inverse, f come out as "inverse(f)".
							if (args[0].Equals("inverse")) {
								if (args[1].Equals("sin")) return t("arcsin");
								if (args[1].Equals("cos")) return t("arccos");
								if (args[1].Equals("tan")) return t("arctan");
								if (args[1].Equals("arcsin")) return t("sin");
								if (args[1].Equals("arccos")) return t("cos");
								if (args[1].Equals("arctan")) return t("tan");
							}
							else {
								if (args[0].Equals("minus")) {
									return "(-" + args[1] + ")";
								}
								if (args[0].Equals("plus_minus")) {
									return "(plus_minus " + args[1] + ")";
								}
								if (args[0].Equals("factorial")) {
									return "(" + args[1] + "!)";
								}
								if (args[0].Equals("doublefactorial")) {
									return "(" + args[1] + "!!)";
								}
								if (args[0].Equals("diff")) {
									return args[1] + "'";
								}
								// Also accepts a head equal to the translated "root" when accents
								// are ignored, for input whose operator name is already
								// translated.
								if (args[0].Equals("root") || StringUtils.compareIgnoringAccents(t("root"), args[0])) {
									return t("sqrt") + "(" + args[1] + ")";
								}
								if (args[0].Equals("int")) {
									return t("integrate") + "(" + args[1] + ")";
								}
		
								if (args[0].Equals("_question_mark")) {
									return args[1] + "?";
								}
								if (args[0].Equals("_question_mark_definition")) {
									return "(" + args[1] + " ?)";
								}
								if (args[0].Equals("not")) {
									return t("not") + " " + args[1];
								}
								if (args[0].Equals("unit_percent")) {
									return args[1] + " " + t("percent");
								}
								if (args[0].Equals("unit_permille")) {
									return args[1] + " " + t("permille");
								}
								if (args[0].Equals("percent")) {
									// "%%" is emitted as it stands for the percent operator.
									return args[1] + "%%";
								}
							}
											
						}
					}
					// args [selector, A, i, j] give "(A subindex_operator(i,j))".
					if (args[0].Equals("selector")) {
						return "(" + args[1] + " " + t("subindex_operator") + sequenceUntilEnd(args, ",", "(", ")", 2) + ")";
					}
					// Any operator in contentOps2OmegaOps, at any count not caught above, joins
					// its operands; for example plus with a, b, c gives "(a+b+c)".
					if (contentOps2OmegaOps.exists(args[0])) {
						return nary(args, contentOps2OmegaOps.get(args[0]));
					}
					if (args[0].Equals("declare") || args[0].Equals("comma_separated_list")) {
						return sequenceUntilEnd(args, ",", "", "", 1);
					}
					// Checked before the function-name fallback, so keywords such as "if" or
					// "while" heads are laid out on several lines instead of called like
					// functions.
					if (programmingCommands2Omega.exists(args[0])) {
						return programmingCommand(args);
					}
					/*@NN*/ string name = args[0];
					if (contentNames2OmegaNames.exists(name)) {
						name = contentNames2OmegaNames.get(name);
					}
					// A head with no operands is emitted as a call with empty parentheses, for
					// example "sin()".
					if (args.Length == 1) {
						return name + "()";
					}
					return name + nary(args, ",");
				}
				if (op.Equals("set")) {
					// Only the bvar-then-condition pair makes a set-builder; anything else is
					// listed as braces with comma-separated elements.
					if (args.Length == 2 && types[0].Equals("bvar") && types[1].Equals("condition")) {
						return "{" + args[0] + " " + t("with") + " " + args[1] + "}";
					} else {
						return list(args);
					}
				}
				if (op.Equals("vector") || op.Equals("matrixrow")) {
					return vector(args);
				}
				if (op.Equals("matrix")) {
					return vector(args);
				}
				// Every line ends with ';', and lines are joined by newlines, so args a, b give
				// "a;\nb;".
				if (op.Equals("multiline")) {
			        StringBuf /*@NN*/ b = new StringBuf();
			        for (int i = 0; i < args.Length; i++) {
			            if (i > 0) b.add("\n");
			            b.add(args[i]);
			            b.add(";");
			        }
			        return b.ToString();
				}
				if (op.Equals("piecewise")) {
					return list(args);
				}
				if (op.Equals("piece")) {
					/*@NN*/ string comma = args[1].Equals(t("otherwise"))? "" : " " + t("when");
					return args[0] + comma + " " + args[1];
				}
				if (args.Length == 1) {
					if (op.Equals("csymbol")) {
						// Returns programming keywords raw so the apply rules above can match them
						// by their untranslated names.
						if (programmingCommands2Omega.exists(args[0])) return args[0];
						return csymbol2Omega(args[0], atts.get("definitionURL"));				
					}
					// These wrappers pass their single converted child straight up.
					if (op.Equals("cn") || op.Equals("math") || op.Equals("degree") || op.Equals("fn") ||
							op.Equals("ci") || op.Equals("logbase") || op.Equals("bvar") ||
							op.Equals("condition") || op.Equals("lowlimit") || op.Equals("uplimit"))						
					{
						return args[0];
					}
				}
			}
			// Reached for any element or argument shape that no rule above matches.
			throw new System.Exception("Unknown operation '" + op + "'"); 
		}

		/*@NN*/ public string nary(/*@NN*/ Array<string> args, /*@NN*/ string op) {
			// Uses every operand after the head, wrapped in parentheses.
			return sequenceUntilEnd(args, op, "(", ")", 1);
		}
		
		/*@NN*/ private string sequenceUntilEnd(/*@NN*/ Array<string> args, /*@NN*/ string op, /*@NN*/ string open, /*@NN*/ string close, int start) {
			return sequence(args, op, open, close, start, args.Length);
		}
		
		/*@NN*/ private string sequence(/*@NN*/ Array<string> args, /*@NN*/ string op, /*@NN*/ string open, /*@NN*/ string close, int start, int end) {
			StringBuf s = new StringBuf();
			s.add(open);
			s.add(args[start]);
			bool opIsIdent = WCharacterBase.isIdentifier(Utf8.charCodeAt(op, 0));
			bool opLastIsIdent = WCharacterBase.isIdentifier(Utf8.charCodeAt(op, Utf8.getLength(op) - 1));
			for (int i = start + 1; i < end; i++) {
				if (opIsIdent) s.add(" ");
				s.add(op);
				if (opLastIsIdent) s.add(" ");
				s.add(args[i]);
			}
			s.add(close);
			return s.ToString();
		}
		
		/*@NN*/ public string vector(/*@NN*/ Array<string> args) {
			// Starts at index 0 because vector, matrixrow and matrix have no head element among
			// their children.
			return sequenceUntilEnd(args, ",", "[", "]", 0);
		}
		
		/*@NN*/ public string list(/*@NN*/ Array<string> args) {
			return sequenceUntilEnd(args, ",", "{", "}", 0);
		}

		/*@CONST*/
		public MathML2Content getMathML2Content() {
			// Creates the converter at most once even when several threads ask at the same time.
			lock (thisLock) {
				if (m2c == null) {
					m2c = new MathML2Content();
				}
			}
			return m2c;
		}

		public void setMathML2Content(/*@NN*/ MathML2Content /*@CONST*/ m2c) {
			this.m2c = m2c;
		}

		/// <summary>
		/// Forces the converter to exist, then passes the optional rule names on to it.
		/// </summary>
		public void setOptionalMathML2ContentRules(/*@NN*/ /*@CONST*/ string[] optional) {
			getMathML2Content().setMathML2ContentOptionalRules(optional);
		}
		
		/// <summary>
		/// Converts one piecewise example and throws if the text differs from the expected result.
		/// </summary>
		public static void unitTest() {
			MathML2Omega m2o = new MathML2Omega();
			m2o.test("" +
					"<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><msup><mi>x</mi><mn>2</mn></msup>" +
					"<msub><mo>|</mo><mrow><mi>x</mi><mo>&gt;</mo><mn>0</mn></mrow></msub></math>",
					"{(x^2) when (x>0)}");
		}
		
		private void test(/*@NN*/ string mathml, /*@NN*/ string omega) {
			/*@NN*/ string result = mathml2omega(mathml);
			if (!result.Equals(omega)) {
				throw new System.Exception("Expected: \"" + omega + "\" but computed: \"" + result + "\"");
			}
		}
		
		/*@NN*/
		public string csymbol2Omega(/*@NN*/ string name, /*@NR*/ string definitionURL) {
			/*@NR*/ string modifier = null;
			// Splits off a '#' suffix as a unit prefix. For example, a URL that is a key of
			// csymbolDefs2Omega followed by "#k" gives t("kilo") joined directly to that unit's
			// name.
			int p = definitionURL == null ? -1 : definitionURL.IndexOf("#");
			if (p != -1) {
				modifier = definitionURL.Substring(p + 1);
				definitionURL = definitionURL.Substring(0, p);
				if (modifiers2Omega.exists(modifier)) {
					modifier = modifiers2Omega.get(modifier);
				}
			}
			// The definitionURL takes priority over the csymbol's text, and the prefix is applied
			// only in this branch.
			if (csymbolDefs2Omega.exists(definitionURL)) {
				name = csymbolDefs2Omega.get(definitionURL);
				if (modifier != null) {
					name = modifier + name;
				}
			} else {
				// Without a known URL, the csymbol's own text is looked up, and unknown names are
				// returned unchanged.
				if (csymbolNames2Omega.exists(name)) {
					name = csymbolNames2Omega.get(name);
				}
			}
			return name;
		}

	    public /*@NN*/ string t(/*@NN*/ string w) {
	        return translator != null ? translator.t(w) : w;
	    }

	    /// <summary>
	    /// args[0] is the keyword and the rest are converted operands. Each branch expects its own
	    /// layout, and an unlisted keyword returns an empty string.
	    /// </summary>
	    private /*@NN*/ string programmingCommand(/*@NN*/ Array<string> /*@NN*/ args) {
	        /*@NN*/ string op = args[0];
	        /*@NN*/ string ret = "";
	        if (op.Equals("begin")) {
	            ret = programmingCommands2Omega.get(op) + "\n";
	            for (int i = 1; i < args.Length; i++) {
	                ret = ret + args[i] + "\n";
	            }
	            ret += t("end");
	        } else if (op.Equals("while")) {
	            ret = programmingCommands2Omega.get(op) + " ";
	            ret = ret + args[1] + " " + t("do") + "\n";
	            for (int i = 2; i < args.Length; i++) {
	                ret = ret + args[i] + "\n";
	            }
	            ret += t("end");
	        } else if (op.Equals("for")) {
	            ret = programmingCommands2Omega.get(op) + " ";
	            /*@NN*/ string iter = args[1];
	            // Removes one pair of outer parentheses from the iterator, so args for, "(i in
	            // 1..3)", "x" give "for i in 1..3 do\nx\nend".
	            if (StringTools.StartsWith(iter, "(") && StringTools.EndsWith(iter, ")")) {
		            iter = iter.Substring(1, iter.Length - 2);
	            }
	            ret = ret + iter + " " + t("do") + "\n";
	            for (int i = 2; i < args.Length; i++) {
	                ret = ret + args[i] + "\n";
	            }
	            ret += t("end");
	        } else if (op.Equals("repeat")) {
	            ret = programmingCommands2Omega.get(op) + "\n";
	            // The loop body is args[1] up to the one before last, and the last argument
	            // becomes the until condition.
	            int len = args.Length - 1; // Last is the expression.
	            for (int i = 1; i < len; i++) {
	                ret = ret + args[i] + "\n";
	            }
	            /*@NN*/ string iter = args[len];
	            if (StringTools.StartsWith(iter, "(") && StringTools.EndsWith(iter, ")")) {
		            iter = iter.Substring(1, iter.Length - 2);
	            }
	            ret = ret + t("until") + " " + iter;
	        } else if (op.Equals("return") || op.Equals("local") || op.Equals("parameter")) {
	            ret = programmingCommands2Omega.get(op) + " " + args[1];
	        } else if (op.Equals("if") || op.Equals("else_if") || op.Equals("else")) {
	            /*@NN*/ StringBuf /*@NN*/ sb = new StringBuf();
	            // else has no condition. Only if closes with t("end"), so else_if and else chain
	            // on before the closing end of the first if.
	            if (op.Equals("else")) {
	                sb.add(programmingCommands2Omega.get(op) + "\n");
	                for (int i = 1; i < args.Length; i++) {
	                    sb.add(args[i]);
	                    if (i < args.Length - 1) sb.add("\n");
	                }
	            } else {
	                sb.add(programmingCommands2Omega.get(op) + " " + args[1] + " " + t("then") + "\n");
	                for (int i = 2; i < args.Length; i++) {
	                    sb.add(args[i]);
	                    if (i < args.Length - 1) sb.add("\n");
	                }
	                if (op.Equals("if")) sb.add("\n" + t("end"));
	            }
	            ret = sb.ToString();
	        }
	        return ret;
	    }
		
	}
}
