using System;
using System.Collections.Generic;
using System.IO;
using com.belrabex.editor.services;
using com.belrabex.editor.ui;
using com.belrabex.mtef.transformer;
using com.belrabex.std;

// Usage: mono Example.exe   (writes example.png and example.svg into the current folder)
public static class Example
{
	public static void Main(string[] args)
	{
		// Rendering: LaTeX to PNG and SVG; the output map gives the image size.
		PublicServicesInterface ps = PublicServices.getInstance();
		string latex = "\\frac{1}{\\sqrt{x}}+x^2";
		Dictionary<string, string> output = new Dictionary<string, string>();
		File.WriteAllBytes("example.png", ps.renderPng(null, latex, new Dictionary<string, string>(), output));
		Console.WriteLine("example.png: " + output["width"] + "x" + output["height"]);
		output = new Dictionary<string, string>();
		File.WriteAllText("example.svg", ps.renderSvg(null, latex, new Dictionary<string, string>(), output));
		Console.WriteLine("example.svg: " + output["width"] + "x" + output["height"]);

		// MTEF: the equation x+1 to MathML.
		Console.WriteLine(new MtefTransformer().transform("MathType@MTEF@5@5@+=feaagKart1ev2aaakeaacaWG4bGaay4kaiaaigdaaaa@3F9@"));

		// The editor component: set x+, put a fraction at the caret, read the MathML back.
		MathEditorComponent editor = new MathEditorComponent(new Hash<string>());
		editor.setValue("<math><mi>x</mi><mo>+</mo></math>");
		editor.getEditor().setCaret(2, 0);
		editor.getEditor().insertMathML("<math><mfrac><mn>1</mn><mn>2</mn></mfrac></math>", 0);
		Console.WriteLine(editor.getValue());
	}
}
