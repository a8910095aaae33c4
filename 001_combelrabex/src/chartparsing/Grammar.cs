using com.belrabex.std;
using com.belrabex.common;
using System;

namespace com.belrabex.chartparsing {
	/// <summary>
	/// Representig a grammar.
	/// 
	/// Contains all categories, terminals and rules.
	/// 
	/// Categories and terminals are identified by a number.
	/// 
	/// Categories starts at 0
	/// Terminals starts at 2^30 (1073741824)
	/// 
	/// This means we have room for 2^30 categories.
	/// </summary>
	public class Grammar {
		/// <summary>
		/// Ids below this are categories, ids at or above are terminals; category counts must stay
		/// under 2^30.
		/// </summary>
		public static int FIRST_TERMINAL_ID = (1 << 30);

		public Category[] categories;
		public Rule[] rules;
		public Terminal[] terminal;
		public Rule[][] ruleByCategory;
		private int index;
		private Array<Category> S;
		private StringBuf rightRecursions;


		/// <summary>
		/// Returns the terminal id for this terminal value.
		/// </summary>
		/// <param name="value"> strint to search </param>
		/// <returns> terminal number </returns>
		public int getTerminalByValue(object value) {
			// Returns the id of the first matching terminal, or -1 when none matches.
			int i;
			int r = -1;
			for (i = 0; i < terminal.Length; i++) {
				if (terminal[i].isValueEqual(value)) {
					r = i + FIRST_TERMINAL_ID;
					return r;
				}
			}
			return r;
		}

