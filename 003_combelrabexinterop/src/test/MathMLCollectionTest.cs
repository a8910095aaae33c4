/*
 * Scans MathML samples for characters that the accessible-text converter leaves untranslated. A
 * case collects any number of MathML strings, one per setValue call. test converts each one to
 * English text and fails the item if the text begins with Error or Syntax error; otherwise it
 * walks the text character by character and flags any character above ASCII that is neither a
 * letter nor a digit. Runs from text to end text are skipped. A new converter is built for each
 * case rather than shared.
 */
namespace com.belrabex.interop.test {
	using Std = global::com.belrabex.std.Std;
	using StringBuf = global::com.belrabex.std.StringBuf;
	using StringTools = global::com.belrabex.std.StringTools;
	using global::com.belrabex.std;
	using Assertions = global::com.belrabex.util.test.Assertions;
	using Test = global::com.belrabex.util.test.Test;
	using WTest = global::com.belrabex.util.test.WTest;
	using WCharacterBase = global::com.belrabex.util.xml.WCharacterBase;
	using Utf8 = global::com.belrabex.system.Utf8;
	using Accessory = global::com.belrabex.util.test.Accessory;
	using TestList = global::com.belrabex.util.test.TestList;
	using Assert = global::com.belrabex.util.test.Assert;
	using MathML2AccessibleText = global::com.belrabex.interop.MathML2AccessibleText;
	public class MathMLCollectionTest : Test {
		
		private string id;
		private Array<string> mathml;
		
		public MathMLCollectionTest() {
			this.mathml = new Array<string>();
		}
		
		public virtual string getId() {
			return id;
		}
		
		public virtual void setId(string id) {
			this.id = id;
		}
		
		public virtual void setValue(string math) {
			this.mathml.push(math);
		}
		
		public virtual void test(Assertions ass) {
			MathML2AccessibleText m = new MathML2AccessibleText();
			// Each item is checked on its own; an exception fails only that item, and the loop
			// goes on.
			for (int i = 0; i < this.mathml.Length; ++i)
			{
			    string op = this.mathml[i];
			    // Items are numbered from 1 in messages.
			    string header = "Item #" + (i + 1) + ": ";
			    try {
			        string cnt = m.mathML2AccessibleText(op, "en");
			        // A reply that starts with Error or Syntax error counts as a failed item, and
			        // its character scan is skipped.
			        bool error = StringTools.StartsWith(cnt, "Error")
			                     || StringTools.StartsWith(cnt, "Syntax error")
			                     ;
			        ass.testAssert(!error, header + cnt);
			        if (!error)
			        {
			            int npos = 0;
			            int nlen = cnt.Length;
			            // The loop ends once npos reaches the text length; every pass either jumps
			            // past a skipped run or moves forward by one character.
			            while (npos < nlen)
			            {
			                // Skip sections not translated.
			                if (npos + 4 < nlen && cnt.IndexOf("text", npos) == npos)
			                {
			                    // Assumes every text section is closed by "end text". If it is
			                    // not, the word is checked like any other text.
			                    int endPos = cnt.IndexOf("end text", npos);
			                    // 8 is the length of end text, so npos lands just after it. For
			                    // example, in x text abc end text y, at npos 2 end text is found
			                    // at 11 and npos jumps to 19, so abc is never checked.
			                    if (endPos > -1) npos = endPos + 8;
			                }
			                // This is checked again because the skip can move npos to the end of
			                // the text.
			                if (npos < nlen)
			                {
			                    // Get the character at the current position.
			                    int code = Utf8.charCodeAt(cnt.Substring(npos), 0);
			                    // Characters below 128 pass whatever they are; above that, only
			                    // letters and digits pass. The code is printed as four hex digits,
			                    // so 0x2212 is reported as U+2212. npos then advances by the
			                    // length of the string rebuilt from the code rather than by one.
			                    if (!WCharacterBase.isLetter(code) && !WCharacterBase.isDigit(code) && code >= 128)
			                    {
			                        ass.testAssert(false, header + "Untranslated symbol: U+" + StringTools.hex(code, 4) + ". In: " + cnt + ".");
			                    }
			                    // Advance to the next character.
			                    npos += Utf8.uchr(code).Length;
			                }
			            }
			        }
			    } catch (global::System.Exception e) {
			        ass.testAssert(false, header + "Unexpected Exception: " + e.Message);
			    }
			}
		}
		
		public virtual void run() {
			TestList tl = new TestList();
			// The class is registered under the name collection, not assert.
			tl.addClass("collection", typeof(MathMLCollectionTest));
			string path = this.getTestsPath();
			global::System.Console.WriteLine("Tests path: " + com.belrabex.system.Storage.getCurrentPath() + "/" + path);
			tl.loadTestList("mathmlcollection", path);
			tl.execute();
			tl.raiseExceptionOnError();
		}
		
		private string getTestsPath() {
			return "tests/mathmlcollection";
		}
		
		public static void main(string[] argv) {
			MathMLCollectionTest test = new MathMLCollectionTest();
			test.run();
		}
	}
}
