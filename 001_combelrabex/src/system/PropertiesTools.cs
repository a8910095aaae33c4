/*
 * Copies between Dictionary<string,string> and Hash<string> in both directions. A null source maps
 * to an empty Hash one way and to null the other.
 */
using System.Collections.Generic;
using com.belrabex.std;

namespace com.belrabex.system {
	/// <summary>Between .NET string dictionaries and Hash&lt;string&gt;.</summary>
	public class PropertiesTools {
		public static void setProperty(Dictionary<string, string> p, string k, string v) {
			p[k] = v;
		}

		/// <summary>null when k is absent.</summary>
		public static string getProperty(Dictionary<string, string> p, string k) {
			string v;
			return p.TryGetValue(k, out v) ? v : null;
		}

		/// <summary>null gives an empty hash.</summary>
		public static Hash<string> fromProperties(Dictionary<string, string> p) {
			Hash<string> h = new Hash<string>();
			// The Hash's key order is whatever order the dictionary enumerates.
			if (p != null) foreach (KeyValuePair<string, string> e in p) h.set(e.Key, e.Value);
			return h;
		}

		public static Dictionary<string, string> toProperties(Hash<string> h) {
			if (h == null) return null;
			Dictionary<string, string> p = new Dictionary<string, string>();
			// Walks h's keys in insertion order and reads each value through get.
			Iterator<string> it = h.keys();
			while (it.hasNext()) {
				string k = it.next();
				p[k] = h.get(k);
			}
			return p;
		}
	}
}