		/// <summary>
		/// Returns the cat id by its name.
		/// </summary>
		/// <param name="name"> name of the category </param>
		/// <returns> int value for the category and -1 if not found </returns>
		public int getCategoryByName(string name) {
			// Categories are searched before terminals, so a category name shadows a terminal with
			// the same value.
			for (int i = 0; i < categories.Length; i++) {
				if (categories[i].name.Equals(name)) {
					return i;
				}
			}
			if (terminal != null) {
				for (int i = 0; i < terminal.Length; i++) {
					if (terminal[i].isValueEqual(name)) {
						return (i + FIRST_TERMINAL_ID);
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Returns a string representation of this cat or type id. 
		/// </summary>
		/// <param name="n"> cat or type id </param>
		/// <returns> a string representation </returns>
		public string ruleToString(int n) {
			if (n >= FIRST_TERMINAL_ID) {
				return "'" + terminal[n - FIRST_TERMINAL_ID] + "'";
			} else {
				return categories[n].name;
			}
		}

		public bool isTerminalCategory(int n) {
			return n >= FIRST_TERMINAL_ID;
		}

		public Terminal getTerminal(int i) {
			return terminal[i - FIRST_TERMINAL_ID];
		}

		/// <summary>
		/// Prints all terminals.
		/// </summary>
		public void showTerminal() {
			Console.WriteLine("Terminals");
			for (int i = 0; i < terminal.Length; i++) {
				Console.WriteLine("" + i + ": " + terminal[i]);
			}
		}

		/// <summary>
		/// Prints all categories.
		/// </summary>
		public void showCategories() {
			Console.WriteLine("Categories");
			for (int i = 0; i < categories.Length; i++) {
				Console.WriteLine("" + i + ": " + categories[i].name);
			}
		}

		/// <summary>
		/// Detects terminals with the same value and checks and rules to check
		/// if one of both duplicates is used instead the other one replaces it.
		/// </summary>
		public void fixDuplicates() {
			// rm[j] holds the index of an earlier equal terminal plus one, so zero means "keep";
			// with t[2] equal to t[5], rm[5] is 3.
			Terminal[] t = terminal;
			int[] rm = new int[t.Length];
			for (int i = 0; i < t.Length; i++) {
				// When several terminals are equal, the first earlier match wins; each later
				// duplicate ends up pointing to the earliest one.
				for (int j = (i + 1); j < t.Length; j++) {
					if (rm[j] == 0 && t[i].isValueEqual(t[j].value)) {
						rm[j] = i + 1; //Check shift
					}
				}
			}
			// Only rule right-hand sides are rewritten; the terminal array itself keeps the
			// duplicates.
			for (int i = 0; i < rules.Length; i++) {
				Rule r = rules[i];
				for (int j = 0; j < r.rhs.Length; j++) {
					if (isTerminalCategory(r.rhs[j])) {
						int k = r.rhs[j] - FIRST_TERMINAL_ID;
						if (rm[k] > 0) {
							r.rhs[j] = rm[k] - 1 + FIRST_TERMINAL_ID;
						}
					}
				}
			}
		}

		public virtual void packRules() {
			Array<Array<Rule>> c = new Array<Array<Rule>>();
			for (int i = 0; i < categories.Length; i++) {
				c.push(null);
			}
			// Rules are grouped by lhs in grammar order, keeping the rule-order priority inside
			// each category.
			for (int k = 0; k < rules.Length; k++) {
				Rule r = rules[k];
				int i = r.lhs;
				if (i == -1) {
					Console.WriteLine(k);
				}
				if (c[i] == null)
					c[i] = new Array<Rule>();
				c[i].push(r);
			}

			// Every category must own at least one rule, since c[i] stays null for a category
			// without rules.
			ruleByCategory = new Rule[categories.Length][];
			for (int i = 0; i < categories.Length; i++) {
				ruleByCategory[i] = new Rule[c[i].Length];
				Array<Rule> a = c[i];
				a.copyInto(ruleByCategory[i]);
			}
		}

		/// <summary>
		/// Given a grammar, check the sub-grammar rooted on every non-terminal
		/// looking for right recursion and count its occurrences.
		/// </summary>
		public void showRightRecursion() {
			string str = getRightRecursions();
			if (str.Length > 0) {
				Console.WriteLine(str);
			}
		}

		public string getRightRecursions() {
			// Computed once and cached; later calls return the same text even if the grammar
			// changes.
			if (rightRecursions == null) {
				rightRecursions = new StringBuf();
				index = 0;
				S = new Array<Category>();
				for (int i = 0; i < categories.Length; i++) {
					Category c = categories[i];
					// Tarjan needs each category index to start at -1 before the first call, and
					// indexes are not reset afterwards.
					if (c.index == -1) {
						strongconnect(c);
					}
				}
			}
			return rightRecursions.ToString();
		}

		/// <summary>
		/// For each category do not visited DFS compute it and if neighbours
		/// are not visited too. Its a modified version of the Tarjan's algorithm
		/// to search for strongly connected componets in a graph.
		/// </summary>
		///  <param name="v"> category to compute </param>
		public void strongconnect(Category v) {
			v.index = index;
			v.lowlink = index;
			index++;
			S.push(v);
			for (int i = 0; i < ruleByCategory[v.id].Length; i++) {
				Rule rule = ruleByCategory[v.id][i];
				Category w = null;
				// Only the last symbol of a rule with two or more symbols counts as a
				// right-recursive edge; unit rules are ignored.
				if (rule.rhs.Length > 1) {
					int p = rule.rhs[rule.rhs.Length - 1];
					if (p < FIRST_TERMINAL_ID) {
						w = categories[p];
					}
				}
				if (w != null) {
					if (w.index == -1) {
						strongconnect(w);
						v.lowlink = WInteger.min(v.lowlink, w.lowlink);
					} else if (S.contains(w)) {
						v.lowlink = WInteger.min(v.lowlink, w.index);
					}
				}
			}
			//If 'v' is a root node, pop the stack and generate an SCC
			if (v.lowlink == v.index) {
				Category w = S.pop();
				StringBuf b = new StringBuf();
				StringBuf s = new StringBuf();
				Category u = w;
				Category first = w;
				bool getOut = false;
				// Pops the component off the stack and, for each popped category u, reports rules
				// of u ending in the next popped one; the last step wraps to the first popped.
				do {
					b.@add(w);
					if (w.id == v.id) {
						w = first;
						getOut = true;
					} else {
						w = S.pop();
						b.@add(" ");
					}
					for (int i = 0; i < ruleByCategory[u.id].Length; i++) {
						Rule rule = ruleByCategory[u.id][i];
						if (rule.rhs.Length > 1) {
							int p = rule.rhs[rule.rhs.Length - 1];
							if (p == w.id) {
								s.@add(rule2String(rule) + "\r\n");
							}
						}
					}
					u = w;
				} while (!getOut);
				string k = s.ToString();
				// Components with no matching rules print nothing, so an empty result means no
				// right recursion was found.
				if (k.Length > 0) {
					rightRecursions.@add("[" + b.ToString() + "]\r\n");
					rightRecursions.@add(s.ToString());
				}
			}
		}

		public string rule2String(Rule r) {
			StringBuf s = new StringBuf();
			s.@add("R" + (r.id) + ": " + categories[r.lhs].name);
			s.@add(" -> ");
			for (int i = 0; i < r.rhs.Length; i++) {
				int p = r.rhs[i];
				if (p < FIRST_TERMINAL_ID) {
					s.@add(categories[p].name);
				} else {
					Terminal t = terminal[p - FIRST_TERMINAL_ID];
					// String terminals are quoted, other values such as tokens are bracketed.
					if (t.value is string)
						s.@add("'" + t + "'");
					else
						s.@add("[" + t + "]");
				}
				s.@add(" ");
			}
			Hash<object> props = r.getProperties();
			if (props != null) {
				Iterator<string> keys = props.keys();
				while (keys.hasNext()) {
					string key = keys.next();
					object p = r.getProperty(key);
					s.@add(" " + key + "=");
					if (p is object[]) {
						object[] o = (object[])p;
						s.@add("{");
						for (int i = 0; i < o.Length; i++) {
							if (i > 0)
								s.@add(", ");
							s.@add(o[i] + "");
						}
						s.@add("}");
					} else {
						s.@add(p + "");
					}
					if (keys.hasNext())
						s.@add(",");
				}
			}
			s.@add("[" + r.id + "]");
			return s.ToString();
		}
	}

}
