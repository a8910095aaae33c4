namespace com.belrabex.system.utils{
	using JSon=com.belrabex.util.json.JSon;
	public class JSONUtils{
		public static object jsonToObject(string json){
			return JSon.decode(json);
		}

		/// <summary>The decoded tree as Hash&lt;object&gt; and Array&lt;object&gt; nodes, as jsonToObject already gives it.</summary>
		public static object serialize(object o){
			return o;
		}
	}
}
