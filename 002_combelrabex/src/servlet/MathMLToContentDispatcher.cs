/*
 * Converts MathML to content markup with PublicServices.mathml2content and sends the result as
 * UTF-8 text. A service error is answered with status 501 and the error message. The MathML is
 * read from "input", or from "mml" when "input" is absent. An optional "grammar" is passed on as
 * the only property.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using com.belrabex.editor.services;

namespace com.belrabex.servlet
{
	class MathMLToContentDispatcher : Dispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public MathMLToContentDispatcher()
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
			// The editor's FormulaTransformer sends the MathML as "input"; "mml" as the other services.
			string mml = request["input"] ?? request["mml"];
			if (mml == null)
				throw new Exception("Mandatory parameter \"input\" missing.");

			// Stays null rather than empty when no grammar is sent, so the service receives null.
			Dictionary<string, string> properties = null;
			if (request["grammar"] != null)
			{
				properties = new Dictionary<string, string>();
				properties.Add("grammar", request["grammar"]);
			}

			// The content type is set only after the input check has passed.
			response.ContentType = "text/plain; charset=UTF-8";
			try
			{
				sendResponse(request, response, PublicServices.getInstance().mathml2content(mml, properties));
			}
			catch (ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}
	}
}
