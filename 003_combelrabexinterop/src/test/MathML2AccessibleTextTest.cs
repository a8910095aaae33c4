/*
 * Checks conversion between MathML and accessible text in both directions, for general math and,
 * through a separate chemistry converter, for chemical notation. Each case carries a type, a
 * language, an input and an output. test picks the direction or round trip from the type, compares
 * text results as exact strings, and compares MathML results as XML after normalizing the math
 * root element. Round trips check both directions against the stored pair and, for general math,
 * also check that the MathML survives a trip through text in each other listed language. Both
 * converters are created once and shared by all cases through static fields.
 */
namespace com.belrabex.interop.test {
	using Assert = global::com.belrabex.util.test.Assert;
	using EReg = global::com.belrabex.std.EReg;
	using Error = global::com.belrabex.std.Error;
	using StringBuf = global::com.belrabex.std.StringBuf;
	using StringTools = global::com.belrabex.std.StringTools;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using MathML2AccessibleText = global::com.belrabex.interop.MathML2AccessibleText;
	public class MathML2AccessibleTextTest : Test {
		
		private string id;
		private string type;
		private string input;
		private string output;
		private string lang;
		
		private static MathML2AccessibleText m2a;
		
		private static MathML2AccessibleTextChem c2a;
		
		public static string TYPE_M2A = "m2a";
		
		public static string TYPE_A2M = "a2m";
		
		public static string TYPE_A2M2A = "a2m2a";
		
		public static string TYPE_M2A2M = "m2a2m";
		
		public static string TYPE_C2A = "c2a";
		
		public static string TYPE_A2C = "a2c";
		
		public static string TYPE_A2C2A = "a2c2a";
		
		public static string TYPE_C2A2C = "c2a2c";
		
		/// <summary>
		/// These are the languages tried by testLanguagesAmbiguity. The case's own language is
		/// skipped, so an en case is retried in the other seven.
		/// </summary>
		private static string[] languages = new string[]{"en", "es", "ca", "fr", "de", "pt", "no", "nn"};
		
		public MathML2AccessibleTextTest() {
			// Cases that never set a language are checked in English.
			this.lang = "en";
		}
		
		public static MathML2AccessibleTextTest newInstance(string id) {
			MathML2AccessibleTextTest A = new MathML2AccessibleTextTest();
			A.setId(id);
			return A;
		}
		
		/// <summary>
		/// An unknown or unset type matches no branch, so the case asserts nothing. In a2m2a the
		/// output holds the MathML and in m2a2m the input does, which is why each passes a
		/// different field to testLanguagesAmbiguity.
		/// </summary>
		public virtual void test(Assertions ass) {
			string currentLang = this.getLang();
			try {
				if(TYPE_M2A.Equals(this.getType())) {
					this.testM2A(ass, currentLang, this.getInput(), this.getOutput());
				} else {
					if(TYPE_A2M.Equals(this.getType())) {
						this.testA2M(ass, currentLang, this.getInput(), this.getOutput());
					} else {
						if(TYPE_A2M2A.Equals(this.getType())) {
							this.testA2M(ass, currentLang, this.getInput(), this.getOutput());
							this.testM2A(ass, currentLang, this.getOutput(), this.getInput());
							testLanguagesAmbiguity(ass, currentLang, getOutput()); 
						} else {
							if(TYPE_M2A2M.Equals(this.getType())) {
								this.testM2A(ass, currentLang, this.getInput(), this.getOutput());
								this.testA2M(ass, currentLang, this.getOutput(), this.getInput());
								testLanguagesAmbiguity(ass, currentLang, getInput());
							} else {
								if(TYPE_C2A.Equals(this.getType())) {
									this.testC2A(ass, currentLang, this.getInput(), this.getOutput());
								} else {
									if(TYPE_A2C.Equals(this.getType())) {
										this.testA2C(ass, currentLang, this.getInput(), this.getOutput());						
									} else {
										if(TYPE_A2C2A.Equals(this.getType())) {
											this.testA2C(ass, currentLang, this.getInput(), this.getOutput());
											this.testC2A(ass, currentLang, this.getOutput(), this.getInput());
										} else {
											if(TYPE_C2A2C.Equals(this.getType())) {
												this.testC2A(ass, currentLang, this.getInput(), this.getOutput());
												this.testA2C(ass, currentLang, this.getOutput(), this.getInput());								
											}
											
										}
									}
								}	
							}
						}
					}
				}
			} catch(global::System.Exception e) {
				// Each helper catches its own exceptions. One that reaches here is recorded as a
				// failure and then rethrown wrapped in Error, so it propagates out of test.
				ass.testAssert(false, this.getMessageHead() + e.Message);
				throw new global::com.belrabex.std.Error(e);
			}
		}
		
		private void testM2A(Assertions ass, string lang, string input, string output) {
			MathML2AccessibleText m2a = this.getM2A();
			try {
				string msg = m2a.mathML2AccessibleText(input, lang);
				// Text output is compared exactly, so any difference in spacing or punctuation
				// fails the case.
				ass.testAssert(msg.Equals(output), this.getMessageHead() + "Computed: " + msg + ". Expected: " + output + ".\n");
			} catch(global::System.Exception e) {
				ass.testAssert(false, this.getMessageHead() + "Exception: " + e.Message);
				global::System.Console.WriteLine(e.ToString());
			}
		}
		
