/*
 * Handles a PNG render request. After counting the call and checking the license, it passes MathML
 * or LaTeX from the request, plus render properties, to PublicServices.renderPng and writes the
 * returned bytes as the response body. The usage counter and the first-request timestamp are
 * static and shared by every instance of this class.
 */
namespace com.belrabex.servlet {
    using System;
    using System.Web;
    using System.Web.SessionState;
    using System.Collections.Generic;

    using com.belrabex.editor.services; 

    class PngRenderDispatcher : Dispatcher {
        
        private static int counter = 0;
        
        
        private static long firstRequestTimestamp = System.DateTime.Now.Ticks;
        
        
        public PngRenderDispatcher()  {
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
            this.countUsage();
            LicenseDispatcher.init(request);
            
            // Rendering goes ahead if the license is valid or in either grace period. Otherwise
            // the response is status 500 with the license description as its text.
            if (!com.belrabex.util.sys.License.isLicensed() && !com.belrabex.util.sys.License.isGracePeriod1() && !com.belrabex.util.sys.License.isGracePeriod2())
            {
                response.StatusCode = 500;
                errorDescription = com.belrabex.util.sys.License.getDescription();
                
                response.Write(errorDescription);
            }
            else 
            {
                // The matml parameter takes priority; mml is read only when matml is absent.
                string matMl = request["matml"];
                if ((matMl == null))
                {
                    matMl = request["mml"];
                }

                string latex = request["latex"];

                // A headers dictionary is passed only for autozoom requests, to collect headers
                // that the renderer reports.
                Dictionary<string,string> headers = shouldExpectOutputFromRender(request) ? new Dictionary<string,string>() : null;

                byte[] ret = PublicServices.getInstance().renderPng(matMl, latex, RenderDispatcher.getProperties(request), headers);
                if (headers != null)
                {
                    String autoZoom = headers["wrs-Autozoom-Value"];
                    if (autoZoom != null) 
                    {
                        response.AppendHeader("wrs-Autozoom-Value", autoZoom);
                        // Exposing this header lets browser scripts on other origins read it under
                        // CORS.
                        response.AppendHeader("Access-Control-Expose-Headers", "wrs-Autozoom-Value");
                    }
                }
                response.ContentType = ("image/png");
                response.AddHeader("Content-Length", ret.Length.ToString());
                response.OutputStream.Write(ret, 0, ret.Length);
            }
            
        }

        private bool shouldExpectOutputFromRender(HttpRequest request)
        {
            // Only the exact lowercase value true turns this on; True or a missing value gives
            // false.
            return 
                request["autozoom"] == "true";
        }
    }
}
