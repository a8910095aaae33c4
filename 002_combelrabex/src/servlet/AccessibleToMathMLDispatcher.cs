/*
 * Converts accessible text from the request into MathML through the shared PublicServices instance
 * and sends the result as plain text. The language defaults to en, and a mode parameter is passed
 * on in the properties.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;
using System.Web;

using com.belrabex.editor.services;
using com.belrabex.editor.errors;
using com.belrabex.util.cas;


namespace com.belrabex.servlet {
	class AccessibleToMathMLDispatcher : Dispatcher {
		/// <summary>Used to control the number of AccessibleToMathMLDispatcher dispatches. </summary>
		static int counter = 0;
		
		/// <summary>Used to control the moment of the first request. </summary>
		static long firstRequestTimestamp = DateTime.Now.Ticks;

		public AccessibleToMathMLDispatcher() {}
		
		public override void countUsage() {
			counter++;
		}
		
		public override long getFirstRequestTimestamp() {
			return firstRequestTimestamp;
		}
		
		public override int getUsageCounter() {
			return counter;
		}
		
		public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session) {
			// Usage is counted before validation, so requests missing accessible also count.
			countUsage();
			string accessible = request["accessible"];
			if (accessible == null) {
				throw new Exception("Mandatory parameter \"accessible\" missing.");
			}
			string lang = request["language"];
			if (lang == null){
				lang = "en";
			}
			// properties stays null when no mode is given, and PublicServices then uses its
			// non-chemistry converter.
			Dictionary<string,string> properties = null;
			if(request["mode"] != null) {
				if(properties == null) {
					properties = new Dictionary<string,string>();
				}
				properties.Add("mode", request["mode"]);
			}
			
			response.ContentType = "text/plain; charset=UTF-8";
			try {
				var mathml = PublicServices.getInstance().accessible2mathml(accessible, lang, properties);
				sendResponse(request, response, mathml);
			} catch (ServicesException ex) {
				// Conversion errors become a 501 status with the message as the body, while a
				// missing accessible parameter throws out of dispatch.
				setStatus(request, response, 501);
				sendResponse(request, response, ex.Message);
			}
		}
	}
}
