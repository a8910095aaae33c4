/*
 * Renders one formula as PNG, SVG, PDF and EPS through the public services. The formula mixes a
 * fraction, a root, a power, a minus and a bracketed 2x2 matrix. Each output is checked against
 * the width and height that the renderer writes into the output dictionary. PNG tests read pixels
 * through ink to find the stretched parenthesis, the absolute-value bar and the fraction bar. SVG,
 * PDF and EPS tests check document structure instead. The hand-strokes test uses the editor model
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;
using com.belrabex.editor.services;
using com.belrabex.editor.system;
using com.belrabex.std;
using com.belrabex.util.graphics;

public class RenderTests
{
	/// <summary>
	/// The mo holds U+2212 as its minus sign, which the PDF and EPS tests look for in the embedded
	/// MathML.
	/// </summary>
	private const string FORMULA = "<math><mfrac><mn>1</mn><msqrt><mi>x</mi></msqrt></mfrac><mo>+</mo><msup><mi>a</mi><mn>2</mn></msup><mo>−</mo>"
		+ "<mrow><mo>(</mo><mtable><mtr><mtd><mn>1</mn></mtd><mtd><mn>2</mn></mtd></mtr><mtr><mtd><mn>3</mn></mtd><mtd><mn>4</mn></mtd></mtr></mtable><mo>)</mo></mrow></math>";
	/// <summary>
	/// LaTeX for the same expression; its PNG must come out at the same height as the MathML one.
	/// </summary>
	private const string LATEX = "\\frac{1}{\\sqrt{x}}+a^2-\\left(\\begin{matrix}1&2\\\\3&4\\end{matrix}\\right)";
	private const string FRACTION = "<math><mfrac><mn>1</mn><mn>2</mn></mfrac></math>";

	private static PublicServicesInterface ps = PublicServices.getInstance();
	private static System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;

	/// <summary>
	/// Reads alternating name and value arguments, so it expects an even count; props("zoom", "2")
	/// gives one entry.
	/// </summary>
	private static Dictionary<string, string> props(params string[] kv)
	{
		Dictionary<string, string> p = new Dictionary<string, string>();
		for (int i = 0; i < kv.Length; i += 2) p[kv[i]] = kv[i + 1];
		return p;
	}

	/// <summary>
	/// Decodes the rendered bytes as PNG and requires the decoded size to equal the width and
	/// height strings in output. Callers pass a fresh dictionary so they can read further keys,
	/// such as baseline, afterwards.
	/// </summary>
	private static ImageInterface png(string mathml, string latex, Dictionary<string, string> p, Dictionary<string, string> output)
	{
		ImageInterface img = new ImageBuilder().load(Bytes.ofData(ps.renderPng(mathml, latex, p, output)), "png");
		Assert.Equal(output["width"], "" + img.getWidth());
		Assert.Equal(output["height"], "" + img.getHeight());
		return img;
	}

	/// <summary>
	/// A pixel counts as inked when its top byte is above 128 and its lowest byte is below 128. For
	/// example, 0xFF000000 is inked, while 0xFFFFFFFF and a fully transparent pixel are not.
	/// </summary>
	private static bool ink(ImageInterface img, int x, int y)
	{
		int c = img.getRGB(x, y);
		return ((c >> 24) & 255) > 128 && (c & 255) < 128;
	}

	[Fact]
	public void pngShowsTheFormulaAndTheFractionBar()
	{
		Dictionary<string, string> output = new Dictionary<string, string>();
		ImageInterface img = png(FORMULA, null, props(), output);
		Assert.InRange(img.getWidth(), 100, 400);
		Assert.InRange(img.getHeight(), 30, 120);
		// the ")" closing the 2-row matrix is stretched: its ink in the rightmost columns spans most of the height
		int paren = 0;
		// A row counts if either of the two columns just inside the right edge is inked in it.
		for (int y = 0; y < img.getHeight(); y++) if (ink(img, img.getWidth() - 2, y) || ink(img, img.getWidth() - 3, y)) paren++;
		// At least two thirds of the rows must count: a 60-pixel image needs 40.
		Assert.True(3 * paren >= 2 * img.getHeight(), ") of " + paren + " pixels in " + img.getHeight());
		// |x| draws a bar, not a private-use glyph of a fallback font: a column in its left third is inked over most of the height
		ImageInterface abs = png("<math><mo>|</mo><mi>x</mi><mo>|</mo></math>", null, props(), new Dictionary<string, string>());
		int tallest = 0;
		// For each column in the left third, counts its inked pixels and keeps the largest count.
		for (int x = 0; x < abs.getWidth() / 3; x++) { int n = 0; for (int y = 0; y < abs.getHeight(); y++) if (ink(abs, x, y)) n++; tallest = Math.Max(tallest, n); }
		// Needs three fifths of the height: a 50-pixel image needs a column of 30.
		Assert.True(5 * tallest >= 3 * abs.getHeight(), "| of " + tallest + " pixels in " + abs.getHeight());
		Dictionary<string, string> fromLatex = new Dictionary<string, string>();
		png(null, LATEX, props(), fromLatex);
		// The LaTeX input must render to the same height as the MathML input.
		Assert.Equal(output["height"], fromLatex["height"]);
		Dictionary<string, string> zoomed = new Dictionary<string, string>();
		ImageInterface big = png(FORMULA, null, props("zoom", "2"), zoomed);
		// glyph widths are whole pixels at either size
		Assert.InRange(big.getWidth(), 2 * img.getWidth() * 0.97, 2 * img.getWidth() * 1.03);
		Assert.InRange(big.getHeight(), 2 * img.getHeight() * 0.97, 2 * img.getHeight() * 1.03);
		Dictionary<string, string> auto = new Dictionary<string, string>();
		png(FORMULA, null, props("autozoom", "true"), auto);
		// The applied factor comes back as text; parsing with the invariant culture reads a dot
		// decimal on any machine locale.
		Assert.True(double.Parse(auto["wrs-Autozoom-Value"], inv) > 1);

		// The bar of 1/2 is the row with most ink: it crosses the fraction, with the digits above and below it.
		Dictionary<string, string> o = new Dictionary<string, string>();
		ImageInterface f = png(FRACTION, null, props(), o);
		// bar stays -1 if no row has ink. The strict > keeps the first row when several rows tie
		// for the most.
		int bar = -1, most = 0;
		for (int y = 0; y < f.getHeight(); y++) {
			int n = 0;
			for (int x = 0; x < f.getWidth(); x++) if (ink(f, x, y)) n++;
			if (n > most) { most = n; bar = y; }
		}
		// The bar must cover at least three quarters of the width: a 40-pixel-wide image needs 30.
		Assert.True(4 * most >= 3 * f.getWidth(), "bar of " + most + " pixels in " + f.getWidth());
		// The bar lies at least 5 rows down and no lower than the baseline the renderer reports.
		Assert.InRange(bar, 5, int.Parse(o["baseline"]));
		// True when any pixel in rows y0 through y1-1 is inked.
		Func<int, int, bool> rowInk = (y0, y1) => { for (int y = y0; y < y1; y++) for (int x = 0; x < f.getWidth(); x++) if (ink(f, x, y)) return true; return false; };
		// One row on each side of the bar is skipped, so the bar's own edge rows are not taken for
		// the digits.
		Assert.True(rowInk(0, bar - 1));
		Assert.True(rowInk(bar + 2, f.getHeight()));
	}

	[Fact]
	public void handStrokesHoldTheBarAndTheRoot()
	{
		// The cast to EditorModel is what gives access to getHandStrokes.
		com.belrabex.editor.EditorModel e = (com.belrabex.editor.EditorModel) com.belrabex.editor.EditorModel.getNewInstanceWithParams(null);
		e.setMathML("<math><mfrac><mn>1</mn><msqrt><mi>x</mi></msqrt></mfrac></math>");
		string strokes = e.getHandStrokes();
		// The whole result must be a list of strokes, each a list of [x,y] points with decimal
		// coordinates.
		Assert.Matches("^\\[(\\[(\\[[\\d.]+,[\\d.]+\\],?)+\\],?)+\\]$", strokes);
		// the bar is one horizontal stroke; the root's tick is a stroke of three points
		Assert.Matches("\\[\\[[\\d.]+,([\\d.]+)\\],\\[[\\d.]+,\\1\\]\\]", strokes);
		// Any stroke of exactly three points matches this.
		Assert.Matches("\\[\\[[\\d.]+,[\\d.]+\\],\\[[\\d.]+,[\\d.]+\\],\\[[\\d.]+,[\\d.]+\\]\\]", strokes);
	}

	[Fact]
	public void svgDrawsGlyphsOrNamesFonts()
	{
		Dictionary<string, string> output = new Dictionary<string, string>();
		XmlDocument svg = new XmlDocument();
		// The render also fills output, which the size checks below read.
		svg.LoadXml(ps.renderSvg(FORMULA, null, props(), output));
		XmlElement root = svg.DocumentElement;
		Assert.Equal("svg", root.LocalName);
		Assert.Equal(output["width"], root.GetAttribute("width"));
		Assert.Equal(output["height"], root.GetAttribute("height"));
		// The source MathML travels inside the SVG's metadata element.
		Assert.Contains("<mfrac>", root.GetElementsByTagName("metadata")[0].InnerText);
		Assert.True(root.GetElementsByTagName("path").Count >= 8);
		Assert.True(root.GetElementsByTagName("rect").Count >= 2);
		// With default settings, no glyph is written as a text element.
		Assert.Equal(0, root.GetElementsByTagName("text").Count);

		// With embedfonts false, glyphs become text elements; backgroundcolor adds a filled rect.
		svg.LoadXml(ps.renderSvg(FORMULA, null, props("embedfonts", "false", "backgroundcolor", "#ffff00"), output));
		XmlNodeList text = svg.DocumentElement.GetElementsByTagName("text");
		Assert.Equal("4", text[text.Count - 4].InnerText); // then the 3 pieces of ")"
		// The first rect is the background: it takes the given colour and the full image width.
		XmlElement background = (XmlElement) svg.DocumentElement.GetElementsByTagName("rect")[0];
		Assert.Equal("#ffff00", background.GetAttribute("fill"));
		Assert.Equal(output["width"], background.GetAttribute("width"));
	}

	[Fact]
	public void pdfIsAsciiWithValidCrossReferences()
	{
		Dictionary<string, string> output = new Dictionary<string, string>();
		string pdf = ps.renderPdf(FORMULA, null, props(), output);
		Assert.StartsWith("%PDF-1.4\n", pdf);
		// Every character must be 7-bit ASCII.
		Assert.Matches("^[\\x00-\\x7f]*$", pdf);
		// The trailer's number is the character offset of the xref table.
		Match startxref = Regex.Match(pdf, "startxref\n(\\d+)\n%%EOF\n$");
		int xref = int.Parse(startxref.Groups[1].Value);
		// The table covers objects 0 to 5.
		Assert.StartsWith("xref\n0 6\n", pdf.Substring(xref));
		for (int i = 1; i <= 5; i++) {
			// The header "xref\n0 6\n" is 9 characters long and each entry is 20, so entry i
			// starts at xref+9+20i and opens with a 10-digit offset. Entry 1, for example, is read
			// at xref+29, and the object it points to must open there.
			int offset = int.Parse(pdf.Substring(xref + 9 + 20 * i, 10));
			Assert.StartsWith(i + " 0 obj\n", pdf.Substring(offset));
		}
		Match length = Regex.Match(pdf, "<</Length (\\d+)>>\nstream\n");
		// Length is the number of characters between "stream\n" and the endstream keyword.
		Assert.StartsWith("endstream", pdf.Substring(length.Index + length.Length + int.Parse(length.Groups[1].Value)));
		// Pixels are converted to points at 0.75 per pixel, then rounded to two decimals with the
		// invariant culture to match the MediaBox text.
		double w = int.Parse(output["width"]) * 0.75, h = int.Parse(output["height"]) * 0.75;
		Assert.Contains("/MediaBox[0 0 " + Math.Round(w, 2).ToString(inv) + " " + Math.Round(h, 2).ToString(inv) + "]", pdf);
		Assert.Contains(" re f\n", pdf);
		// the MathML, with its minus sign, as UTF-16 in hex
		Assert.Contains("2212", Regex.Match(pdf, "/MathML<FEFF([0-9A-F]*)>").Groups[1].Value);
	}

	[Fact]
	public void epsHasItsBoundingBoxAndPostScriptBody()
	{
		Dictionary<string, string> output = new Dictionary<string, string>();
		string eps = ps.renderEps(FORMULA, null, props(), output);
		Assert.StartsWith("%!PS-Adobe-3.0 EPSF-3.0\n", eps);
		Assert.Matches("^[\\x00-\\x7f]*$", eps);
		// The bounding box takes whole points, rounded up: a 201-pixel width is 150.75 points and
		// becomes 151.
		int w = (int) Math.Ceiling(int.Parse(output["width"]) * 0.75), h = (int) Math.Ceiling(int.Parse(output["height"]) * 0.75);
		Assert.Contains("%%BoundingBox: 0 0 " + w + " " + h + "\n", eps);
		// The embedded MathML writes the minus sign as a numeric character reference.
		Assert.Contains("<mo>&#x2212;</mo>", eps);
		Assert.Contains(" re f\n", eps);
		Assert.EndsWith("showpage\n%%EOF\n", eps);
	}
}
