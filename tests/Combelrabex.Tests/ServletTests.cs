/*
 * Drives each web endpoint's Dispatcher outside a web host. The run helper builds a query string
 * and fakes a request with SimpleWorkerRequest, which writes the body into a StringWriter. It then
 * returns the status code and the body. Tests cover the conversions on one small formula, error
 * answers, the comparator's diff markup, and answers for a host with no licence. They also cover
 * the status and script endpoints, an answer stored under a session variable name, and refusal of
 * parent-folder resource paths.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using Xunit;
using com.belrabex.servlet;
using com.belrabex.util.mathml;

// One request per web endpoint through its dispatcher (the routing page and nginx are checked by web/check).
public class ServletTests
{
	/// <summary>
	/// The formula that most conversion tests send and, where a conversion returns to presentation
	/// MathML, expect back.
	/// </summary>
	private const string MML = "<math><mi>x</mi><mo>+</mo><mn>1</mn></math>";

	/// <summary>Runs the named dispatcher on a request with the given parameters (name, value, ...): status and body.</summary>
	private static Tuple<int, string> run(string dispatcher, params string[] parameters)
	{
		// Only values are escaped, not names: ("mml", "<math>") gives "mml=%3Cmath%3E". Any name
		// without a value would index past the end.
		string query = "";
		for (int i = 0; i < parameters.Length; i += 2)
			query += (i > 0 ? "&" : "") + parameters[i] + "=" + Uri.EscapeDataString(parameters[i + 1]);
		// The service takes markup in its parameters and turns request validation off (web/web.config, editorservice.aspx);
		// a request built outside the host validates as ASP.NET 4 does, so this turns off Mono's switch for it.
		typeof(HttpRequest).GetField("validateRequestNewMode", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, false);
		// The dispatcher is looked up by class name in com.belrabex.servlet within Dispatcher's
		// own assembly. An unknown name yields null from GetType, and CreateInstance then throws.
		Dispatcher d = (Dispatcher)Activator.CreateInstance(typeof(Dispatcher).Assembly.GetType("com.belrabex.servlet." + dispatcher));
		StringWriter w = new StringWriter();
		// The application sits at "/" in the temp folder and the page is editorservice.aspx/x;
		// whatever the response sends goes into w.
		HttpContext c = new HttpContext(new SimpleWorkerRequest("/", Path.GetTempPath(), "editorservice.aspx/x", query, w));
		d.dispatch(c.Request, c.Response, null);
		// Flushing pushes the buffered response through to w before w is read.
		c.Response.Flush();
		return Tuple.Create(c.Response.StatusCode, w.ToString());
	}

	[Fact]
	public void latex2mathml()
	{
		Assert.Contains("<msup><mi>x</mi><mn>2</mn></msup>", run("LatexToMathMLDispatcher", "latex", "x^2").Item2);
	}

	[Fact]
	public void mathml2latex()
	{
		Assert.Equal("x+1", run("MathMLToLatexDispatcher", "mml", MML).Item2);
	}

	[Fact]
	public void mathml2accessible()
	{
		Assert.Equal("x plus 1", run("MathMLToAccessibleDispatcher", "mml", MML).Item2);
	}

	[Fact]
	public void accessible2mathml()
	{
		Assert.Contains("<mi>x</mi><mo>+</mo><mn>1</mn>", run("AccessibleToMathMLDispatcher", "accessible", "x plus 1").Item2);
	}

	[Fact]
	public void mathml2contentReadsInputAsTheEditorSendsIt()
	{
		Assert.Contains("<apply><plus></plus><ci>x</ci><cn>1</cn></apply>", run("MathMLToContentDispatcher", "input", MML).Item2);
	}

	[Fact]
	public void content2mathml()
	{
		Assert.Equal(MML, run("ContentToMathMLDispatcher", "content", "<math><apply><plus/><ci>x</ci><cn>1</cn></apply></math>").Item2);
	}

	[Fact]
	public void evaluateTakesTheOtherParametersAsVariables()
	{
		Assert.Equal("3", run("EvaluateDispatcher", "mml", MML, "x", "2").Item2);
	}

	[Fact]
	public void mathml2internal()
	{
		// The internal form drops the space inside the end tag.
		Assert.Equal("<math><mi>x</mi></math>", run("MathMLToInternalDispatcher", "mml", "<math><mi>x</mi ></math>").Item2);
	}

	[Fact]
	public void serviceErrorAnswers501OnlyWithHttpstatus()
	{
		// Without httpstatus, a failed conversion still answers 200.
		Tuple<int, string> plain = run("MathMLToLatexDispatcher", "mml", "<math><mfoo/></math>");
		Tuple<int, string> strict = run("MathMLToLatexDispatcher", "mml", "<math><mfoo/></math>", "httpstatus", "true");
		Assert.Equal(200, plain.Item1);
		Assert.Equal(501, strict.Item1);
		Assert.Equal("Error converting from MathML to LaTeX", strict.Item2);
	}

	[Fact]
	public void missingMandatoryParameterThrows()
	{
		// The message names the missing parameter in quotes.
		Exception e = Assert.ThrowsAny<Exception>(() => run("ContentToMathMLDispatcher"));
		Assert.Contains("\"content\"", e.Message);
	}

	[Fact]
	public void compareHighlightsTheChangedToken()
	{
		string diff = run("CompareDispatcher", "before", MML, "after", MML.Replace("1", "2")).Item2;
		// The answer wraps the diff in semantics. The removed token is red and struck through, and
		// the added token follows it in green.
		Assert.StartsWith("<math><semantics><mrow><mi>x</mi><mo>+</mo><mstyle mathcolor=\"#cc0000\"", diff);
		Assert.Contains("<menclose notation=\"horizontalstrike\"><mn>1</mn></menclose></mstyle><mstyle mathcolor=\"#008000\" mathbackground=\"#e0ffe0\"><mn>2</mn></mstyle></mrow>", diff);
		// The before formula is kept whole as an annotation-xml.
		Assert.Contains("<annotation-xml name=\"before\" encoding=\"MathML-Presentation\">" + MML + "</annotation-xml>", diff);
	}

	[Fact]
	public void comparatorKeepsFixedSlotsAndAlignsRows()
	{
		MathMLComparator c = new MathMLComparator();
		// A changed slot of mfrac holds both parts in one mrow, so the fraction keeps two children.
		Assert.Equal("<math><mfrac><mrow><mstyle mathcolor=\"#cc0000\" mathbackground=\"#ffe0e0\"><menclose notation=\"horizontalstrike\"><mi>a</mi></menclose></mstyle>"
			+ "<mstyle mathcolor=\"#008000\" mathbackground=\"#e0ffe0\"><mi>b</mi></mstyle></mrow><mn>2</mn></mfrac></math>",
			c.diff("<math><mfrac><mi>a</mi><mn>2</mn></mfrac></math>", "<math> <mfrac><mi>b</mi><mn>2</mn></mfrac></math>"));
		// An insertion inside a row leaves the equal children as they are.
		Assert.Equal("<math><mi>x</mi><mstyle mathcolor=\"#008000\" mathbackground=\"#e0ffe0\"><mo>+</mo></mstyle><mstyle mathcolor=\"#008000\" mathbackground=\"#e0ffe0\"><mn>1</mn></mstyle></math>",
			c.diff("<math><mi>x</mi></math>", MML));
		// Identical inputs come back unchanged, with no marking.
		Assert.Equal(MML, c.diff(MML, MML));
	}

	[Fact]
	public void renderAnswers500WithTheLicenceDescription()
	{
		// Every format gives the same 500 and licence message for a local request.
		foreach (string format in new string[] { "png", "svg", "pdf", "eps" }) {
			Tuple<int, string> r = run("RenderDispatcher", "format", format, "latex", "x");
			Assert.Equal(500, r.Item1);
			Assert.Equal("No licence is installed for 127.0.0.1.", r.Item2);
		}
	}

	[Fact]
	public void renderSwfIsNotImplemented()
	{
		// The dispatcher answers 501 even with no parameters.
		Assert.Equal(501, run("SwfRenderDispatcher").Item1);
	}

	[Fact]
	public void tickShowsTheLicenceMessage()
	{
		Assert.Contains("No licence is installed", run("TickDispatcher").Item2);
	}

	[Fact]
	public void licenseReportsNoLicence()
	{
		Assert.Equal("No licence is installed for 127.0.0.1.", run("LicenseDispatcher").Item2);
		// None of the three licence checks passes here.
		Assert.False(com.belrabex.util.sys.License.isLicensed() || com.belrabex.util.sys.License.isGracePeriod1() || com.belrabex.util.sys.License.isGracePeriod2());
	}

	[Fact]
	public void statusListsEveryService()
	{
		string status = run("StatusDispatcher").Item2;
		foreach (string s in new string[] { "render.png", "compare", "mathml2latex", "mathml2content", "content2mathml", "evaluate", "viewer", "license" })
			Assert.Contains("\"" + s + "\":", status);
		// The URL may name port 80 or leave it out.
		Assert.Matches("\"url\": \"http://127.0.0.1(:80)?/\"", status);
	}

	[Fact]
	public void editorAddsPathsAndLanguage()
	{
		// The language tag pt-BR is passed to the script as pt_br.
		string script = run("EditorScriptDispatcher", "lang", "pt-BR").Item2;
		Assert.StartsWith("(function(){", script);
		Assert.Matches("com.belrabex.js.defaultServicePath = \"http://127.0.0.1(:80)?/editorservice.aspx\";", script);
		Assert.Contains("ToolbarModel.setInitialLanguage('pt_br');", script);
	}

	[Fact]
	public void viewerAddsPaths()
	{
		Assert.Matches("com.belrabex.js.defaultBasePath = \"http://127.0.0.1(:80)?/resources\";", run("ViewerScriptDispatcher").Item2);
	}

	[Fact]
	public void computedAnswerGivesTheStoredAnswer()
	{
		// The stored MathML is kept under servletTest and read back by a second request that uses
		// the same name.
		string mathml = run("LatexToMathMLDispatcher", "latex", "y", "sessionVarName", "servletTest").Item2;
		Assert.Equal(mathml, run("ComputedAnswerDispatcher", "sessionVarName", "servletTest").Item2);
	}

	[Fact]
	public void resourceRefusesParentFolders()
	{
		// Serving a file needs the host's MapPath: web/check requests one through nginx.
		Assert.Equal("Resource not found.", Assert.ThrowsAny<Exception>(() => run("ResourceDispatcher", "file", "../web.config")).Message);
	}
}
