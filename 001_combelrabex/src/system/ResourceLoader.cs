namespace com.belrabex.system {
	/// <summary>Loads the text of a named resource (see Storage.newResourceStorage).</summary>
	public class ResourceLoader {
		public ResourceLoader() {
		}

		/// <summary>The content, or null when there is no such resource.</summary>
		public string loadResource(string name) {
			Storage s = Storage.newResourceStorage(name);
			return s.exists() ? s.read() : null;
		}
	}
}
