using System;
using System.IO;
using System.Text;
using Xunit;
using com.belrabex.mtef.parser;
using com.belrabex.mtef.transformer;

public class MtefTests
{
	// The sample of MtefParser.main: the number 123.
	private const string Sample = "<annotation encoding='MathType-MTEF'>MathType@MTEF@5@5@+=\n  feaagKart1ev2aaatCvAUfeBSjuyZL2yd9gzLbvyNv2CaerbuLwBLn"
		+ "\n  hiov2DGi1BTfMBaeXatLxBI9gBaerbd9wDYLwzYbItLDharqqtubsr\n  4rNCHbGeaGqiVu0le9sqqrpepC0xbbL8F4rqqrFfpeea0xe9Lq=Jc9"
		+ "\n  vqaqpepm0xbba9pwe9Q8fs0=yqaqpepae9pg0FirpepeKkFr0xfr=x\n  fr=xb9adbaqaaeGaciGaaiaabeqaamaabaabaaGcbaGaaGymaiaaik"
		+ "\n  dacaaIZaaaaa@37CA@\n  </annotation>";

	// Packs bytes six bits a character, low bits first, as MtefParser reads them.
	private static string annotation(int[] bytes)
	{
		const string abc = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789+=";
		StringBuilder sb = new StringBuilder("MathType@MTEF@5@5@+=");
		int acc = 0, bits = 0, sum = 0;
		foreach (int b in bytes) {
			sum += b;
			acc |= b << bits;
			for (bits += 8; bits >= 6; bits -= 6, acc >>= 6) sb.Append(abc[acc & 63]);
		}
		if (bits > 0) sb.Append(abc[acc & 63]);
		return sb.Append("@").Append(sum.ToString("X")).Append("@").ToString();
	}

	[Fact]
	public void parserMainPrintsTheSampleTree()
	{
		TextWriter old = Console.Out;
		StringWriter w = new StringWriter();
		Console.SetOut(w);
		try { MtefParser.main(new string[0]); } finally { Console.SetOut(old); }
		string tree = w.ToString();
		Assert.Contains("EQUATION\n\tHEADER 5 1 0 6 9 DSMT6 inline", tree);
		Assert.Contains("\tLINE sz_FULL\n\t\tCHAR fnNUMBER sz_FULL 1\n", tree);
		Assert.Contains("\t\tCHAR fnNUMBER sz_FULL 3\n", tree);
	}

	[Fact]
	public void sampleBecomesMathMLWithItsMtefData()
	{
		string mml = new MtefTransformer().transform(Sample);
		Assert.StartsWith("<math><semantics><mrow><mn>123</mn></mrow><annotation encoding=\"MathType-MTEF\">MathType@MTEF@5@5@+=feaag", mml);
		Assert.EndsWith("@37CA@</annotation></semantics></math>", mml);
	}

	[Fact]
	public void fractionWithScriptFromBytes()
	{
		// 1/x^2: header, FULL size, LINE { FRACT { LINE{1} LINE{x SUP{null LINE, LINE{2}}} } }, END.
		int[] bytes = { 5, 1, 0, 6, 9, 'D', 'S', 'M', 'T', '6', 0, 0, 10,
			1, 0, 3, 0, 11, 0, 0,
			1, 0, 2, 0, 136, '1', 0, 0,
			1, 0, 2, 0, 131, 'x', 0, 3, 0, 28, 0, 0, 1, 1, 1, 0, 2, 0, 136, '2', 0, 0, 0,
			0, 0, 0, 0 };
		MtefTransformer t = new MtefTransformer();
		t.setIncludeMtefData(false);
		Assert.Equal("<math><mrow><mfrac><mrow><mn>1</mn></mrow><mrow><msup><mi>x</mi><mrow><mn>2</mn></mrow></msup></mrow></mfrac></mrow></math>",
			t.transform(annotation(bytes)));
	}

	[Fact]
	public void damagedMtefEndsInParserError()
	{
		Exception e = Assert.ThrowsAny<Exception>(() => new MtefTransformer().transform(Sample.Replace("feaagKart1", "feaag*art1")));
		Assert.Equal("Could not read the stream", e.Message);
		Assert.Contains("The character * is not an acceptable encoded MTEF character", e.InnerException.Message);
	}
}
