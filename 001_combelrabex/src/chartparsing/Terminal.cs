using System;
using com.belrabex.tokens;

namespace com.belrabex.chartparsing {
	
	public class Terminal {

        public int id; // number of the terminal.
		public Object value; // string or an Object for inlined terminals.
		public Type javaClass; // set to null if local value

		public override String ToString() {
			return value.ToString();
		}
		
		public bool isSingleton() {
			return javaClass==null;
		}

		public bool isValueEqual(Object o) {
			return Terminal.compareTokens(value, o);
		}
		
		/// <summary>
		/// XML tokens are compared with isEqual, other values with Equals, and two nulls are equal.
		/// </summary>
		private static bool compareTokens(Object a, Object b) {
			if (a is XMLToken && b is XMLToken) {
				XMLToken xa = (XMLToken) a;
				return xa.isEqual(b);
			} 
			return a!=null && a.Equals(b) || a==null && b==null;
		}
	}
}
