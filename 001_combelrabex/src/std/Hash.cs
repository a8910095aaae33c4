/*
 * String-keyed map that uses a Dictionary for lookups and a parallel key list for insertion order,
 * and set, remove and clear update both. A null key makes get, exists and remove return default or
 * false.
 */
using System.Collections.Generic;

namespace com.belrabex.std {
	/// <summary>String-keyed map; keys() walks a snapshot in insertion order. Inheritable (SortedHash).</summary>
	public class Hash<T> {
		private Dictionary<string, T> map = new Dictionary<string, T>();
		private List<string> order = new List<string>();

		public virtual void set(string k, T v) {
			// Only a new key is appended to order, so overwriting a key keeps its first position.
			if (!map.ContainsKey(k)) order.Add(k);
			map[k] = v;
		}
		public virtual T get(string k) {
			T v;
			return k != null && map.TryGetValue(k, out v) ? v : default(T);
		}
		public virtual bool exists(string k) { return k != null && map.ContainsKey(k); }
		public virtual bool remove(string k) {
			if (k == null || !map.Remove(k)) return false;
			order.Remove(k);
			return true;
		}
		/// <summary>
		/// ToArray snapshots the keys, so set or remove during the walk does not affect it.
		/// </summary>
		public virtual Iterator<string> keys() { return new ListIterator<string>(order.ToArray()); }
		public virtual Hash<T> clone() {
			Hash<T> h = new Hash<T>();
			h.putAll(this);
			return h;
		}
		public virtual void clear() {
			map.Clear();
			order.Clear();
		}
		public virtual void putAll(Hash<T> other) {
			foreach (string k in other.order) set(k, other.map[k]);
		}
		public virtual bool isEmpty() { return map.Count == 0; }
	}

	/// <summary>Only for the non-generic aliases "using Hash = com.belrabex.std.Hash;".</summary>
	public static class Hash {
	}
}
