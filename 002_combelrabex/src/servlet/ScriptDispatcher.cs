/*
 * Base for handlers that send a JavaScript bundle embedded as an assembly resource. The
 * constructor reads the resource once. dispatch derives a context path from the request URL and
 * builds the body by joining the resource with base-path settings, getCorrections and
 * getExtraScript, which subclasses override. Clients that accept gzip get a compressed copy kept
 * in a small cache keyed by path and query. Other clients get a freshly built, uncompressed body
 * on every request.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Reflection;
using System.IO.Compression;
using System.IO;
using com.belrabex.system;
using com.belrabex.util.type;

namespace com.belrabex.servlet
{
	public abstract class ScriptDispatcher : Dispatcher
	{
		private const int MAX_CACHED_SCRIPTS = 5;
		protected const string CRLF = "\r\n";
		
		protected readonly string script;
		protected readonly bool encapsulate;
		protected SortedHash<byte[]> cachedScripts;
		
		public ScriptDispatcher(string scriptPath) : this(scriptPath, false)
		{}
		
		public ScriptDispatcher(string scriptPath, bool encapsulate)
		{
			// Use getCallingAssembly instead of the final call of execAssembly because the assembly will indicate the assembly where the resource is.
			Assembly assembly = Assembly.GetCallingAssembly();
			Storage storage = Storage.newAssemblyResourceStorage(scriptPath, assembly);
			// Concatenating with "" turns a null read into an empty script instead of null.
			this.script = "" + storage.read();
			this.encapsulate = encapsulate;
			this.cachedScripts = new SortedHash<byte[]>();
		}
		
		public override void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session)
		{
			string contextPath = getContextURL(request);
			// Drops everything from the last slash on, e.g. ".../app/editor.js" becomes ".../app",
			// which getBasePathScript then puts in front of the resource and service paths.
			contextPath = contextPath.Substring(0, contextPath.LastIndexOf('/'));
			
			string cacheKey = contextPath + "?" + request.Url.Query;
			
			byte[] b;
			
			string acceptEncoding = request.Headers.Get("Accept-Encoding");
			if (acceptEncoding != null && acceptEncoding.Contains("gzip"))
			{
				b = getScriptFromCache(cacheKey, contextPath, request);
				response.AppendHeader("Content-Encoding", "gzip");
			}
			else
			{
				b = getFinalScript(contextPath, request);
			}
			response.ContentType = "application/javascript; charset=UTF-8";
			// The length is taken from the bytes actually sent, so it matches the compressed size
			// when gzip is used.
			response.AppendHeader("Content-Length", b.Length.ToString());
			response.BinaryWrite(b);
		}
		
		private byte[] getFinalScript(string contextPath, HttpRequest request)
		{
			string basePathScript = getBasePathScript(contextPath);
			string correctionScript = getCorrections();
			string extraScript = getExtraScript(request);
			
			string finalScript = this.script + CRLF + basePathScript + CRLF + correctionScript + CRLF + extraScript + CRLF;
			if(this.encapsulate)
			{
				// Wrapping the code in a function that is invoked at once keeps the joined
				// script's var declarations out of the page's global scope.
				finalScript = "(function(){" + finalScript + "})();";
			}
			
			return UTF8Encoding.UTF8.GetBytes(finalScript);
		}
		
		private byte[] getScriptFromCache(string cacheKey, string contextPath, HttpRequest request)
		{
			byte[] b = null;
		
			lock (cachedScripts)
			{
				if (!this.cachedScripts.exists(cacheKey))
				{
					// A cache miss builds and compresses under the lock, so concurrent requests
					// for the same key wait instead of building twice.
					b = compressArray(getFinalScript(contextPath, request));
				}
				else
				{
					b = this.cachedScripts.get(cacheKey);
				}
				
				// Always push so scripts accessed frequently will not be deleted.
				this.cachedScripts.push(cacheKey, b, ScriptDispatcher.MAX_CACHED_SCRIPTS);
			}
			return b;
		}
		
		private string getBasePathScript(string contextPath)
		{
			string basePathScript = "com.belrabex.js.defaultBasePath = \"" + contextPath + "/resources\";\r\n";
			basePathScript += "com.belrabex.js.defaultServicePath = \"" + contextPath + "/editorservice.aspx\";";
			return basePathScript;
		}
		
		protected virtual string getExtraScript(HttpRequest request)
		{
			return "";
		}
		
		protected virtual string getCorrections()
		{
			return "com.belrabex.jsEditor = com.belrabex.js;";
		}
		
		protected static string parseString(string content)
		{
			// Backslashes are doubled first so the backslashes added for quotes are not doubled
			// again; e.g. it's followed by CRLF and ok becomes 'it\'s ok', a single-line JS
			// string.
			content = content.Replace("\\", "\\\\");
			content = content.Replace("'", "\\'");
			content = content.Replace("\r", "");
			content = content.Replace("\n", " ");
			return "'" + content + "'";
		}
		
		protected static byte[] compressArray(byte[] b)
		{
			byte[] compressed;
			using (MemoryStream ms = new MemoryStream(1024))
			{
				using (GZipStream zs = new GZipStream(ms, CompressionMode.Compress))
				{
					// The GZipStream is disposed before ToArray so the gzip trailer is written;
					// ToArray still works even if disposing the gzip stream also closed the
					// MemoryStream.
					zs.Write(b, 0, b.Length);
				}
				compressed = ms.ToArray();
			}
			return compressed;
		}
	}
}
