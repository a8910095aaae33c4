/*
 * Holds one grammar production: left-hand category id, right-hand ids and names, a precedence and
 * named properties. The property table is created on the first setProperty; until then lookups go
 * to one shared static table that is never written, and getProperties returns null.
 */
using System;
namespace com.belrabex.chartparsing
{
	public class Rule
	{
		public int id;			/* Rule id */
		public int lhs;			/* left-hand side */
		public String lhsname;
		public int[] rhs;		/* right-hand side */
		public String[] rhsnames;	/* human-readable names of right-hand side */
		public int precedence;		/* precedence */
		public com.belrabex.std.Hash<Object> properties;
		public Boolean isOptional;
		private static com.belrabex.std.Hash<Object> staticProperties = new com.belrabex.std.Hash<Object>();
		/// <summary>
		/// Leaves lhsname, rhsnames and properties null; newRule fills in the names.
		/// </summary>
		public Rule(int lhs, int[] rhs, int prec)
		{
			this.lhs = lhs;
			this.rhs = rhs;
			precedence = prec;
			isOptional = false;
		}
		public static Rule newRule(int lhs, String lhsname, int[] rhs, String[] rhsnames, int prec)
		{
			Rule r = new Rule(lhs, rhs, prec);
			r.isOptional = false;
			r.lhsname = lhsname;
			r.rhsnames = rhsnames;
			return r;
		}
		public void setProperty(String name, Object value)
		{
			buildPropertyImpl().set(name, value);
			// Any property named "optional" marks the rule optional, whatever its value.
			if (name.Equals("optional"))
			{
				isOptional = true;
			}
		}
		public Object getProperty(String name)
		{
			return getPropertyImpl().@get(name);
		}
		private com.belrabex.std.Hash<Object> getPropertyImpl()
		{
			if (properties == null)
				return staticProperties;
			else
				return properties;
		}
		private com.belrabex.std.Hash<Object> buildPropertyImpl()
		{
			if (properties == null)
				properties = new com.belrabex.std.Hash<Object>();
			return properties;
		}
		public com.belrabex.std.Hash<Object> getProperties()
		{
			return properties;
		}
		/// <summary>
		/// Ids below Grammar.FIRST_TERMINAL_ID are nonterminals; the rest are terminals.
		/// </summary>
		public static Boolean isNonTerminal(int n)
		{
			return (n < Grammar.FIRST_TERMINAL_ID);
		}
	}
}
