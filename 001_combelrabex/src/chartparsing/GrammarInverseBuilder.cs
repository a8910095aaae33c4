/*
 * Builds an inverse grammar from a given one, using a GrammarBuilder that first receives copies of
 * the categories by name. Each rule is then rebuilt: its transformation, if present, becomes the
 * new right-hand side and the old right-hand side becomes the new transformation. Rules without a
 * transformation keep their right-hand side and rhsnames, and rules whose invert property is
 * "false" are dropped. Other properties are copied while priority and inverse_priority are
 * swapped. Categories are packed before any newRule call and rules are packed at the end, and a
 * failure on any rule aborts the whole inversion with that rule's index.
 */
using System;

namespace com.belrabex.chartparsing {
	using Error = com.belrabex.std.Error;
	using Hash = com.belrabex.std.Hash<object>;
	using StringIterator = com.belrabex.std.Iterator<string>;
	
	public class GrammarInverseBuilder {
		
		private Grammar grammar;
		
		public GrammarInverseBuilder() {
		}
		
		// Builds a new grammar which is the inverse of the given one.
		public Grammar invert(Grammar g) {
			grammar = g;
			GrammarBuilder builder;
			Rule newRule;
			Rule oldRule;
			
			int tmp; 
			com.belrabex.std.Array<Category> cs;
			com.belrabex.std.Array<Rule> rs;
            
			builder = new GrammarBuilder();
			cs = new com.belrabex.std.Array<Category>();
			// New categories are pushed in the same order as g.categories, so an old category
			// index can be used to look up its name for the builder.
			for (tmp = 0; tmp < g.categories.Length; tmp++) {
				Category nc = new Category(g.categories[tmp].name);
				cs.push(nc);
			}
			builder.setCategories(cs);
			// Fill builder categories first.
			builder.packCategories();
			rs = new com.belrabex.std.Array<Rule>();
		    for (tmp = 0; tmp < g.rules.Length; tmp++) {
                oldRule = g.rules[tmp];
                if ("false".Equals(oldRule.getProperty("invert"))) // this rule should
                                                // be omitted from
                                                // the inverted
                                                // grammar
                    continue;
                try {
                    object[] transf = (object[]) oldRule.getProperty("transformation");
                    if (transf == null) {
                        // Without a transformation, each rhs symbol is copied as the terminal's
                        // value for terminal ids and as the Category object otherwise.
                        object[] rh = new object[oldRule.rhs.Length];
                        int p;
                        for (p = 0; p < oldRule.rhs.Length; p++) {
                            int id = oldRule.rhs[p];
                            if (g.isTerminalCategory(id)) {
                                rh[p] = g.getTerminal(id).value;
                            } else {
                                rh[p] = g.categories[id];
                            }                               
                        }
                        newRule = builder.newRule(g.categories[oldRule.lhs].name, rh, oldRule.precedence);
                        // Ensure that we copy the rhsnames.
                        if (oldRule.rhsnames != null) {
                         
                            newRule.rhsnames = new String[oldRule.rhsnames.Length];
                            for (int k = 0; k < newRule.rhsnames.Length; k++) {
                                newRule.rhsnames[k] = oldRule.rhsnames[k];
                            }
                        }
                    } else {
                        // nms keeps the names of named parameters at their transformation
                        // positions. It becomes the new rule's rhsnames only if at least one named
                        // parameter was seen.
                        String[] nms = new String[transf.Length];
                        bool needsNames = false;
                        object[] rh;
                        if (transf.Length == 0) {// If it is the empty
                                                    // transformation
                            rh = new object[1];
                            // An empty transformation yields a one-symbol rhs holding the string
                            // "empty".
                            rh[0] = "empty";
                        } else {
                            rh = new object[transf.Length];
                            for (int k = 0; k < transf.Length; k++) {
                                Object o = transf[k];
                                // A numeric parameter is 1-based, so parameter 2 refers to old rhs
                                // index 1, while a named one is looked up in oldRule.rhsnames with
                                // the last match winning. The referenced symbol is inserted as a
                                // terminal value or Category. Any other element, or a parameter
                                // that matches nothing, is inserted as the transformation element
                                // itself.
                                if (o is TreeToken) {
                                    TreeToken tk = (TreeToken) o;
                                    int j = -1;
                                    if (tk.isParamNumber()) {
                                        j = tk.getParamNumber() - 1;
                                    } else {
                                        if (tk.isParamName()) {
                                            // A named parameter on a rule whose rhsnames is null
                                            // throws here and is reported through the catch below
                                            // as an error for this rule.
                                            for (int p = 0; p < oldRule.rhsnames.Length; p++) {
                                                if (tk.name.Equals(oldRule.rhsnames[p])) {
                                                    j = p;
                                                }
                                            }
                                            nms[k] = tk.name;
                                            needsNames = true;
                                        }
                                    }
                                    if (j >= 0) {
                                        int id = oldRule.rhs[j];
                                        if (g.isTerminalCategory(id)) {
                                            rh[k] = g.getTerminal(id).value;
                                        } else {
                                            rh[k] = g.categories[id];
                                        }
                                    }
                                }
                                if (rh[k] == null)
                                    rh[k] = o;
                            }
                        }
                        newRule = builder.newRule(g.categories[oldRule.lhs].name, rh, oldRule.precedence);
                        if (needsNames)
                            newRule.rhsnames = nms;
                        // The new transformation maps back to the old rhs. For example, an old rhs
                        // [A, "+", B] with transformation [parameter 3, parameter 1] gets the new
                        // rhs [B, A] and the new transformation [parameter 2, "+", parameter 1].
                        rh = new Object[oldRule.rhs.Length];
				    
                        int rhc = 0;
                        for (int k = 0; k < oldRule.rhs.Length; k++) {
                            int id = oldRule.rhs[k];
                            // idx is the position in transf that refers to old rhs index k, and
                            // that position is also where the symbol sits in the new rhs, so idx+1
                            // is the 1-based parameter.
                            int idx = findNumericParameter(transf, k);
                            if (idx >= 0) {
                                TreeToken tkk = TreeToken.newTreeToken2(idx+1);
                                rh[rhc] = tkk;
                            } else if (oldRule.rhsnames != null && oldRule.rhsnames[k] != null) {
                                TreeToken tkk = new TreeToken(oldRule.rhsnames[k], true);
                                rh[rhc] = tkk;
                            } else {
                                // A non-terminal that no parameter refers to cannot be rebuilt
                                // from the new rule, so it is rejected with an Error.
                                if (g.isTerminalCategory(id)) {
                                    // We no longer put the category names for
                                    // inlined rules, since they won't be found
                                    // in the new grammar.
                                    rh[rhc] = g.getTerminal(id).value;
                                    // Hack for the empty rule.
                                    if (rh[rhc].Equals("empty")) {
                                        // A terminal whose value is "empty" is dropped. The array
                                        // shrinks by one, keeping entries before rhc, and rhc is
                                        // decremented so the increment below leaves the slot free
                                        // for the next symbol.
                                        Object[] arh = new Object[rh.Length-1];
                                        int k2;
                                        for (k2 = 0; k2 < rhc; k2++) {
                                            arh[k2] = rh[k2];
                                        }
                                        rh = arh;
                                        rhc--;
                                    }
                                } else {
                                    throw new Error("Impossible to compute inverse due to category " + g.categories[id].name);
                                }
                            }
                            rhc++;
                        }
                        newRule.setProperty("transformation", rh);
                    }
				    newRule.lhsname = oldRule.lhsname;
				    // Every property except transformation, priority and inverse_priority is
				    // copied; the priorities are set below and the transformation was set above.
				    Hash ht = oldRule.getProperties();
                    
				    if (ht != null) {
					    StringIterator it = ht.keys();
					    while (it.hasNext()) {
						    String k = it.next();
						    Object v;
						    v = ht.get(k);
						    if (k.Equals("transformation") || k.Equals("priority") || k.Equals("inverse_priority"))
                                continue;
                            newRule.setProperty(k, v);
					    }
					
					    
					    /* We set the priority of the rule, with the premise that a default priority value of 0 exists */
					    /* for all rules, which is overwritten if present */
					    
					    String prio = (String) oldRule.getProperty("inverse_priority");
					    String invPrio = (String) oldRule.getProperty("priority");
					
					    // The priorities swap: the old inverse_priority becomes the new priority,
					    // and the old priority, or "0" when absent, becomes the new
					    // inverse_priority. When only priority exists, it becomes the new priority
					    // and no inverse_priority is set. This runs inside the property-table
					    // check, so a rule without properties gets neither.
					    if (prio != null) {
						    newRule.setProperty("priority", prio);
						    if (invPrio != null)
							    newRule.setProperty("inverse_priority", invPrio);
						    else
							    newRule.setProperty("inverse_priority", "0");
					    } else {
						    if (invPrio != null) {
							    newRule.setProperty("priority", invPrio);
						    }
					    }
            
				    }
					rs.push(newRule);
                } catch (Exception e) {
                    // The original exception is wrapped with the rule index tmp.
                    throw new Error("Error processing rule number "+tmp, e);
                }
            }
			builder.setRules(rs);
			builder.packRules();
			// After the rules are packed, the builder itself is returned as the resulting Grammar.
			return builder;
		}
		
	
		/// <summary>
		/// Returns the position in ts of the first numeric TreeToken whose 1-based number refers to
		/// rhs index j, or -1 when none does; for ts [parameter 3, parameter 1] and j=0 it returns
		/// 1.
		/// </summary>
		private int findNumericParameter(Object[] ts, int j) {
				
			for (int p = 0; p < ts.Length; p++) {
				Object o = ts[p];
				if (o is TreeToken) {
					TreeToken tk = (TreeToken) o;
					if (tk.isParamNumber()) {
						int ix = tk.getParamNumber()-1;
						if (ix == j) {
							return p;
						}
					}
				}
			}
			return -1;
		}
	}
	
}
