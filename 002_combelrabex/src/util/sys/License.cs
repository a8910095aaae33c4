namespace com.belrabex.util.sys {
	using com.belrabex.util.xml;

	/// <summary>
	/// The licence state of the service. No licence can be installed: the code base has no licence key and
	/// no key format, so the service is never licensed and no grace period is granted, whatever the date,
	/// the start or a setting. The render services answer 500 with getDescription().
	/// </summary>
	public class License {
		/// <summary>The host named by the last request (LicenseDispatcher.init), null before any request.</summary>
		private static string server = null;

		public static void init(string requestServer) {
			server = requestServer;
		}

		public static bool isLicensed() {
			return false;
		}

		public static bool isGracePeriod1() {
			return false;
		}

		public static bool isGracePeriod2() {
			return false;
		}

		public static string getDescription() {
			return "No licence is installed" + (server == null ? "" : " for " + server) + ".";
		}

		public static string getHTMLMessage() {
			return "<html><head><title>Licence</title></head><body><p>" + WXmlUtils.htmlEscape(getDescription()) + "</p></body></html>";
		}
	}
}
