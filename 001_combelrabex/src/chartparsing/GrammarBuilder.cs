/*
 * Builds a grammar step by step by turning each rule's symbols into integer ids. A symbol that
 * getCategoryByName resolves becomes that category's index. Any other symbol is stored once in a
 * growing terminal list, and its position plus Grammar.FIRST_TERMINAL_ID becomes its id. The
 * fixed-arity newRule helpers wrap their symbols in an array and pass them to newRule1, and
 * newRule6 supplies precedence 0. Rules are resolved against whatever categories the name lookup
 * sees when they are made. packRules then numbers the rules and turns the terminal list into
 * Terminal objects before calling the base class.
 */
using com.belrabex.std;
using System;
using com.belrabex.util.type;

namespace com.belrabex.chartparsing {
	
	public class GrammarBuilder: Grammar {
		/// <summary>
		/// Terminal values in the order they were first seen; a value at index i ends up with id i
		/// + FIRST_TERMINAL_ID in packRules.
		/// </summary>
		private Array<object> vterminal;
		
		public GrammarBuilder() {
			vterminal = new Array<object>();
		}
		
		public Rule newRule7(string lhs, string rhs0) {
			return newRule6(lhs, new string[] {rhs0});
		}
		
		public Rule newRule8(string lhs, string rhs0, string rhs1) {
			return newRule6(lhs, new string[] {rhs0, rhs1});
		}
		
		public Rule newRule9(string lhs, string rhs0, string rhs1, string rhs2) {
			return newRule6(lhs, new string[] {rhs0, rhs1, rhs2});
		}
		
		public Rule newRule10(string lhs, string rhs0, string rhs1, string rhs2, string rhs3) {
			return newRule6(lhs, new string[] {rhs0, rhs1, rhs2, rhs3});
		}
		
		public Rule newRule2(string lhs, string rhs0, int prec) {
			return newRule1(lhs, new string[] {rhs0}, prec);
		}
		
		public Rule newRule3(string lhs, string rhs0, string rhs1, int prec) {
			return newRule1(lhs, new string[] {rhs0, rhs1}, prec);
		}
		
		public Rule newRule4(string lhs, string rhs0, string rhs1, string rhs2, int prec) {
			return newRule1(lhs, new string[] {rhs0, rhs1, rhs2}, prec);
		}
		
		public Rule newRule5(string lhs, string rhs0, string rhs1, string rhs2, string rhs3, int prec) {
			return newRule1(lhs, new string[] {rhs0, rhs1, rhs2, rhs3}, prec);
		}
		
		public Rule newRule6(string lhs, string[] rhs) {
			return newRule1(lhs, rhs, 0);
		}
		
		/// <summary>New rule with text righ hand side.
		/// </summary>
		public Rule newRule1(string lhs, string[] rhs, int prec) {
			// The left side id is used as returned, without a check.
			int c = getCategoryByName(lhs);
			int[] array = new int[rhs.Length];
			for (int i = 0; i < rhs.Length;i++) {
				int j = getCategoryByName(rhs[i]);
				// A negative result means the name is not a category, so it becomes a terminal.
				// For example, with vterminal holding "+" and "*", a new "(" is pushed at index 2
				// and gets id FIRST_TERMINAL_ID + 2, while a later "+" reuses index 0.
				if (j < 0) {
					j = Arrays.indexOfElement(vterminal, rhs[i]);
					if (j < 0) {
						j = vterminal.Length;
						vterminal.push(rhs[i]);
					}
					j += Grammar.FIRST_TERMINAL_ID;
				}
				array[i] = j;
			}
			return new Rule(c, array, prec);
		}
		
