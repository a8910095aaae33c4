/*
 * Decides on rules marked optional: such a rule is accepted if it has any property named in
 * accept, and ignored otherwise, including when accept is null; rules not marked optional give
 * UNKNOWN.
 */
using System;
namespace com.belrabex.chartparsing
{
	public class OptionalRuleFilterHandler : RuleFilterHandler
	{
		public String[] accept;
		public OptionalRuleFilterHandler(String[] accept)
		{
			this.accept = accept;
		}
		public int filter(Rule r, TopDownParser tdp)
		{
			if (r.isOptional)
			{
				if (accept != null)
				{
					for (int i = 0; i < accept.Length; i++)
					{
						Object o = r.getProperty(accept[i]);
						if (o != null)
						{
							return Constants.ACCEPT;
						}
					}
				}
				return Constants.IGNORE;
			}
			return Constants.UNKNOWN;
		}
	}
}
