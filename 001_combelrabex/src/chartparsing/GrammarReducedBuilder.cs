/*
 * Cuts a grammar down to the rules that can take part in parsing a given token sequence. It
 * gathers, in a sorted list without duplicates, every category the chooser assigns to any token,
 * plus "empty". It then drops rules that use a terminal category outside that set. Next it keeps
 * only rules whose nonterminals can all be derived from kept rules, repeating until nothing
 * changes. The surviving rules are rebuilt into a new GrammarBuilder whose categories are just
 * their left-hand sides, with rule properties copied over.
 */
namespace com.belrabex.chartparsing
{
    using com.belrabex.std;
    using com.belrabex.tokens;

    public class GrammarReducedBuilder
    {
        public GrammarReducedBuilder()
        {
        }

        public Grammar reduce(Grammar g, Tokens p, CategoryChooser cc)
        {
            Array<object> tokens = p.getVector();
            ArrayInt set = new ArrayInt();

            for (int i = 0; i < tokens.Length; i++)
            {
                // The chooser's returned array may be its shared buffer, so its entries are
                // inserted into the set right away.
                int[] cats = cc.getCategories(tokens[i], g);

                if (cats != null)
                {
                    for (int j = 0; j < cats.Length; j++)
                        this.insertInSortedArray(cats[j], set);
                }
            }

            // Adding empty means a rule that uses the empty category is not dropped just because
            // no token maps to it.
            int ecat = g.getCategoryByName("empty");

            if (ecat != -1)
            {
                this.insertInSortedArray(ecat, set);
            }

            GrammarBuilder gb = new GrammarBuilder();
            Array<Rule> saferules = new Array<Rule>();
            int l = g.rules.Length;

            for (int i = 0; i < l; i++)
            {
                Rule rule = g.rules[i];
                // Here safe becomes true when the rule uses a terminal category that no token can
                // supply. Only rules where it stays false are kept.
                bool safe = false;

                for (int j = 0; j < rule.rhs.Length; j++)
                {
                    int cat = rule.rhs[j];

                    if (g.isTerminalCategory(cat) && !this.inSortedArray(cat, set))
                    {
                        safe = true;
                        break;
                    }
                }

                if (!safe)
                {
                    saferules.push(rule);
                }
            }

            Array<Rule> rules = new Array<Rule>();

            // A rule is accepted once each nonterminal on its right side is the left side of an
            // already accepted rule; rules with only terminals are accepted in the first round.
            // Example: with A ::= x and B ::= A y, the first backward sweep rejects B, then
            // accepts A. The next round accepts B, and the third adds nothing, so the loop stops.
            do
            {
                l = rules.Length;

                // Walking from the end lets the current rule be removed without disturbing the
                // rules still to be visited.
                for (int i = saferules.Length - 1; i >= 0; --i)
                {
                    Rule rule = saferules[i];
                    bool safe = true;

                    for (int j = 0; j < rule.rhs.Length; j++)
                    {
                        int cat = rule.rhs[j];

                        if (!g.isTerminalCategory(cat))
                        {
                            safe = false;

                            for (int k = 0; k < rules.Length; k++)
                            {
                                if (rules[k].lhs == cat)
                                {
                                    safe = true;
                                    break;
                                }
                            }

                            if (!safe)
                            {
                                break;
                            }
                        }
                    }

                    if (safe)
                    {
                        rules.push(rule);
                        saferules.remove(rule);
                    }
                }
            } while (rules.Length > l);

            Array<Category> gcats = new Array<Category>();

            int m;
            // One category is made per distinct left-hand name, in first-seen order. The pass
            // above ensures every nonterminal on a kept rule's right side is among them.
            for (m = 0; m < rules.Length; m++)
            {
                string n = g.categories[rules[m].lhs].name;

                if (!this.inCategoryArray(n, gcats))
                {
                    Category c = new Category(n);
                    gcats.push(c);
                }
            }

            gb.setCategories(gcats);
            gb.packCategories();
            Array<Rule> grules = new Array<Rule>();

            for (m = 0; m < rules.Length; ++m)
            {
                Rule rule = rules[m];
                string lhs = g.categories[rule.lhs].name;
                object[] rhs = new object[rule.rhs.Length];

                for (int i = 0; i < rule.rhs.Length; i++)
                {
                    int cat = rule.rhs[i];

                    // Terminals are passed as their values and nonterminals as the new builder's
                    // Category objects. This expresses the new rules in the reduced grammar's
                    // categories rather than the old indices.
                    if (g.isTerminalCategory(cat))
                    {
                        rhs[i] = g.getTerminal(cat).value;
                    }
                    else
                    {
                        rhs[i] = gb.categories[gb.getCategoryByName(g.categories[cat].name)];
                    }
                }

                Rule r = gb.newRule(lhs, rhs, rule.precedence);
                r.lhsname = rule.lhsname;
                r.rhsnames = rule.rhsnames;

                if (rule.getProperties() != null)
                {
                    Iterator<string> properties = rule.getProperties().keys();

                    while (properties.hasNext())
                    {
                        string nm = properties.next();
                        r.setProperty(nm, rule.getProperties().get(nm));
                    }
                }

                grules.push(r);
            }

            gb.setRules(grules);
            gb.packRules();

            return gb;
        }

        private void showRules(Grammar g)
        {
            System.Console.WriteLine("==RULES==");

            for (int i = 0; i < g.rules.Length; i++)
            {
                System.Console.WriteLine(g.rule2String(g.rules[i]));
            }
        }

        /// <summary>
        /// Binary search for the leftmost entry not less than key. An empty array gives b = -1, so
        /// the test fails before v[a] is read. Example: [2, 5, 9] with key 5 narrows to a = b = 1
        /// and returns true.
        /// </summary>
        private bool inSortedArray(int key, ArrayInt v)
        {
            int a = 0;

            int b;
            for (b = v.Length - 1; a < b; )
            {
                int c = (a + b) / 2;

                if (v[c] >= key)
                {
                    b = c;
                }
                else
                {
                    a = c + 1;
                }
            }

            return b == a && v[a] == key;
        }

        private bool inCategoryArray(string name, Array<Category> a)
        {
            Iterator<Category> i = a.iterator();

            while (i.hasNext())
            {
                Category cat = i.next();

                if (name.Equals(cat.name))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans linearly to the first entry not below n. n is appended at the end, skipped if
        /// equal to that entry, or inserted before it, which keeps the array sorted and free of
        /// duplicates.
        /// </summary>
        private void insertInSortedArray(int n, ArrayInt a)
        {
            int i;

            for (i = 0; i < a.Length && a[i] < n; ++i)
            {
                ;
            }

            if (i == a.Length)
            {
                a.push(n);
            }
            else if (a[i] <= n)
            {
                ;
            }
            else
            {
                a.insert(i, n);
            }
        }
    }
}
