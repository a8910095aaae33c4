/*
 * Turns a chart parse tree into a new token sequence that itself acts as Tokens over the parent
 * tokens. transform walks the tree depth first, transforming children before their node. A node's
 * output is either its children's output joined in order or the sequence that its rule's
 * transformation lists. Parameters in that list splice in a child's output, and other elements
 * become new tokens. Every output token keeps the parent span it came from in a positions map, and
 * transform must run before getVector or any position lookup.
 */
namespace com.belrabex.chartparsing {
	public class Transformer : com.belrabex.tokens.Tokens {
		private com.belrabex.tokens.Tokens parent;
		private com.belrabex.std.Array<object> parentTokens;
		private Grammar grammar;
		private ChartNode tree;
		private com.belrabex.tokens.PositionsMap pm;
		private com.belrabex.std.Array<TransformEventHandler> eventHandlers;
		/// <summary>
		/// Output of transform; null until transform has run.
		/// </summary>
		private com.belrabex.std.Array<object> tokens;
		private bool debug;
		public Transformer (com.belrabex.tokens.Tokens parent, Grammar grammar, ChartNode resultTree) {
			this.parent = parent;
			parentTokens = parent.getVector();
			this.grammar = grammar;
			tree = resultTree;
			pm = new com.belrabex.tokens.PositionsMap();
			eventHandlers = new com.belrabex.std.Array<TransformEventHandler>();
			debug = false;
		}
		public void setDebug (bool value) {
			debug = value;
		}
		public void transform () {
			com.belrabex.std.Array<TransformedToken> result = transformImpl(tree);
			this.tokens = new com.belrabex.std.Array<object>();
			// Output token i is recorded as the span i..i+1, tied to the parent span that the
			// token came from.
			for (int i = 0; i < result.Length; i++) {
				TransformedToken tt = result[i];
				this.tokens.push(tt.token);
				//UPDATE positions map
				pm.add(i,i + 1,tt.start,tt.end);
			}
		}
		public void addEventHandler (TransformEventHandler teh) {
			eventHandlers.push(teh);
		}
		private com.belrabex.std.Array<TransformedToken> transformImpl (ChartNode c) {
			// Only rule numbers inside the rules array are printed; nodes with a larger number are
			// skipped.
			if (debug && c.rule < grammar.rules.Length) {
				System.Console.WriteLine(grammar.rule2String(grammar.rules[c.rule]));
			}
			// Handlers hear of each node three times: when it starts, after its children are done,
			// and when its own output is ready.
			callStartNodeTransformEvent(c);
			com.belrabex.std.Array<com.belrabex.std.Array<TransformedToken>> childrenTransformation = new com.belrabex.std.Array<com.belrabex.std.Array<TransformedToken>>();
			for (int i = 0; i < c.children.Length; i++) {
				childrenTransformation[i] = transformImpl(c.children[i]);
			}
			callEndChildrenTransformEvent(c,childrenTransformation);
			com.belrabex.std.Array<TransformedToken> result = transformNode(c,childrenTransformation);
			callEndNodeTransformEvent(c,result);
			return result;
		}
		private com.belrabex.std.Array<TransformedToken> transformNode (ChartNode c, com.belrabex.std.Array<com.belrabex.std.Array<TransformedToken>> childrenTransformation) {
			com.belrabex.std.Array<TransformedToken> result = new com.belrabex.std.Array<TransformedToken>();
			// A terminal node spans one parent token, which is copied as is, or zero tokens, which
			// gives a null token that holds only a position; any other width is an error.
			if (c.isTerminal) {
				if (c.end - c.start == 1) {
					object el = parentTokens[c.start];
					TransformedToken tt = new TransformedToken(el,c.start,c.end);
					result.push(tt);
				} else if (c.end - c.start == 0) {
					//Useful to create empty boxes and others.
					TransformedToken tt = new TransformedToken(null,c.start,c.end);
					result.push(tt);
				} else {
					throw new com.belrabex.std.Error("Corrupted terminal node: " + c.ToString());
				}
			} else {
				Rule r = grammar.rules[c.rule];
				object[] rt = (object[])r.getProperty("transformation");
				// Without a transformation, the node's output is its children's outputs joined in
				// order.
				if (rt == null) {
					for (int i = 0; i < childrenTransformation.Length; i++) {
						com.belrabex.util.type.Arrays.addAll(result,childrenTransformation[i]);
					}
				} else {
					for (int i = 0; i < rt.Length; i++) {
						object element = rt[i];
						if (element is TreeToken && ((TreeToken)element).isParamNumber()) {
							// Parameter numbers are 1-based, so $1 splices child 0's output.
							int pn = ((TreeToken)element).getParamNumber() - 1;
							if (pn >= childrenTransformation.Length || pn < 0) {
								throw new com.belrabex.std.Error("Error index out of bounds in transformation rule: " + grammar.ruleToString(r.lhs));
							}
							com.belrabex.util.type.Arrays.addAll(result,childrenTransformation[pn]);
						} else if (element is TreeToken && ((TreeToken)element).isParamName()) {
							// A named parameter splices the output of the first right-hand-side
							// position whose label matches.
							string varName = ((TreeToken)element).name;
							bool okk = false;
							if (r.rhsnames != null) {
								for (int j = 0; j < r.rhsnames.Length && okk == false; j++) {
									if (varName.Equals(r.rhsnames[j])) {
										com.belrabex.util.type.Arrays.addAll(result,childrenTransformation[j]);
										okk = true;
									}
								}
							}
							if (okk == false) throw new com.belrabex.std.Error("Error identifier \"" + varName + "\" not found in transformation rule: " + grammar.ruleToString(r.lhs));
						} else {
							//element is an ordinal token
							long[] term = findTransformationTerminalPositions(i,c,result,rt);
							// A literal element gets a span worked out from its neighbours.
							TransformedToken tt = new TransformedToken(rt[i],term[0],term[1]);
							result.push(tt);
						}
					}
				}
			}
			return result;
		}
		private void callStartNodeTransformEvent (ChartNode c) {
			for (int i = 0; i < eventHandlers.Length; i++) {
				TransformEventHandler teh = eventHandlers[i];
				teh.startNodeTransform(c);
			}
		}
		private void callEndChildrenTransformEvent (ChartNode c, com.belrabex.std.Array<com.belrabex.std.Array<TransformedToken>> childrenTransformation) {
			for (int i = 0; i < eventHandlers.Length; i++) {
				TransformEventHandler teh = eventHandlers[i];
				teh.endChildrenTransform(c,childrenTransformation);
			}
		}
		private void callEndNodeTransformEvent (ChartNode c, com.belrabex.std.Array<TransformedToken> transformation) {
			for (int i = 0; i < eventHandlers.Length; i++) {
				TransformEventHandler teh = eventHandlers[i];
				teh.endNodeTransform(c,transformation);
			}
		}
		/// <summary>
		/// For a node spanning 2..6 with transformation ( $1 ), where child 0 ends at 5, the ( gets
		/// 2..6 because nothing has been emitted yet. The ) gets 5..6: it starts at the end of the
		/// last emitted token and, being last, ends at the node end. A literal before another
		/// literal gets a zero-width span.
		/// </summary>
		private static long[] findTransformationTerminalPositions (int i, ChartNode c, com.belrabex.std.Array<TransformedToken> result, object[] ruleTransformation) {
			//Initial position, if there are no previous transformation then initial position is the children transformation one.
			long start;
			if (i == 0 || result.Length == 0) {
				start = c.start;
			} else {
				start = result[result.Length - 1].end;
			}
			//End position of the current string. Used to avoid preceding spaces.
			long end;
			if (i == ruleTransformation.Length - 1 || result.Length == 0) {
				end = c.end;
			} else {
				object o = ruleTransformation[i + 1];
				if (o is TreeToken && ((TreeToken)o).isParamNumber()) {
					end = c.children[((TreeToken)o).getParamNumber() - 1].start;
				} else {
					end = start;
				}
			}
			// Swaps the ends so that start never exceeds end.
			if (start > end) {
				long tmp = start;
				start = end;
				end = tmp;
			}
			long[] ret = {start,end};
			return ret;
		}
		public com.belrabex.std.Array<object> getVector () {
			return this.tokens;
		}
		public com.belrabex.tokens.Tokens getParent () {
			return parent;
		}
		/// <summary>
		/// Maps an output span back to parent positions through the map built by transform.
		/// </summary>
		public long[] getParentPositions (long begin, long end) {
			return pm.get(begin,end,false);
		}
		public string toStringPosition (long begin, long end) {
			long[] parentPositions = pm.get(begin,end,false);
			return parent.toStringPosition(parentPositions[0],parentPositions[1]);
		}
		public override string ToString () {
			return com.belrabex.tokens.PlainTokens.toString2(getVector(),true);
		}
	}
}
