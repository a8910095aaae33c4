/*
 * Base for the servlet request handlers. Subclasses supply dispatch and usage counters, and this
 * class provides shared helpers. sendResponse caches each response body in a static map keyed by
 * the "sessionVarName" parameter and drops entries older than a minute; getComputedAnswer reads
 * them back. Responses can be wrapped as JSONP. logActivity appends START and END lines to a file
 * named in app settings, and the id returned for a START can be passed again for the END.
 */
namespace com.belrabex.servlet {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.CompilerServices;
	using System.Text;
	using System.Web;
	using System.Web.Configuration;
	using System.Web.SessionState;
	using com.belrabex.std;

	public abstract class Dispatcher {
		public static string LOG_FILE_PATH_PROPERTY = "com.belrabex.editor.log.file.path";
		public static string LOG_START = "START";
		public static string LOG_END = "END";

		/// <summary>
		/// Guards the two static dictionaries; sendResponse holds it around storeComputedAnswer.
		/// </summary>
		protected static readonly object computedAnswersLock = new object();

		/// <summary>
		/// Both dictionaries share keys, and entries are added and removed together.
		/// </summary>
		private static Dictionary<string, string> computedAnswers = new Dictionary<string, string>();
		private static Dictionary<string, DateTime> computedAnswerDates = new Dictionary<string, DateTime>();

		/// <summary>
		/// Last log id issued; it changes only inside the synchronized lockedLogActivity.
		/// </summary>
		private static int logId = 0;

		public string errorDescription = null;

		protected Dispatcher() {
		}

		public abstract void countUsage();

		public abstract long getFirstRequestTimestamp();

		public abstract int getUsageCounter();

		public abstract void dispatch(HttpRequest request, HttpResponse response, HttpSessionState session);

		/// <summary>
		/// Throws when the parameter is absent. An unknown or expired key yields the fixed text
		/// "Computed answer not found".
		/// </summary>
		protected string getComputedAnswer(HttpRequest request) {
			string sessionVarName = request["sessionVarName"];
			if (sessionVarName == null) {
				throw new Exception("Mandatory parameter \"sessionVarName\" missing.");
			}
			string answer;
			computedAnswers.TryGetValue(sessionVarName, out answer);
			return answer ?? "Computed answer not found";
		}

		/// <summary>
		/// Without a sessionVarName nothing is stored, but expiry still runs. Expired keys are
		/// gathered first and removed afterwards, because removing from the dictionary while
		/// enumerating its Keys would throw.
		/// </summary>
		private void storeComputedAnswer(HttpRequest request, string computedAnswer) {
			DateTime now = DateTime.Now;
			string sessionVarName = request["sessionVarName"];
			if (sessionVarName != null) {
				computedAnswers[sessionVarName] = computedAnswer;
				computedAnswerDates[sessionVarName] = now;
			}

			// Forget the answers older than a minute
			DateTime limit = now.AddMinutes(-1d);
			List<string> expired = new List<string>();
			foreach (string key in computedAnswerDates.Keys) {
				if (computedAnswerDates[key].CompareTo(limit) < 0) {
					expired.Add(key);
				}
			}
			foreach (string key in expired) {
				computedAnswers.Remove(key);
				computedAnswerDates.Remove(key);
			}
		}

		/// <summary>
		/// Forwarding headers take precedence over the request URL. A forwarded host without
		/// ":port" passes port -1, which UriBuilder treats as the scheme default. Without a context
		/// header, all but the last two URL segments form the context: "/app/svc/render" has
		/// segments "/", "app/", "svc/", "render" and gives "/app/".
		/// </summary>
		public static string getContextURL(HttpRequest request) {
			string scheme = request.Headers["wrs-forwarded-scheme"] ?? request.Url.Scheme;
			string forwardedHost = request.Headers["wrs-forwarded-host"];
			string host;
			int port;
			if (forwardedHost == null) {
				host = request.Url.Host;
				port = request.Url.Port;
			} else {
				string[] parts = forwardedHost.Split(":".ToCharArray(), 2);
				host = parts[0];
				port = parts.Length == 2 ? Std.parseInt(parts[1]) : -1;
			}

			string context = request.Headers["wrs-forwarded-context"];
			if (context == null) {
				context = "";
				for (int i = 0; i < request.Url.Segments.Length - 2; i++) {
					context += request.Url.Segments[i];
				}
			} else if (!context.EndsWith("/")) {
				context += "/";
			}

			UriBuilder builder = new UriBuilder(scheme, host, port, context);
			// Single quotes are also encoded as %27, since EscapeUriString leaves them as they
			// are.
			return Uri.EscapeUriString(builder.ToString()).Replace("'", "%27");
		}

