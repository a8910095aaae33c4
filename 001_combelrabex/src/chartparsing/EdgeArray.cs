/*
 * Keeps a growable list of distinct edges. add compares the new edge's hash and then isEqual
 * against the first n stored edges and returns false for a duplicate, and addAll merges another
 * array edge by edge.
 */
using com.belrabex.std;
namespace com.belrabex.chartparsing {
	public class EdgeArray {
		public Array<Edge> array;
		public int n;
		public EdgeArray() {
			this.n = 0;
		}
		public bool add(Edge edge) {
			int h = edge.hash;
			int next = 0;
			int count = this.n;
			while(next < count) {
				int i = next++;
				if(this.array[i].hash == h && this.array[i].isEqual(edge)) {
					return false;
				}
			}
			this.allocate();
			this.array[this.n] = edge;
			this.n++;
			return true;
		}
		/// <summary>
		/// When it rebuilds, it copies the first n edges and then pads with nulls, so the length
		/// becomes n + 11 and slot n can be written.
		/// </summary>
		private void allocate() {
			if(!(this.array != null && this.array.Length < this.n)) {
				Array<Edge> old = this.array;
				this.array = new Array<Edge>();
				int i = 0;
				if(old != null) {
					while(i < this.n) {
						this.array.push(old[i]);
						i++;
					}
				}
				int k = this.n + 10 - this.array.Length;
				while(k >= 0) {
					this.array.push(null);
					k--;
				}
			}
		}
		public void addAll(EdgeArray ea) {
			int next = 0;
			int count = ea.n;
			while(next < count) {
				int i = next++;
				this.add(ea.array[i]);
			}
		}
	}
}
