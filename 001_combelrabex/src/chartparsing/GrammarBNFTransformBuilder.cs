/*
 * Builds a grammar from BNF-style text by first parsing that text with a small fixed grammar that
 * describes BNF itself. load parses the tokens top-down from "grammar" and then walks the
 * resulting chart tree twice. findNonTerminals collects every rule's left-hand name to become the
 * categories. findRules turns each rule node into a Rule with its right side, an optional
 * transformation list, the attributes in scope and a positions map. Categories are built and
 * packed before any rule is created, and the tree walks read token text by indexing the token
 * vector with each node's start.
 */
using com.belrabex.std;
using com.belrabex.tokens;


namespace com.belrabex.chartparsing
{

    public class GrammarBNFTransformBuilder : GrammarBuilder
    {



        /// <summary>
        /// The BNF meta-grammar, rebuilt by initGrammar on each load call.
        /// </summary>
        private Grammar grammarGrammar;

        public GrammarBNFTransformBuilder()
        {
        }

        /// <summary>
        /// rule_list is left-recursive over rule_attr. A rule_attr is a bare rule, an
        /// attributes_decl before one rule, or an attributes_decl followed by a braced rule_list. A
        /// rule is a variable, "::=", a variable_list and an optional braced result list. newRule7
        /// to newRule10 take one to four right-side items.
        /// </summary>
        public void initGrammar()
        {
            GrammarBuilder grammar = new GrammarBuilder();
            grammar.categories = new Category[]{ new Category("grammar"), new Category("rule_attr"), new Category("attributes_decl"), new Category("attribute_list"), new Category("attribute"), 
            new Category("rule"), new Category("rule_list"), new Category("variable_list"), new Category("variable2"), new Category("curled_variable_list"), new Category("result_list"), new Category("result") };
            grammar.packCategories();
            grammar.rules = new Rule[]{ grammar.newRule7("grammar", "rule_list"), grammar.newRule7("rule_list", "rule_attr"), grammar.newRule8("rule_list", "rule_list", "rule_attr"), grammar.newRule7("rule_attr", "rule"), 
            grammar.newRule8("rule_attr", "attributes_decl", "rule"), grammar.newRule10("rule_attr", "attributes_decl", "{", "rule_list", "}"), grammar.newRule8("attributes_decl", "attributes", "attribute_list"), grammar.newRule7("attribute_list", "attribute"), 
            grammar.newRule8("attribute_list", "attribute_list", "attribute"), grammar.newRule7("attribute", "variable"), grammar.newRule9("attribute", "variable", "=", "variable"), grammar.newRule9("attribute", "variable", "=", "integer"), 
            grammar.newRule9("rule", "variable", "::=", "variable_list"), grammar.newRule10("rule", "variable", "::=", "variable_list", "curled_variable_list"), grammar.newRule7("variable_list", "variable2"), grammar.newRule8("variable_list", "variable_list", "variable2"), 
            grammar.newRule7("variable2", "variable"), grammar.newRule7("variable2", "integer"), grammar.newRule9("curled_variable_list", "{", "result_list", "}"), grammar.newRule8("curled_variable_list", "{", "}"), 
            grammar.newRule7("result_list", "result"), grammar.newRule8("result_list", "result_list", "result"), grammar.newRule7("result", "variable"), grammar.newRule7("result", "integer") };
            grammar.packRules();
            this.grammarGrammar = grammar;
        }

        public void load(string str)
        {
            load(PlainTokens.newPlainTokens(str));

        }


        public void load(Tokens p)
        {
            this.initGrammar();

            TopDownParser parser = TopDownParser.newTopDownParser(this.grammarGrammar, "grammar");
            parser.parse(p);
            // A parse that did not finish throws the result's exception, so nothing below runs on
            // a partial tree.
            ParserResult result = new ParserResult(parser.getChart(), parser.getGrammar(), "grammar", parser.getTokens());

            if (!result.parserFinished())
                throw result.getException();

            ChartNode node = result.getTree();
            VectorSet<string> cats = new VectorSet<string>();
            Array<string> vcats = new Array<string>();
            // Left-hand names are gathered in rule order, including names from nested attribute
            // blocks, and then become the category array in the order the VectorSet yields them.
            findNonTerminals(node, parser.getTokens().getVector(), vcats);
            for (int i = 0; i < vcats.Length; i++)
                cats.push(vcats[i]);
            this.categories = new Category[cats.size()];
            for (int i = 0; i < this.categories.Length; i++)
                this.categories[i] = new Category(cats.getVector()[i]);
            this.packCategories();
            Array<object> vrules = new Array<object>();
            Hash<object> attrs = new Hash<object>();
            // attrs starts empty and holds the attributes in scope while findRules descends.
            findRules(node, parser.getTokens().getVector(), vrules, attrs);
            this.rules = new Rule[vrules.Length];

            for (int i = 0; i < this.rules.Length; i++)
                this.rules[i] = (Rule)vrules[i];
            this.packRules();
            this.showRightRecursion();
        }

