/*
 * Serves every editor service endpoint through one page: a static table maps the request's
 * PathInfo to a dispatcher and a caching flag. Each request is logged at start and end and checked
 * by the origin filter. It is answered with 304 when the client's If-Modified-Since is not older
 * than the process-wide Last-Modified stamp, and otherwise passed to its dispatcher. Paths with no
 * dispatcher get a short HTML page saying the services are running.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections.Generic;
using com.belrabex.servlet;
using com.belrabex.system;
using com.belrabex.servlet.filters;

namespace com.belrabex.servlet
{
    public class editorservice : System.Web.UI.Page
    {
        //cache clientside started working at this date
        private static readonly string lastModified = DateTime.Now.ToUniversalTime().ToString("R");

        /** Dictionary with all the available dispatchers. Keys are PathInfos and values are Pairs of Dispatcher and a boolean flag.
         *  False if no client-side caching is allowed.
         */
        private static readonly Dictionary<string, Pair> dispatchers;
        /// <summary>
        /// Built once in the static constructor from the file path given in the application
        /// settings, then shared by all requests.
        /// </summary>
        private static readonly AccessFilter accessFilter;

        static editorservice()
        {
            accessFilter = new AccessFilter();
            accessFilter.init(System.Web.Configuration.WebConfigurationManager
                .AppSettings["com.belrabex.editor.allowedOriginsFilePath"]);

            dispatchers = new Dictionary<string, Pair>();
            // Every entry allows client caching except /status, so status requests are never
            // answered with 304.
            dispatchers.Add("/render", new Pair(new RenderDispatcher(), true));
            dispatchers.Add("/render.png", new Pair(new PngRenderDispatcher(), true));
            dispatchers.Add("/render.swf", new Pair(new SwfRenderDispatcher(), true));
            dispatchers.Add("/render.svg", new Pair(new SvgRenderDispatcher(), true));
            dispatchers.Add("/render.pdf", new Pair(new PdfRenderDispatcher(), true));
            dispatchers.Add("/render.eps", new Pair(new EpsRenderDispatcher(), true));

            dispatchers.Add("/latex2mathml", new Pair(new LatexToMathMLDispatcher(), true));

            dispatchers.Add("/mathml2latex", new Pair(new MathMLToLatexDispatcher(), true));
            dispatchers.Add("/mathml2internal", new Pair(new MathMLToInternalDispatcher(), true));
            dispatchers.Add("/mathml2accessible", new Pair(new MathMLToAccessibleDispatcher(), true));
            dispatchers.Add("/mathml2content", new Pair(new MathMLToContentDispatcher(), true));

            dispatchers.Add("/content2mathml", new Pair(new ContentToMathMLDispatcher(), true));
            dispatchers.Add("/accessible2mathml", new Pair(new AccessibleToMathMLDispatcher(), true));

            dispatchers.Add("/evaluate", new Pair(new EvaluateDispatcher(), true));
            dispatchers.Add("/compare", new Pair(new CompareDispatcher(), true));

            dispatchers.Add("/status", new Pair(new StatusDispatcher(), false));
            dispatchers.Add("/editor", new Pair(new EditorScriptDispatcher(), true));
            dispatchers.Add("/viewer", new Pair(new ViewerScriptDispatcher(), true));

            dispatchers.Add("/computedAnswer", new Pair(new ComputedAnswerDispatcher(), true));

            dispatchers.Add("/tick", new Pair(new TickDispatcher(), true));
            dispatchers.Add("/license", new Pair(new LicenseDispatcher(), true));

            dispatchers.Add("/resource", new Pair(new ResourceDispatcher(), true));
        }

        protected void Page_Load(object sender, EventArgs e)
        {

            // The returned id ties the matching LOG_END entry to this start entry.
            int logId = Dispatcher.logActivity(Dispatcher.LOG_START, -1, Request, Response, null);

            if (!accessFilter.isAllowedRequest(Request, Response))
            {
                // Rejected requests are logged with a reason and get an empty 403 response; no
                // dispatcher runs.
                Response.StatusCode = 403;
                Response.SuppressContent = true;
                Dispatcher.logActivity(Dispatcher.LOG_END, logId, Request, Response, "unallowed origin/referer");
                return;
            }

            Dispatcher dispatcher = null;
            // Stays true for unknown paths, so the fallback page also gets Last-Modified and can
            // be answered with 304.
            bool cachedEnabled = true;
            // Lookup is by exact PathInfo with the dictionary's default comparer, so case and
            // trailing slashes must match the keys.
            if (dispatchers.ContainsKey(Request.PathInfo))
            {
                Pair p = dispatchers[Request.PathInfo];
                dispatcher = (Dispatcher)p.First;
                cachedEnabled = (bool)p.Second;
            }

            if (cachedEnabled)
            {
                // All script endpoints will return the same Last-Modified date, so clients who
                // already have downloaded the latest version will receive a 304.
                Response.AddHeader("Last-Modified", lastModified);
            }

            // Evaluated only when caching is on, so /status never looks at the request header.
            bool cachedClientside = cachedEnabled && isCachedClientside();
            if (!cachedClientside && dispatcher != null)
            {
                try
                {
                    dispatcher.dispatch(Request, Response, Session);
                }
                catch (Exception ex)
                {
                    // The status is set and the error logged before rethrowing, because the final
                    // LOG_END below is skipped on this path.
                    Response.StatusCode = 500;
                    Dispatcher.logActivity(Dispatcher.LOG_END, logId, Request, Response, ex.ToString());
                    throw; //passed along to throw the expected exception
                }
            }
            else if (cachedClientside)
            {
                // A 304 carries no body, and the client reuses its own copy.
                Response.StatusCode = 304;
                Response.SuppressContent = true;
            }
            else
            {
                /*we don't include anything as it would generate a "Response is read-only" CacheDependency when using output caching.*/
                Response.ContentType = "text/html";
                Response.Write("<html><head><title>MathType SDK Editor - Server components</title></head>");
                Response.Write("<body>MathType SDK Editor services are running.</body>");
                Response.Write("</html>");
            }

            Dispatcher.logActivity(Dispatcher.LOG_END, logId, Request, Response, null);
        }

        /** Returns true if the request must receive a 304 code, as it is cached already. */
        private bool isCachedClientside()
        {
            DateTime cachedDate;
            // A missing or unparsable header gives false. Both dates go through the same parsing,
            // so a client echoing the exact stamp compares equal and gets 304. When the
            // application restarts the stamp moves forward, so older cached copies are fetched
            // again.
            return DateTime.TryParse(Request.Headers["If-Modified-Since"], out cachedDate)
                && cachedDate >= DateTime.Parse(lastModified);
        }

        
    }
}
