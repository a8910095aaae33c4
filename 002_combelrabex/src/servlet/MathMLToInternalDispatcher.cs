/*
 * Serves requests carrying an "mml" parameter by converting that MathML with
 * MathMLToInternalService and sending the result as UTF-8 plain text. The usage counter and the
 * first-request timestamp are static, so every instance reports the same values.
 */
namespace com.belrabex.servlet {
	
	
	public class MathMLToInternalDispatcher : com.belrabex.servlet.Dispatcher
	{
		
		private static int counter = 0;
		/// <summary>
		/// Set once when the type is initialized, in DateTime ticks of local time.
		/// </summary>
		private static long firstRequestTimestamp = System.DateTime.Now.Ticks;
		
		public MathMLToInternalDispatcher()
		{
		}

		public override void  countUsage()
		{
			com.belrabex.servlet.MathMLToInternalDispatcher.counter++;
		}
		
		public override long getFirstRequestTimestamp()
		{
			return com.belrabex.servlet.MathMLToInternalDispatcher.firstRequestTimestamp;
		}
		
		public override int getUsageCounter()
		{
			return com.belrabex.servlet.MathMLToInternalDispatcher.counter;
		}
		
		public override void dispatch(System.Web.HttpRequest request, System.Web.HttpResponse response, System.Web.SessionState.HttpSessionState session)
		{
			this.countUsage();
			string mml = request["mml"];
			// The request has already been counted when a missing parameter throws.
			if (mml == null)
			{
				throw new System.Exception("Mandatory parameter \"mml\" missing.");
			}

			string result = new com.belrabex.editor.formula.services.MathMLToInternalService().toInternal(mml);
			response.ContentType = "text/plain; charset=UTF-8";
			sendResponse(request, response, result);
		}
	}
}
