using System.IO;

namespace com.belrabex.system {
	/// <summary>A named resource embedded in this assembly under its plain file name (grammars, .tdl files,
	/// language files). ToString identifies the resource, so equal names give equal strings.</summary>
	public class Storage {
		private string name;
		private System.Reflection.Assembly assembly = typeof(Storage).Assembly;
		private bool file = false;

		private Storage(string name) {
			this.name = name;
		}

		/// <summary>A resource of another assembly.</summary>
		public static Storage newAssemblyResourceStorage(string name, System.Reflection.Assembly assembly) {
			Storage s = new Storage(name);
			s.assembly = assembly;
			return s;
		}

		/// <summary>A plain file.</summary>
		public static Storage newStorage(string path) {
			Storage s = new Storage(path);
			s.file = true;
			return s;
		}

		/// <summary>A seekable stream of the named resource, null if there is none.</summary>
		public static Stream getResourceStream(string name) {
			return new Storage(name).open();
		}

		public static Storage newResourceStorage(string name) {
			return new Storage(name);
		}

		/// <summary>For "@import file": file in the folder of the importing storage, in the same assembly or file system.</summary>
		public static Storage newStorageWithParent(Storage parent, string file) {
			int i = parent.name.LastIndexOf('/');
			Storage s = new Storage(i < 0 ? file : parent.name.Substring(0, i + 1) + file);
			s.assembly = parent.assembly;
			s.file = parent.file;
			return s;
		}

		/// <summary>What newStorageWithParent resolves an import against: the importing storage itself.</summary>
		public Storage getParent() {
			return this;
		}

		private Stream open() {
			if (file) return File.Exists(name) ? File.OpenRead(name) : null;
			return assembly.GetManifestResourceStream(name);
		}

		public bool exists() {
			using (Stream s = open()) return s != null;
		}

		/// <summary>The whole content, UTF-8 decoded (a BOM is skipped).</summary>
		public string read() {
			using (Stream s = open()) {
				if (s == null) throw new com.belrabex.std.Error("Resource not found: " + name);
				using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8)) return r.ReadToEnd();
			}
		}

		public override string ToString() {
			return (file ? "file:" : assembly == typeof(Storage).Assembly ? "resource:" : assembly.GetName().Name + ":") + name;
		}

		public static string getCurrentPath() {
			return Directory.GetCurrentDirectory();
		}

		/// <summary>The whole file as text, null if it is missing.</summary>
		public static string loadFile(string path) {
			return File.Exists(path) ? File.ReadAllText(path) : null;
		}
	}
}
