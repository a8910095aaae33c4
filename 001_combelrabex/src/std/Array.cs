/*
 * Wraps a List<T> in the Haxe/Java array API used across the program. Reads out of range give
 * default(T), and writes past the end pad with default(T) first, so the list never has holes.
 * insert and splice count negative positions from the end. concat and splice return new arrays
 * over fresh lists, while push, pop, insert and addAll change this one.
 */
using System.Collections;
using System.Collections.Generic;

namespace com.belrabex.std {
	/// <summary>Haxe/Java style growable array: reading out of range gives default(T), writing past the end grows.</summary>
	public class Array<T> : IEnumerable<T> {
		private List<T> a;

		public Array() { a = new List<T>(); }
		public Array(T[] items) { a = new List<T>(items); }
		private Array(List<T> a) { this.a = a; }

		public static implicit operator Array<T>(T[] items) { return items == null ? null : new Array<T>(items); }

		public T this[int i] {
			get { return i >= 0 && i < a.Count ? a[i] : default(T); }
			set {
				while (a.Count <= i) a.Add(default(T));
				a[i] = value;
			}
		}
		public int Length { get { return a.Count; } }
		public int length { get { return a.Count; } }
		public T get(int i) { return this[i]; }

		public int push(T x) {
			a.Add(x);
			return a.Count;
		}
		public T pop() {
			if (a.Count == 0) return default(T);
			T x = a[a.Count - 1];
			a.RemoveAt(a.Count - 1);
			return x;
		}
		public T peek() { return a.Count == 0 ? default(T) : a[a.Count - 1]; }
		public bool remove(T x) { return a.Remove(x); }
		public T remove(int index) {
			T x = a[index];
			a.RemoveAt(index);
			return x;
		}
		public void insert(int pos, T x) {
			// With 5 items, -2 becomes 3, and anything below -5 clamps to 0. A pos past the end
			// appends.
			if (pos < 0) pos = System.Math.Max(0, a.Count + pos);
			a.Insert(System.Math.Min(pos, a.Count), x);
		}
		public bool contains(T x) { return a.Contains(x); }
		public void copyInto(T[] dest) { a.CopyTo(dest); }
		public Array<T> splice(int pos, int len) {
			if (pos < 0) pos = System.Math.Max(0, a.Count + pos);
			pos = System.Math.Min(pos, a.Count);
			// len is clamped to what remains after pos and to at least 0. For example, with 5
			// items, splice(3, 10) takes 2 and leaves 3.
			len = System.Math.Max(0, System.Math.Min(len, a.Count - pos));
			List<T> r = a.GetRange(pos, len);
			a.RemoveRange(pos, len);
			return new Array<T>(r);
		}
		public Array<T> concat(Array<T> other) {
			List<T> r = new List<T>(a);
			r.AddRange(other.a);
			return new Array<T>(r);
		}
		public string join(string sep) {
			System.Text.StringBuilder b = new System.Text.StringBuilder();
			for (int i = 0; i < a.Count; i++) {
				if (i > 0) b.Append(sep);
				b.Append(Std.@string(a[i]));
			}
			return b.ToString();
		}
		public void clear() { a.Clear(); }
		public void addAll(Array<T> other) { a.AddRange(other.a); }
		public Iterator<T> iterator() { return new ListIterator<T>(a); }

		public IEnumerator<T> GetEnumerator() { return a.GetEnumerator(); }
		IEnumerator IEnumerable.GetEnumerator() { return a.GetEnumerator(); }
	}

	/// <summary>Only for the non-generic aliases "using Array = com.belrabex.std.Array;".</summary>
	public static class Array {
	}
}
