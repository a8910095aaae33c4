/*
 * Converts MathML into accessible text and accessible text back into MathML, using chart-parsing
 * grammars built once per language. loadGrammars reads a language XML file and a grammar resource.
 * It builds the forward grammar (m2a), inverts it into the reverse grammar (a2m), and caches both
 * together with that language's character map, reserved words and category chooser; loadM2A and
 * loadA2M serialise this under a lock. mathML2AccessibleText normalises the MathML tree, tokenizes
 * it, reduces the grammar to that input and parses top-down from "math" under an edge limit
 * derived from inputMemoryLimit. It then transforms the tree and joins the output tokens with
 * spacing rules. accessibleText2mathML runs the same pipeline with the reverse grammar and reports
 * every failure as an exception whose message is an merror MathML document.
 */
using System;

namespace com.belrabex.interop
{
	


	using ParserResult = com.belrabex.chartparsing.ParserResult;
	using ReservedWordsCategoryChooser = com.belrabex.chartparsing.ReservedWordsCategoryChooser;
	using GrammarInverseBuilder = com.belrabex.chartparsing.GrammarInverseBuilder;
	using LatexCategoryChooser = com.belrabex.chartparsing.LatexCategoryChooser;
	using GrammarSequentialBuilder = com.belrabex.chartparsing.GrammarSequentialBuilder;
	using GrammarSequentialIdentsBuilder = com.belrabex.chartparsing.GrammarSequentialIdentsBuilder;
	using GrammarIdentsBuilder = com.belrabex.chartparsing.GrammarIdentsBuilder;
	using GrammarBuilder = com.belrabex.chartparsing.GrammarBuilder;
	using ChartParsingException = com.belrabex.chartparsing.ChartParsingException;
	using ChartParsingMemoryException = com.belrabex.chartparsing.ChartParsingMemoryException;
	using CategoryChooser = com.belrabex.chartparsing.CategoryChooser;
	using OptionalRuleFilterHandler = com.belrabex.chartparsing.OptionalRuleFilterHandler;
	using PriorityAmbiguitiesHandler = com.belrabex.chartparsing.PriorityAmbiguitiesHandler;
	using Grammar = com.belrabex.chartparsing.Grammar;
	using GrammarReducedBuilder = com.belrabex.chartparsing.GrammarReducedBuilder;
	using RuleFilterHandler = com.belrabex.chartparsing.RuleFilterHandler;
	using AmbiguitiesHandler = com.belrabex.chartparsing.AmbiguitiesHandler;
	using TopDownParser = com.belrabex.chartparsing.TopDownParser;
	using Transformer = com.belrabex.chartparsing.Transformer;
	using TransformEventHandler = com.belrabex.chartparsing.TransformEventHandler;
	using TreeConverter = com.belrabex.chartparsing.TreeConverter;
	using XMLConverter = com.belrabex.chartparsing.XMLConverter;
	using Rule = com.belrabex.chartparsing.Rule;
	using Storage = com.belrabex.system.Storage;
	using Tokens = com.belrabex.tokens.Tokens;
	using SAXTokenizer = com.belrabex.tokens.SAXTokenizer;
    using Utf8 = com.belrabex.system.Utf8;
    using TypeTools = com.belrabex.system.TypeTools;
	using com.belrabex.std;
	using Xml = com.belrabex.std.Xml;
	using StringBuf = com.belrabex.std.StringBuf;
    using StringTools = com.belrabex.std.StringTools;
    using WXmlUtils = com.belrabex.util.xml.WXmlUtils;
	using WCharacterBase = com.belrabex.util.xml.WCharacterBase;
	using Arrays = com.belrabex.util.type.Arrays;
	using WStringTools = com.belrabex.util.type.WStringTools;

	public class MathML2AccessibleText
	{

		/// <summary>
		/// Resource name returned by getGrammarFile, which loadGrammars loads after the language
		/// translation.
		/// </summary>
		private const string MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE = "mathml_to_accessibletext.txt";

		/// <summary>
		/// Appears only in the comma-separated list returned by getGrammarFiles.
		/// </summary>
		private const string MATHML_2_ACCESSIBLETEXT_BASIC_GRAMMAR_FILE = "mathml_to_accessibletext_basic.txt";

		/// <summary>
		/// Passed to setInputMemoryLimit by the constructor; memoryToEdges turns 60 into 60 * 10000
		/// = 600000 parser edges.
		/// </summary>
		public static int DEFAULT_INPUT_MEMORY_LIMIT = 60;

