/*
 * Runs the MathML2LatexTest cases: it registers that class under the name assert, loads the list
 * latex-mathml from the tests directory, passes mathjax.xml to setDebugTest, executes the list and
 * asks it to raise on error.
 */
namespace com.belrabex.interop.test {
	using Test = global::com.belrabex.util.test.Test;
	using TestList = global::com.belrabex.util.test.TestList;
	using Assert = global::com.belrabex.util.test.Assert;
	public class Tester {
		
		public static void main(string[] argv) {
			Tester t = new Tester();
			t.run();
		}
		
		public Tester() {
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(MathML2LatexTest));
			string path = this.getTestsPath();
            global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
            tl.loadTestList("latex-mathml", path);
			tl.setDebugTest("mathjax.xml");
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		private string getTestsPath() {
			return "tests";
		}
	}
}
