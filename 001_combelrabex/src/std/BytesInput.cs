/*
 * Reads in sequence from a Bytes' array with a cursor pos that only advances. Each read first
 * checks that enough bytes remain and throws Error("Eof") otherwise.
 */
namespace com.belrabex.std {
	/// <summary>Reads from Bytes; readInt32 is big-endian (PNG chunks).</summary>
	public class BytesInput {
		private byte[] data;
		private int pos = 0;

		public BytesInput(Bytes b) { data = b.getData(); }

		public void readBytes(Bytes buf, int at, int len) {
			if (pos + len > data.Length) throw new Error("Eof");
			System.Array.Copy(data, pos, buf.getData(), at, len);
			pos += len;
		}

		public int readInt32() {
			if (pos + 4 > data.Length) throw new Error("Eof");
			// Most significant byte first: bytes 0,0,1,2 give 258.
			int v = data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
			pos += 4;
			return v;
		}
	}
}
