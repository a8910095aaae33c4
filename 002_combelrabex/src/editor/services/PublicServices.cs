using com.belrabex.editor.system;

namespace com.belrabex.editor.services {

	/// <summary>
	///   Implementation of <code>PublicServicesInterface</code>.
	///   This class performs the core services of the BELRABEX editor.
	///   <p>
	///     In order to get a <code>PublicServices</code>, you
	///     have to get the singleton instance, because more than
	///     one instance of <code>PublicServices</code> per application
	///     are usually not needed, for example:
	///   </p>
	///   <pre>
	///     PublicServicesInterface ps =
	///         PublicServices.getInstance();
	///     &hellip;
	///     mathml = ps.latex2mathml(latex);
	///   </pre>
	///   <p>
	///     Check service usage for each method to see what value
	///     you can put in the properties parameter in each service.
	///   </p>
	/// </summary>
	public class PublicServices : PublicServicesInterface {

		private static PublicServices instance;
		private static System.Reflection.Assembly latexAssembly;

		/// <summary>
		///   Gets the service object, or creates it if needed.
		/// </summary>
		/// <returns> the service object </returns>
		public static PublicServicesInterface getInstance() {
			// Lazy creation is not synchronized, so two threads arriving at once can each build an
			// instance and load the assembly.
			if (instance == null) {
				instance = new PublicServices();
				// A failed load leaves latexAssembly null, and grammar lookups then fall back to
				// plain resource storage instead of failing here.
				latexAssembly = loadAssembly("WIRISlatex.dll");
			}
			return instance;
		}

		private PublicServices() {
		}

		/// <summary>
		///   Converts LaTeX into MathML.
		///   <p>
		///     There is a set of optional properties available. So,
		///     in addition to the required string containing the
		///     LaTeX string, you may pass a hash table with
		///     any meaningful combination of properties.
		///     If you don't provide any property, defaults will be used,
		///     with several changes. See
		///     <a href="serviceXX.html#">this table</a>
		///     for property, meaning and defaults.
		///   </p>
		///   <p>
		///     You may want to use two optional properties:
		///     <code>nocatch=1</code> and <code>keepLaTeX=1</code>.
		///     The first one allows you to get a more readable
		///     HTML error description. The second one keeps
		///     the original LaTeX string in the MathML obtained,
		///     instead of doing string replacements.
		///   </p>
		/// </summary>
		/// <param name="latex"> a <code>String </code>containing the LaTeX source </param>
		/// <param name="keepLaTeX"> parameter whether to keep LaTeX notation of mathml </param>
		/// <param name="properties"> a Hashtable containing parameters </param>
		/// <returns> MathML.
		/// </returns>
		/// <exception cref="com.belrabex.editor.services.ServicesException"> Something went wrong </exception>
		public string latex2mathml(string latex, bool keepLaTeX,
				System.Collections.Generic.Dictionary<string, string> properties) {
			// The translator is shared by all callers; a request with a grammar uses its own
			// translator so the grammar does not reach other requests.
			com.belrabex.interop.MathML2Latex translator = getMathML2Latex();
			try {
				// Only the "grammar" key is read here; other properties are ignored by this
				// method.
				if (properties != null && properties.ContainsKey("grammar")) {
					translator = new com.belrabex.interop.MathML2Latex();
					translator.setInputLengthLimit(inputLengthLimit);
					com.belrabex.system.Storage grammarStorage =
							getStorageFromAssembly(properties["grammar"], latexAssembly);
					translator.setGrammarStorage(grammarStorage);
				}
				return translator.latex2MathML(latex, keepLaTeX);
			}
			catch (System.Exception e) {
				// Every failure, including a bad grammar resource name, surfaces as a
				// ServicesException carrying the cause.
				throw new ServicesException("Error converting from LaTeX to MathML", e);
			}
		}

