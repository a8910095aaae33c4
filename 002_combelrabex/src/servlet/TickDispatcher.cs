/*
 * Answers a request with the license HTML message as UTF-8 HTML, after counting the call and
 * initialising the license from the request.
 */
namespace com.belrabex.servlet {
    using System;
    using System.Web;
    using System.Web.SessionState;

    public class TickDispatcher : com.belrabex.servlet.Dispatcher {
        
        private static int counter = 0;
        
        /// <summary>
        /// Measured in 100-nanosecond ticks, set once when the class is first initialised and
        /// shared by all instances.
        /// </summary>
        private static long firstRequestTimestamp = System.DateTime.Now.Ticks;
        
        public TickDispatcher() : base() {
        }
        
        public override void countUsage() {
            counter++;
        }
        
        public override long getFirstRequestTimestamp() {
            return firstRequestTimestamp;
        }
        
        public override int getUsageCounter() {
            return counter;
        }
        
        public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session) {
            this.countUsage();
            com.belrabex.servlet.LicenseDispatcher.init(request);
            response.ContentType = "text/html; charset=utf-8";
            this.sendResponse(request, response, com.belrabex.util.sys.License.getHTMLMessage());
        }

        private string getHTML() {
            return com.belrabex.util.sys.License.getHTMLMessage();
        }
    }
}
