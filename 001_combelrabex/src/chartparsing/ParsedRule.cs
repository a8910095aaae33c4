/*
 * Holds one rule in text form: left side, name, right-side symbols and extra properties.
 */
using System;
using com.belrabex.std;
namespace com.belrabex.chartparsing
{
	public class ParsedRule
	{
		public string lhs;
		public string name;
		public Array<string> rhs;
		public Hash<Object> properties;
		
		public ParsedRule()
		{
			rhs=new Array<string>();
			properties=new Hash<Object>();
		}
	}
	
}
