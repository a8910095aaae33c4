/*
 * Checks the math editor component through its value and its editor model. A label from
 * newMathLabel gives back the MathML it was given and ignores editing. An editable component takes
 * caret moves, inserts, deleteAll with undo, and bold. The editor helper sets the formula before
 * it hands out the model, so every assertion compares against markup that opens with NS.
 */
using Xunit;
using com.belrabex.editor;
using com.belrabex.editor.ui;
using com.belrabex.std;

public class MathEditorComponentTests
{
	/// <summary>
	/// Opening tag that getValue and getMathML put on their result, so every expected string starts
	/// with it.
	/// </summary>
	private const string NS = "<math xmlns=\"http://www.w3.org/1998/Math/MathML\">";

	private static EditorModelPrivateInterface editor(string mathml)
	{
		MathEditorComponent c = new MathEditorComponent(new Hash<string>());
		c.setValue(mathml);
		return c.getEditor();
	}

	[Fact]
	public void mathLabelGivesBackItsFormula()
	{
		MathEditorComponent label = MathEditorComponent.newMathLabel();
		string mml = NS + "<msub><mi>a</mi><mi>i</mi></msub><mo>=</mo><mn>1</mn></math>";
		label.setValue(mml);
		Assert.Equal(mml, label.getValue());
		Assert.Same(label, label.getComponent());
	}

	[Fact]
	public void readOnlyLabelIgnoresActions()
	{
		MathEditorComponent label = MathEditorComponent.newMathLabel();
		string mml = NS + "<mi>x</mi><mo>+</mo><mn>1</mn></math>";
		label.setValue(mml);
		label.getEditor().action("deleteAll");
		label.getEditor().insertMathML("<math><mi>y</mi></math>", 0);
		Assert.Equal(mml, label.getValue());
	}

	[Fact]
	public void insertsFractionAtCaret()
	{
		EditorModelPrivateInterface e = editor(NS + "<mi>x</mi><mo>+</mo></math>");
		// The first argument is the child index and the second is how many children are selected:
		// 2,0 is an empty caret after x and +, so the fraction is appended.
		e.setCaret(2, 0);
		e.insertMathML("<math><mfrac><mn>1</mn><mn>2</mn></mfrac></math>", 0);
		Assert.Equal(NS + "<mi>x</mi><mo>+</mo><mfrac><mn>1</mn><mn>2</mn></mfrac></math>", e.getMathML());
	}

	[Fact]
	public void deleteAllThenUndo()
	{
		string mml = NS + "<mi>x</mi><mo>+</mo><mn>1</mn></math>";
		EditorModelPrivateInterface e = editor(mml);
		e.action("deleteAll");
		Assert.True(e.isFormulaEmpty());
		e.action("undo");
		Assert.Equal(mml, e.getMathML());
	}

	[Fact]
	public void boldOnSelection()
	{
		EditorModelPrivateInterface e = editor(NS + "<mi>x</mi><mo>+</mo><mi>y</mi></math>");
		// At index 2 with one child selected, only y is selected, and only y gains the
		// mathvariant.
		e.setCaret(2, 1);
		e.action("bold");
		Assert.Equal(NS + "<mi>x</mi><mo>+</mo><mi mathvariant=\"bold-italic\">y</mi></math>", e.getMathML());
	}
}
