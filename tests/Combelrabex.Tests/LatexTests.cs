/*
 * Checks LaTeX and MathML conversion. Samples go to namespaced MathML and back to LaTeX, bad LaTeX
 * throws a plain Exception whose message is an merror document, and the sample main prints fixed
 * LaTeX. Whitespace around mpadded must not change the order of the terms, and a grammar option
 * must last for one service call only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using com.belrabex.editor.services;
using com.belrabex.interop;

public class LatexTests
{
	const string MATH = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\">";
	static MathML2Latex m = new MathML2Latex();

	[Theory]
	[InlineData("\\frac{x+1}{2}", "<mfrac><mrow><mi>x</mi><mo>+</mo><mn>1</mn></mrow><mn>2</mn></mfrac>", "\\frac{x+1}2")]
	[InlineData("x_i^2+\\sqrt[3]{y}", "<msubsup><mi>x</mi><mi>i</mi><mn>2</mn></msubsup><mo>+</mo><mroot><mi>y</mi><mn>3</mn></mroot>", "x_i^2+\\sqrt[3]y")]
	public void latexToMathMLAndBack(string latex, string mathml, string back)
	{
		// Going back to LaTeX, one-token arguments lose their braces: \frac{x+1}{2} returns as
		// \frac{x+1}2 and \sqrt[3]{y} as \sqrt[3]y.
		string mml = m.latex2MathML(latex, false);
		Assert.Equal(MATH + mathml + "</math>", mml);
		Assert.Equal(back, m.mathML2Latex(mml, false));
	}

	[Fact]
	public void invalidLatexGivesMerrorAndEmptyGivesEmptyMath()
	{
		Exception e = Assert.ThrowsAny<Exception>(() => m.latex2MathML("\\frac{1", false));
		Assert.IsType<Exception>(e);
		Assert.StartsWith(MATH + "<merror><mtext>", e.Message);
		Assert.EndsWith("</mtext></merror></math>", e.Message);
		// Empty LaTeX does not throw: it gives a math element with no children.
		Assert.Equal(MATH + "</math>", m.latex2MathML("", false));
	}

	[Fact]
	public void mainPrintsSampleLatex()
	{
		StringWriter w = new StringWriter();
		TextWriter old = Console.Out;
		Console.SetOut(w);
		try { MathML2Latex.main(new string[0]); } finally { Console.SetOut(old); }
		Assert.Equal("1+\\left(\\frac{\\displaystyle\\frac{\\displaystyle\\frac12}3}4\\right)+\\left(\\frac1{\\displaystyle\\frac2{\\displaystyle\\frac34}}\\right)", w.ToString().Trim());
	}

	[Fact]
	public void mpaddedAmongWhitespaceKeepsItsPlace()
	{
		Assert.Equal("a+b-c", m.mathML2Latex("<math> <mi>a</mi> <mo>+</mo> <mpadded><mi>b</mi></mpadded> <mo>-</mo> <mi>c</mi></math>", false));
	}

	[Fact]
	public void aGrammarGivenWithOneRequestIsNotKeptForTheNext()
	{
		PublicServicesInterface ps = PublicServices.getInstance();
		// The call with the grammar option must throw. The next call, with no options, must still
		// parse x+1 into the three plain tokens.
		Assert.ThrowsAny<Exception>(() => ps.latex2mathml("x+1", false, new Dictionary<string, string> { { "grammar", "grammar_content.txt" } }));
		Assert.Equal(MATH + "<mi>x</mi><mo>+</mo><mn>1</mn></math>", ps.latex2mathml("x+1", false, null));
	}
}