		/// <summary>
		///   Converts MathML into LaTeX.
		///   <p>
		///     There is a set of optional properties available. So,
		///     in addition to the required string containing the
		///     MathML string, you may pass a hash table with
		///     any meaningful combination of properties.
		///     If you don't provide any property, defaults will be used,
		///     with several changes. See
		///     <a href="serviceXX.html#">this table</a>
		///     for property, meaning and defaults.
		///   </p>
		///   <p>
		///     You may want to use two optional properties:
		///     <code>nocatch=1</code> and <code>keepMathML=1</code>.
		///     The first one allows you to get a more readable
		///     HTML error description. The second one keeps
		///     the original MathML string in the LaTeX obtained,
		///     instead of doing string replacements.
		///   </p>
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing the MathML source  </param>
		/// <param name="keepMathml"> parameter whether to keep mathml notation of latex </param>
		/// <param name="properties"> a Hashtable containg parameters </param>
		/// <returns> LaTeX string.
		/// </returns>
		/// <exception cref="com.belrabex.editor.services.ServicesException"> Something went wrong </exception>
		public string mathml2latex(string mathml, bool keepMathml,
				System.Collections.Generic.Dictionary<string, string> properties) {
			com.belrabex.interop.MathML2Latex translator = getMathML2Latex();
			try {
				// Grammar storage is resolved from the LaTeX assembly for this conversion as well,
				// and it is set on a translator used only by this request.
				if (properties != null && properties.ContainsKey("grammar")) {
					translator = new com.belrabex.interop.MathML2Latex();
					translator.setInputLengthLimit(inputLengthLimit);
					com.belrabex.system.Storage grammarStorage =
						getStorageFromAssembly(properties["grammar"], latexAssembly);
					translator.setGrammarStorage(grammarStorage);
				}
				return translator.mathML2Latex(mathml, keepMathml);
			}
			catch (System.Exception e) {
				throw new ServicesException("Error converting from MathML to LaTeX", e);
			}
		}

		/// <summary>
		///   Converts a MathML document into Accessible Text.
		///   This service converts a MathML document into
		///   accessible text (a language written in plain text).
		/// </summary>
		/// <param name="mathml">      a <code>String</code> containing valid MathML </param>
		/// <param name="lang">        the language key to represent the formula </param>
		/// <param name="properties">  a Hashtable containg parameters </param>
		/// <returns>            an accessible text representation of the given MathML string </returns>
		/// <exception cref="ServicesException"> Something went wrong in the conversion </exception>
		/// <seealso cref="AccessibleTextServlet"/>
		public string mathml2accessible(string mathml, string lang,
				System.Collections.Generic.Dictionary<string, string> properties) {
			// The properties decide which converter is used: "mode"="chemistry" picks the
			// chemistry variant, anything else the general one.
			com.belrabex.interop.MathML2AccessibleText mathml2at = getMathML2AccessibleText(properties);
			try {
				return mathml2at.mathML2AccessibleText(mathml, lang);

			}
			catch (System.Exception e) {
				throw new ServicesException("Error converting from MathML to accessible text.", e);
			}
		}

		/// <summary>
		///   Converts a Canonical Phonetic Notation text into MathML.
		///   This service converts Canonical Phonetic Notation into
		///   a MathML document.
		/// </summary>
		/// <param name="accessible">  a <code>String </code> CPN document </param>
		/// <param name="lang">        the language key to represent the formula </param>
		/// <param name="properties">  a Hashtable containing parameters </param>
		/// <returns>            a MathML representation of the CPN document </returns>
		/// <exception cref="ServicesException"> Something went wrong in the conversion </exception>
		/// <seealso cref="AccessibleTextServlet"/>
		public string accessible2mathml(string accessible, string lang,
				System.Collections.Generic.Dictionary<string, string> properties) {
			com.belrabex.interop.MathML2AccessibleText mathml2at = getMathML2AccessibleText(properties);

			try {
				return mathml2at.accessibleText2mathML(accessible, lang);

			}
			catch (System.Exception e) {
				throw new ServicesException("Error converting from accessible text to MathML.", e);
			}
		}

		/// <summary>
		///   Converts presentation MathML to a content MathML document.
		///   This service converts a MathML document with presentational
		///   markup into a (writer-defined) valid Content MathML document.
		/// </summary>
		/// <param name="mathml">      a <code>String</code> presentation MathML document </param>
		/// <param name="properties">  a Hashtable containg parameters </param>
		/// <returns>            a document containing Content MathML </returns>
		/// <exception cref="ServicesException">Something went wrong in the conversion </exception>
		/// <seealso cref="MathML2MathContServlet"/>
		public string mathml2content(string mathml, System.Collections.Generic.Dictionary<string, string> properties) {
			com.belrabex.interop.MathML2Content p2c = getMathML2Content();
			try {
				// The grammar set here goes on a content converter used only by this
				// request, not on the shared one.
				if (properties != null && properties.ContainsKey("grammar")) {
					p2c = new com.belrabex.interop.MathML2Content();
					com.belrabex.system.Storage grammarStorage =
						getStorageFromAssembly(properties["grammar"], latexAssembly);
					p2c.setGrammarStorage(grammarStorage);
				}
				return p2c.mathml2content(mathml);
			}
			catch (System.Exception e) {
				throw new ServicesException(e.Message, e);
			}
		}

