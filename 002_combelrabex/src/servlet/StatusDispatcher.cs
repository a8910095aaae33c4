/*
 * Reports service usage statistics as JSON. The "service" parameter selects one service by name,
 * while "all" or no parameter selects every service. Each selected service gets a new dispatcher
 * whose counter and first-request time are read, except "status", which reports on this instance.
 * For this class and RenderDispatcher those values are static fields, so a new instance reports
 * the shared totals. addStatus appends four values per service to a flat list, and dispatch writes
 * them in groups of four and then adds the context URL.
 */
namespace com.belrabex.servlet {
	using System;
	using System.Collections;
	using System.Web;
	using System.Web.SessionState;

	public class StatusDispatcher : Dispatcher {
		/// <summary>
		/// Static, so the count and the first-request time outlive individual instances; the
		/// timestamp is in ticks from type initialization.
		/// </summary>
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		private static string SERVICE_RENDER = "render";
		private static string SERVICE_RENDER_PNG = "render.png";
		private static string SERVICE_RENDER_SWF = "render.swf";
		private static string SERVICE_RENDER_SVG = "render.svg";
		private static string SERVICE_RENDER_PDF = "render.pdf";
		private static string SERVICE_RENDER_EPS = "render.eps";
		private static string SERVICE_LATEX2MATHML = "latex2mathml";
		private static string SERVICE_MATHML2LATEX = "mathml2latex";
		private static string SERVICE_MATHML2INTERNAL = "mathml2internal";
		private static string SERVICE_MATHML2ACCESSIBLE = "mathml2accessible";
		private static string SERVICE_MATHML2CONTENT = "mathml2content";
		private static string SERVICE_CONTENT2MATHML = "content2mathml";
		private static string SERVICE_ACCESSIBLE2MATHML = "accessible2mathml";
		private static string SERVICE_STATUS = "status";
		private static string SERVICE_EDITOR = "editor";
		private static string SERVICE_VIEWER = "viewer";
		private static string SERVICE_EVALUATE = "evaluate";
		private static string SERVICE_COMPARE = "compare";
		private static string SERVICE_COMPUTED_ANSWER = "computedAnswer";
		private static string SERVICE_TICK = "tick";
		private static string SERVICE_LICENSE = "license";
		private static string SERVICE_RESOURCE = "resource";
		private static string SERVICE_ALL = "all";

		public StatusDispatcher() {
		}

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
			// Counting comes before the statistics are read, so the status entry includes this
			// request.
			countUsage();
			string service = request["service"];
			// A service name that matches none of the constants selects nothing, and the output
			// then holds only the url member.
			bool all = service == SERVICE_ALL || service == null;
			ArrayList stats = new ArrayList();

