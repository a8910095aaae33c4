using System.Reflection;
using com.belrabex.std;
using com.belrabex.util.xml;
using XMLConverter = com.belrabex.chartparsing.XMLConverter;

namespace com.belrabex.util.test {
	/// <summary>
	/// Runs the entries of the *.xml files of a folder. Each file's root element is named after the list;
	/// each child is an entry whose tag was registered with addClass. An entry is created by its parameterless
	/// constructor and filled by name: an attribute calls set&lt;Name&gt;(value), a child element calls
	/// add&lt;Name&gt; (else set&lt;Name&gt;) with its content (inner markup, or unescaped text if it has no
	/// elements), or with a filled object if its tag was registered. Names match case-insensitively.
	/// </summary>
	public class TestList {
		private Hash<System.Type> classes = new Hash<System.Type>();
		private Array<string> files = new Array<string>();
		private Array<Xml> roots = new Array<Xml>();
		private string debugTest;
		private Array<string> failed = new Array<string>();

		public void addClass(string tag, System.Type t) {
			classes.set(tag, t);
		}

		public void loadTestList(string listName, string dir) {
			string[] paths = System.IO.Directory.GetFiles(dir, "*.xml");
			System.Array.Sort(paths, System.StringComparer.Ordinal);
			foreach(string path in paths) {
				Xml root = WXmlUtils.parseXML(System.IO.File.ReadAllText(path)).firstElement();
				if(root == null || root.nodeName != listName) throw new Error(path + ": root element is not <" + listName + ">");
				files.push(System.IO.Path.GetFileName(path));
				roots.push(root);
			}
		}

		/// <summary>Runs only the given file of the list.</summary>
		public void setDebugTest(string fileName) {
			if(!files.contains(fileName)) throw new Error("Debug test not found: " + fileName);
			debugTest = fileName;
		}

		/// <summary>Runs every entry; an exception thrown by an entry stops the run.</summary>
		public void execute() {
			Assertions ass = new Assertions();
			int passed = 0;
			for(int i = 0; i < files.Length; i++) {
				if(debugTest != null && debugTest != files[i]) continue;
				int n = 0;
				foreach(Xml e in WXmlUtils.getElements(roots[i])) {
					n++;
					string id = e.get("id") != null ? e.get("id") : files[i] + "#" + n;
					Test t = (Test) create(e);
					int before = ass.getCount();
					ass.setId(id);
					t.test(ass);
					if(ass.getCount() == before) passed++;
					else failed.push(id);
				}
			}
			System.Console.WriteLine(passed + " passed, " + failed.Length + " failed");
		}

		public void raiseExceptionOnError() {
			if(failed.Length > 0) throw new Error("Failed tests: " + failed.join(", "));
		}

		private object create(Xml e) {
			System.Type t = classes.get(e.nodeName);
			if(t == null) throw new Error("No class registered for <" + e.nodeName + ">");
			object o = System.Activator.CreateInstance(t);
			Iterator<string> atts = e.attributes();
			while(atts.hasNext()) {
				string att = atts.next();
				call(o, "set", att, XMLConverter.trim1(e.get(att)));
			}
			foreach(Xml c in WXmlUtils.getElements(e)) {
				object v = classes.exists(c.nodeName) ? create(c) : content(c);
				if(!call(o, "add", c.nodeName, v)) call(o, "set", c.nodeName, v);
			}
			return o;
		}

		/// <summary>Calls prefix+name(v), the name matched case-insensitively; false if there is no such "add" member.</summary>
		private static bool call(object o, string prefix, string name, object v) {
			foreach(MethodInfo m in o.GetType().GetMethods()) {
				ParameterInfo[] ps = m.GetParameters();
				if(string.Equals(m.Name, prefix + name, System.StringComparison.OrdinalIgnoreCase) && ps.Length == 1 && ps[0].ParameterType.IsInstanceOfType(v)) {
					m.Invoke(o, new object[] { v });
					return true;
				}
			}
			if(prefix == "add") return false;
			throw new Error("No member " + prefix + name + " in " + o.GetType().Name);
		}

		private static string content(Xml e) {
			StringBuf b = new StringBuf();
			bool markup = WXmlUtils.getElements(e).Length > 0;
			Iterator<Xml> it = e.iterator();
			while(it.hasNext()) {
				Xml c = it.next();
				if(markup) b.add(c.ToString());
				else if(c.nodeType == Xml.PCData) b.add(XMLConverter.trim1(c.getNodeValue()));
				else if(c.nodeType == Xml.CData) b.add(c.getNodeValue());
			}
			return b.ToString().Trim();
		}
	}
}