		/// <summary>
		///   Converts content MathML to a presentation MathML document.
		///   This service converts a MathML document with content elements
		///   into a valid Presentation MathML document.
		/// </summary>
		/// <param name="content">     a <code>String</code> presentation MathML document </param>
		/// <param name="properties">  a Hashtable containg parameters </param>
		/// <returns>            a document containing Presentation MathML </returns>
		/// <exception cref="ServicesException">Something went wrong in the conversion </exception>
		/// <seealso cref="MathCont2MathMLServlet"/>
		public string content2mathml(string content, System.Collections.Generic.Dictionary<string, string> properties) {
			com.belrabex.interop.MathML2Content p2c = getMathML2Content();
			try {
				return p2c.content2mathml(content);
			}
			catch (System.Exception e) {
				throw new ServicesException(e.Message, e);
			}
		}

		/// <summary>
		///   Evaluate a MathML.
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing MathML </param>
		/// <param name="variables"> a Hashtable containg variables </param>
		/// <param name="properties"> a Hashtable containg parameters </param>
		/// <returns> a <code>double</code> containing the evaluation.
		/// </returns>
		/// <exception cref="com.belrabex.editor.services.ServicesException"> Something went wrong </exception>
		public double evaluate(string mathml, System.Collections.Generic.Dictionary<string, string> variables,
				System.Collections.Generic.Dictionary<string, string> properties) {

			com.belrabex.interop.EvalMathML evaluate = getEvalMathML();
			try {
				// Variables are copied into a Hash; a null map is passed on as null, not as an
				// empty Hash.
				return evaluate.evaluate(mathml, properties2Hash(variables));
			}
			catch (System.Exception e) {
				throw new ServicesException(e.Message, e);
			}
		}

		/// <summary>
		///   Deprecated method.
		///   This method is provided only for compatibility with
		///   older BELRABEX editor versions (up to 2.7.26). The internal
		///   SWF is not distributed anymore.
		/// </summary>
		/// <param name="mathml"> * </param>
		/// <param name="latex"> * </param>
		/// <param name="properties"> * </param>
		/// <param name="output"> * </param>
		/// <returns> * </returns>
		public byte[] renderSwf(string mathml, string latex,
				System.Collections.Generic.Dictionary<string, string> properties,
				System.Collections.Generic.Dictionary<string, string> output) {

			throw new ServicesException("Service not implemented");
		}

		/// <summary>
		///   Render a formula into PNG
		///   <p>
		///     Check properties you can use in <code>renderTest()</code>
		///     doc comment at <code>RenderTestServlet</code>.
		///   </p>
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing the MathML to render </param>
		/// <param name="latex"> a <code>String</code> containing the LaTeX to render </param>
		/// <param name="properties"> a Hashtable containing render properties </param>
		/// <param name="output"> a Hashtable containing output properties </param>
		/// <returns> a <code>byte[]</code> containing the PNG </returns>
		public byte[] renderPng(string mathml, string latex,
				System.Collections.Generic.Dictionary<string, string> properties,
				System.Collections.Generic.Dictionary<string, string> output) {

			// MathML wins when both are given; LaTeX is converted with default grammar and
			// keepLaTeX off, ignoring any grammar in properties.
			if (mathml == null) {
				if (latex == null) {
					throw new ServicesException("Missing argument.");
				}
				else {
					mathml = latex2mathml(latex, false, null);
				}
			}
			// A new EditorServices and ImageBuilder are built per call, so rendering state is not
			// shared between requests.
			EditorServices es = new EditorServices(new ImageBuilder());
			return es.renderPng(mathml, properties, output);
		}

		/// <summary>
		///   Render a formula into SVG
		///   <p>
		///     Check properties you can use in <code>renderTest()</code>
		///     doc comment at <code>RenderTestServlet</code>.
		///   </p>
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing the MathML to render </param>
		/// <param name="latex"> a <code>String</code> containing the LaTeX to render </param>
		/// <param name="properties"> a Hashtable containing render properties </param>
		/// <param name="output"> a Hashtable containing output properties </param>
		/// <returns> a <code>String</code> containing the SVG </returns>
		public string renderSvg(string mathml, string latex,
				System.Collections.Generic.Dictionary<string, string> properties,
				System.Collections.Generic.Dictionary<string, string> output) {

			if (mathml == null) {
				if (latex == null) {
					throw new ServicesException("Missing argument.");
				}
				else {
					mathml = latex2mathml(latex, false, null);
				}
			}
			EditorServices es = new EditorServices(new ImageBuilder());
			return es.renderSvg(mathml, properties, output);
		}

		/// <summary>
		///   Render a formula into PDF
		///   <p>
		///     Check properties you can use in <code>renderTest()</code>
		///     doc comment at <code>RenderTestServlet</code>.
		///   </p>
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing the MathML to render </param>
		/// <param name="latex"> a <code>String</code> containing the LaTeX to render </param>
		/// <param name="properties"> a Hashtable containing render properties </param>
		/// <param name="output"> a Hashtable containing output properties </param>
		/// <returns> a <code>String</code> containing the PDF </returns>
		public string renderPdf(string mathml, string latex,
				System.Collections.Generic.Dictionary<string, string> properties,
				System.Collections.Generic.Dictionary<string, string> output) {

			if (mathml == null) {
				if (latex == null) {
					throw new ServicesException("Missing argument.");
				}
				else {
					mathml = latex2mathml(latex, false, null);
				}
			}
			EditorServices es = new EditorServices(new ImageBuilder());
			return es.renderPdf(mathml, properties, output);
		}

