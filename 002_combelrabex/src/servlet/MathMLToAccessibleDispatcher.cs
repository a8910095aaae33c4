/*
 * Serves a MathML-to-accessible-text request. It counts the call, passes mml, a language and an
 * optional mode to PublicServices.mathml2accessible, and writes the result as UTF-8 plain text, or
 * status 501 with the service error message.
 */
using System;
using System.Collections.Generic;
using com.belrabex.editor.services;

namespace com.belrabex.servlet
{
	class MathMLToAccessibleDispatcher : Dispatcher
	{
		/// <summary>
		/// Shared by every instance; the timestamp is in DateTime ticks taken at static
		/// initialization.
		/// </summary>
		private static int counter = 0;

		private static long firstRequestTimestamp = System.DateTime.Now.Ticks;

		public MathMLToAccessibleDispatcher()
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

			String mml = request["mml"];
			// A missing mml parameter throws out of dispatch instead of reaching the 501 handling.
			if (mml == null)
				throw new Exception("Mandatory parameter \"mml\" missing.");

			String lang = request["lang"];
			// lang falls back to "en" only when the parameter is absent.
			if (lang == null)
				lang = "en";

			Dictionary<String, String> parameters = null;
			// parameters stays null unless mode is given.
			if (request["mode"] != null)
			{
				parameters = new Dictionary<string, string>();
				parameters.Add("mode", request["mode"]);
			}
			

			response.ContentType = "text/plain; charset=UTF-8";

			try
			{
				String accesible = com.belrabex.editor.services.PublicServices.getInstance().mathml2accessible(mml, lang, parameters);
				sendResponse(request, response, accesible);
			}
			catch (com.belrabex.editor.services.ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}
	}
}
