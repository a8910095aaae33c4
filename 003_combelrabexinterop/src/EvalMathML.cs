using System;

namespace com.belrabex.interop
{
    public class EvalMathML
    {
        private static readonly string GRAMMAR_EVAL = "grammar_eval_content.txt";
        private static readonly double NUMBER_PI = 3.14159265358979323846;
        private static readonly string NUMBER_PI_STR = "3.1415926535897932384";
        private static readonly double NUMBER_E = 2.718281828459045;
        private static readonly string NUMBER_E_STR = "2.7182818284590452354";

        private MathML2Content m2c;
        private com.belrabex.std.Hash<string> variables;
        private com.belrabex.std.Hash<string> defaultVariables;

        public EvalMathML()
        {
            m2c = new MathML2Content();
            m2c.setGrammarStorage(com.belrabex.system.Storage.newResourceStorage(GRAMMAR_EVAL));
            defaultVariables = new com.belrabex.std.Hash<string>();
            defaultVariables.set("E_", NUMBER_E_STR);
            defaultVariables.set("e_", NUMBER_E_STR);
            defaultVariables.set("Pi_", NUMBER_PI_STR);
            defaultVariables.set("pi_", NUMBER_PI_STR);
        }

        public double evaluate(string mathml, com.belrabex.std.Hash<string> variables) {
            setVariables(variables);
            if (!com.belrabex.util.xml.MathMLUtils.isContentMathML(mathml)) {
                try {
                    mathml = m2c.mathml2content(mathml);
                } catch (Exception e) {
                    throw new Exception("MathML could not be converted into content MathML.", e);
                }
            }
            com.belrabex.std.Xml xml = com.belrabex.util.xml.WXmlUtils.parseXML(mathml);
            double result = toDouble(evaluateContent(xml));
            this.variables = null;
            return result;
        }

        /// <summary>
        /// For
        /// &lt;apply&gt;&lt;plus/&gt;&lt;cn&gt;1&lt;/cn&gt;&lt;cn&gt;2&lt;/cn&gt;&lt;/apply&gt;,
        /// &lt;plus/&gt; has no children and evaluates to the string "plus". &lt;cn&gt; receives
        /// "1" and returns 1.0, so apply gets ["plus", 1.0, 2.0] and returns 3.0. Node types other
        /// than document, element and text evaluate to null.
        /// </summary>
        private object evaluateContent(com.belrabex.std.Xml math) {
            if (math.nodeType == com.belrabex.std.Xml.Document) {
                return evaluateContent(math.firstElement());
            } else if (math.nodeType == com.belrabex.std.Xml.Element) {
                string op = math.nodeName;
                com.belrabex.std.Array<com.belrabex.std.Xml> children = getChildren(math);
                com.belrabex.std.Array<object> args = new com.belrabex.std.Array<object>();
                for (int i = 0; i < children.Length; ++i) {
                    args.push(evaluateContent(children[i]));
                }
                return operate(op, args);
            } else if (math.nodeType == com.belrabex.std.Xml.CData || math.nodeType == com.belrabex.std.Xml.PCData) {
                return com.belrabex.util.xml.WXmlUtils.getNodeValue(math);
            }
            return null;
        }