		/// <summary>New rule with terminals instead of Strings at right hand side.
		/// </summary>
		public Rule newRule(string lhs, object[] rhs, int prec) {
			int c = getCategoryByName(lhs);
			int[] array = new int[rhs.Length];
			for(int i = 0; i < rhs.Length; i++) {
				int j;
				object o = rhs[i];
				// Category objects are resolved by name and an unknown name throws; every other
				// value, strings included, is stored as a terminal value.
				if (o is Category) {
					Category cc = (Category) o;
					j = getCategoryByName(cc.name);
					if (j < 0) throw new com.belrabex.std.Error("Unknown category " + cc.name);
				} else {
					j = Arrays.indexOfElement(vterminal, o);
					if (j < 0) {
						j = vterminal.Length;
						vterminal.push(o);
					}
					j += Grammar.FIRST_TERMINAL_ID;
				}
				array[i] = j;
			}
			return new Rule(c, array, prec);
		}
		
		public void setCategories(Array<Category> v) {
			// Replaces any previous array with a fixed-size copy, so later changes to v are not
			// seen here.
			categories = new Category[v.Length];
			v.copyInto(categories);
		}
		
		public void setRules(Array<Rule> v) {
			rules = new Rule[v.Length];
			v.copyInto(rules);
		}
		
		public void packCategories() {
			for (int i = 0; i < categories.Length; i++) {
				// Each category's id becomes its array position, which is what ToString and the
				// rule ids rely on.
				categories [i].id = i;
			}
		}
		
		/// <summary>
		/// Call this after the last rule is made, because terminals added afterwards would be
		/// missing from the terminal array built here.
		/// </summary>
		public override void packRules() {
			for (int i = 0; i < rules.Length; i++) {
				rules [i].id = i;
			}
			terminal = new Terminal[vterminal.Length];
			for (int i = 0; i < vterminal.Length; i++) {
				terminal [i] = new Terminal();
				terminal [i].id = i + Grammar.FIRST_TERMINAL_ID;
				terminal [i].value = vterminal [i];
			}
			base.packRules();
		}
		
		public void show() {
			Logger.finestln(ToString());
		}
				
		public override string ToString() {
			com.belrabex.std.StringBuf sb = new com.belrabex.std.StringBuf();
			sb.add("Categories\n");
			for (int i = 0; i < categories.Length; i++) {
				sb.add("C" + categories [i].id + ": " + categories [i].name + "\n");
			}
			sb.add("\n");
			
			sb.add("Terminals\n");
			for (int i = 0; i < terminal.Length; i++) {
				// Shows the terminal index (id minus the offset), its value, and the character
				// code of the first character of its text.
				sb.add("T" + (terminal [i].id - Grammar.FIRST_TERMINAL_ID) + ": " + terminal [i].value.ToString() + "(" + com.belrabex.system.Utf8.charCodeAt(terminal [i].value.ToString(),0) + ")\n");
			}
			sb.add("\n");
			
			sb.add("Rules\n");
			for (int i = 0; i < rules.Length; i++) {
				sb.add("R" + rules [i].id + ": " + categories [rules [i].lhs].name);
				sb.add(" -> ");
				Rule r = rules [i];
				for (int j = 0; j < rules [i].rhs.Length; j++) {
					int k = r.rhs [j];
					// Ids below the offset index the categories directly, and the rest index the
					// terminal array.
					if (k < Grammar.FIRST_TERMINAL_ID)
						sb.add(categories [k].name);
					else {
						Terminal t = terminal [k - Grammar.FIRST_TERMINAL_ID];
						// String terminals are shown in single quotes, and any other value is
						// shown in brackets.
						if (t.value is string)
							sb.add("'" + t + "'");
						else
							sb.add("[" + t + "]");
					}
					sb.add(" ");
				}
				Hash<object> h = r.getProperties();
				// Properties are appended as key=value pairs separated by commas, with array
				// values written in braces.
				if (h != null) {
					Iterator<string> it = h.keys();
					while(it.hasNext()) {
						string s = it.next();
						object oo = r.getProperty(s);
						sb.add(" " + s + "=");
						if (oo is object[]) {
							object[] x = (object[]) oo;
							sb.add("{");
							for (int j = 0; j < x.Length; j++) {
								if (j > 0) sb.add(", ");
								sb.add("" + x [j]);
							}
							sb.add("}");
						} else sb.add("" + oo);
						if(it.hasNext()) sb.add(",");
					}
				}
				sb.add("[" + i + "]");
				sb.add("\n");
			}
			return sb.ToString();
		}
	}
}
