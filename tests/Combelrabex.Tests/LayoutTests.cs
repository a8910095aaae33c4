/*
 * Checks the editor's box layout after loading MathML and laying it out: fraction, root and matrix
 * geometry; matrix row and column edits with undo and selection deletes; operator dictionary forms
 * and flags; the font helper's split of text into runs; and line wrapping of a width-limited
 * mtext. Boxes are picked by a depth-first search for the first box of a type, and tags are
 * counted in the serialized MathML.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;
using com.belrabex.editor;
using com.belrabex.editor.formula;
using com.belrabex.editor.formula.box;
using com.belrabex.editor.system;
using com.belrabex.util.graphics;
using com.belrabex.util.xml;

public class LayoutTests
{
	private static EditorModel load(string mathml)
	{
		EditorModel e = (EditorModel)EditorModel.getNewInstanceWithParams(null);
		e.setMathML(mathml);
		// The layout is computed here, with the graphics of a 1×1 image, before any test reads box
		// positions or sizes.
		e.recalcClient(new ImageBuilder().newImage(1, 1).getClientGraphics());
		return e;
	}

	/// <summary>
	/// Depth-first in child index order, with the box itself checked first. It returns the first
	/// box of type T in document order, or null if there is none.
	/// </summary>
	private static T find<T>(AbstractBox b) where T : AbstractBox
	{
		if (b is T) return (T)b;
		for (int i = 0; i < b.getCount(); i++) {
			T r = find<T>(b.getChild(i));
			if (r != null) return r;
		}
		return null;
	}

	private static int count(string s, string tag)
	{
		// The space, slash or > after the name keeps a tag from matching longer names with the
		// same start, and closing tags never match.
		return Regex.Matches(s, "<" + tag + "[ />]").Count;
	}

	[Fact]
	public void fractionRootAndMatrixAreLaidOut()
	{
		EditorModel e = load("<math><mfrac><mi>a</mi><mrow><mi>b</mi><mo>+</mo><mn>1</mn></mrow></mfrac><mroot><mi>x</mi><mn>3</mn></mroot>"
			+ "<mtable><mtr><mtd><mn>1</mn></mtd><mtd><mn>20</mn></mtd></mtr><mtr><mtd><mfrac><mn>1</mn><mn>2</mn></mfrac></mtd><mtd><mn>4</mn></mtd></mtr></mtable></math>");
		Assert.Equal("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mfrac><mi>a</mi><mrow><mi>b</mi><mo>+</mo><mn>1</mn></mrow></mfrac><mroot><mi>x</mi><mn>3</mn></mroot>"
			+ "<mtable><mtr><mtd><mn>1</mn></mtd><mtd><mn>20</mn></mtd></mtr><mtr><mtd><mfrac><mn>1</mn><mn>2</mn></mfrac></mtd><mtd><mn>4</mn></mtd></mtr></mtable></math>", e.getMathML());
		AbstractBox top = e.getFormulaModel().getBox();

		FractionBox f = find<FractionBox>(top);
		AbstractBox num = f.getChild(0), den = f.getChild(1);
		// The fraction's baseline lies between the bottom of the numerator and the bottom of the
		// denominator, and the narrower numerator a starts to the right of the wider b+1.
		Assert.True(num.y + num.height < f.baseline && f.baseline < den.y + den.height);
		Assert.True(num.width < den.width && num.x > den.x);
		// Centring: 2x+width is twice a box's centre, so the centres of numerator and denominator
		// may differ by at most half a unit.
		Assert.InRange(2 * num.x + num.width - (2 * den.x + den.width), -1, 1);

		RootBox r = find<RootBox>(top);
		AbstractBox index = r.getChild(0), radicand = r.getChild(1);
		Assert.Equal("3", ((TextBox)index.getChild(0)).getText());
		// The index 3 ends left of the radicand and its bottom is no lower than the radicand's
		// baseline.
		Assert.True(index.x + index.width <= radicand.x && index.y + index.height <= radicand.y + radicand.baseline);

		MatrixBox m = find<MatrixBox>(top);
		Assert.Equal(2, m.files);
		Assert.Equal(2, m.columnes);
		AbstractBox c00 = m.getCell(0, 0), c01 = m.getCell(0, 1), c10 = m.getCell(1, 0), c11 = m.getCell(1, 1);
		// Cells of one row share a baseline, rows and columns do not overlap, and cells of one
		// column share a centre, as 2x+width is equal for the 1 and the fraction below it.
		Assert.Equal(c00.y + c00.baseline, c01.y + c01.baseline);
		Assert.Equal(c10.y + c10.baseline, c11.y + c11.baseline);
		Assert.True(c00.y + c00.height <= c10.y && c00.x + c00.width <= c01.x);
		Assert.Equal(2 * c00.x + c00.width, 2 * c10.x + c10.width);
	}

	[Fact]
	public void matrixRowsAndColumnsAreInsertedRemovedAndUndone()
	{
		EditorModel e = load("<math><mi>z</mi><mtable><mtr><mtd><mn>1</mn></mtd><mtd><mn>2</mn></mtd></mtr><mtr><mtd><mn>3</mn></mtd><mtd><mn>4</mn></mtd></mtr></mtable></math>");
		FormulaModel fm = e.getFormulaModel();
		MatrixBox m = find<MatrixBox>(fm.getBox());
		// The caret goes one place inside the cell at row 1, column 1, which holds 4, with no
		// selection.
		fm.setCaret(BoxUtils.getPositionToTop(m.getCell(1, 1)) + 1, 0);
		e.action("appendRow");
		string grown = e.getMathML();
		// appendRow turns the 2×2 table into 3 rows of 2 cells. removeColumn then leaves 3 cells
		// with 1 still ending the first row, so it is the second column that goes, and undo must
		// bring back the grown MathML exactly.
		Assert.Equal(3, count(grown, "mtr"));
		Assert.Equal(6, count(grown, "mtd"));
		e.action("removeColumn");
		Assert.Equal(3, count(e.getMathML(), "mtd"));
		Assert.Contains("<mtd><mn>1</mn></mtd></mtr>", e.getMathML());
		e.action("undo");
		Assert.Equal(grown, e.getMathML());

		// A selection across two cells empties them; the last row or column is never removed.
		m = find<MatrixBox>(fm.getBox());
		int from = BoxUtils.getPositionToTop(m.getCell(0, 0)) + 1;
		// The selection runs from inside cell (0,0) to inside cell (1,0). Deleting it empties the
		// first cell of both rows but keeps both rows and the second column.
		fm.setCaret(from, BoxUtils.getPositionToTop(m.getCell(1, 0)) + 1 - from);
		fm.deleteSelection();
		Assert.Contains("<mtr><mtd/><mtd><mn>2</mn></mtd></mtr><mtr><mtd/><mtd><mn>4</mn></mtd></mtr>", e.getMathML());
		// A line below the first row is not repeated below the others; deleting the first column keeps the alignment of the rest.
		e = load("<math><mtable columnalign=\"left\"><mtr><mtd><mn>1</mn></mtd><mtd><mn>2</mn></mtd></mtr><mtr><mtd><mn>3</mn></mtd><mtd><mn>4</mn></mtd></mtr>"
			+ "<mtr><mtd><mn>5</mn></mtd><mtd><mn>6</mn></mtd></mtr></mtable></math>");
		MatrixBox t = find<MatrixBox>(e.getFormulaModel().getBox());
		t.addLineBelow(0);
		t.deleteColumn(0, 1);
		// rowlines holds one value per gap between the three rows, so "solid none" puts a line
		// under row 0 only.
		Assert.Contains("<mtable columnalign=\"left left\" rowlines=\"solid none\">", e.getMathML());
		MatrixBox single = (MatrixBox)m.newBox(1, 1, fm);
		Assert.Equal(-1, single.deleteFromPositions(0, 1, 1, false));
		Assert.Equal(-1, single.deleteFromPositions(0, 1, 2, false));
	}

	[Fact]
	public void operatorDictionaryGivesFormsAndFlags()
	{
		OperatorAttributes open = OperatorDictionary.getAttributesImpl("(", false, OperatorAttributes.FORM_PREFIX);
		Assert.True(open.fence && open.stretchy && open.lspace == 0);
		// ")" has no infix entry: the postfix one is used.
		Assert.True(OperatorDictionary.getAttributesImpl(")", false, OperatorAttributes.FORM_INFIX).fence);
		OperatorAttributes sum = OperatorDictionary.getAttributesImpl("\u2211", false, OperatorAttributes.FORM_PREFIX);
		Assert.True(sum.largeop && sum.movablelimits && !sum.stretchy);
		Assert.Equal(OperatorAttributes.SPACE_THICK, OperatorDictionary.getAttributesImpl("=", false, OperatorAttributes.FORM_INFIX).rspace);
		Assert.Equal(OperatorAttributes.SPACE_MEDIUM, OperatorDictionary.getAttributesImpl("+", false, OperatorAttributes.FORM_INFIX).lspace);
		Assert.Equal(OperatorAttributes.SPACE_NONE, OperatorDictionary.getAttributesImpl("+", false, OperatorAttributes.FORM_PREFIX).lspace);
		Assert.False(OperatorDictionary.getAttributesImpl("/", false, OperatorAttributes.FORM_INFIX).stretchy);
		// U+2550 can be drawn stretched but the dictionary does not stretch it: only defaultstretchy does.
		string bar = "\u2550";
		Assert.False(OperatorDictionary.getAttributesImpl(bar, false, OperatorAttributes.FORM_INFIX).stretchy);
		// The second argument is the default-stretchy flag: it makes U+2550 stretch, though the
		// dictionary alone does not.
		Assert.True(OperatorDictionary.getAttributesImpl(bar, true, OperatorAttributes.FORM_INFIX).stretchy);
		Assert.True(OperatorDictionary.disableStretchy(bar));
		Assert.False(OperatorDictionary.disableStretchy("("));
		// The flag does not make a plain letter stretch.
		Assert.False(OperatorDictionary.getAttributesImpl("x", true, OperatorAttributes.FORM_INFIX).stretchy);
	}

	[Fact]
	public void fontHelperSplitsRunsByFontAndDirection()
	{
		FontHelper2 h = new FontHelper2();
		BoxStyle s = new BoxStyle();
		s.setFontFamily("serif");
		// Three runs: "ab(", then the Hebrew letters with the closing paren, then the root sign in
		// its own font rootFont. Each paren stays with the run before it.
		Assert.Equal(3, h.iterateFont(null, s, "ab(\u05D0\u05D1)" + (char)WCharacterBase.ROOT, true));
		Assert.Equal("ab(", h.getIterateString(0));
		Assert.Equal("\u05D0\u05D1)", h.getIterateString(1));
		Assert.Equal("serif", h.getIterateFont(1));
		Assert.Equal("rootFont", h.getIterateFont(2));
		// right to left, the runs come last first
		Assert.Equal(3, h.iterateFont(null, s, "ab(\u05D0\u05D1)" + (char)WCharacterBase.ROOT, false));
		Assert.Equal("rootFont", h.getIterateFont(0));
		Assert.Equal("ab(", h.getIterateString(2));
		// Empty text still gives one run, holding the empty string.
		Assert.Equal(1, h.iterateFont(null, s, "", true));
		Assert.Equal("", h.getIterateString(0));
		Assert.True(FontHelper2.isRTL("1+\u05D0", true));
		Assert.True(FontHelper2.isRTL("12", false));
		Assert.Equal(new int[] { 15, 35, 15 }, FontHelper2.mergeMetrics(FontHelper2.mergeMetrics(null, new int[] { 10, 20, 15 }), new int[] { 5, 30, 10 }));
	}

	[Fact]
	public void wrappedMtextStartsEachLineAfterADroppedSpace()
	{
		string text = "one two three four five six";
		// The 60px max-width forces the six words onto more than two lines.
		EditorModel e = load("<math><mtext style=\"max-width:60px\">" + text + "</mtext></math>");
		TextBox t = find<TextBox>(e.getFormulaModel().getBox());
		Assert.True(t.getLineCount() > 2);
		int lines = 1;
		for (int c = 1; c <= text.Length; c++) {
			// At every caret position the line may pass 60 only if no space before it could have
			// taken a break.
			Assert.True(t.getWidth(c, false) <= 60 || text.LastIndexOf(' ', c - 1) < 0);
			if (t.getVerticalOffset(c) == t.getVerticalOffset(c - 1)) continue;
			// A new line begins at caret c: the space before it is not drawn and the caret is at x 0.
			Assert.Equal(t.getVerticalOffset(c - 1) + t.getHeight(c - 1), t.getVerticalOffset(c));
			Assert.Equal(' ', text[c - 1]);
			Assert.Equal(0, t.getWidth(c, false));
			lines++;
		}
		Assert.Equal(t.getLineCount(), lines);
		// Caret -1 reads the last line, whose offset plus height must equal the whole box height.
		Assert.Equal(t.getVerticalOffset(-1) + t.getHeight(-1), t.height);
	}
}
