/*
 * Checks LaTeX to MathML and MathML to LaTeX conversion with one shared converter. Each case has a
 * type, an input, an expected output and an optional grammar resource. test dispatches on the
 * type, compares MathML as XML after normalizing the root element, and compares LaTeX as trimmed
 * strings. The two round-trip types check both directions against the stored pair rather than
 * feeding one computed result into the next step. Conversion failures come back from the helper
 * methods as the exception message in place of a result, so they surface as mismatches. Tester
 * registers this class for its run.
 */
namespace com.belrabex.interop.test {
	using Error = global::com.belrabex.std.Error;
	using EReg = global::com.belrabex.std.EReg;
	using Std = global::com.belrabex.std.Std;
	using StringTools = global::com.belrabex.std.StringTools;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using MathML2Latex = global::com.belrabex.interop.MathML2Latex;
	public class MathML2LatexTest : Test {
		
		public static string TYPE_M2L = "m2l";
		
		public static string TYPE_L2M = "l2m";
		
		public static string TYPE_L2M2L = "l2m2l";
		
		public static string TYPE_M2L2M = "m2l2m";
		
		private string id;
		private string type;
		private string input;
		private string output;
		
		private string grammar;
		
		private static MathML2Latex m2l;
		
		public MathML2LatexTest() {
		}
		
		public MathML2LatexTest(string id) {
			this.id = id;
		}
		
		public virtual string getId() {
			return id;
		}
		
		public virtual void setId(string id) {
			this.id = id;
		}
		
		public virtual void setType(string type) {
			this.type = type;
		}
		
		public virtual string getType() {
			return type;
		}
		
		public virtual void addInput(string input) {
			this.input = input;
		}
		
		public virtual string getInput() {
			return input;
		}
		
		public virtual void addOutput(string output) {
			this.output = output;
		}
		
		public virtual string getOutput() {
			return output;
		}
		
		public virtual void test(Assertions ass) {
			 string latex;
			string output = this.getOutput();
			
			string header = "(assert " + this.getId() + ") ";
			
			try {
				if(MathML2LatexTest.TYPE_L2M.Equals(this.getType())) {
					
					latex = this.latex2MathML(this.getInput());
					
					ass.testAssertXML(this.normalizeMathML(output), this.normalizeMathML(latex), "Previously computed (expected)", "Computed now", header);
				} else if(MathML2LatexTest.TYPE_M2L.Equals(this.getType())) {
					
					latex = this.mathML2Latex(this.getInput());
					
					// Both sides are trimmed, so leading or trailing whitespace in the stored text
					// does not matter.
					ass.testAssert(output.Trim().Equals(latex.Trim()), header + " Expected: " + output.Trim() + " Computed: " + latex.Trim());
				} else if(MathML2LatexTest.TYPE_L2M2L.Equals(this.getType())) {
					
					// In l2m2l the input is LaTeX and the output is MathML. The reverse step
					// converts the stored MathML, not the computed one.
					string l = this.getInput();
					string m = output;
					latex = this.latex2MathML(l);
					
					ass.testAssertXML(this.normalizeMathML(m), this.normalizeMathML(latex), "Previously computed (expected)", "Computed now", header +" [l2m] ");
					
					string computedl = this.mathML2Latex(m);
					ass.testAssert(l.Trim().Equals(computedl.Trim()), header + " Expected: " + l.Trim() + " Computed: " + computedl.Trim());
					
				} else if(MathML2LatexTest.TYPE_M2L2M.Equals(this.getType())) {
					
					// In m2l2m the roles swap: the input is MathML and the output is LaTeX.
					string m = this.getInput();
					string l = output;
					string computedl = this.mathML2Latex(m);
					ass.testAssert(l.Trim().Equals(computedl.Trim()), header + " Expected: " + l.Trim() + " Computed: " + computedl.Trim());
					
					latex = this.latex2MathML(l);
					ass.testAssertXML(this.normalizeMathML(m), this.normalizeMathML(latex), "Previously computed (expected)", "Computed now", header +" [l2m] ");
					
				} else {
					// An unrecognised type fails the case instead of passing silently.
					ass.testAssert(false, header + "Unknown assert type: " + this.getType());
				}
				
			} catch(global::System.Exception e) {
				global::System.Console.WriteLine(e.ToString());
				ass.testAssert(false, header + e.Message);
				// After recording the failure, the exception is rethrown wrapped in Error, which
				// ends the test call.
				throw new global::com.belrabex.std.Error(e);
			}
		}
		
		/// <summary>
		/// Uses the same normalization as MathML2AccessibleTextTest: attributes on the math start
		/// tag are dropped and a missing root wrapper is added.
		/// </summary>
		private string normalizeMathML(string mml) {
			mml = (new EReg("<math[^>]+>", "g")).replace(mml, "<math>");
			if(!mml.StartsWith("<math>")) mml = "<math>" + mml;
			if(!mml.EndsWith("</math>")) mml +=  "</math>";
			return mml;
		}
		
		private MathML2Latex getMathML2Latex() {
			if(m2l == null) m2l = new MathML2Latex();
			// The grammar storage is reset on each call because the converter is static and shared
			// across cases.
			if(this.grammar != null) {
				m2l.setGrammarStorage(com.belrabex.system.Storage.newResourceStorage(this.grammar));
			} else {
				m2l.setGrammarStorage(null);
			}
			return m2l;
		}
		
		public virtual void setGrammar(string grammar) {
			this.grammar = grammar;
		}
		
		public virtual string getGrammar() {
			return grammar;
		}
		
		/// <summary>
		/// When conversion throws, this returns the exception message in place of MathML. An
		/// expected error text can therefore be stored as the output, and an unexpected failure
		/// shows up as a mismatch.
		/// </summary>
		private string latex2MathML(string latex) {
			MathML2Latex l;
			l = getMathML2Latex();
			string result;
			try {
				result = l.latex2MathML(latex, false);
			}
			catch(global::System.Exception e) {
				result = e.Message;
			}
			return result;
		}
		
		private string mathML2Latex(string mathml) {
			MathML2Latex m;
			m = getMathML2Latex();
			string result;
			try {
				result = m.mathML2Latex(mathml, false);
			}
			catch(global::System.Exception e) {
				result = e.Message;
			}
			return result;
		}
	}
}
