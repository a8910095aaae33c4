/*
 * Converts the MathML in "mml" to LaTeX via PublicServices.mathml2latex and sends it as UTF-8
 * text. A ServicesException turns into status 501 with its message. An optional "grammar"
 * parameter becomes the single property, and a per-class counter records each call.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using com.belrabex.editor.services;

namespace com.belrabex.servlet
{
	class MathMLToLatexDispatcher : Dispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		public MathMLToLatexDispatcher()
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
			string mml = request["mml"];
			if (mml == null)
				throw new Exception("Mandatory parameter \"mml\" missing.");

			// Only presence matters, as saveLatex of latex2mathml: the MathML is kept in a comment.
			bool saveMathML = request["saveMathML"] != null;

			// Null, not an empty dictionary, when no grammar is sent.
			Dictionary<string, string> properties = null;
			if (request["grammar"] != null)
			{
				properties = new Dictionary<string, string>();
				properties.Add("grammar", request["grammar"]);
			}

			// Set only after validation, so a missing "mml" throws before this method touches the
			// response.
			response.ContentType = "text/plain; charset=UTF-8";
			try
			{
				sendResponse(request, response, PublicServices.getInstance().mathml2latex(mml, saveMathML, properties));
			}
			catch (ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}
	}
}
