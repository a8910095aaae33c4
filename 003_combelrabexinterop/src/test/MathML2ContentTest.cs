/*
 * Checks conversion between content MathML and presentation MathML. Each case stores both forms,
 * an op that chooses c2p, p2c or both, an optional grammar resource and an error flag. test runs
 * each selected direction and compares the result as XML with the other stored form. For error
 * cases the thrown message itself is compared against the stored form, so an expected failure text
 * lives in the content or presentation field. One converter is shared by all cases through a
 * static field and reconfigured for each case.
 */
namespace com.belrabex.interop.test {
	using Error = global::com.belrabex.std.Error;
	using Array = global::com.belrabex.std.Array;
	using Assert = global::com.belrabex.util.test.Assert;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using MathML2Content = global::com.belrabex.interop.MathML2Content;
	public class MathML2ContentTest : Test {
		
		/// <summary>
		/// The op values are assigned in the static constructor at the end of the class.
		/// </summary>
		private static readonly string OP_C2P;
		
		private static readonly string OP_P2C;
		
		private static readonly string OP_BOTH;
		
		private string id;
		private string op;
		private string grammar;
		private bool error;
		private string content;
		private string presentation;
		
		private static MathML2Content m2c;
		
		public MathML2ContentTest() {
			this.error = false;
		}
		
		public MathML2ContentTest(string id) {
			this.setId(id);
		}
		
		public virtual void test(Assertions ass) {
			string header = "(assert " + this.getId() + ") ";
			MathML2Content mathml2Cont = this.getMathML2Content();
			// A missing op throws instead of asserting; otherwise neither branch would run and the
			// case would assert nothing.
			if(this.getOp() == null) throw new global::com.belrabex.std.Error(header + "No op set in test.");
			if(OP_C2P.Equals(this.getOp()) || OP_BOTH.Equals(this.getOp())) {
				try {
					string result = mathml2Cont.content2mathml(this.content);
					ass.testAssertXML(this.presentation, result, "Previously computed (expected)", "Computed now", header);
				}
				catch(global::System.Exception e) {
					checkError(this.presentation, e.Message, ass, header);
				}
			}
			if(OP_P2C.Equals(this.getOp()) || OP_BOTH.Equals(this.getOp())) {
				try {
					string result = mathml2Cont.mathml2content(this.presentation);
					ass.testAssertXML(this.content, result, "Previously computed (expected)", "Computed now", header);
				}
				catch(global::System.Exception e) {
					checkError(this.content, e.Message, ass, header);
				}
			}
		}
		
		/// <summary>
		/// Handles an exception from a conversion. For a case not marked as an error it fails with
		/// the message. For an error case the message must equal the expected text, compared as
		/// XML.
		/// </summary>
		private void checkError(string expected, string computed, Assertions ass, string msg) {
			if(!this.isError()) {
				ass.testAssert(false, msg + computed);
			} else {
				ass.testAssertXML(expected, computed, "Previously computed (expected)", "Computed now", msg);
			}
		}
		
		private string getTestsPath() {
			return "tests/mathml2content";
		}
		
		public virtual string getId() {
			return id;
		}
		
		public virtual void setId(string id) {
			this.id = id;
		}
		
		public virtual string getOp() {
			return op;
		}
		
		public virtual void setOp(string op) {
			this.op = op;
		}
		
		public virtual void setGrammar(string grammar) {
			this.grammar = grammar;
		}
		
		public virtual string getGrammar() {
			return grammar;
		}
		
		public virtual void addPresentation(string presentation) {
			this.presentation = presentation;
		}
		
		public virtual void addContent(string content) {
			this.content = content;
		}
		
		private MathML2Content getMathML2Content() {
			if(m2c == null) {
				m2c = new MathML2Content();
			}
			// The grammar is set on every call, including back to null, because the converter is
			// shared: without the reset, a case with no grammar would inherit the previous case's
			// grammar.
			if(this.grammar != null) {
				m2c.setGrammarStorage(com.belrabex.system.Storage.newResourceStorage(this.grammar));
			} else {
				m2c.setGrammarStorage(null);
			}
			return m2c;
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(MathML2ContentTest));
			string path = this.getTestsPath();
			global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
			tl.loadTestList("content-mathml", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		public static void main(string[] argv) {
			MathML2ContentTest test = new MathML2ContentTest();
			test.run();
		}
		
		public virtual void setError(string error) {
			// Only the exact string true sets the flag; True or 1 leave it false.
			this.error = error.Equals("true");
		}
		
		public virtual bool isError() {
			return this.error;
		}
		static MathML2ContentTest() {
			{
				OP_C2P = "c2p";
				OP_P2C = "p2c";
				OP_BOTH = "both";
			}
		}
	}
}