        /*
        * NON TERMINALS
        */
        public virtual void findNonTerminals(ChartNode node, Array<object> tokens, Array<string> nonTerminals)
        {
            // Each check is independent, so a node matching none of the names is ignored.
            if (node.isEqual("grammar"))
                this.findNonTerminals(node.children[0], tokens, nonTerminals);
            if (node.isEqual("rule_list"))
                for (int i = 0; i < node.children.Length; i++)
                    this.findNonTerminals(node.children[i], tokens, nonTerminals);
            if (node.isEqual("rule_attr"))
            {
                // A four-child rule_attr is attributes_decl "{" rule_list "}", so the rules sit at
                // index 2. In the one- and two-child forms the rule is the last child.
                if (node.children.Length == 4)
                    this.findNonTerminals(node.children[2], tokens, nonTerminals);
                else
                    this.findNonTerminals(node.children[node.children.Length - 1], tokens, nonTerminals);
            }
            if (node.isEqual("rule"))
            {
                ChartNode vnode = node.children[0];
                // The first token covered by the rule's leading variable is the left-hand name.
                string sname = (string)tokens[vnode.start];
                nonTerminals.push(sname);
            }

        }

        /*
         * RULES
         */
        public virtual void findRules(ChartNode node, Array<object> tokens, Array<object> rules, Hash<object> attrs)
        {
            if (node.isEqual("grammar"))
                this.findRules(node.children[0], tokens, rules, attrs);
            if (node.isEqual("rule_list"))
                for (int i = 0; i < node.children.Length; i++)
                    this.findRules(node.children[i], tokens, rules, attrs);
            if (node.isEqual("rule_attr"))
            {
                // The attributes in scope before this block are saved, the block's own attributes
                // are added on top, and the saved set is restored afterwards. This way attributes
                // apply only to the rule or braced rules they precede. For a bare rule,
                // findAttributes finds nothing to add.
                Hash<object> chattrs = attrs.clone();
                this.findAttributes(node.children[0], tokens, attrs);
                if (node.children.Length == 4)
                    this.findRules(node.children[2], tokens, rules, attrs);
                else
                    this.findRules(node.children[node.children.Length - 1], tokens, rules, attrs);
                attrs.clear();
                attrs.putAll(chattrs);
            }
            if (node.isEqual("rule"))
            {
                ChartNode vnode = node.children[0];
                string lhsname = (string)tokens[vnode.start];
                Array<object> rhs = new Array<object>();
                Hash<int> i2p = new Hash<int>();
                // children[2] is the variable_list after "::=".
                this.findRhs(node.children[2], tokens, rhs, i2p);
                string[] arrRhs;
                arrRhs = new string[rhs.Length];
                rhs.copyInto(arrRhs);
                Rule arrRule = newRule6(lhsname, arrRhs);
                // A fourth child is the braced result list. An empty "{}" still stores an empty
                // transformation array.
                if (node.children.Length == 4)
                {
                    Array<object> transformation = new Array<object>();
                    this.findTransformation(node.children[3], tokens, transformation);
                    object[] arrTrans = new object[transformation.Length];
                    transformation.copyInto(arrTrans);
                    arrRule.setProperty("transformation", arrTrans);
                }
                Iterator<string> attrsKeys = attrs.keys();
                while (attrsKeys.hasNext())
                {
                    string aname = attrsKeys.next();
                    arrRule.setProperty(aname, attrs.get(aname));
                }
                // positions is stored only when findRhs recorded at least one named position.
                if (!i2p.isEmpty())
                    arrRule.setProperty("positions", i2p);
                rules.push(arrRule);
            }
        }

        private void findAttributes(ChartNode node, Array<object> tokens, Hash<object> attrs)
        {
            if (node.isEqual("attributes_decl"))
            {
                this.findAttributes(node.children[1], tokens, attrs);
            }
            if (node.isEqual("attribute_list"))
            {
                for (int i = 0; i < node.children.Length; i++)
                    findAttributes(node.children[i], tokens, attrs);
            }
            // A bare attribute name is stored as the string "true". The form name = value stores
            // the value token, which may be a variable or an integer.
            if (node.isEqual("attribute"))
            {
                string aname = (string)tokens[node.children[0].start];
                if (node.children.Length == 1)
                {
                    attrs.set(aname, "true");
                }
                if (node.children.Length == 3)
                {
                    object ovalue = tokens[node.children[2].start];
                    attrs.set(aname, ovalue);
                }
            }
        }

        /*
         * Searches for all categories in the rhs of the rule and for the i2p hash.
         */
        public virtual void findRhs(ChartNode node, Array<object> tokens, Array<object> rhs, Hash<int> i2p)
        {
            if (node.isEqual("variable_list"))
                for (int i = 0; i < node.children.Length; i++)
                    this.findRhs(node.children[i], tokens, rhs, i2p);
            if (node.isEqual("variable2"))
            {
                if (node.children.Length == 1)
                {
                    this.findRhs(node.children[0], tokens, rhs, i2p);
                }
                else if (node.children.Length == 3)
                {
                    // The first child's token is mapped to the index that the third child's value
                    // is about to take in rhs. With two values already collected, that index is 2.
                    string pname = (string)tokens[node.children[0].start];
                    i2p.set("" + pname, rhs.Length);
                    this.findRhs(node.children[2], tokens, rhs, i2p);
                }

            }
            // Values are pushed in tree order, so rhs keeps the right-side order of the rule text.
            if (node.isEqual("variable") || node.isEqual("integer"))
            {
                object value = tokens[node.start];

                rhs.push(value);
            }
        }

        public virtual void findTransformation(ChartNode node, Array<object> tokens, Array<object> trans)
        {
            // For "{}", children[1] is the closing brace, which matches no name below, so nothing
            // is added.
            if (node.isEqual("curled_variable_list"))
                node = node.children[1];
            if (node.isEqual("result_list"))
                for (int i = 0; i < node.children.Length; i++)
                    this.findTransformation(node.children[i], tokens, trans);
            if (node.isEqual("result"))
            {
                string s = (string)tokens[node.start];
                trans.push(s);
            }
        }

    }

}
