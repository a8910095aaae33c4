using System.Text.RegularExpressions;

namespace com.belrabex.std {
	/// <summary>Haxe EReg over .NET Regex. Options: g (replace all), i, m, s.</summary>
	public class EReg {
		private Regex re;
		private bool global;
		private Match last;

		public EReg(string pattern, string opt) {
			RegexOptions o = RegexOptions.None;
			if (opt.Contains("i")) o |= RegexOptions.IgnoreCase;
			if (opt.Contains("m")) o |= RegexOptions.Multiline;
			if (opt.Contains("s")) o |= RegexOptions.Singleline;
			global = opt.Contains("g");
			re = new Regex(pattern, o);
		}

		public bool match(string s) {
			last = re.Match(s);
			return last.Success;
		}

		/// <summary>Group n of the last match, null when the group did not take part.</summary>
		public string matched(int n) {
			if (last == null || !last.Success) throw new Error("No string matched");
			Group g = last.Groups[n];
			return g.Success ? g.Value : null;
		}

		/// <summary>$1..$9 are groups, $$ is a literal $ (same syntax as .NET).</summary>
		public string replace(string s, string by) { return global ? re.Replace(s, by) : re.Replace(s, by, 1); }
	}
}
