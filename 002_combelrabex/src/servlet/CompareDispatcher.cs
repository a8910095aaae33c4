/*
 * Serves MathML comparison requests. dispatch checks the before and after parameters, runs a
 * MathMLComparator configured with a DiffHighlighter and input annotation, and writes the diff as
 * UTF-8 XML. The usage counter and first-request timestamp are static, so all instances share
 * them.
 */
using System.Web;
using System.Web.SessionState;
using com.belrabex.common;
using com.belrabex.util.mathml;
using com.belrabex.util.sys;

namespace com.belrabex.servlet
{
    class CompareDispatcher : Dispatcher
    {
        static int counter = 0;

        /// <summary>
        /// Captured once at class initialisation, in DateTime ticks.
        /// </summary>
        static long firstRequestTimestamp = System.DateTime.Now.Ticks;

        private MathMLComparator comparator;

        private DiffTransformerInterface comparatorTransformer;

        public CompareDispatcher() {
            DiffHighlighter hl=new DiffHighlighter();
            comparatorTransformer=hl;

            comparator=new MathMLComparator();
            comparator.setDiffTransformer(comparatorTransformer);
            comparator.setAnnotateComparisonInputs(true);
        }

        public override void countUsage () {
            counter ++;
        }

        public override long getFirstRequestTimestamp() {
            return firstRequestTimestamp;
        }

        public override int getUsageCounter() {
            return counter;
        }

        public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session)  {
            // Usage is counted before validation, so rejected requests are included too.
            countUsage();
            string before=request["before"];
            if (before==null || before.Length==0) throw new System.Exception("Missing or empty 'before' parameter");
            string after=request["after"];
            if(after==null || after.Length==0) throw new System.Exception("Missing or empty 'after' parameter.");

            string diffResult=getDiff(before, after, request["format"]);

            response.ContentType="application/xml; charset=UTF-8";
            sendResponse(request, response, diffResult);
        }

        private string getDiff(string before, string after, string format) {
            // An absent format defaults to mathml, the only supported one; any other value throws.
            if (format == null || format.Equals("mathml")) return comparator.diff(before, after);
            else throw new System.Exception("Invalid 'format' parameter specified");
        }
    }
}