			if (service == SERVICE_RENDER || all) {
				addStatus(new RenderDispatcher(), stats, SERVICE_RENDER);
			}
			if (service == SERVICE_RENDER_PNG || all) {
				addStatus(new PngRenderDispatcher(), stats, SERVICE_RENDER_PNG);
			}
			if (service == SERVICE_RENDER_SWF || all) {
				addStatus(new SwfRenderDispatcher(), stats, SERVICE_RENDER_SWF);
			}
			if (service == SERVICE_RENDER_SVG || all) {
				addStatus(new SvgRenderDispatcher(), stats, SERVICE_RENDER_SVG);
			}
			if (service == SERVICE_RENDER_PDF || all) {
				addStatus(new PdfRenderDispatcher(), stats, SERVICE_RENDER_PDF);
			}
			if (service == SERVICE_RENDER_EPS || all) {
				addStatus(new EpsRenderDispatcher(), stats, SERVICE_RENDER_EPS);
			}
			if (service == SERVICE_LATEX2MATHML || all) {
				addStatus(new LatexToMathMLDispatcher(), stats, SERVICE_LATEX2MATHML);
			}
			if (service == SERVICE_MATHML2LATEX || all) {
				addStatus(new MathMLToLatexDispatcher(), stats, SERVICE_MATHML2LATEX);
			}
			if (service == SERVICE_MATHML2INTERNAL || all) {
				addStatus(new MathMLToInternalDispatcher(), stats, SERVICE_MATHML2INTERNAL);
			}
			if (service == SERVICE_MATHML2ACCESSIBLE || all) {
				addStatus(new MathMLToAccessibleDispatcher(), stats, SERVICE_MATHML2ACCESSIBLE);
			}
			if (service == SERVICE_MATHML2CONTENT || all) {
				addStatus(new MathMLToContentDispatcher(), stats, SERVICE_MATHML2CONTENT);
			}
			if (service == SERVICE_CONTENT2MATHML || all) {
				addStatus(new ContentToMathMLDispatcher(), stats, SERVICE_CONTENT2MATHML);
			}
			if (service == SERVICE_ACCESSIBLE2MATHML || all) {
				addStatus(new AccessibleToMathMLDispatcher(), stats, SERVICE_ACCESSIBLE2MATHML);
			}
			if (service == SERVICE_EVALUATE || all) {
				addStatus(new EvaluateDispatcher(), stats, SERVICE_EVALUATE);
			}
			if (service == SERVICE_COMPARE || all) {
				addStatus(new CompareDispatcher(), stats, SERVICE_COMPARE);
			}
			if (service == SERVICE_STATUS || all) {
				addStatus(this, stats, SERVICE_STATUS);
			}
			if (service == SERVICE_EDITOR || all) {
				addStatus(new EditorScriptDispatcher(), stats, SERVICE_EDITOR);
			}
			if (service == SERVICE_VIEWER || all) {
				addStatus(new ViewerScriptDispatcher(), stats, SERVICE_VIEWER);
			}
			if (service == SERVICE_COMPUTED_ANSWER || all) {
				addStatus(new ComputedAnswerDispatcher(), stats, SERVICE_COMPUTED_ANSWER);
			}
			if (service == SERVICE_TICK || all) {
				addStatus(new TickDispatcher(), stats, SERVICE_TICK);
			}
			if (service == SERVICE_LICENSE || all) {
				addStatus(new LicenseDispatcher(), stats, SERVICE_LICENSE);
			}
			if (service == SERVICE_RESOURCE || all) {
				addStatus(new ResourceDispatcher(), stats, SERVICE_RESOURCE);
			}

			response.ContentType = "application/json";
			response.Write("{");
			// The stride of 4 matches the four Adds in addStatus. Each service object ends with a
			// comma, and the "url" member that always follows keeps the object well formed. Every
			// value, including the counter, is written as a quoted string.
			for (int i = 0; i < stats.Count; i += 4) {
				response.Write("\n   \"" + stats[i] + "\":\n   {\n      \"counter\": \"" + stats[i + 1]
					+ "\",\n      \"since\": \"" + stats[i + 2]
					+ "\",\n      \"sinceTimestamp\": \"" + stats[i + 3] + "\"\n   },");
			}
			response.Write("\n   \"url\": \"" + Dispatcher.getContextURL(request) + "\"\n}");
		}

		/// <summary>
		/// The stored ticks become a DateTime. "since" is its RFC1123 text (format "r").
		/// sinceTimestamp is the rounded milliseconds between it and 1970-01-01, after both pass
		/// through ToLocalTime. Example: a first request 2.5 seconds after the epoch gives 2500.
		/// </summary>
		private void addStatus(Dispatcher dispatcher, ArrayList servicesStats, string service) {
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0).ToLocalTime();
			DateTime firstRequest = new DateTime(dispatcher.getFirstRequestTimestamp());
			TimeSpan elapsed = firstRequest.ToLocalTime() - epoch;
			servicesStats.Add(service);
			servicesStats.Add(dispatcher.getUsageCounter());
			servicesStats.Add(firstRequest.ToString("r"));
			servicesStats.Add(Math.Round(elapsed.TotalSeconds * 1000d));
		}
	}
}
