using com.belrabex.std;

namespace com.belrabex.util.type {
	/// <summary>A Hash whose keys() come in ascending (ordinal) order. push keeps a bounded
	/// set of the most recently pushed entries.</summary>
	public class SortedHash<T> : Hash<T> {
		public override Iterator<string> keys() {
			Array<string> a = new Array<string>();
			Iterator<string> it = base.keys();
			while (it.hasNext()) Arrays.insertSorted(a, it.next());
			return a.iterator();
		}

		/// <summary>Stores v under key as the newest entry and drops the oldest ones beyond maxSize.</summary>
		public void push(string key, T v, int maxSize) {
			remove(key);
			set(key, v);
			Array<string> order = new Array<string>();
			Iterator<string> it = base.keys();
			while (it.hasNext()) order.push(it.next());
			for (int i = 0; i < order.Length - maxSize; i++) remove(order[i]);
		}
	}
}