		public Hash<Grammar> m2a; //Maps the lang with the m2a grammar to like: { "en_US" => grammar_m2a }
		public Hash<Grammar> a2m; //Maps the lang with the a2m grammar to like: { "en_US" => grammar_a2m } 
		/// <summary>
		/// Per language, the map that loadCharacters fills from single-character text ids in the
		/// language XML.
		/// </summary>
		public Hash<Hash<string>> chars;
		private object thisLock; //Locks the loading of the grammars.
		/// <summary>
		/// Per language, a ReservedWordsCategoryChooser built from that language's reserved words;
		/// only accessibleText2mathML reads it.
		/// </summary>
		public Hash<com.belrabex.chartparsing.CategoryChooser> categoryChoosers;

		/// <summary>
		/// Per language, the string terminals of the reverse grammar that are longer than one
		/// character or do not start with a letter.
		/// </summary>
		public Hash<Array<string>> reservedWords;

		/// <summary>
		/// Whitelist for stripAttributes: any attribute not listed here is removed during
		/// preprocessing.
		/// </summary>
		private Array<string> knownAttributes;

		/// <summary>
		/// Namespace prefixes recorded the last time a math element went through
		/// removeNamespaceAttributes; descendants processed afterwards are checked against them.
		/// </summary>
		private Array<string> namespaces;

		/// <summary>
		/// Zero or less means neither conversion sets an edge limit on the parser.
		/// </summary>
		private int inputMemoryLimit;

		/// <summary>
		/// All caches start empty; a language's grammars are built only the first time that
		/// language is requested.
		/// </summary>
		public MathML2AccessibleText()
		{
			thisLock = new object();
			m2a = new Hash<Grammar>();
			a2m = new Hash<Grammar>();
			chars = new Hash<Hash<string>>();
			categoryChoosers = new Hash<CategoryChooser>();
			reservedWords = new Hash<Array<string>>();
			setInputMemoryLimit(DEFAULT_INPUT_MEMORY_LIMIT);
			knownAttributes = new Array<string>(new string[]{"xmlns", "mathvariant", "dir", "display", "actiontype", "largeop", "width", "linebreak", "bevelled", "displaystyle", "mathsize", "columnalign", "rowalign", "columnspacing", "rowspacing", "align", "framespacing", "accent", "close", "open", "separators", "notation", "stretchy"});
		}

		/// <summary>
		/// Gets the memory limit used for formating the input MathML. </summary>
		/// <returns> 0 or less deactivates. Might throw an OutOfMemory Exception. </returns>
		public int getInputMemoryLimit()
		{
			return inputMemoryLimit;
		}

		/// <summary>
		/// Sets the memory limit used for formating the input MathML. </summary>
		/// <param name="inputMemoryLimit">  0 or less deactivates. Might throw an OutOfMemory Exception. </param>
		public void setInputMemoryLimit(int inputMemoryLimit)
		{
			this.inputMemoryLimit = inputMemoryLimit;
		}

