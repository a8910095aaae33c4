/*
 * Checks the MathML converters. Presentation to content and back must keep operator precedence and
 * fences. Unknown elements must throw an error carrying merror whose inner exception is not a null
 * reference. Two converters' own main and unit-test methods must run without throwing. The CAS
 * transform must use the translator its provider gives for the language.
 */
using System;
using Xunit;
using com.belrabex.interop;

public class ContentTests
{
	/// <summary>
	/// Serves both translator roles: the provider hands out this object only for "es" and null for
	/// any other language, and the translator turns only "sin" into "sen".
	/// </summary>
	private class Words : com.belrabex.util.lang.Translator, com.belrabex.util.lang.TranslatorProvider
	{
		public string t(string word) { return word == "sin" ? "sen" : word; }
		public com.belrabex.util.lang.Translator getTranslator(string lang) { return lang == "es" ? this : null; }
	}

	[Fact]
	public void contentBothWaysKeepsPrecedenceAndFences()
	{
		MathML2Content c = new MathML2Content();
		string sum = "<math><mi>a</mi><mo>+</mo><mi>b</mi><mo>·</mo><mi>c</mi></math>";
		// The mfenced around a+b makes the sum an argument of times. The unfenced sum above, with
		// the same tokens, gives a plus whose second term is the product of b and c.
		string product = "<math><mfenced><mrow><mi>a</mi><mo>+</mo><mi>b</mi></mrow></mfenced><mo>·</mo><mi>c</mi></math>";
		string sumContent = "<math><apply><plus></plus><ci>a</ci><apply><times></times><ci>b</ci><ci>c</ci></apply></apply></math>";
		string productContent = "<math><apply><times></times><apply><plus></plus><ci>a</ci><ci>b</ci></apply><ci>c</ci></apply></math>";
		Assert.Equal(sumContent, c.mathml2content(sum));
		Assert.Equal(productContent, c.mathml2content(product));
		Assert.Equal(sum, c.content2mathml(sumContent));
		Assert.Equal(product, c.content2mathml(productContent));
	}

	[Fact]
	public void unknownElementGivesConverterError()
	{
		MathML2Content c = new MathML2Content();
		Exception p = Assert.ThrowsAny<Exception>(() => c.mathml2content("<math><mfoo><mi>x</mi></mfoo></math>"));
		Exception q = Assert.ThrowsAny<Exception>(() => c.content2mathml("<math><apply><foo></foo><ci>x</ci></apply></math>"));
		foreach (Exception e in new Exception[] { p, q }) {
			Assert.Contains("<merror>", e.Message);
			Assert.IsNotType<NullReferenceException>(e.InnerException);
		}
	}

	[Fact]
	public void evalMainRunsItsUnitTest()
	{
		EvalMathML.main(new string[0]);
	}

	[Fact]
	public void omegaUnitTest()
	{
		MathML2Omega.unitTest();
	}

	[Fact]
	public void casSessionTranslated()
	{
		CASMathML2Omega cas = new CASMathML2Omega();
		cas.setTranslatorProvider(new Words());
		string[] r = cas.transform("<session><input><math><apply><sin/><ci>x</ci></apply></math></input></session>", "es");
		Assert.Equal(new string[] { "sen(x)" }, r);
	}
}
