/*
 * Rewrites strings in a grammar into tree-building tokens. Singleton terminal values and each
 * rule's "transformation" entries are passed through transform; transformation entries also go
 * through transform0 and are then stored back on the rule.
 */
using com.belrabex.std;
using com.belrabex.tokens;
namespace com.belrabex.chartparsing {
	public class TreeConverter {
		public static void convert(Grammar g, bool terminals, bool transformation) {
			if(terminals) {
				Terminal[] terminal = g.terminal;
				{
					int next = 0;
					int count = terminal.Length;
					while(next < count) {
						int i = next++;
						if(terminal[i].isSingleton()) {
							terminal[i].value = TreeConverter.transform(terminal[i].value);
						}
					}
				}
			}
			if(transformation) {
				Rule[] rules = g.rules;
				{
					int next1 = 0;
					int count1 = rules.Length;
					while(next1 < count1) {
						int i1 = next1++;
						object[] t = (object[])rules[i1].getProperty("transformation");
						if(t != null) {
							{
								int next2 = 0;
								int count2 = t.Length;
								while(next2 < count2) {
									int j = next2++;
									// Order matters: transform only matches the exact strings "(",
									// ")" and ",", so an escaped "\(" passes through it and
									// transform0 then yields the plain string "(".
									t[j] = TreeConverter.transform(t[j]);
									t[j] = TreeConverter.transform0(t[j]);
								}
							}
							rules[i1].setProperty("transformation", t);
						}
					}
				}
			}
		}
		public static object transform(object obj) {
			if(obj is string) {
				string o = (string)obj;
				if(o.Equals("(") || o.Equals(")") || o.Equals(",")) {
					return TreeToken.newTreeToken1(o);
				}
				// "$2" becomes newTreeToken2(2); a non-integer name such as "$x" becomes a
				// TreeToken built from "x" with the flag true.
				if(o.StartsWith("$")) {
					o = o.Substring(1);
					if(com.belrabex.system.TypeTools.isInteger(o)) {
						int i = Std.parseInt(o);
						return TreeToken.newTreeToken2(i);
					} else {
						return new TreeToken(o, true);
					}
				}
			}
			return obj;
		}
		public static object transform0(object obj) {
			if(obj is string) {
				string o = (string)obj;
				// Only the two-character "\n" becomes a newline; any other leading backslash is
				// dropped, so "\," becomes ",".
				if(o.StartsWith("\\")) {
					if(o.Equals("\\n")) {
						return "\n";
					}
					return o.Substring(1);
				}
			}
			return obj;
		}
	}
}