        private object operate(string op, com.belrabex.std.Array<object> args) {
            // An element with no children yields its own name, so operator elements such as <sin/>
            // act as strings that apply later dispatches on.
            if (args.Length == 0) {
                if (op.Equals("exponentiale")) {
                    return NUMBER_E;
                } else if (op.Equals("pi")) {
                    return NUMBER_PI;
                } else return op;
            } else if (op.Equals("apply")) {
                // Binary forms: with three arguments root is read as [root, degree, radicand]; for
                // example root, 3, 8 gives 8^(1/3) = 2.
                if (args.Length == 3) {
                    if (args[0].Equals("minus")) {
                        return toDouble(args[1]) - toDouble(args[2]);
                    } else if (args[0].Equals("divide")) {
                        double den = toDouble(args[2]);
                        if (den == 0) throw new Exception("Division by zero");
                        return toDouble(args[1]) / den;
                    } else if (args[0].Equals("power")) {
                        return Math.Pow(toDouble(args[1]), toDouble(args[2]));
                    } else if (args[0].Equals("root")) {
                        return Math.Pow(toDouble(args[2]), (1.0) / toDouble(args[1]));
                    }
                }
                if (args.Length == 2) {
                    if (args[0].Equals("root")) {
                        return Math.Sqrt(toDouble(args[1]));
                    } else if (args[0].Equals("sin")) {
                        return Math.Sin(toDouble(args[1]));
                    } else if (args[0].Equals("cos")) {
                        return Math.Cos(toDouble(args[1]));
                    } else if (args[0].Equals("tan")) {
                        return Math.Tan(toDouble(args[1]));
                    } else if (args[0].Equals("csc")) {
                        return (1.0) / Math.Sin(toDouble(args[1]));
                    } else if (args[0].Equals("sec")) {
                        return (1.0) / Math.Cos(toDouble(args[1]));
                    } else if (args[0].Equals("cot")) {
                        return (1.0) / Math.Tan(toDouble(args[1]));
                    } else if (args[0].Equals("abs")) {
                        return Math.Abs(toDouble(args[1]));
                    } else if (args[0].Equals("arccos")) {
                        return Math.Acos(toDouble(args[1]));
                    } else if (args[0].Equals("arcsin")) {
                        return Math.Asin(toDouble(args[1]));
                    } else if (args[0].Equals("arctan")) {
                        return Math.Atan(toDouble(args[1]));
                    } else if (args[0].Equals("ceiling") || args[0].Equals("ceil")) {
                        return Math.Ceiling(toDouble(args[1]));
                    } else if (args[0].Equals("floor")) {
                        return Math.Floor(toDouble(args[1]));
                    } else if (args[0].Equals("round")) {
                        // Math.Round rounds halves to the nearest even number, so 2.5 gives 2; the
                        // result then passes through int and back to double.
                        return (double)(int)Math.Round(toDouble(args[1]));
                    } else if (args[0].Equals("ln")) {
                        return Math.Log(toDouble(args[1]));
                    } else if (args[0].Equals("log")) {
                        return Math.Log(toDouble(args[1])) / Math.Log(10);
                    } else if (args[0].Equals("exp")) {
                        return Math.Exp(toDouble(args[1]));
                    } else if (args[0].Equals("minus")) {
                        return -toDouble(args[1]);
                    } else if (args[0].Equals("inverse")) {
                        if (args[1].Equals("sin")) return "arcsin";
                        if (args[1].Equals("cos")) return "arccos";
                        if (args[1].Equals("tan")) return "arctan";
                        if (args[1].Equals("arcsin")) return "sin";
                        if (args[1].Equals("arccos")) return "cos";
                        if (args[1].Equals("arctan")) return "tan";
                    }
                }
                // Plus and times fold over every argument after the head, so any count of operands
                // is accepted.
                if (args[0].Equals("plus")) {
                    double sum = toDouble(args[1]);
                    for (int i = 2; i < args.Length; ++i) {
                        sum += toDouble(args[i]);
                    }
                    return sum;
                } else if (args[0].Equals("times")) {
                    double prod = toDouble(args[1]);
                    for (int i = 2; i < args.Length; ++i) {
                        prod *= toDouble(args[i]);
                    }
                    return prod;
                } else return toDouble(args[0]) * toDouble(args[1]);
            } else if (op.Equals("vector") || op.Equals("matrixrow")) {
                if (args.Length != 1) {
                    throw new Exception("Only 1-dimensional vectors are supported.");
                }
                return toDouble(args[0]);
            } else if (op.Equals("matrix")) {
                if (args.Length != 1) {
                    throw new Exception("Only 1-dimensional matrices are supported.");
                }
                return toDouble(args[0]);
            } else if (args.Length == 1) {
                if (op.Equals("cn") || op.Equals("math") || op.Equals("degree")) return toDouble(args[0]);
                if (op.Equals("fn") || op.Equals("ci") || op.Equals("csymbol")) return args[0];
            }
            if (op.Equals("apply")) throw new Exception("Unknown function '" + args[0] + "'");
            throw new Exception("Unknown operation '" + op + "'");
        }

        /// <summary>
        /// A string is parsed when it is numeric text; otherwise it is looked up in variables and
        /// the stored string is converted in turn. An unknown name such as t throws.
        /// </summary>
        private double toDouble(object o) {
            if (o is double) {
                return (double)o;
            } else if (o is string) {
                string s = (string)o;
                if (com.belrabex.system.TypeTools.isFloating(s)) {
                    return com.belrabex.std.Std.parseFloat(s);
                }
                if (variables.exists(s)) {
                    return toDouble(variables.get(s));
                }
            }
            throw new Exception("Could not convert subexpression to floating.");
        }

