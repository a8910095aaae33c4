/*
 * Keeps insertion order while skipping duplicates, found through the underlying array's contains.
 */
namespace com.belrabex.chartparsing {
	public class VectorSet<T> {
		private com.belrabex.std.Array<T> internalVector;
		public VectorSet () {
			internalVector = new com.belrabex.std.Array<T>();
		}
		/// <summary>
		/// Returns 0 whether or not obj was added.
		/// </summary>
		public int push (T obj) {
			if (internalVector.contains(obj)) {
				return 0;
			} else {
				internalVector.push(obj);
				return 0;
			}
		}
		public com.belrabex.std.Iterator<T> iterator () {
			return internalVector.iterator();
		}
		public com.belrabex.std.Array<T> getVector () {
			return internalVector;
		}
		public bool contains (T element) {
			return internalVector.contains(element);
		}
		public int size () {
			return internalVector.Length;
		}
	}
}