		/// <summary>
		/// Converts a MathML string into its accessible text representation.
		/// </summary>
		/// <param name="mathml"> MathML string </param>
		/// <param name="lang"> the language iso code in which the accessible text will be displayed (for example: "en" for English or "es" for Spanish). </param>
		/// <returns> accessible text representation for the input mathml in the language of lang. </returns>
		public virtual string mathML2AccessibleText(string mathml, string lang)
		{
			// Normalising first keeps the cache keys consistent, so "en-US" and "en_us" share the
			// same grammars.
			lang = normalizeLang(lang);
			string output = null;
			// This runs outside any try block, so a MathML parse error here propagates unwrapped.
			mathml = preprocessMathML(mathml);
			Grammar grammar;
			try
			{
				// On first use this builds both directions for the language, not only the forward
				// grammar.
				grammar = loadM2A(lang);
			}
			catch (Exception e)
			{
				throw new Exception("Error: Grammar could not be loaded.", e);
			}

			Tokens input;
			try
			{
				input = new RichTextSaxTokens(com.belrabex.tokens.SAXTokenizer.newSAXTokenizer(mathml.Trim(), "MathML input"));
			}
            catch (Exception e)
			{
                throw new Exception("Error: Input XML could not be parsed.", e);
			}

			ParserResult pr; 
			try
			{
				// The same chooser instance serves both grammar reduction and parsing, so the two
				// steps categorise tokens identically.
				CategoryChooser cc = new LatexCategoryChooser();
				// Reduction keeps only the rules relevant to this input, which shrinks the chart
				// the parser must build.
				Grammar thinGrammar = new GrammarReducedBuilder().reduce(grammar, input, cc);
				TopDownParser parser = TopDownParser.newTopDownParser(thinGrammar, "math");
				bool haveMemoryLimit = inputMemoryLimit > 0;
				if (haveMemoryLimit)
				{
					parser.setEdgeLimit(memoryToEdges(inputMemoryLimit));
				}
				parser.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
				parser.setRuleFilterHandler(new OptionalRuleFilterHandler(new string[]{"mathmldeprecated"}));
				parser.setCategoryChooser(cc);
				parser.parse(input);
				pr = parser.getResultTree();
				// Receives the reduced grammar and the result tree; the body in this class is
				// empty.
				onParse(thinGrammar, pr); //Allow to change the correct tree.
			}
			catch (Exception e)
			{
				throw new Exception("Error: " + e.Message, e);
			}

			// An unfinished parse becomes an exception; a memory exhaustion gets a fixed message
			// instead of the parser's short message.
			if (!pr.parserFinished())
			{
				com.belrabex.chartparsing.ChartParsingException e = pr.getException();
				if (e is ChartParsingMemoryException)
				{
				    output = "Error: Exhausted memory limit when generating accessible text from MathML.";
				}
				else
				{
					output = "Error: " + e.getShortMessage();
				}
				throw new System.Exception(output, e);
			}
			else
			{
				try
				{
					com.belrabex.chartparsing.Transformer t = pr.getTransformer();
					// The handler gets the full cached grammar, not the reduced one, plus the
					// original input token vector.
					t.addEventHandler(new MathMLToAccessibleTextTransformHandler((GrammarIdentsBuilder)grammar,input.getVector()));
					t.transform();
					Array<object> tokens = t.getVector();
					output = textTokensToString(tokens);

				}
				catch (Exception e)
				{
					throw new Exception("Error: " + e.Message, e);
				}
			}
			return output;
		}

		public virtual string accessibleText2mathML(string accessibleText, string lang)
		{
			lang = normalizeLang(lang);
			// Empty text returns an empty math element without loading any grammar; a null
			// argument throws here.
			if(accessibleText.Equals(""))
			{
				return "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"></math>";
			}
		 
			Grammar a2m;
			try
			{
				a2m = loadA2M(lang);
			}
			catch (com.belrabex.chartparsing.ChartParsingException c)
			{
				throw new Exception(mathMLError("Grammar could not be loaded."), c);
			}

			ParserResult pr;
			Tokens tokens;
			try
			{
				// reservedWords is filled by the loadA2M call above, so the tokenizer sees this
				// language's multi-character terminals.
				tokens = AccessibleTextTokens.newAccessibleText(accessibleText, reservedWords.get(lang));

				// Shared between reduction and parsing, as in the forward direction.
				CategoryChooser categoryChooser = categoryChoosers.get(lang);

				Grammar thin = new GrammarReducedBuilder().reduce(a2m, tokens, categoryChooser);
				
				TopDownParser parser = TopDownParser.newTopDownParser(thin, "math");
				bool haveMemoryLimit = inputMemoryLimit > 0;
				if (haveMemoryLimit)
				{
					parser.setEdgeLimit(memoryToEdges(inputMemoryLimit));
				}
				parser.setAmbiguitiesHandler(new PriorityAmbiguitiesHandler());
				parser.setCategoryChooser(categoryChooser);
				parser.setRuleFilterHandler(new OptionalRuleFilterHandler(new string[]{"accessibletextdeprecated"}));
				parser.parse(tokens);
				pr = parser.getResultTree();
			}
			catch (Exception e)
			{
				throw new Exception(mathMLError(e.Message), e);
			}

			string mathML = null;
			if (!pr.parserFinished())
			{
				com.belrabex.chartparsing.ChartParsingException e = pr.getException();
				string msg;
				if (e is ChartParsingMemoryException)
				{
					msg = "Exhausted memory limit when recreating MathML from accessible text.";
				}
				else
				{
					msg = e.getShortMessage();
				}
				throw new Exception(mathMLError(msg), e);
			}
			else
			{
				try
				{
					com.belrabex.chartparsing.Transformer t = pr.getTransformer();
					t.transform();
					mathML = mathMLTokensToString(t.getVector());
				}
				catch (Exception e)
				{
					throw new Exception(mathMLError(e.Message), e);
				}
			}
			return mathML;
		}

