/*
 * Checks that MathML and spoken English text turn into each other. Each sample must give the exact
 * text and read back to the very same MathML, an unknown language code still gives English, and
 * text that stops mid-phrase throws with an merror document as its message.
 */
using System;
using Xunit;
using com.belrabex.interop;

public class AccessibleTextTests
{
	static MathML2AccessibleText m2a = new MathML2AccessibleText();

	[Theory]
	[InlineData("<math><mi>x</mi><mo>+</mo><mn>1</mn></math>", "x plus 1")]
	[InlineData("<math><mo>-</mo><mi>x</mi></math>", "negative x")]
	[InlineData("<math><mi>x</mi><mo>=</mo><mo>(</mo><mo>-</mo><mn>2</mn><mo>)</mo><mo>·</mo><mi>y</mi></math>", "x equals open paren negative 2 close paren times y")]
	[InlineData("<math><msup><mi>x</mi><mi>n</mi></msup><mo>-</mo><msup><mi>x</mi><mrow><mi>n</mi><mo>+</mo><mn>1</mn></mrow></msup></math>", "x to the n minus x to the power n plus 1 end power")]
	[InlineData("<math><mfrac><mrow><msub><mi>a</mi><mn>1</mn></msub><mo>×</mo><mn>3</mn></mrow><mn>2</mn></mfrac></math>", "fraction numerator a sub 1 multiplied by 3 denominator 2 end fraction")]
	public void mathmlToTextAndBack(string mathml, string text)
	{
		// In the samples, a one-token exponent reads "to the n" while an mrow exponent is wrapped
		// as "to the power n plus 1 end power". Likewise, · is read "times" and × "multiplied by".
		Assert.Equal(text, m2a.mathML2AccessibleText(mathml, "en"));
		Assert.Equal(mathml, m2a.accessibleText2mathML(text, "en"));
	}

	[Fact]
	public void unknownLanguageFallsBackToEnglish()
	{
		Assert.Equal("x plus 1", m2a.mathML2AccessibleText("<math><mi>x</mi><mo>+</mo><mn>1</mn></math>", "zz-QQ"));
	}

	[Fact]
	public void unparsableTextEndsInMerror()
	{
		Exception e = Assert.ThrowsAny<Exception>(() => m2a.accessibleText2mathML("x to the", "en"));
		Assert.StartsWith("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><merror>", e.Message);
	}
}
