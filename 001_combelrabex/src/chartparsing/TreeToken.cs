/*
 * Element of a rule transformation: a literal with a name, a parameter named by a right-hand-side
 * label, or a numbered parameter when name is null.
 */
namespace com.belrabex.chartparsing {
	public class TreeToken {
		public string name;
		public bool param;
		public int paramNumber;
		public TreeToken (string name, bool param) {
			this.name = name;
			this.param = param;
		}
		public static TreeToken newTreeToken1 (string name ) {
			return new TreeToken(name,false);
		}
		public static TreeToken newTreeToken2 (int n ) {
			TreeToken t = new TreeToken(null,true);
			t.paramNumber = n;
			return t;
		}
		public override string ToString () {
			if (name != null) return "" + name;
			return "$" + paramNumber;
		}
		/// <summary>
		/// Named tokens compare by name only and ignore param; unnamed ones compare by paramNumber
		/// alone.
		/// </summary>
		public override bool Equals (object obj) {
			if (obj is TreeToken) {
				TreeToken t = (TreeToken)obj;
				if (name != null) {
					return t.name != null && name.Equals(t.name);
				} else {
					return t.paramNumber == paramNumber;
				}
			} else {
				return false;
			}
		}
		/// <summary>
		/// Any token without a name counts as numbered.
		/// </summary>
		public bool isParamNumber () {
			return name == null;
		}
		public bool isParamName () {
			return name != null && param;
		}
		public int getParamNumber () {
			return paramNumber;
		}
	}
}
