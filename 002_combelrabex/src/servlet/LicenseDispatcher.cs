using System;
using System.Web;
using System.Web.SessionState;
using com.belrabex.util.sys;

namespace com.belrabex.servlet
{
	/// <summary>Reports the licence state as text.</summary>
	public class LicenseDispatcher : Dispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public LicenseDispatcher()
		{
		}

		/// <summary>Tells License the server the request was sent to; called before every licence check.</summary>
		public static void init(HttpRequest request)
		{
			License.init(request.Url.Host);
		}

		public override void countUsage()
		{
			counter++;
		}

		public override long getFirstRequestTimestamp()
		{
			return firstRequestTimestamp;
		}

		public override int getUsageCounter()
		{
			return counter;
		}

		public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session)
		{
			countUsage();
			init(request);
			response.ContentType = "text/plain; charset=UTF-8";
			sendResponse(request, response, License.getDescription());
		}
	}
}
