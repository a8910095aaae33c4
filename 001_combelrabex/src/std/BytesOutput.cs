/*
 * Appends bytes to an in-memory stream. getBytes copies everything written so far into a new
 * Bytes.
 */
using System.IO;

namespace com.belrabex.std {
	/// <summary>Collects bytes; writeInt32 is big-endian (PNG chunks).</summary>
	public class BytesOutput {
		private MemoryStream s = new MemoryStream();

		public void writeBytes(Bytes b, int pos, int len) { s.Write(b.getData(), pos, len); }
		public void write(Bytes b) { writeBytes(b, 0, b.Length); }
		/// <summary>
		/// The cast keeps only the low 8 bits, which writeInt32 relies on: 258 is written as
		/// 0,0,1,2.
		/// </summary>
		public void writeByte(int c) { s.WriteByte((byte) c); }
		public void writeInt32(int v) {
			writeByte(v >> 24);
			writeByte(v >> 16);
			writeByte(v >> 8);
			writeByte(v);
		}
		public Bytes getBytes() { return new Bytes(s.ToArray()); }
	}
}
