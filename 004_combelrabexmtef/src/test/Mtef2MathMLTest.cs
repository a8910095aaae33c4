/*
 * Test case that turns stored MTEF input into MathML and compares the result with stored expected
 * MathML. run registers the class with a TestList under the "assert" name, loads the "mtef-mathml"
 * list from the tests folder, and executes it. It then raises if any test failed. All instances
 * share one transformer, created on first use.
 */
namespace com.belrabex.mtef.test {
    using System;
    using com.belrabex.mtef.transformer;
    using com.belrabex.system;
    using com.belrabex.util.test;
    using com.belrabex.std;

    public class Mtef2MathMLTest : Test {
        private String id;
        private String mathml;
        private String mtef;

        /// <summary>
        /// Static, so the translation file is loaded once for every test case in the run.
        /// </summary>
        private static MtefTransformer m2m;

        public Mtef2MathMLTest() {
        }

        // Test methods:

        public String getId() {
            return id;
        }

        public void setId(String id) {
            this.id = id;
        }

        public void test(Assertions ass) {
            MtefTransformer m2m = getM2M();
            ass.setId(getId());
            try {
                String mml = m2m.transform(this.mtef);
                ass.testAssertXML(mathml, mml, "Previously computed (expected)", "Computed now", "(assert " + getId() + ") ");
            } catch (Exception e) {
                // Any exception, including a transformer exception that carries a partial result,
                // is recorded as an error for this test, and the run goes on.
                ass.addError(e.Message);
            }
        }
        
        public void addMathml(String mathml) {
            this.mathml = mathml;
        }

        public void addMtef(String mtef) {
            this.mtef = mtef;
        }

        // Utility functions:

        private MtefTransformer getM2M() {
            if (m2m == null) {
                m2m = new MtefTransformer();
                // Turning off MTEF data makes the rule search skip equation rules whose left side
                // contains "eqndata".
                m2m.setIncludeMtefData(false);
            }
            return m2m;
        }
        
        private String getTestsPath() {
            // Relative path, resolved against the storage current path that run prints.
            return "tests/mtef2mathml";
        }

        private void run() {
            TestList testlist = new TestList();
            testlist.addClass("assert", typeof(Mtef2MathMLTest));
            String testsPath = getTestsPath();
            Console.WriteLine("Tests path: " + Storage.getCurrentPath() + "/" + testsPath);
            testlist.loadTestList("mtef-mathml", testsPath);
            testlist.execute();
            testlist.raiseExceptionOnError();
        }
        
        public static void main(String[] argv) {
            Mtef2MathMLTest test = new Mtef2MathMLTest();
            test.run();
        }
    }
}
