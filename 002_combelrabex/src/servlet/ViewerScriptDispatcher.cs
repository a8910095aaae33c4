/*
 * Serves viewer.js through ScriptDispatcher, which is constructed with that name. The only
 * addition is usage counting: each dispatch bumps this class's own counter before the base class
 * writes the response.
 */
using System;
using System.Web;
using System.Web.SessionState;

namespace com.belrabex.servlet
{
	/// <summary>Serves the embedded viewer.js, with the base and service paths appended (ScriptDispatcher).</summary>
	public class ViewerScriptDispatcher : ScriptDispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public ViewerScriptDispatcher() : base("viewer.js")
		{}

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
			// Counting comes first, so a request is counted even if the base dispatch throws.
			base.dispatch(request, response, session);
		}
	}
}
