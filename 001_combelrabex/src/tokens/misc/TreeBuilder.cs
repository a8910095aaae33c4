using System;
using com.belrabex.std;
using com.belrabex.tokens;
namespace com.belrabex.tokens.misc
{
	/** The TreeBuilder class allows to build trees from a list of operants */
	public class TreeBuilder : Operator
	{
		private Tokens tokens;
		
		private Operator oper;
		
		/// <summary>
		/// Each stack entry is a StackItem holding a value and its token span, so errors and
		/// results can be traced back to the source.
		/// </summary>
		private Array<object> stack=new Array<object>();
		
		public TreeBuilder()
		{
			oper=this;
		}
		
		/** The @eval method builds a prefix tree from a list of operants and operators.
		 * Each element of the list is an operator or an operant.
		 * @param list list of tokens that must obey a grammar with one rule.
		 *
		 * category ::= category token category
		 * category ::= token
		 *
		 * that is, the resulting parse tree must be binary.
		 * Parenthesis operators are allowed and these are only two:
		 *
		 * category ::= ( token )
		 * category ::= ) token )
		 *
		 * Result of invoking this method is the parse tree of the expression. This
		 * method does not store any data analysis other than the tree itself. After 
		 * the invokation, the TreeBuilder can parse a new list of tokens.
		 *
		 * Parse trees are not built as Binary Conected Nodes, but as an Array starting
		 * by an Operator and followed by ist operands, that can be nested themselves.
		 *
		 *
		 */
		public void eval(Tokens ts)
		{
			this.tokens=ts;
			stack.clear();
			Array<Object> v=ts.getVector();
			for(int i=0;i<v.Length;i++)
			{
				process(v[i], i, i+1);  
			}
			// Collapses whatever remains on the stack from the bottom up into a single tree.
			forceEvaluate(0);
			// Empty input leaves nothing on the stack and is reported as a parse error.
			if(stack.Length==0) throw new System.Exception("Parse error");
		}
		
		
		public void process(Object obj, int begin, int end)
		{
			if(Equals(obj, ")"))
			{
				// A closing parenthesis collapses back to the matching "(", or to the item just
				// before it when that item is a non-operator, so "f ( x )" becomes an application.
				int i=findColapse("(");
				forceEvaluate(i);
			}else
			{
				StackItem si=new StackItem();
				si.value=obj;
				si.prec=getPrecedence(obj);
				si.begin=begin;
				si.end=end;
				stack.push(si);
			}
		}
		
		public bool Equals(object o, string str){
			return o.ToString().Equals(str);
		}
		
		public void forceEvaluate(int i)
		{
			int j=stack.Length-1;
			do
			{
				int n=j;
				// The stack is reduced from the top down. Each branch replaces items j+1..n with
				// one result and then resets j so the new top is examined again.
				Object opright=getValue(j--);			
				if(j>=i)
				{
					Object opleft=getValue(j--);
					if(!isOperant(opright) && Equals(opleft, "!"))
					{
					  findEvaluateDone(opleft, new Object[]{opright}, j, n);
					  j++;
					  continue;
					}
					if(Equals(opleft, "(")) // just a normal parenthesis
					{
						// This removes the "(" under the top value and keeps the value itself.
						Object o=stack.pop();
						stack.pop(); // permets only one parenthesis operator
						stack.push(o);
						j++;
						continue;
					}
					if(!isOperant(opright) && !isOperant(opleft))
					{
						// Two adjacent values with no operator between them are combined as an
						// "app" node.
						findEvaluateDone("app", new Object[]{opleft, opright}, j, n );
						j++;
						continue;// app is an independent rule
					}					
					if(!isOperant(opright) && (Equals(opleft, "-") || Equals(opleft, "+")))
					{
					  bool ok=true;
					  // A leading + or - is unary only when nothing lies below it, or the item
					  // below is an operator; otherwise it is treated as binary.
					  if(j>=i)
					  {
					  	ok=isOperant(getValue(j));
					  }
					  if(ok)
					  {
						findEvaluateDone(opleft, new Object[]{opright}, j, n );
						j++;
						continue;
					  }
					}

					if(j>=i)
					{
						Object ophleft=getValue(j--);
						if(!isOperant(opright) && !isOperant(ophleft) && (Equals(opleft, "+") || Equals(opleft, "-")
						  || Equals(opleft, "*") || Equals(opleft, "/") || Equals(opleft, "^") || Equals(opleft, ",")))
						{
						  findEvaluateDone(opleft, new Object[]{ophleft, opright}, j, n ); // binary operator
						  j++;
						  continue;
						}
					}
					findEvaluateError(i, j);
				}else if(j>i) findEvaluateError(i, j);
			}while(j>i);
		}
		
