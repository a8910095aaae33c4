using System.Collections.Generic;

namespace com.belrabex.std {
	/// <summary>Growable double array with the Array&lt;T&gt; index rules (0.0 when out of range).</summary>
	public class ArrayDouble {
		private List<double> a = new List<double>();

		public double this[int i] {
			get { return i >= 0 && i < a.Count ? a[i] : 0.0; }
			set {
				while (a.Count <= i) a.Add(0.0);
				a[i] = value;
			}
		}
	}
}
