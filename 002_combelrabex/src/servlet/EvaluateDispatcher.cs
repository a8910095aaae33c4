/*
 * Evaluates the MathML in "mml" with PublicServices and sends the number as UTF-8 text. Every
 * query-string and form parameter not listed in RESERVED is passed in as a variable. A
 * ServicesException is answered with status 501 and its message. Each call is counted per class.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;
using com.belrabex.editor.services;
using com.belrabex.system;

namespace com.belrabex.servlet
{
	class EvaluateDispatcher : Dispatcher
	{
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		/// <summary>Parameters of the service itself; every other one is a variable.</summary>
		private static readonly string RESERVED = "@mml@jsonp@httpstatus@sessionVarName@";

		public EvaluateDispatcher()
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

			// Variables keep the case of their names (x and X differ), unlike the render properties.
			Dictionary<string, string> variables = new Dictionary<string, string>();
			addVariables(request.QueryString, variables);
			// Form values are added after the query string, so a name present in both takes the
			// form's value.
			addVariables(request.Form, variables);

			response.ContentType = "text/plain; charset=UTF-8";
			try
			{
				double value = PublicServices.getInstance().evaluate(mml, variables, null);
				sendResponse(request, response, TypeTools.floatToString(value));
			}
			catch (ServicesException e)
			{
				setStatus(request, response, 501);
				sendResponse(request, response, e.Message);
			}
		}

		private static void addVariables(NameValueCollection collection, Dictionary<string, string> variables)
		{
			foreach (string key in collection.Keys)
			{
				// Wrapping the key in @ matches only whole names. "mml" is skipped, while "m"
				// stays a variable, since "@m@" does not occur in RESERVED. Null keys, which a
				// NameValueCollection can hold, are skipped. A repeated name gives its values
				// joined by commas.
				if (key != null && RESERVED.IndexOf("@" + key + "@") < 0)
					variables[key] = collection[key];
			}
		}
	}
}
