/*
 * Checks a numeric MathML evaluator. Each case holds an input expression, named variable values,
 * and either an expected number or an error flag, and test evaluates the expression with those
 * variables and compares the result. Variables arrive as separate EvalMathMLTestVar objects whose
 * name and value strings are copied into the case's hash. One evaluator, created on first use, is
 * shared by all cases through a static field. run registers the assert and var classes with a
 * TestList, loads tests/mathml2double and executes it, and Main forwards to main.
 */
namespace com.belrabex.interop.test {
	using Error = global::com.belrabex.std.Error;
	using Std = global::com.belrabex.std.Std;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using TestList = global::com.belrabex.util.test.TestList;
	using global::com.belrabex.std;
	using EvalMathML = global::com.belrabex.interop.EvalMathML;
	public class EvalMathMLTest : Test {
		
		private string id;
		private string mathml;
		private double value;
		private Hash<string> variables;
		private bool error;
		
		private static EvalMathML eval;
		
		public EvalMathMLTest() {
			this.variables = new Hash<string>();
			this.error = false;
		}
		
		public EvalMathMLTest(string id) : this() {
			this.setId(id);
		}
		
		public virtual string getId() {
			return id;
		}
		
		public virtual void setId(string id) {
			this.id = id;
		}
		
		public virtual void addInput(string mathml) {
			this.mathml = mathml;
		}
		
		/// <summary>
		/// The expected text is parsed once here, so the comparison in test works on a double; a
		/// case that never calls this keeps 0.
		/// </summary>
		public virtual void addOutput(string value) {
			this.value = global::com.belrabex.std.Std.parseFloat(value);
		}
		
		public virtual void addVar(EvalMathMLTestVar var) {
			this.variables.set(var.getName(), var.getValue());
		}
		
		/// <summary>
		/// Marks the case as one that must fail: the input goes into the same field addInput uses,
		/// and test then passes only if evaluate throws.
		/// </summary>
		public virtual void addError(string mathml) {
			this.mathml = mathml;
			this.error = true;
		}
		
		public virtual void test(Assertions ass) {
			string header = "(assert " + this.getId() + ") ";
			EvalMathML eval = this.getEval();
			try {
				double result = eval.evaluate(this.mathml, this.variables);
				if(this.error) {
					ass.testAssert(false, header + "Error expected but got " + result + ".");
				} else {
					// Equality is exact, with NaN handled apart because NaN == NaN is false: an
					// expected NaN and a computed NaN pass, while a computed 0.30000000000000004
					// against an expected 0.3 fails.
					bool @is = ((double) result) == this.value || (global::System.Double.IsNaN(((double) result)) && global::System.Double.IsNaN(this.value));
					ass.testAssert(@is,header + "Expected " + this.value + " but got " + result + ".");
				}
			}
			catch(global::System.Exception e) {
				// An exception counts as a pass only for error cases; for every other case its
				// message becomes the failure text.
				ass.testAssert(this.error, header + e.Message);
			}
		}
		
		private string getTestsPath() {
			return "tests/mathml2double";
		}
		
		private EvalMathML getEval() {
			if(eval == null) {
				eval = new EvalMathML();
			}
			return eval;
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(EvalMathMLTest));
			tl.addClass("var", typeof(EvalMathMLTestVar));
			string path = this.getTestsPath();
            global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
            tl.loadTestList("eval-mathml", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		public static void main(string[] argv) {
			EvalMathMLTest t = new EvalMathMLTest();
			t.run();
		}
		
		public static new void Main(string[] argv) {
			main(argv);
		}
	}
}
