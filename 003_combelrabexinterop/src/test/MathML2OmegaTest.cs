/*
 * Checks a MathML to Omega converter. Each case holds an id, input MathML and expected Omega text,
 * and test asserts exact string equality of the conversion result. One converter, created on first
 * use, is shared by all cases through a static field. run loads the cases from tests/mathml2omega
 * under the list name omega-mathml.
 */
namespace com.belrabex.interop.test {
	using Std = global::com.belrabex.std.Std;
	using Error = global::com.belrabex.std.Error;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using MathML2Omega = global::com.belrabex.interop.MathML2Omega;
	public class MathML2OmegaTest : Test {
		
		private string id;
		private string mathml;
		private string omega;
		
		private static MathML2Omega m2o;
		
		public MathML2OmegaTest() {
		}
		
		public MathML2OmegaTest(string id) {
			this.setId(id);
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
		/// The id tags this case's assertions. A thrown exception is recorded as an error entry
		/// with its message, not as a failed assertion.
		/// </summary>
		public virtual void test(Assertions ass) {
			MathML2Omega m2o = this.getM2O();
			ass.setId(this.getId());
			try {
				string result = m2o.mathml2omega(this.mathml);
				ass.testAssert(result.Equals(this.omega), "Computed: \"" + result + "\", Expected: \"" + this.omega + "\".");
			}
			catch(global::System.Exception e) {
				ass.addError(e.Message);
			}
		}
		
		private MathML2Omega getM2O() {
			if(m2o == null) {
				m2o = new MathML2Omega();
			}
			return m2o;
		}
		
		private string getTestsPath() {
			return "tests/mathml2omega";
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(MathML2OmegaTest));
			string path = this.getTestsPath();
			global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
			tl.loadTestList("omega-mathml", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		public static void main(string[] argv) {
			MathML2OmegaTest t = new MathML2OmegaTest();
			t.run();
		}
	}
}
