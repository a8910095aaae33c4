using com.belrabex.std;

namespace com.belrabex.util.type {
	/// <summary>Helpers over std.Array and .NET arrays; elements are compared with Equals.</summary>
	public class Arrays {
		public static int indexOfElement<T>(Array<T> a, T v) {
			for (int i = 0; i < a.Length; i++) {
				if (object.Equals(a[i], v)) return i;
			}
			return -1;
		}

		public static bool contains<T>(Array<T> a, T v) {
			return indexOfElement(a, v) >= 0;
		}

		public static int indexOfElementArray<T>(T[] a, object v) {
			for (int i = 0; i < a.Length; i++) {
				if (object.Equals(a[i], v)) return i;
			}
			return -1;
		}

		public static bool containsArray<T>(T[] a, T v) {
			return indexOfElementArray(a, v) >= 0;
		}

		public static int indexOfElementInt(int[] a, int v) {
			return System.Array.IndexOf(a, v);
		}

		public static bool containsInt(int[] a, int v) {
			return indexOfElementInt(a, v) >= 0;
		}

		/// <summary>Appends every element of src to dst.</summary>
		public static void addAll<T>(Array<T> dst, Array<T> src) {
			dst.addAll(src);
		}

		public static void clear<T>(Array<T> a) {
			a.clear();
		}

		/// <summary>A shallow copy.</summary>
		public static Array<T> copyArray<T>(Array<T> a) {
			return a.concat(new Array<T>());
		}

		/// <summary>Inserts v into the ascending (ordinal) array a, after any equal elements.</summary>
		public static void insertSorted(Array<string> a, string v) {
			int i = 0;
			while (i < a.Length && string.CompareOrdinal(a[i], v) <= 0) i++;
			a.insert(i, v);
		}

		public static int[] newIntArray(int n, int fill) {
			int[] a = new int[n];
			for (int i = 0; i < n; i++) a[i] = fill;
			return a;
		}

		/// <summary>"a,b,c" to {"a","b","c"}; an empty string gives an empty array.</summary>
		public static Array<string> fromCSV(string s) {
			Array<string> r = new Array<string>();
			if (s.Length == 0) return r;
			foreach (string x in s.Split(',')) r.push(x.Trim());
			return r;
		}

		public static ArrayInt toIntArray(Array<string> a) {
			ArrayInt r = new ArrayInt();
			foreach (string x in a) r.push(Std.parseInt(x));
			return r;
		}

		/// <summary>A stable sort by c.</summary>
		public static void sort<T>(Array<T> a, Comparator<T> c) {
			T[] items = new T[a.Length];
			a.copyInto(items);
			int i = 0;
			foreach (T x in System.Linq.Enumerable.OrderBy(items, x => x, System.Collections.Generic.Comparer<T>.Create(c.compare))) a[i++] = x;
		}
	}
}
