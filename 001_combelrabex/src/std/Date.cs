/*
 * Stores time as double milliseconds since the Unix epoch in UTC. Only now() sets it, so a plain
 * new Date() holds 0.
 */
namespace com.belrabex.std {
	public class Date {
		private static readonly System.DateTime epoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
		private double time;

		public static Date now() {
			Date d = new Date();
			d.time = (System.DateTime.UtcNow - epoch).TotalMilliseconds;
			return d;
		}

		/// <summary>Milliseconds since 1970-01-01 UTC.</summary>
		public double getTime() { return time; }
	}
}
