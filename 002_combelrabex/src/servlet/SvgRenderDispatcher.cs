/*
 * Renders MathML or LaTeX from the request to SVG through the shared PublicServices instance,
 * after a license check. Without a license or either grace period, it answers 500 with the license
 * description. Otherwise it gathers the render properties, sets a default font basepath and writes
 * the SVG with an explicit byte length.
 */
using System;
using System.Collections.Generic;
using System.Web.SessionState;
using System.Web;

using com.belrabex.editor.services;
using com.belrabex.editor.errors;
using com.belrabex.editor.system;
using com.belrabex.interop;
using com.belrabex.net;
using com.belrabex.plugin.impl;

using StringTools = com.belrabex.std.StringTools;
using Error = com.belrabex.std.Error;

namespace com.belrabex.servlet {
    class SvgRenderDispatcher : Dispatcher {

        public SvgRenderDispatcher()
            : base() { }

		/// <summary>
		/// These counters are static, so they are kept per class for the whole process rather than
		/// per instance.
		/// </summary>
		static int counter = 0;
		static long firstRequestTimestamp = DateTime.Now.Ticks;
		
		public override void countUsage(){
			counter++;
		}
		
		public override long getFirstRequestTimestamp(){
			return firstRequestTimestamp;
		}
		
		public override int getUsageCounter(){
			return counter;
		}

		public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session){
			countUsage();
			LicenseDispatcher.init(request);
			if (!com.belrabex.util.sys.License.isLicensed() &&
				!com.belrabex.util.sys.License.isGracePeriod1() &&
				!com.belrabex.util.sys.License.isGracePeriod2()){
				response.StatusCode = 500;
				errorDescription = com.belrabex.util.sys.License.getDescription();
				response.Write(errorDescription);
				return;
			}
            // MathML is read from "matml" first and then from "mml". If both are missing along
            // with latex, renderSvg throws, and nothing here catches it.
            String mathml = request["matml"];
            if (mathml == null) {
                mathml = request["mml"]; // mml is the parameter used by the LaTeX filter
            }
            String latex = request["latex"];

            /*
             * Obtain properties
             */
            Dictionary<String, String> properties = RenderDispatcher.getProperties(request);
			// A basepath given by the caller is kept, and the relative default applies only when
			// none is set.
			if (com.belrabex.system.PropertiesTools.getProperty(properties, "basepath") == null){
				com.belrabex.system.PropertiesTools.setProperty(properties, "basepath", "../resources/fonts/");
			}
            String svg = PublicServices.getInstance().renderSvg(mathml, latex, properties, null);

            response.ContentType = "image/svg+xml; charset=UTF-8";
            // Content-Length is the UTF-8 byte count, which differs from the UTF-16 character
            // count whenever the SVG holds non-ASCII characters.
            response.AddHeader("Content-Length", System.Text.Encoding.UTF8.GetByteCount(svg).ToString());
            response.Write(svg);
			return;
		}
    }
}