		private string langFile(string lang)
		{
			// For example "es_es" yields "accessibility-es_es.xml".
			return "accessibility-" + lang + ".xml";
		}

		/// <summary>
		/// Virtual, so a subclass can point loadGrammars at a different grammar resource.
		/// </summary>
		public virtual string getGrammarFile()
		{
			return MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE;
		}

		public static string getGrammarFiles()
		{
			return MATHML_2_ACCESSIBLETEXT_BASIC_GRAMMAR_FILE + "," + MATHML_2_ACCESSIBLETEXT_GRAMMAR_FILE;
		}

		public Storage getM2AStorage(string lang)
		{
			// Fallback chain: "es_es" is tried first, then "es" if the code is longer than two
			// characters, and finally "en", whose existence is not checked.
			Storage s = Storage.newResourceStorage(langFile(lang));
			bool shortened = lang.Length > 2 && !s.exists();
			if (shortened)
			{
				s = Storage.newResourceStorage(langFile(lang.Substring(0,2)));
			}
			if (!s.exists())
			{
			    s = Storage.newResourceStorage(langFile("en"));
			}
			return s;
		}

		private void loadGrammars(string lang)
		{
			// Order matters: the translation is added before the grammar is loaded. Character
			// rules are added before the XML, translation and tree conversions so that those rules
			// are converted as well.
			GrammarSequentialIdentsBuilder inited = new GrammarSequentialIdentsBuilder();
			Storage langStorage = getM2AStorage(lang);
			string xmlStr = langStorage.read();
			xmlStr = WXmlUtils.filterMathMLEntities(xmlStr);
			Xml langXml = WXmlUtils.parseXML(xmlStr);
			inited.addTranslation(langXml);
			Storage grammar = Storage.newResourceStorage(getGrammarFile());
			inited.loadStorage(grammar);

			//For easier parsing, we create a Hash from the characters existing in the lang 
			//(xml file) to an escaped representation of the character in LaTeX language
			Hash<string> charactersMap = new Hash<string>();
			loadCharacters(langXml, charactersMap);
			chars.set(lang, charactersMap);
			addCharacterRules(charactersMap, inited); 
			XMLConverter.convert(inited);
			inited.translate();
			TreeConverter.convert(inited, false, true);
			inited.fixDuplicates();
			// Cached under the requested language even when the storage fell back to a shorter
			// code or to "en".
			m2a.set(lang, inited);

			GrammarInverseBuilder inv = new GrammarInverseBuilder();
			// The reverse grammar is derived from the fully converted forward grammar, so both
			// directions stay consistent.
			Grammar grammarInv = inv.invert(inited);
			XMLConverter.convert(grammarInv);
			grammarInv.fixDuplicates();
			a2m.set(lang, grammarInv);

			Array<string> reservedWordsVar = new Array<string>();

			for (int i = 0; i < grammarInv.terminal.Length; i++)
			{
				if (typeof (string).IsInstanceOfType(grammarInv.terminal[i].value))
				{
					string s = grammarInv.terminal[i].ToString();
					// A multi-character terminal such as "sin", or a single non-letter such as
					// "+", is reserved; a single letter such as "x" is not, and neither is an
					// empty string.
					if (Utf8.getLength(s) > 1 || (s.Length > 0 && !WCharacterBase.isLetter(Utf8.charCodeAt(s, 0))))
					{
						reservedWordsVar.push(s);
					}
				}
			}

			reservedWords.set(lang, reservedWordsVar);
			categoryChoosers.set(lang, new ReservedWordsCategoryChooser(reservedWordsVar));
		}

		public Grammar loadM2A(string lang)
		{
			// Building under the lock stops two threads from building the same language twice; the
			// read below happens outside the lock.
			lock (thisLock)
			{
				if (!m2a.exists(lang))
				{
					loadGrammars(lang);
				}
			}
			return m2a.get(lang);
		}

		public Grammar loadA2M(string lang)
		{
			lock (thisLock)
			{
				if (!a2m.exists(lang))
				{
					loadGrammars(lang);
				}
			}
			return a2m.get(lang);
		}

