namespace com.belrabex.std {
	public class Md5 {
		/// <summary>Lowercase hex MD5 of the UTF-8 bytes of s.</summary>
		public static string encode(string s) {
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create()) {
				System.Text.StringBuilder b = new System.Text.StringBuilder();
				foreach (byte x in md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s))) b.Append(x.ToString("x2"));
				return b.ToString();
			}
		}
	}
}
