/*
 * Holds a grammar category's name along with id, index and lowlink slots, with index starting at
 * -1.
 */
namespace com.belrabex.chartparsing {
	/// <summary>
	/// A category in a grammar.
	/// </summary>
	public class Category {
		public int id;
		public string name;
		public int index;
		public int lowlink;
		public Category (string name) {
			this.name = name;
			index = -1;
		}
		/// <summary>
		/// A string equal to the name also counts as equal.
		/// </summary>
		public override bool Equals (object o) {
			if (o is string) {
				return name.Equals(o);
			}
			return o == this;
		}
		public override string ToString () {
			return name;
		}
	}
}
