/*
 * Wraps a single leaf value of the equation tree, which may be any object, including one- or
 * two-dimensional object arrays; it refuses children and prints arrays in bracketed,
 * comma-separated form.
 */
using System;

using com.belrabex.std;

namespace com.belrabex.mtef.parser
{
	public class ValueNode : MtefNode
	{
		private Object value;

		public ValueNode(Object value) : base(MtefNode.T_VALUE)
		{
			this.value = value;
		}

		public Object getValue()
		{
			return value;
		}

		/// <summary>
		/// Value nodes are leaves, so any attempt to attach a child throws.
		/// </summary>
		public override void addChild(MtefNode n)
		{
			throw (new Exception("A value node cannot have children"));
		}

		/// <summary>
		/// The copy wraps the same value object, so a mutable value such as an array is shared
		/// between the original and the copy.
		/// </summary>
		public override MtefNode copyNode() {
		    ValueNode n = new ValueNode(getValue());
		    return n;
		  }

		public override String ToString()
		{
			// The jagged-array test comes first because an Object[][] is also an Object[]; e.g.
			// {{1,2},{3}} prints [[1,2],[3]].
			if (getValue() is Object[][])
			{
				StringBuf sb = new StringBuf();
				sb.add("[");
				Object[][] values = (Object[][]) getValue();
				for (int i = 0;i < values.Length;i++)
				{
					if (i > 0) sb.add(",");
					sb.add("[");
					for (int j = 0;j < values[i].Length;j++)
					{
						if (j > 0) sb.add(",");
						sb.add(values[i][j]);
					}
					sb.add("]");
				}
				sb.add("]");
				return sb.ToString();
			}
			else if (getValue() is Object[])
			{
				StringBuf sb = new StringBuf();
				sb.add("[");
				Object[] values = (Object[]) getValue();
				for (int i = 0;i < values.Length;i++)
				{
					if (i > 0) sb.add(",");
					sb.add(values[i]);
				}
				sb.add("]");
				return sb.ToString();
			}
			return getValue().ToString();
		}
	}
}
