/*
 * Answers a request with a computed answer sent as UTF-8 plain text. Each dispatch is counted in a
 * static counter shared by all instances, and the reported timestamp is the tick count taken when
 * the class was initialized.
 */
namespace com.belrabex.servlet {
	public class ComputedAnswerDispatcher : Dispatcher {
		static int counter = 0;
		
		static long firstRequestTimestamp = System.DateTime.Now.Ticks;
		
		
		public ComputedAnswerDispatcher():base() {
		}
		
		
		public override void  countUsage() {
			counter++;
		}
		
		
		public override long getFirstRequestTimestamp() {
			return firstRequestTimestamp;
		}
		
		
		public override int getUsageCounter() {
			return counter;
		}
		
		
		public override void  dispatch(System.Web.HttpRequest request, System.Web.HttpResponse response, System.Web.SessionState.HttpSessionState session) {
			countUsage();
			string data;
			// The answer is fetched under computedAnswersLock, so dispatches do not run
			// getComputedAnswer at the same time.
			lock (computedAnswersLock) {
				data = getComputedAnswer(request);
			}
			response.ContentType = "text/plain; charset=UTF-8";
			sendResponse(request, response, data);
		}
	}
}
