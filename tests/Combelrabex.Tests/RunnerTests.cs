using System;
using System.IO;
using Xunit;
using com.belrabex.interop.test;
using com.belrabex.mtef.test;

// The project's own test runners, each through its main, on the test lists under tests/.
public class RunnerTests
{
	// Runs main in the repository root (where the runners find tests/) and checks its tests path and count;
	// a failing case makes main throw.
	private static void run(Action<string[]> main, string path, int passed)
	{
		string root = AppDomain.CurrentDomain.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "README.md"))) root = Path.GetDirectoryName(root);
		string cwd = Directory.GetCurrentDirectory();
		TextWriter old = Console.Out;
		StringWriter w = new StringWriter();
		Directory.SetCurrentDirectory(root);
		Console.SetOut(w);
		try { main(new string[0]); } finally { Console.SetOut(old); Directory.SetCurrentDirectory(cwd); }
		Assert.Contains("Tests path: " + root + "/" + path + Environment.NewLine, w.ToString());
		Assert.Contains(passed + " passed, 0 failed", w.ToString());
	}

	[Fact] public void latex() { run(Tester.main, "tests", 9); }
	[Fact] public void content() { run(MathML2ContentTest.main, "tests/mathml2content", 6); }
	[Fact] public void eval() { run(EvalMathMLTest.main, "tests/mathml2double", 6); }
	[Fact] public void accessibleText() { run(MathML2AccessibleTextTest.main, "tests/mathml2accessibletext", 6); }
	[Fact] public void collection() { run(MathMLCollectionTest.main, "tests/mathmlcollection", 3); }
	[Fact] public void omega() { run(MathML2OmegaTest.main, "tests/mathml2omega", 9); }
	[Fact] public void casOmega() { run(CasMathML2OmegaTest.main, "tests/casmathml2omega", 8); }
	[Fact] public void mtef() { run(Mtef2MathMLTest.main, "tests/mtef2mathml", 6); }
}