		private Object getValue(int j){
			StackItem pi=(StackItem)stack[j];
			return pi.value;
		}
		
		public object findEvaluateError(int i, int j)
		{
			 StackItem si=(StackItem)stack[j];
		  throw new System.Exception("Parse error at position "
				+ tokens.toStringPosition(si.begin, si.end));
		}
		
		public Object findEvaluateDone(Object op, Object[] args, int j, int n)
		{
			args=flatten(args);
			Object o;
			StackItem si=new StackItem();
			si.prec=0;
			popAndPush(si, j, n);
			try
			{
			// The comma operator builds a flat argument list rather than a node, and flatten
			// merges nested lists, so "a , b , c" gives three arguments.
			if(Equals(op, ",")) o=args;
			else o=oper.operate(op, args);
			}catch(System.Exception e){
				throw new System.Exception(e.Message+": "+this.tokens.toStringPosition(si.begin, si.end));
			}
			si.value=o;
			return o;
		}
		
		private Object[] flatten(Object[] args)
		{
			int n=count(args);
			Object[] o=new Object[n];
			append(o, 0, args);
			return o;
		}
		
		private int append(Object[] os, int n, Object[] args)
		{
			int j=n;
			for(int i=0;i<args.Length;i++)
			{
				if(args[i] is Object[]) j=append(os, j, (Object[])args[i]);
				else{
				 os[j]=args[i];
				 j++;
				}
			}
			return j;
		}
		
		private int count(Object[] args)
		{
			int n=0;
			for(int i=0;i<args.Length;i++)
				if(args[i] is object[]) n+=count((object[])args[i]);
				else n++;
			return n;
		}
		
		public Object operate(Object op, Object[] args)
		{
			TreeNode tn=new TreeNode(op, args);
			Object o=tn;
			return o;
		}
		
		public void setOperator(Operator op)
		{
			oper=op;
		}
		
		/// <summary>
		/// The new item spans from the begin of the lowest popped item to the end of the topmost
		/// one.
		/// </summary>
		private void popAndPush(StackItem si, int j, int n){
			StackItem m;
			if(j+1<=n)
			{
				n--;
				m=(StackItem)stack.pop();
				si.end=m.end;
				si.begin=m.begin;
				while(j+1<=n)
				{
					m=(StackItem)stack.pop();
					si.begin=m.begin;
					n--;
				}
			}
			stack.push(si);
		}
		
		/** Use this method to assign a precedence to an operator
		 */
		public int getPrecedence(Object obj)
		{
			return 0;
		}		
		
		/// <summary>
		/// Each symbol is wrapped in '@' so that a lookup matches a whole symbol only: "+" matches,
		/// but "++" does not.
		/// </summary>
		static private readonly string OPERANTS="@+@-@*@/@^@(@)@,@";
		
		public static bool isOperant(Object obj)
		{
			return OPERANTS.IndexOf("@"+obj.ToString()+"@")>=0;
		}
		
		private int findColapse(string o)
		{
			int j;
			for(j=stack.Length-1;j>=0;j--)
			{
				if(Equals(getValue(j), o))
				{
					int k=j-1;
					// When the item before "(" is not an operator, the collapse starts there so
					// the parenthesised value is applied to it.
					if(k>=0 && !isOperant(getValue(k))) return j-1;
					return j;
				}
			}
			// Returns -1 when there is no "(" on the stack.
			return j;
		}
		
		public object getValue() {
			StackItem pi=(StackItem)stack[0];
			return pi.value;
		}
		
		public static void test(TreeBuilder tb, string s, int n)
		{
			string f=s;
        string[] str=f.Split(' ');
			Array<object> ja=new Array<object>();
			for(int i=0;i<str.Length;i++) ja.push(str[i]);
			tb.eval(new TokensVector(ja));
			Console.WriteLine(tb.getValue());
		}
	}
	
}
