using System.Collections.Generic;

namespace com.belrabex.std {
	/// <summary>Haxe iterator: hasNext() then next(); next() past the end gives default(T).</summary>
	public interface Iterator<T> {
		bool hasNext();
		T next();
	}

	/// <summary>Index-based iterator over a list (live, or a snapshot when given a copy).</summary>
	internal class ListIterator<T> : Iterator<T> {
		private IList<T> list;
		private int pos = 0;
		public ListIterator(IList<T> list) { this.list = list; }
		public bool hasNext() { return pos < list.Count; }
		public T next() { return pos < list.Count ? list[pos++] : default(T); }
	}
}
