/*
 * Decides whether a request may proceed by checking its Origin and Referer headers against allowed
 * origins read from a file, one per line. Until init gets a non-empty path, the set stays null and
 * every request is allowed.
 */
using System;
using System.Collections.Generic;
using com.belrabex.system;
using com.belrabex.util.type;
using System.Web;
namespace com.belrabex.servlet.filters{
	internal class AccessFilter {
		private System.Collections.Generic.Dictionary<String, Object> allowedAddresses = null;
		public void init(String filePath) {
			if (filePath != null && !filePath.Equals("")) {
				String content = Storage.loadFile(filePath).Replace("\r", "");
				allowedAddresses = new System.Collections.Generic.Dictionary<String, Object>();
				String[] addresses = (content).Split('\n');
				{
					int _g = 0;
					while (_g < addresses.Length) {
						String a = addresses[_g];
						++_g;
						// Only keys matter, so duplicate lines collapse into one entry. Trimming
						// lets entries match header values despite stray spaces.
						allowedAddresses[a.Trim()] = null;
					}
				}
			}
		}
		public Boolean isAllowedRequest(HttpRequest request, HttpResponse response) {
			if (allowedAddresses == null) {
				return true;
			} else {
				String origin = request.Headers["Origin"];
				// An absent header passes. Only headers that are present must match an entry
				// exactly.
				if (origin != null && !allowedAddresses.ContainsKey(origin)) {
					return false;
				}
				String referer = getIdentifyingUrl(request.Headers["Referer"]);
				if (referer != null && !allowedAddresses.ContainsKey(referer)) {
					return false;
				}
				return true;
			}
		}
		private String getIdentifyingUrl(String url) {
			if (url != null) {
				return getIdentifyingUrl(new Uri(url));
			} else {
				return null;
			}
		}
		/// <summary>
		/// Keeps only the scheme, host and any non-default port, dropping path and query. This lets
		/// a Referer be compared with the same entries as an Origin.
		/// </summary>
		private String getIdentifyingUrl(Uri url) {
			return url.GetComponents(UriComponents.SchemeAndServer, UriFormat.UriEscaped);
		}
	}
}