		private void testA2M(Assertions ass, string lang, string input, string output) {
			MathML2AccessibleText m2a = this.getM2A();
			try {
				string msg = m2a.accessibleText2mathML(input, lang);
				// Both sides are normalized, so attributes on the root or a missing math wrapper
				// do not cause a mismatch.
				ass.testAssertXML(this.normalizeMathML(msg), this.normalizeMathML(output), "Computed now: ", "Expected: ", this.getMessageHead());
			} catch(global::System.Exception e) {
				ass.testAssert(false, this.getMessageHead() + "Exception: " + e.Message);
			}
		}
		
		/// <summary>
		/// Works the same way as testM2A, but through the chemistry converter.
		/// </summary>
		private void testC2A(Assertions ass, string lang, string input, string output) {
			MathML2AccessibleTextChem c2a = this.getC2A();
			try {
				string msg = c2a.mathML2AccessibleText(input, lang);
				ass.testAssert(msg.Equals(output), this.getMessageHead() + "Computed: " + msg + ". Expected: " + output + ".\n");
			} catch(global::System.Exception e) {
				ass.testAssert(false, this.getMessageHead() + "Exception: " + e.Message);
				global::System.Console.WriteLine(e.ToString());
			}
		}
		
		private void testA2C(Assertions ass, string lang, string input, string output) {
			MathML2AccessibleTextChem c2a = this.getC2A();
			try {
				string msg = c2a.accessibleText2mathML(input, lang);
				ass.testAssertXML(this.normalizeMathML(msg), this.normalizeMathML(output), "Computed now: ", "Expected: ", this.getMessageHead());
			} catch(global::System.Exception e) {
				ass.testAssert(false, this.getMessageHead() + "Exception: " + e.Message);
			}
		}
		
		private string getMessageHead() {
			return "Assert id=" + this.getId() + ". ";
		}
		
		private MathML2AccessibleText getM2A() {
			if(m2a == null) m2a = new MathML2AccessibleText();
			return m2a;
		}
		
		private MathML2AccessibleTextChem getC2A() {
			if(c2a == null) {
				c2a = new MathML2AccessibleTextChem();
			}
			return c2a;
		}
		
		private void run() {
			TestList tl = new TestList();
			tl.addClass("assert", typeof(MathML2AccessibleTextTest));
			string path = this.getTestsPath();
			global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
			tl.loadTestList("accessibletext-mathml", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}

		
		/// <summary>
		/// Replaces a math start tag that has attributes with a bare &lt;math&gt; and wraps content
		/// lacking the root. For example, &lt;math
		/// xmlns="..."&gt;&lt;mi&gt;x&lt;/mi&gt;&lt;/math&gt; and &lt;mi&gt;x&lt;/mi&gt; both
		/// become &lt;math&gt;&lt;mi&gt;x&lt;/mi&gt;&lt;/math&gt;.
		/// </summary>
		private string normalizeMathML(string mml) {
			mml = (new EReg("<math[^>]+>", "g")).replace(mml, "<math>");
			if(!mml.StartsWith("<math>")) mml = "<math>" + mml;
			if(!mml.EndsWith("</math>")) mml +=  "</math>";
			return mml;
		}
		
		private string getTestsPath() {
			return "tests/mathml2accessibletext";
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
			// Line endings are unified, so text written with \r\n or \r compares equal to the same
			// text written with \n.
			this.input = normalizeNewlines(input);
		}
		
		public virtual string getInput() {
			return input;
		}
		
		public virtual void addOutput(string output) {
			this.output = normalizeNewlines(output);
		}
		
		public virtual string getOutput() {
			return output;
		}
		
		public virtual void setLang(string lang) {
			this.lang = lang;
		}
		
		public virtual string getLang() {
			return lang;
		}
		
		/// <summary>
		/// The value passed here and to setIgnoreexample is ignored.
		/// </summary>
		public virtual void setKeywords(string keywords) {
		}
		
		public virtual void setIgnoreexample(string ignoreExample) {
		}
		
		/// <summary>
		/// \r\n is replaced before a lone \r, so a\r\nb becomes a\nb rather than a\n\nb.
		/// </summary>
		public static string normalizeNewlines(string text) {
			text = text.Replace("\r\n","\n");
			text = text.Replace("\r","\n");
			return text;
		}
		
		public static void main(string[] argv) {
			MathML2AccessibleTextTest test = new MathML2AccessibleTextTest();
			test.run();
		}

		/// <summary>
		/// Converts the MathML to text in each other language and back again, asserting that the
		/// result matches the original, so text in any listed language must lead back to the same
		/// MathML. A failure in one language is recorded and the loop goes on to the next.
		/// </summary>
		private void testLanguagesAmbiguity(Assertions ass, string lang, string mathml) {
			MathML2AccessibleText m2a = getM2A();
			for (int i = 0; i < languages.Length; ++i) {
				if (!languages[i].Equals(lang)) {
					try {
						string msg = m2a.mathML2AccessibleText(mathml, languages[i]);
						string mml = m2a.accessibleText2mathML(msg, languages[i]);
						ass.testAssertXML(normalizeMathML(mml), normalizeMathML(mathml), "Accessibility: " + msg + ". Computed now: ", "Expected: ", this.getMessageHead() + " Lang " + languages[i] + ". ");
					} catch(global::System.Exception e) {
						ass.testAssert(false, this.getMessageHead() + " Exception: " + e.Message);
					}
				}
			}
		}
	}

}
