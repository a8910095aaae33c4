/*
 * Routes render requests by the "format" parameter to one of five format dispatchers, using PNG
 * for any other or missing value. Those dispatchers are static, so every request shares the same
 * instances. getProperties merges query and form parameters into a map with lowercase keys, adds
 * maxZoom, and loads a font-adjust file when app settings name one.
 */
namespace com.belrabex.servlet {
	using System;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.Web;
	using System.Web.Configuration;
	using System.Web.SessionState;
	using com.belrabex.system;

	internal class RenderDispatcher : Dispatcher {
		public const double MAX_ZOOM = 25d;

		/// <summary>
		/// Static, so every instance shares the count; the timestamp is in ticks, taken when the
		/// type is initialized.
		/// </summary>
		private static int counter = 0;
		private static long firstRequestTimestamp = DateTime.Now.Ticks;

		private static readonly PngRenderDispatcher pngDispatcher = new PngRenderDispatcher();
		private static readonly SwfRenderDispatcher swfDispatcher = new SwfRenderDispatcher();
		private static readonly SvgRenderDispatcher svgDispatcher = new SvgRenderDispatcher();
		private static readonly PdfRenderDispatcher pdfDispatcher = new PdfRenderDispatcher();
		private static readonly EpsRenderDispatcher epsDispatcher = new EpsRenderDispatcher();

		public RenderDispatcher() {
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
			countUsage();
			if (request["format"] == "swf") {
				swfDispatcher.dispatch(request, response, session);
			} else if (request["format"] == "svg") {
				svgDispatcher.dispatch(request, response, session);
			} else if (request["format"] == "pdf") {
				pdfDispatcher.dispatch(request, response, session);
			} else if (request["format"] == "eps") {
				epsDispatcher.dispatch(request, response, session);
			} else {
				pngDispatcher.dispatch(request, response, session);
			}
		}

		public static Dictionary<string, string> getProperties(HttpRequest request) {
			Dictionary<string, string> properties = new Dictionary<string, string>();
			parseParams(request.QueryString, properties);
			// The form is parsed after the query string, so a form value overrides a query value
			// with the same lowercased key. maxZoom is set afterwards, so no request parameter can
			// replace it.
			parseParams(request.Form, properties);
			properties["maxZoom"] = TypeTools.floatToString(MAX_ZOOM);

			string fontAdjustPath = WebConfigurationManager.AppSettings["com.belrabex.editor.customFontAdjustPath"];
			if (fontAdjustPath != null && fontAdjustPath.Length > 0) {
				properties["fontAdjust"] = Storage.loadFile(fontAdjustPath);
			}
			return properties;
		}

		private static void parseParams(NameValueCollection collection, Dictionary<string, string> properties) {
			foreach (string key in collection.Keys) {
				// A NameValueCollection can hold a null key for a parameter without a name, which
				// is skipped here along with "mml" and "latex".
				if (key != null && key != "mml" && key != "latex") {
					properties[key.ToLower()] = collection[key];
				}
			}
		}
	}
}
