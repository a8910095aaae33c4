/*
 * Chooses between two competing edges by their rules' "priority" properties, parsed as integers
 * with a missing value read as "0"; the higher priority gives GREATER for e0, the lower LOWER. On
 * a tie it asks DeepPriorityAmbiguitiesHandler, and if that returns UNKNOWN it falls back to
 * associativity.
 */
using System;
namespace com.belrabex.chartparsing
{
	public class PriorityAmbiguitiesHandler : AmbiguitiesHandler
	{
		public PriorityAmbiguitiesHandler()
		{
		}
		public int disambiguate(Edge e0, Edge e1, TopDownParser tdp)
		{
			Grammar g = tdp.getGrammar();
			Rule r0 = g.rules[e0.rule];
			Rule r1 = g.rules[e1.rule];
			Object p0 = r0.getProperty("priority");
			Object p1 = r1.getProperty("priority");
			if (p0 == null)
				p0 = "0";
			if (p1 == null)
				p1 = "0";
			int i0 = com.belrabex.std.Std.parseInt((String)p0);
			int i1 = com.belrabex.std.Std.parseInt((String)p1);
			int compare = i0 - i1;
			if (compare < 0)
				return Constants.LOWER;
			else if (compare > 0)
				return Constants.GREATER;
			DeepPriorityAmbiguitiesHandler deep = new DeepPriorityAmbiguitiesHandler();
			int result = deep.disambiguate(e0, e1, tdp);
			if (result != Constants.UNKNOWN)
				return result;
			// Associativity decides only when both rules carry the same left and right flags and
			// exactly one flag is set; then end0 is compared. Both left associative with e0.end0 =
			// 3 and e1.end0 = 5 gives compare = -2 and LOWER; right associative gives GREATER.
			bool la = false;
			bool ll = false;
			compare = e0.end0 - e1.end0;
			la = getBooleanAttribute(r0, "left_associative");
			if (getBooleanAttribute(r1, "left_associative") != la)
				return Constants.UNKNOWN;
			ll = getBooleanAttribute(r0, "right_associative");
			if (getBooleanAttribute(r1, "right_associative") != ll)
				return Constants.UNKNOWN;
			if (la != ll)
			{
				if (compare < 0)
				{
					return la ? Constants.LOWER : Constants.GREATER;
				}
				else if (compare > 0)
				{
					return la ? Constants.GREATER : Constants.LOWER;
				}
			}
			return Constants.UNKNOWN;
		}
		/// <summary>
		/// Only the exact string "true" counts; any other value, or no property, reads as false.
		/// </summary>
		private static Boolean getBooleanAttribute(Rule r, String name)
		{
			Object o = r.getProperty(name);
			if (o != null)
			{
				return "true".Equals(o);
			}
			return false;
		}
	}
}
