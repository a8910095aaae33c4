/*
 * Rewrites a grammar's singleton string terminals in place so they can match XML tokens:
 * tag-shaped strings become XMLToken objects and other text is unescaped. Each value is trimmed by
 * XMLConverter.trim0 first, and the first pattern that fits decides the token type.
 */
using System;
using com.belrabex.util.xml;
using com.belrabex.tokens;
using com.belrabex.util.type;
namespace com.belrabex.chartparsing
{
	public class GreedyXMLConverter
	{
		public static com.belrabex.std.EReg e1 = new com.belrabex.std.EReg("^<[\\w-_]+>$", "");
		public static com.belrabex.std.EReg e2 = new com.belrabex.std.EReg("^<[\\w-_]+$", "");
		public static com.belrabex.std.EReg e3 = new com.belrabex.std.EReg("^</[\\w-_]+>$", "");
		public static void convert(Grammar g)
		{
			Terminal[] terminal = g.terminal;
			for (int i = 0; i < terminal.Length; i++)
			{
				if (terminal[i].isSingleton() && terminal[i].value is String)
				{
					String value = (String)terminal[i].value;
					value = XMLConverter.trim0(value);
					// "<mi>" keeps the text between the brackets, "mi"; "<mi" keeps everything
					// after "<"; "</mi>" drops two leading characters and one trailing one.
					if (e1.match(value))
					{
						String name = value.Substring(1, value.Length - 2);
						terminal[i].value = new XMLToken(name, XMLToken.BEGIN_ELEMENT);
					}
					else if (e2.match(value))
					{
						String name = value.Substring(1);
						terminal[i].value = new XMLToken(name, XMLToken.BEGIN_TAG_ELEMENT);
					}
					else if (e3.match(value))
					{
						String name = value.Substring(2, value.Length - 3);
						terminal[i].value = new XMLToken(name, XMLToken.END_ELEMENT);
					}
					else if (value.Equals("\""))
					{
						terminal[i].value = new XMLToken(value, XMLToken.QUOTE);
					}
					else if (value.Equals(">"))
					{
						terminal[i].value = new XMLToken(value, XMLToken.END_TAG_ELEMENT);
					}
					else
					{
						value = WXmlUtils.filterMathMLEntities(value);
						terminal[i].value = WXmlUtils.htmlUnescape(value);
					}
				}
			}
		}
	}
}
