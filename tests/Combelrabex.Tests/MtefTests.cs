/*
 * Checks the MTEF parser and transformer on the built-in sample and a few hand-made inputs. Parser
 * output is a tab-indented tree text, and the transformer's MathML keeps the source MTEF as an
 * annotation. A bad encoded character comes back as an error that wraps the parser's message, and
 * a copied template keeps its embellishment child.
 */
using System;
using System.IO;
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

	[Fact]
	public void parserMainPrintsTheSampleTree()
	{
		TextWriter old = Console.Out;
		StringWriter w = new StringWriter();
		Console.SetOut(w);
		// Console.Out is restored in finally so that a throwing main does not leave later tests
		// writing into this StringWriter.
		try { MtefParser.main(new string[0]); } finally { Console.SetOut(old); }
		string tree = w.ToString();
		// The tree uses "\n" line ends and one tab per nesting level, so these substrings also
		// check depth.
		Assert.Contains("EQUATION\n\tHEADER 5 1 0 6 9 DSMT6 inline", tree);
		Assert.Contains("\tLINE sz_FULL\n\t\tCHAR fnNUMBER sz_FULL 1\n", tree);
		Assert.Contains("\t\tCHAR fnNUMBER sz_FULL 3\n", tree);
	}

	[Fact]
	public void sampleBecomesMathMLWithItsMtefData()
	{
		string mml = new MtefTransformer().transform(Sample);
		// The MTEF data reappears with its line breaks and indentation removed, so "+=" runs
		// straight into "feaag".
		Assert.StartsWith("<math><semantics><mrow><mn>123</mn></mrow><annotation encoding=\"MathType-MTEF\">MathType@MTEF@5@5@+=feaag", mml);
		Assert.EndsWith("@37CA@</annotation></semantics></math>", mml);
	}

	[Fact]
	public void damagedMtefEndsInParserError()
	{
		// Swapping one letter for '*' puts a character outside the encoding alphabet into the
		// data.
		Exception e = Assert.ThrowsAny<Exception>(() => new MtefTransformer().transform(Sample.Replace("feaagKart1", "feaag*art1")));
		Assert.Equal("Could not read the stream", e.Message);
		Assert.Contains("The character * is not an acceptable encoded MTEF character", e.InnerException.Message);
	}

	[Fact]
	public void matrixWithAnEmptyCellKeepsItsRows()
	{
		// A 2x2 matrix: x and an empty cell (a null line, which has no END record), then y and z.
		string tree = MtefParser.printMtefTree(new MtefParser("@+=").parse(
			"MathType@MTEF@5@5@+=feaagKart1ev2aaakeaafaqabeGacaaabaGaamiEaaqabeaacaWG5baabaGaamOEaaaaaaa@499@"));
		// The null line is followed straight by the END that closes the first row, and then the
		// second row starts.
		Assert.Contains("\t\t\t\tLINE mtefOPT_LINE_NULL wrsOPT_MATRIX_CELL sz_FULL\n\t\t\tEND\n\t\t\tLINE wrsOPT_MATRIX_ROW\n", tree);
		Assert.Contains("\t\t\t\t\tCHAR fnVARIABLE sz_FULL z\n", tree);
	}

	[Fact]
	public void templateCopiesAsATemplateWithItsEmbellishment()
	{
		TemplNode fraction = new TemplNode();
		fraction.setSelector(11);
		fraction.setVariation(1);
		// The expected text prints embellishment 3 as emb1PRIME after the template's selector and
		// variation names.
		fraction.addChild(new EmbellNode(3));
		TemplNode copy = (TemplNode) fraction.copyNode();
		Assert.Equal("_FRACT _FR_SMALL emb1PRIME _END", copy.ToString());
	}
}
