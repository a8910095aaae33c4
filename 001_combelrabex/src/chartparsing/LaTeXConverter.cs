/*
 * Strips one leading backslash from every singleton terminal of a grammar, so "\alpha" becomes
 * "alpha"; singleton values must be strings, as they are cast unchecked.
 */
using com.belrabex.std;
using System;
namespace com.belrabex.chartparsing
{
	public class LaTeXConverter
	{
		public static void convert(Grammar g)
		{
			Terminal[] terminal = g.terminal;
			for (int i = 0; i < terminal.Length; i++)
			{
				if (terminal[i].isSingleton())
				{
					String value = (String)terminal[i].value;
					terminal[i].value = trim0(value);
				}
			}
		}
		public static String trim0(String name)
		{
			if (name.StartsWith("\\"))
			{
				return name.Substring(1);
			}
			return name;
		}
	}
}
