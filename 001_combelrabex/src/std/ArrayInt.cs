/*
 * Int-only counterpart of Array<T> over List<int>. Out-of-range reads give 0, writes past the end
 * pad with zeros, pop on an empty array gives 0, and insert counts negative positions from the
 * end.
 */
using System.Collections.Generic;

namespace com.belrabex.std {
	/// <summary>Growable int array with the Array&lt;T&gt; index rules (0 when out of range).</summary>
	public class ArrayInt {
		private List<int> a = new List<int>();

		public int this[int i] {
			get { return i >= 0 && i < a.Count ? a[i] : 0; }
			set {
				while (a.Count <= i) a.Add(0);
				a[i] = value;
			}
		}
		public int Length { get { return a.Count; } }

		public int push(int x) {
			a.Add(x);
			return a.Count;
		}
		public int pop() {
			if (a.Count == 0) return 0;
			int x = a[a.Count - 1];
			a.RemoveAt(a.Count - 1);
			return x;
		}
		public void insert(int pos, int x) {
			if (pos < 0) pos = System.Math.Max(0, a.Count + pos);
			a.Insert(System.Math.Min(pos, a.Count), x);
		}
		public ArrayInt concat(ArrayInt other) {
			ArrayInt r = new ArrayInt();
			// Fills a new ArrayInt's list directly, so both inputs stay unchanged.
			r.a.AddRange(a);
			r.a.AddRange(other.a);
			return r;
		}
		public bool contains(int x) { return a.Contains(x); }
	}
}