		/// <summary>
		/// For each character id, creates a rule with category VARCHAR when the first character is
		/// a letter and OPCHAR otherwise. The rule is skipped when the grammar already has a
		/// one-symbol rule with the same left and right side.
		/// </summary>
		private void addCharacterRules(Hash<string> h, GrammarBuilder gb)
		{
			Iterator<string> keys = h.keys();

			Array<Rule> newRules = new Array<Rule>();

			while (keys.hasNext())
			{
				string key = keys.next();
				// Only the first UTF-16 unit decides the category; loadCharactersImpl stores only
				// ids of length one.
				int key2 = key[0];
				string texChar = h.get(key);

				string category = WCharacterBase.isLetter(key2) ? "VARCHAR":"OPCHAR";

				Rule r = gb.newRule7(category, key);
				bool found = false;
				// Linear scan of all rules for each key, so the cost grows with keys times rules.
				for (int j = 0; j < gb.rules.Length && !found; ++j)
				{

					if (gb.rules[j].rhs.Length == 1 && gb.rules[j].rhs[0] == r.rhs[0] && gb.rules[j].lhs == r.lhs)
					{
						found = true;
					}
				}
				if (!found)
				{
				    // The mapped text is tokenized into a transformation; passing null means no
				    // reserved words apply.
				    AccessibleTextTokens a = AccessibleTextTokens.newAccessibleText(texChar, null);
					Array<object> transf = a.getVector();
					for (int i = 0; i < transf.Length; i++)
					{
						string s = (string) transf[i];
						// These four tokens are prefixed with a backslash in the transformation,
						// so "(" becomes "\(".
						if (s.Equals(")") || s.Equals("(") || s.Equals(",") || s.Equals("$"))
						{
							transf[i] = "\\" + s;
						}
					}
					object[] newTransf = new object[transf.Length];
					transf.copyInto(newTransf);
					r.setProperty("transformation", newTransf);

					newRules.push(r);
				}
			}

			//Now add rules to the grammar
			Rule[] orig = gb.rules;
			// The new rules are appended after all existing rules before packRules runs.
			gb.rules = new Rule[orig.Length + newRules.Length];
			for (int i = 0; i < orig.Length; i++)
			{
				gb.rules[i] = orig[i];
			}
			for (int i = 0; i < newRules.Length; i++)
			{
				gb.rules[i + orig.Length] = newRules[i];
			}
			gb.packRules();
			gb.show();
		}

		/*Converts the output of the transformer to a String*/
		public string textTokensToString(Array<object> a)
		{
			StringBuf @out = new StringBuf();
			for (int i = 0; i < a.Length; i++)
			{
				object s = a[i];
				// A skipped null still counts as the previous token, so the token after it usually
				// gets a leading space.
				if (s == null) //No token was applied
				{
					continue;
				}
				string st = s.ToString();
				object prev = i == 0 ? null : a[i - 1];
				string prevString = prev == null ? null : prev.ToString();
				object prevprev = (i >= 2) ? a[i - 2] : null;
				object next = (i + 1 < a.Length) ? a[i + 1] : null;
				// For example ["x","=","-","3",".","5"] becomes "x = -3.5": "3" follows "-", "."
				// is never spaced, and "5" follows ".".
				if (i != 0 && !(".".Equals(st) || (".".Equals(prev) && WCharacterBase.isDigit(st[0])) || ("-".Equals(prev) && WCharacterBase.isDigit(st[0])) || ((prev != null && WCharacterBase.isDigit(prevString[0])) && isUnit(st)) // 2px
					|| "\n".Equals(prev) || "\n".Equals(st) || (i + 1 < a.Length && prev != null && next != null && "-".Equals(st) && WCharacterBase.isLetter(Utf8.charCodeAt(prev.ToString(),0)) && WCharacterBase.isLetter(Utf8.charCodeAt(next.ToString(),0))) || (i >= 2 && prevprev != null && "-".Equals(prev) && WCharacterBase.isLetter(Utf8.charCodeAt(st,0)) && WCharacterBase.isLetter(Utf8.charCodeAt(prevprev.ToString(),0)))) && !Utf8.uchr(8207).Equals(st))
				{
					@out.add(" ");
				}
				@out.add(st);
			}
			return @out.ToString();
		}

