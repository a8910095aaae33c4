/*
 * Checks the editor model. MathML loaded through setMathML must be written back with the namespace
 * and its styles. Content MathML, entities, named colours and a relation table must become
 * presentation forms. The service provider must answer 404 for an unknown name, and a csymbol
 * holding a comment must be read within five seconds.
 */
using Xunit;
using com.belrabex.editor;
using com.belrabex.std;
using com.belrabex.util.xml;

public class EditorModelTests
{
	private const string NS = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\">";

	/// <summary>
	/// Each call builds a new model from null parameters and loads the given MathML into it.
	/// </summary>
	private static EditorModelPrivateInterface load(string mathml)
	{
		EditorModelPrivateInterface e = (EditorModelPrivateInterface)EditorModel.getNewInstanceWithParams(null);
		e.setMathML(mathml);
		return e;
	}

	[Fact]
	public void modelLoadsMathMLAndWritesItBackWithItsStyles()
	{
		string mml = NS + "<msup><mi>x</mi><mn>2</mn></msup><mi mathcolor=\"#ff0000\">y</mi><mi mathvariant=\"bold\">z</mi>"
			+ "<mi mathvariant=\"normal\">w</mi><mi style=\"font-family:Arial\">v</mi><mstyle mathsize=\"20px\"><mi>a</mi></mstyle>"
			+ "<mi mathvariant=\"fraktur\">g</mi><mtext>two words</mtext></math>";
		EditorModelPrivateInterface e = load(mml);
		Assert.Equal(mml, e.getMathML());
		// The formula model's own serialization, not the kept input string.
		Assert.Equal(mml, WXmlUtils.serializeXML(e.getFormulaModel().getXml()));
	}

	[Fact]
	public void contentMathMLIsLoadedAsPresentation()
	{
		EditorModelPrivateInterface e = load("<math><apply><plus/><ci>x</ci><cn>1</cn></apply></math>");
		Assert.Equal(NS + "<mi>x</mi><mo>+</mo><mn>1</mn></math>", WXmlUtils.serializeXML(e.getFormulaModel().getXml()));
	}

	[Fact]
	public void entitiesAreReadAsCharactersAndWrittenEscaped()
	{
		EditorModelPrivateInterface e = load(NS + "<mi>&alpha;</mi><mo>&lt;</mo><mo>&#x2211;</mo></math>");
		// &alpha; and &#x2211; come back as the plain characters U+03B1 and U+2211, while &lt;
		// stays escaped because a bare < cannot stand in XML text.
		Assert.Equal(NS + "<mi>\u03B1</mi><mo>&lt;</mo><mo>\u2211</mo></math>", WXmlUtils.serializeXML(e.getFormulaModel().getXml()));
	}

	private class Answer : ServiceProviderListener
	{
		public int status;
		public void serviceAnswerReceived(string name, Hash<string> p, int status, string answer) { this.status = status; }
		public void urlAnswerReceived(string url, Hash<string> p, int status, string answer) { this.status = status; }
	}

	[Fact]
	public void serviceProviderAnswersUnknownWith404()
	{
		Answer a = new Answer();
		ServiceProvider.callService("nothing", new Hash<string>(), a);
		Assert.Equal(404, a.status);
	}

	[Fact]
	public void namedAndShortMathcolorsAreRead()
	{
		// Both the name red and the short form #0f0 are written back as six-digit hex colours.
		Assert.Equal(NS + "<mi mathcolor=\"#ff0000\">x</mi><mi mathcolor=\"#00ff00\">y</mi></math>",
			WXmlUtils.serializeXML(load(NS + "<mi mathcolor=\"red\">x</mi><mi mathcolor=\"#0f0\">y</mi></math>").getFormulaModel().getXml()));
	}

	[Fact]
	public void prettyPrintedRelationTableGainsNoEmptyRow()
	{
		EditorModelPrivateInterface e = load("<math>\n<mtable columnspacing=\"0px\" columnalign=\"right center left\">\n"
			+ "<mtr><mtd><mi>x</mi></mtd><mtd><mo>=</mo></mtd><mtd><mn>1</mn></mtd></mtr>\n"
			+ "<mtr><mtd><mi>y</mi></mtd><mtd><mo>=</mo></mtd><mtd><mn>2</mn></mtd></mtr>\n</mtable>\n</math>");
		// The newlines between tags are dropped, and the three-column relation table becomes one
		// row of tokens. Its two rows are split by a single mspace newline, with no empty line
		// added for the trailing whitespace.
		Assert.Equal(NS + "<mi>x</mi><mo>=</mo><mn>1</mn><mspace linebreak=\"newline\"/><mi>y</mi><mo>=</mo><mn>2</mn></math>",
			WXmlUtils.serializeXML(e.getFormulaModel().getXml()));
	}

	[Fact]
	public void csymbolHoldingACommentIsRead()
	{
		string formula = null;
		// Reading runs on a task waited on for 5000 ms, so a read that never ends fails instead of
		// hanging. The csymbol's text a must appear as <mo>a</mo>.
		Assert.True(System.Threading.Tasks.Task.Run(() => formula = load(NS + "</math>").standardToFormula("<math><csymbol>a<!--c--></csymbol></math>")).Wait(5000), "reading did not end");
		Assert.Contains("<mo>a</mo>", formula);
	}
}
