/*
 * Holds an operator and a copy of its argument array, and prints as the operator followed by its
 * arguments in parentheses, separated by commas; op "f" with args 1 and "x" prints "f(1,x)".
 */
using System;
using com.belrabex.std;
using com.belrabex.chartparsing;
namespace com.belrabex.tokens.misc {
	public class TreeNode {
		private object op;
		private object[] args;
		public TreeNode() {
		}
		public TreeNode(object op, object[] args) {
			this.op = op;
			this.args = new object[args.Length];
			System.Array.Copy(args, 0, this.args, 0, args.Length);
		}
		public override string ToString() {
			StringBuf buf = new StringBuf();
			buf.add(this.op.ToString());
			buf.add("(");
			int next = 0;
			int count = this.args.Length;
			while(next < count) {
				int i = next++;
				if(i > 0) {
					buf.add(",");
				}
				buf.add(this.args[i].ToString());
			}
			buf.add(")");
			return buf.ToString();
		}
	}
}
