/*
 * Holds a byte[] by reference, and getData hands back that same array, so writes through it are
 * seen by every Bytes sharing it. ofString encodes as UTF-8.
 */
namespace com.belrabex.std {
	/// <summary>Wraps a byte[] without copying.</summary>
	public class Bytes {
		private byte[] data;

		public Bytes(byte[] data) { this.data = data; }
		public static Bytes ofData(byte[] data) { return new Bytes(data); }
		public static Bytes alloc(int len) { return new Bytes(new byte[len]); }
		public static Bytes ofString(string s) { return new Bytes(System.Text.Encoding.UTF8.GetBytes(s)); }
		public int Length { get { return data.Length; } }
		public byte[] getData() { return data; }
	}
}
