/*
 * Runs conversion cases loaded from tests/casmathml2omega. Each instance holds one case's id,
 * input MathML and expected Omega string, and test converts the input and asserts that the result
 * equals the expected string exactly. All instances share one converter, created on first use and
 * kept in a static field, so any state it holds carries from one case to the next. The entry point
 * main builds a throwaway instance whose run registers this class under the name assert with a
 * TestList, loads the list named casmathml-omega, executes it and asks it to raise on error.
 */
namespace com.belrabex.interop.test {
	using Std = global::com.belrabex.std.Std;
	using Error = global::com.belrabex.std.Error;
	using Hash = global::com.belrabex.std.Hash;
	using EReg = global::com.belrabex.std.EReg;
	using StringBuf = global::com.belrabex.std.StringBuf;
	using StringTools = global::com.belrabex.std.StringTools;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using CASMathML2Omega = global::com.belrabex.interop.CASMathML2Omega;
	public class CasMathML2OmegaTest : Test {
		
		private string id;
		private string mathml;
		private string omega;
		
		private static CASMathML2Omega m2o;
		
		public CasMathML2OmegaTest() {
		}
		
		public virtual string getId() {
			return id;
		}
		
		public virtual void setId(string id) {
			this.id = id;
		}
		
		public virtual void addMathml(string mathml) {
			this.mathml = mathml;
		}
		
		public virtual void addOmega(string omega) {
			this.omega = omega;
		}
		
		/// <summary>
		/// The id is set on the assertions first, so both the equality check and any recorded error
		/// are tagged with this case. An exception from the conversion becomes an error entry
		/// holding its message rather than a failed assertion.
		/// </summary>
		public virtual void test(Assertions ass) {
			CASMathML2Omega m2o = this.getM2O();
			ass.setId(this.getId());
			try {
				string result = m2o.casmathml2omega(mathml);
				ass.testAssert(result.Equals(omega),"Computed: \"" + result + "\", Expected: \"" + omega + "\".");
			} catch(global::System.Exception ex) {
				ass.addError(ex.Message);
			}
		}
		
		private CASMathML2Omega getM2O() {
			if(m2o == null) {
				m2o = new CASMathML2Omega();
			}
			return m2o;
		}
		
		private string getTestsPath() {
			return "tests/casmathml2omega";
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(CasMathML2OmegaTest));
			string path = this.getTestsPath();
			global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
			tl.loadTestList("casmathml-omega", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		public static void main(string[] argv) {
			CasMathML2OmegaTest t = new CasMathML2OmegaTest();
			t.run();
		}
	}
}
