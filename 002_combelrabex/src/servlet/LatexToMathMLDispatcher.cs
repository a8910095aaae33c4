/*
 * Serves a LaTeX-to-MathML request. It counts the call, passes the latex text, a saveLatex flag
 * and an optional grammar to PublicServices.latex2mathml, and writes the MathML as UTF-8 plain
 * text, or status 501 with the service error message.
 */
using System;
using System.Collections.Generic;
using com.belrabex.editor.services;

namespace com.belrabex.servlet
{
	class LatexToMathMLDispatcher : Dispatcher
	{
		/// <summary>
		/// Static, so one count and one timestamp cover every instance; the timestamp is taken in
		/// DateTime ticks when the static fields initialize.
		/// </summary>
		private static int counter = 0;

		private static long firstRequestTimestamp = System.DateTime.Now.Ticks;

		public LatexToMathMLDispatcher()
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

		public override void dispatch(System.Web.HttpRequest request, System.Web.HttpResponse response, System.Web.SessionState.HttpSessionState session)
		{
			countUsage();

			String latex = request["latex"];
			// A missing latex parameter throws out of dispatch rather than producing the 501
			// reply.
			if (latex == null)
				throw new Exception("Mandatory parameter \"latex\" missing.");

			// Any value, even an empty one, turns saveLatex on.
			bool saveLatex = request["saveLatex"] != null;

			Dictionary<String, String> latexExportParameters = null;
			if (request["grammar"] != null)
			{
				latexExportParameters = new Dictionary<string, string>();
				latexExportParameters.Add("grammar", request["grammar"]);
			}

			response.ContentType = "text/plain; charset=UTF-8";

			try
			{
				String mathml = com.belrabex.editor.services.PublicServices.getInstance().latex2mathml(latex, saveLatex, latexExportParameters);
				sendResponse(request, response, mathml);
			}
			catch (com.belrabex.editor.services.ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}
	}
}