        /// <summary>
        /// Keeps element and CDATA children and any text that is not blank. Whitespace-only text is
        /// kept only when it is the last node and nothing came before it, so an element whose sole
        /// content is blank still has one argument and is not treated as a bare operator name.
        /// </summary>
        public static com.belrabex.std.Array<com.belrabex.std.Xml> getChildren(com.belrabex.std.Xml element) {
            com.belrabex.std.Iterator<com.belrabex.std.Xml> it = element.iterator();
            com.belrabex.std.Array<com.belrabex.std.Xml> children = new com.belrabex.std.Array<com.belrabex.std.Xml>();
            while (it.hasNext()) {
                com.belrabex.std.Xml node = it.next();
                if (node.nodeType == com.belrabex.std.Xml.Element ||
                    node.nodeType == com.belrabex.std.Xml.CData) {
                    children.push(node);
                } else if (node.nodeType == com.belrabex.std.Xml.PCData) {
                    if (!com.belrabex.std.StringTools.Trim(node.getNodeValue()).Equals("")) {
                        children.push(node);
                    } else if (children.Length == 0 && !it.hasNext()) {
                        children.push(node);
                    }
                }
            }
            return children;
        }

        private void setVariables(com.belrabex.std.Hash<string> v) {
            // A null or empty hash is replaced by the defaults table itself. Otherwise the
            // caller's hash is used and gains every default name it lacks, so caller values win
            // over e and pi.
            if (v == null || !v.keys().hasNext()) {
                variables = defaultVariables;
            } else {
                variables = v;
                com.belrabex.std.Iterator<string> it = defaultVariables.keys();
                while (it.hasNext()) {
                    string s = it.next();
                    if (!variables.exists(s)) {
                        variables.set(s, defaultVariables.get(s));
                    }
                }
            }
        }

        /// <summary>
        /// Each case is compared with check. The unknown identifier t must make evaluate throw, and
        /// the square root of -2 is expected to give NaN.
        /// </summary>
        public static void unitTest() {
            EvalMathML ev = new EvalMathML();
            com.belrabex.std.Hash<string> variables = new com.belrabex.std.Hash<string>();
            double get = ev.evaluate("<math><mi>Pi_</mi></math>", variables);
            check(get, NUMBER_PI);
            variables.set("x", "1.25");
            get = ev.evaluate("<math><mi>x</mi></math>", variables);
            check(get, 1.25);
            get = ev.evaluate("<math><mn>3</mn><mo>+</mo><mn>5</mn></math>", variables);
            check(get, 8.0);
            get = ev.evaluate("<math><mn>3</mn><mo>-</mo><mn>5</mn></math>", variables);
            check(get, -2.0);
            get = ev.evaluate("<math><mn>1</mn><mo>/</mo><mn>2</mn></math>", variables);
            check(get, 0.5);
            get = ev.evaluate("<math><msqrt><mn>9</mn></msqrt></math>", variables);
            check(get, 3.0);
            get = ev.evaluate("<math><mroot><mn>8</mn><mn>3</mn></mroot></math>", variables);
            check(get, 2.0);
            try {
                ev.evaluate("<math><mi>t</mi></math>", variables);
                throw new com.belrabex.std.Error("Failed test. Error expected");
            } catch (Exception) {}
            get = ev.evaluate("<math><msqrt><mn>-2</mn></msqrt></math>", null);
            check(get, double.NaN);
            get = ev.evaluate("<math><mn>32</mn><mo>.</mo><mn>04</mn></math>", null);
            check(get, 32.04);
            get = ev.evaluate("<math><mo>-</mo><mn>32</mn><mo>.</mo><mn>04</mn></math>", null);
            check(get, -32.04);
            get = ev.evaluate("<math><mfenced><mtable><mtr><mtd><mn>3</mn></mtd></mtr></mtable></mfenced></math>", null);
            check(get, 3.0);
            get = ev.evaluate("<math><matrix><matrixrow><cn>8</cn></matrixrow></matrix></math>", null);
            check(get, 8.0);
            get = ev.evaluate("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mi>round</mi><mo>(</mo><mn>1</mn><mo>.</mo><mn>8</mn><mo>)</mo></math>", null);
            check(get, 2.0);
            get = ev.evaluate("<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mi>round</mi><mfenced><mrow><mi>sin</mi><mfenced><mrow><mi>asin</mi><mfenced><mn>1</mn></mfenced></mrow></mfenced></mrow></mfenced></math>", null);
            check(get, 1);
            Console.WriteLine("Successful test!");
        }

        /// <summary>
        /// Exact equality is required, except that NaN matches NaN.
        /// </summary>
        private static void check(double get, double expected) {
            if (get != expected && !(double.IsNaN(get) && double.IsNaN(expected))) {
                throw new Exception("Failed test. Get: " + get + " Expected: " + expected + ".");
            }
        }

        /// <summary>
        /// Runs the self-test; it prints a message on success and throws on the first mismatch.
        /// </summary>
        public static void main(string[] argv) {
            unitTest();
        }
    }
}