		/*Converts the output of the transformer to a String*/
		public string mathMLTokensToString(Array<object> v)
		{
			// Each run of consecutive string objects is HTML-escaped and grouped by formatText.
			// Every other object is appended through ToString.
			StringBuf @out = new StringBuf();
			Iterator<object> iter = v.iterator();
			string prev = null;
			bool inFn = false;

			while (iter.hasNext())
			{
				object o = iter.next();
				if (o is string)
				{
					Array<string> textTokens = new Array<string>();
					while (o is string)
					{
						textTokens.push(WXmlUtils.htmlEscape(o.ToString()));
						o = iter.next();
					}
					@out.add(formatText(textTokens));
				}
				// After a text run, o is the first non-string object, and it is appended here.
				prev = o.ToString();
				@out.add(prev);

				// Quote tokens toggle inFn, so a space is appended only after each closing quote.
				if (prev.Equals("\""))
				{
					inFn = !inFn;
				}
				if (prev.Equals("\"") && !inFn)
				{
					@out.add(" ");
				}
			}
			return @out.ToString();
		}

		/// <summary>
		/// Splits the tokens into groups with textTokenLength, joins the groups with single spaces
		/// and concatenates the tokens inside each group.
		/// </summary>
		private string formatText(Array<string> tokens)
		{
			StringBuf sb = new StringBuf();
			for (int i = 0; i < tokens.Length; )
			{
				string prev = sb.ToString();
				if (prev.Length > 0)
				{
					sb.add(" ");
				}
				int tokenLength = textTokenLength(tokens, i);
				do
				{
					sb.add(tokens[i]);
					i++;
					tokenLength--;
				} while (tokenLength > 0);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns how many tokens starting at index i form one group; it never returns less than
		/// one, so formatText always advances.
		/// </summary>
		private int textTokenLength(Array<string> tokens, int i)
		{
			// Special latex tokens, \mathit{i} for example, are treated as one token.
			string[][] specialCaseTokens = new string[][]{new string[]{"bold", "-", "italic"}, new string[]{"double", "-", "struck"}};
			for (int j = 0; j < specialCaseTokens.Length; j++)
			{
				bool equalTokens = true;
				for (int c = 0; c < specialCaseTokens[j].Length; c++)
				{
					string next = i + c < tokens.Length ? tokens[i + c] : null;
					if (!(i + c < tokens.Length && specialCaseTokens[j][c].Equals(next)))
					{
						equalTokens = false;
						break;
					}
				}
				if (equalTokens)
				{
					return specialCaseTokens[j].Length;
				}
			}

			//treat negative or decimal numbers as 1 single token
			int N_LENGTH = 1;
			// The checks below chain through i: ["-","2",".","5","px"] merges into one group of 5,
			// which formatText writes as "-2.5px".
			if (tokens.Length > i + 1 && tokens[i].Equals("-") && isNumber(tokens[i+1]))
			{
				++ N_LENGTH;
				++ i;
			}
			if (tokens.Length > i + 2 && isNumber(tokens[i]) && tokens[i+1].Equals(".") && isNumber(tokens[i+2]))
			{
				N_LENGTH += 2;
				i += 2;
			}
			if (tokens.Length > i + 1 && isNumber(tokens[i]) && isUnit(tokens[i+1]))
			{
                N_LENGTH++;
                i++;
            }
            //treat identifier at equations with only 2 elements as 1 single token
            if (tokens.Length == 2 && (i == 0) && tokens[i + 1].Equals("=") && TypeTools.isIdentifierStart(tokens[i][0])) //Valid identifier
            {
                N_LENGTH = 2;
            }

			// Consecutive single-character tokens that cannot be part of an identifier merge, so
			// "<" and "=" become "<=".
			while (tokens.Length > i + 1 && tokens[i].Length == 1 && !TypeTools.isIdentifierPart(tokens[i][0]) && tokens[i+1].Length == 1 && !TypeTools.isIdentifierPart(tokens[i+1][0]))
			{
				++ i;
				++ N_LENGTH;
        }

			return N_LENGTH;
		}

		/// <summary>
		/// Only px, em and ex count as units.
		/// </summary>
		private bool isUnit(string s)
		{
			return s.Equals("px") || s.Equals("em") || s.Equals("ex");
		}

		/// <summary>
		/// Accepts digits, an optional single ".", then digits. "12", "1.5", ".5" and "3." pass and
		/// "1.2.3" fails; an empty string and "." also return true.
		/// </summary>
		private bool isNumber(string s)
		{
			int i = 0;
			while (i < s.Length && WCharacterBase.isDigit(s[i]))
			{
				++i;
			}
			if (i < s.Length && s[i] == '.')
			{
				i = i + 1;
			}
			while (i < s.Length && WCharacterBase.isDigit(s[i]))
			{
				++i;
			}
			return i == s.Length;
		}

		private void loadCharacters(Xml xml, Hash<string> h)
		{
			loadCharactersImpl(xml, h, new Hash<string>());
		}

		/// <summary>
		/// Each text element with a one-character id maps that id to its first child's value. A
		/// value already mapped by an earlier id is skipped, so the first id in document order
		/// wins. Text elements are not searched further down.
		/// </summary>
		private void loadCharactersImpl(Xml xml, Hash<string> h, Hash<string> values)
		{
			if (xml.nodeType == Xml.Element && xml.nodeName.Equals("text"))
			{
				string id = WXmlUtils.getAttribute(xml, "id");
				Xml @char = xml.firstChild();
				string ch = WXmlUtils.getNodeValue(@char);
				if (id != null && id.Length == 1 && !values.exists(ch))
				{
					h.set(id,ch);
					values.set(ch, ch);
				}
			}
			else
			{
				Iterator<Xml> elements = xml.iterator();
				while (elements.hasNext())
				{
					loadCharactersImpl(elements.next(), h, values);
				}
			}
		}

		/// <summary>
		/// Replaces each semantics element with copies of its children other than those named
		/// exactly "annotation". Elements that are not semantics are processed recursively.
		/// </summary>
		private void stripAnnotations(Xml mathml)
		{
			Array<Xml> children = WXmlUtils.getElements(mathml);
			int index = 0;
			for (int i = 0; i < children.Length; i++)
			{
				Xml xml = children[i];
				if (xml.nodeName.Equals("semantics"))
				{
					Array<Xml> newChildren = new Array<Xml>();
					Iterator<Xml> it = xml.elements();
					while (it.hasNext())
					{
						Xml child = it.next();
						if (!child.nodeName.Equals("annotation"))
						{
							newChildren.push(WXmlUtils.copyXml(child));
						}
					}
					mathml.removeChild(xml);
					for (int j = 0; j < newChildren.Length; j++)
					{
						mathml.insertChild(newChildren[j], index++);
					}
				}
				else
				{
					stripAnnotations(xml);
				}
				index++;
			}
		}

		private void editorMathMLtoAccessibleMathML(Xml node)
		{
			// Each step works on this node only; stripAttributes runs after the mathvariant
			// checks, which still read that attribute.
			removeDefaultMathvariant(node);
			stripAttributes(node);
			removeNamespaceAttributes(node);
			realImaginaryPart(node);
		}

		private void realImaginaryPart(Xml node)
		{
			if (node.nodeName.Equals("mi"))
			{
				string v = WXmlUtils.getNodeValue(node.firstChild());
				if ("fraktur".Equals(WXmlUtils.getAttribute(node, "mathvariant")))
				{
					if (v.Equals("I") || v.Equals("R"))
					{
						node.remove("mathvariant");
						node.removeChild(node.firstChild());
						if (v.Equals("I"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8465))); //Imaginary part
						}
						else
						{
                            node.addChild(node.createPCData(Utf8.uchr(8476))); //Real part
                        }
					}
				}
				else if ("double-struck".Equals(WXmlUtils.getAttribute(node, "mathvariant")))
				{
					if (v.Equals("N") || v.Equals("Z") || v.Equals("Q") || v.Equals("R") || v.Equals("C"))
					{
						node.remove("mathvariant");
						node.removeChild(node.firstChild());
						if (v.Equals("N"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8469))); //Natural numbers
						}
						else if (v.Equals("Z"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8484))); //Integer numbers
						}
						else if (v.Equals("Q"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8474))); //Rational numbers
						}
						else if (v.Equals("R"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8477))); //Real numbers
						}
						else if (v.Equals("C"))
						{
                            node.addChild(node.createPCData(Utf8.uchr(8450))); //Complex numbers
						}
					}
				}
			}
		}

		private void stripAttributes(Xml node)
		{
			Iterator<string> atts = node.attributes();
			// Names are collected first and removed afterwards, so the attribute iterator is never
			// read while the node changes.
			Array<string> remove = new Array<string>();

			while (atts.hasNext())
			{
				string att = atts.next();
				if (!knownAttributes.contains(att))
				{
					remove.push(att);
				}
			}

			for (int i = 0; i < remove.Length; i++)
			{
				node.remove(remove[i]);
			}
		}

		/// <summary>
		/// On math, removes xmlns and every xmlns:prefix and records each prefix. On other
		/// elements, removes attributes whose prefix was recorded, so with xmlns:p on math, p:attr
		/// is removed below.
		/// </summary>
		private void removeNamespaceAttributes(Xml node)
		{
			Iterator<string> atts = node.attributes();
			Array<string> remove = new Array<string>();

			if (node.nodeName.Equals("math"))
			{
				namespaces = new Array<string>();
				while (atts.hasNext())
				{
					string att = atts.next();
					if (att.Equals("xmlns"))
					{ //Only valid MathML
						remove.push(att);
					}
					else if (StringTools.StartsWith(att, "xmlns:"))
					{
						remove.push(att);
						namespaces.push(att.Substring("xmlns:".Length));
					}
				}
			}
			else
			{
				while (atts.hasNext())
				{
					string att = atts.next();
					int pos = att.IndexOf(":");
					if (pos > -1)
					{
						string ns = att.Substring(0, pos);
						if (namespaces != null && Arrays.contains(namespaces, ns))
						{
							remove.push(att);
						}
					}
				}
			}

			for (int i = 0; i < remove.Length; i++)
			{
				node.remove(remove[i]);
			}
		}

		private void removeDefaultMathvariant(Xml node)
		{
			// Removes mathvariant when it matches the MathML default for mi: normal for
			// multi-character content, italic for a single character.
			if (node.nodeName.Equals("mi"))
			{
				string value = WXmlUtils.getNodeValue(node.firstChild());
				if (Utf8.getLength(value) > 1 && "normal".Equals(WXmlUtils.getAttribute(node, "mathvariant")))
				{
					node.remove("mathvariant");
				}
				else if (Utf8.getLength(value) < 2 && "italic".Equals(WXmlUtils.getAttribute(node, "mathvariant")))
				{
					node.remove("mathvariant");
				}
			}
		}

		public string normalizeLang(string s)
		{
			// Null defaults to "en"; hyphens become underscores and the code is lowercased, so
			// "en-US" becomes "en_us".
			if (s == null)
			{
				s = "en";
			}
			s = s.Replace("-", "_");
			s = s.ToLower();
			return s;
		}

		public string mathMLError(string msg)
		{
			// The message is HTML-escaped before it is embedded in the mtext.
			return "<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><merror><mtext>" + WXmlUtils.htmlEscape(msg) + "</mtext></merror></math>";
		}

		public int memoryToEdges(int mb)
		{
			// For example 60 becomes 600000 edges.
			return 100 * 100 * mb;
		}

		public string preprocessMathML(string math)
		{
			// Parses, rewrites the tree in place, removes annotations and serialises the result
			// again.
			Xml parsed = Xml.parse(math);
			preprocessMathMLImpl(parsed);
            stripAnnotations(parsed);
            return parsed.ToString();
		}

		/// <summary>
		/// Each child element gets the mfenced and attribute fixes before its own children are
		/// visited, so a math element records its namespaces before its descendants are checked.
		/// extractMpaddeds runs after the subtree is processed.
		/// </summary>
		public virtual void preprocessMathMLImpl(Xml mathml)
		{
			Iterator<Xml> elements = mathml.elements();
			while (elements.hasNext())
			{
				Xml node = elements.next();
				removeSeparatorMfenced(node);
				addParenthesisMfenced(node);
				editorMathMLtoAccessibleMathML(node);
				preprocessMathMLImpl(node);
				MathML2Latex.extractMpaddeds(node);
			}
		}

		private void removeSeparatorMfenced(Xml node)
		{
			// A single child needs no separators, so the attribute is dropped only in that case.
			if (node.nodeName.Equals("mfenced") && WXmlUtils.getAttribute(node, "separators") != null)
			{
				Array<Xml> c = WXmlUtils.getElements(node);
				if (c.Length == 1)
				{
					node.remove("separators");
				}
			}
		}

		private void addParenthesisMfenced(Xml node)
		{
			if (node.nodeName.Equals("mfenced"))
			{
				// Defaults to "(" and ")". A fence explicitly set to "" on the other side keeps
				// the missing side unset, for example close="" with no open.
				if (WXmlUtils.getAttribute(node, "open") == null && !"".Equals(WXmlUtils.getAttribute(node, "close")))
				{
					node.set("open", "(");
				}
				if (WXmlUtils.getAttribute(node, "close") == null && !"".Equals(WXmlUtils.getAttribute(node, "open")))
				{
					node.set("close", ")");
				}
			}
		}

		/// <summary>
		/// Called from mathML2AccessibleText after a parse; this implementation leaves the result
		/// unchanged.
		/// </summary>
		public void onParse(Grammar g, ParserResult pr)
		{
		}
	}

}