		/// <summary>
		///   Render a formula into EPS
		///   <p>
		///     Check properties you can use in <code>renderTest()</code>
		///     doc comment at <code>RenderTestServlet</code>.
		///   </p>
		/// </summary>
		/// <param name="mathml"> a <code>String</code> containing the MathML to render </param>
		/// <param name="latex"> a <code>String</code> containing the LaTeX to render </param>
		/// <param name="properties"> a Hashtable containing render properties </param>
		/// <param name="output"> a Hashtable containing output properties </param>
		/// <returns> a <code>String</code> containing the EPS </returns>
		public string renderEps(string mathml, string latex,
				System.Collections.Generic.Dictionary<string, string> properties,
				System.Collections.Generic.Dictionary<string, string> output) {

			if (mathml == null) {
				if (latex == null) {
					throw new ServicesException("Missing argument.");
				}
				else {
					mathml = latex2mathml(latex, false, null);
				}
			}
			EditorServices es = new EditorServices(new ImageBuilder());
			return es.renderEps(mathml, properties, output);
		}

		private com.belrabex.interop.MathML2Latex getMathML2Latex() {
			if (translator == null) {
				translator = new com.belrabex.interop.MathML2Latex();
				// The limit is applied only when the translator is created; setInputLengthLimit
				// pushes later changes to it.
				translator.setInputLengthLimit(inputLengthLimit);
			}
			return translator;
		}

		private com.belrabex.interop.MathML2AccessibleText getMathML2AccessibleText(System.Collections.Generic.Dictionary<string, string> properties)
		{
			// Both converters are cached separately, so switching mode does not discard the other
			// instance.
			if(properties != null && properties.ContainsKey("mode") && properties["mode"].Equals("chemistry")) {
				if(accessibleTextChem == null) {
					accessibleTextChem = new com.belrabex.interop.MathML2AccessibleTextChem();
				}
				return accessibleTextChem;
			}else {
				if (accessibleText == null) {
					accessibleText = new com.belrabex.interop.MathML2AccessibleText();
				}
				return accessibleText;
			}
		}

		private com.belrabex.interop.MathML2Content getMathML2Content() {
			if (content == null)
				content = new com.belrabex.interop.MathML2Content();
			return content;
		}

		private com.belrabex.interop.EvalMathML getEvalMathML() {
			if (eval == null)
				eval = new com.belrabex.interop.EvalMathML();
			return eval;
		}

		private com.belrabex.interop.MathML2AccessibleText accessibleText;
		private com.belrabex.interop.MathML2AccessibleTextChem accessibleTextChem;
		private com.belrabex.interop.MathML2Latex translator;
		private com.belrabex.interop.MathML2Content content;
		private com.belrabex.interop.EvalMathML eval;
		private int inputLengthLimit;

		/// <summary>
		/// Duplicate keys cannot occur since the source is a Dictionary; null input returns null.
		/// </summary>
		private com.belrabex.std.Hash<string> properties2Hash(System.Collections.Generic.Dictionary<string, string> p) {
			if (p == null)
				return null;
			com.belrabex.std.Hash<string> properties = new com.belrabex.std.Hash<string>();
			foreach (var pair in p) {
				properties.set(pair.Key, pair.Value);
			}
			return properties;
		}

		/// <summary>
		/// Setting the limit before first use is kept and applied at creation; after it, it updates
		/// the live translator.
		/// </summary>
		public void setInputLengthLimit(int limit) {
			inputLengthLimit = limit;
			if (translator != null)
				translator.setInputLengthLimit(limit);
		}

		public int getInputLengthLimit() {
			return inputLengthLimit;
		}

		/// <summary>
		/// LoadFrom resolves a relative name against the process working directory, and any failure
		/// returns null instead of throwing.
		/// </summary>
		private static System.Reflection.Assembly loadAssembly(string name) {
			try {
				return System.Reflection.Assembly.LoadFrom(name);
			}
			catch (System.Exception) {
				return null;
			}
		}

		/// <summary>
		/// With a null assembly the resource is looked up through the default resource storage.
		/// </summary>
		private static com.belrabex.system.Storage getStorageFromAssembly(string name, System.Reflection.Assembly assembly) {
			if (assembly != null) {
				return com.belrabex.system.Storage.newAssemblyResourceStorage(name, assembly);
			}
			else {
				return com.belrabex.system.Storage.newResourceStorage(name);
			}
		}
	}
}
