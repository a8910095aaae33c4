/*
 * Turns the "content" parameter into MathML through PublicServices and sends the result as UTF-8
 * text. Each call bumps a per-class counter, which is reported along with the time the class was
 * loaded. A ServicesException becomes status 501 with its message as the body.
 */
using System;
using System.Web;
using System.Web.SessionState;
using com.belrabex.editor.services;

namespace com.belrabex.servlet
{
	class ContentToMathMLDispatcher : Dispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public ContentToMathMLDispatcher()
		{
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
			// "content", as MathMLToInternalService sends it.
			string content = request["content"];
			// A missing parameter throws before this method sets the content type.
			if (content == null)
				throw new Exception("Mandatory parameter \"content\" missing.");

			response.ContentType = "text/plain; charset=UTF-8";
			try
			{
				sendResponse(request, response, PublicServices.getInstance().content2mathml(content, null));
			}
			catch (ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}
	}
}