		/// <summary>
		/// Returns -1 without writing anything when no log path is configured; otherwise it returns
		/// the id that was written.
		/// </summary>
		public static int logActivity(string action, int id, HttpRequest request, HttpResponse response, string extraContent) {
			string filePath = WebConfigurationManager.AppSettings[LOG_FILE_PATH_PROPERTY];
			if (filePath == null || filePath.Equals("")) {
				return -1;
			}
			return lockedLogActivity(filePath, DateTime.Now, action, id, request, response, extraContent);
		}

		/// <summary>
		/// Synchronized on the type, so concurrent calls neither interleave file writes nor issue
		/// the same logId twice.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
		private static int lockedLogActivity(string filePath, DateTime now, string action, int id, HttpRequest request, HttpResponse response, string extraContent) {
			string line = "[" + now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "]";
			line = line + " " + action;
			// An id of -1 asks for a fresh id.
			if (id == -1) {
				logId++;
				id = logId;
			}
			line = line + " " + id;

			if (LOG_START.Equals(action)) {
				line = line + " " + request.HttpMethod;
				line = line + " " + request.Url.ToString();
				if (request.HttpMethod == "POST") {
					// For POST, the whole request body is read and appended in escaped form.
					byte[] body = request.BinaryRead(request.TotalBytes);
					string content = Encoding.UTF8.GetString(body);
					line = line + " " + escapeString(content);
				}
			} else if (LOG_END.Equals(action)) {
				line = line + " " + response.StatusCode;
			}

			if (extraContent != null) {
				line = line + " " + escapeString(extraContent);
			}

			StreamWriter writer = File.AppendText(filePath);
			writer.WriteLine(line);
			writer.Close();
			return id;
		}

		/// <summary>
		/// Accepts dotted identifiers whose parts are non-empty, do not start with a digit, and
		/// contain only letters, digits, '_' or '$'. "a.b1" passes; "1a" and "a..b" fail.
		/// </summary>
		private static bool isCallbackName(string name) {
			foreach (string part in name.Split('.')) {
				if (part.Length == 0 || char.IsDigit(part[0])) {
					return false;
				}
				foreach (char c in part) {
					if (!char.IsLetterOrDigit(c) && c != '_' && c != '$') {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Backslashes are doubled first so the escapes added afterwards are not doubled again.
		/// Example: it's becomes 'it\'s'.
		/// </summary>
		private static string escapeString(string s) {
			s = s.Replace("\\", "\\\\");
			s = s.Replace("'", "\\'");
			s = s.Replace("\r", "\\r");
			s = s.Replace("\n", "\\n");
			return "'" + s + "'";
		}

		/// <summary>
		/// The status is applied only when the "httpstatus" parameter is present and not "false".
		/// </summary>
		public void setStatus(HttpRequest request, HttpResponse response, int status) {
			if (request["httpstatus"] != null && request["httpstatus"] != "false") {
				response.StatusCode = status;
			}
		}

		public void sendResponse(HttpRequest request, HttpResponse response, string data) {
			lock (computedAnswersLock) {
				storeComputedAnswer(request, data);
			}

			// Emits name_full = {status, data} followed by name = name_full.data. The HTTP status
			// becomes 200, and the original status travels inside the object.
			string jsonp = request["jsonp"];
			if (jsonp != null) {
				if (!isCallbackName(jsonp)) {
					throw new Exception("Invalid parameter \"jsonp\".");
				}
				string script = jsonp + "_full = {'status':" + response.StatusCode + ",'data':" + escapeString(data) + "}\r\n";
				script = script + jsonp + "=" + jsonp + "_full.data;";
				response.StatusCode = 200;
				response.ContentType = "application/javascript; charset=UTF-8";
				data = script;
			} else if (data == null || data.Length == 0) {
				response.AddHeader("Content-Length", "1");
				response.SuppressContent = true;
			}
			response.Write(data);
		}
	}
}
