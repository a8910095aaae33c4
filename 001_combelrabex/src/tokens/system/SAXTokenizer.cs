/*
 * Parses an XML fragment with XmlReader into a flat token list: XMLToken objects for element
 * starts, ends and attribute punctuation, plain strings for text and attribute names and values.
 * An element without attributes gives one BEGIN_ELEMENT; one with attributes gives
 * BEGIN_TAG_ELEMENT, then for each attribute in sorted name order the key, "=", quotes around the
 * value, then ">". Tokens made from reader nodes also record their source line and column in pm,
 * packed into longs, which toStringPosition turns back into readable text.
 */
using System;
using System.Xml;
using System.IO;
namespace com.belrabex.tokens.system
{
	public class SAXTokenizer : Tokens
	{
		static string MATHML_NAMESPACE = "http://www.w3.org/1998/Math/MathML";
		private com.belrabex.std.Array<Object> vector;
		private PositionsMap pm;
		private Boolean splitChars;
		private int lastLine;
		private int lastColumn;
		private int lastToken;
		public SAXTokenizer(String source, String sourceName)
			: this(source, sourceName, false)
		{
		}
		public SAXTokenizer(String source, String sourceName, Boolean split)
		{
			setSplitChars(split);
			computeTokens(source);
		}
		/// <summary>
		/// Inserts before the first entry that CompareTo ranks greater, keeping the list sorted;
		/// inserting "b" into a, c gives a, b, c, and an equal key goes after its match.
		/// </summary>
		private void insertSorted(String value, com.belrabex.std.Array<String> array)
		{
			for (int i = 0; i < array.Length; i++)
			{
				if (array.@get(i).CompareTo(value) > 0)
				{
					array.insert(i, value);
					return;
				}
			}
			array.push(value);
		}
		private void computeTokens(String source)
		{
			TextReader tr = new StringReader(source);
			XmlReaderSettings set = new XmlReaderSettings();
			// Fragment conformance accepts several top-level nodes or bare text; a null resolver
			// leaves external resources unresolved; comments and whitespace-only text produce no
			// tokens.
			set.CheckCharacters = false;
			set.ConformanceLevel = ConformanceLevel.Fragment;
			set.CloseInput = true;
			set.IgnoreComments = true;
			set.IgnoreWhitespace = true;
			set.XmlResolver = null;
			XmlReader reader = XmlReader.Create(tr, set);
			IXmlLineInfo info = reader as IXmlLineInfo;
			vector = new com.belrabex.std.Array<Object>();
			pm = new PositionsMap();
			while (reader.Read())
			{
				switch (reader.NodeType)
				{
					case XmlNodeType.Element:
						String tag = localName(reader.LocalName, reader.Name);
						// Captured before the attribute loop moves the reader onto the attributes.
						Boolean empty = reader.IsEmptyElement;
						if (reader.HasAttributes)
						{

							addToken(tag, XMLToken.BEGIN_TAG_ELEMENT, info);
							com.belrabex.std.Array<String> array = new com.belrabex.std.Array<String>();
							com.belrabex.std.Hash<String> hash = new com.belrabex.std.Hash<String>();
							while (reader.MoveToNextAttribute())
							{
								String key = reader.Name;
								// A prefixed declaration of the MathML namespace is stored as
								// plain "xmlns", so a prefixed and a default declaration tokenize
								// alike.
								if (key.StartsWith("xmlns:") && reader.Value == MATHML_NAMESPACE)
								{
									key = "xmlns";
								}
								hash.@set(key, reader.Value);
								insertSorted(key, array);
							}
							for (int i = 0; i < array.Length; i++)
							{
								String key = array.@get(i);
								String value = hash.@get(key);
								addToken(key, XMLToken.TEXT);
								addToken("=", XMLToken.TEXT);
								addToken("\"", XMLToken.OPEN_QUOTE);
								// An empty value yields just the two quote tokens.
								if (value != null && value.Length > 0)
								{
									addToken(value, XMLToken.TEXT);
								}
								addToken("\"", XMLToken.CLOSE_QUOTE);
							}
							addToken(">", XMLToken.END_TAG_ELEMENT);
						}
						else
						{
							addToken(tag, XMLToken.BEGIN_ELEMENT, info);
						}
						// A self-closing element gets an end token at once, so <a/> tokenizes like
						// <a></a>.
						if (empty)
						{
							addToken(tag, XMLToken.END_ELEMENT);
						}
						break;
					case XmlNodeType.EndElement:
						String name = localName(reader.LocalName, reader.Name);
						addToken(name, XMLToken.END_ELEMENT, info);
						break;
					case XmlNodeType.Text:
						if (reader.Value.Length > 0)
						{
							// Each character becomes its own text token, all sharing the node's
							// reported position: "ab" gives "a" and "b".
							if (isSplitChars())
							{
								String str = reader.Value;
								for (int i = 0; i < str.Length; i++)
								{
									addToken("" + str[i], XMLToken.TEXT, info);
								}
							}
							else
							{
								addToken(reader.Value, XMLToken.TEXT, info);
							}
						}
						break;
					case XmlNodeType.Attribute:
						break;
				}
			}
		}
		/// <summary>
		/// Drops any namespace prefix: "m:mi" gives "mi".
		/// </summary>
		private String localName(String localName, String qualifiedName)
		{
			String name = localName != null ? localName : qualifiedName;
			int pos = 0;
			if ((pos = name.IndexOf(":")) != -1)
			{
				name = name.Substring(pos + 1);
			}
			return name;
		}
		private void addToken(String name, int type)
		{
			Object token;
			if (type == XMLToken.TEXT)
			{
				token = name;
			}
			else
			{
				token = new XMLToken(name, type);
			}
			vector.push(token);
		}
		private void addToken(String name, int type, int line, int column)
		{
			// Element positions point at the name, so "<" (2) and "</" (3) are backed over, while
			// text moves back 1; "<mi>" at column 1 reports 2 and becomes 0, matching text columns
			// counted from 0.
			if (type == XMLToken.BEGIN_ELEMENT || type == XMLToken.BEGIN_TAG_ELEMENT)
			{
				column -= 2;
			}
			else if (type == XMLToken.END_ELEMENT)
			{
				column -= 3;
			}
			else
			{
				column--;
			}
			// Each positioned token closes the span opened by the previous one: tokens from
			// lastToken up to the current index map to source from the previous position to this
			// one. Tokens added without a position, such as attribute parts, fall inside that
			// span; the first positioned token has nothing before it to record.
			if (vector.length > 0)
			{
				pm.add(this.lastToken, vector.length, getLong(this.lastLine, this.lastColumn), getLong(line, column));
			}
			this.lastToken = vector.length;
			this.lastLine = line;
			this.lastColumn = column;
			addToken(name, type);
		}
		private void addToken(String name, int type, IXmlLineInfo li)
		{
			addToken(name, type, li.LineNumber, li.LinePosition);
		}
		private long getLong(int line, int col)
		{
			return (((long)line) << 32) + col;
		}
		private int[] getInt(long x)
		{
			int[] ints = new int[2];
			ints[0] = (int)(x >> 32);
			ints[1] = (int)(x & 0xffffffff);
			return ints;
		}
		/// <summary>
		/// Reads source text directly, so there is no parent token list.
		/// </summary>
		public Tokens getParent()
		{
			return null;
		}
		public com.belrabex.std.Array<Object> getVector()
		{
			return vector;
		}
		public long[] getParentPositions(long begin, long end)
		{
			return pm.getOutter(begin, end);
		}
		public String toStringPosition(long begin, long end)
		{
			long[] ret = getParentPositions(begin, end);
			// Returns "unknown" when pm has no range for the given tokens.
			if (ret == null)
			{
				return "unknown";
			}
			com.belrabex.std.StringBuf buffer = new com.belrabex.std.StringBuf();
			buffer.add("characters from ");
			int[] x = getInt(ret[0]);
			buffer.add("(line ");
			buffer.add(x[0]);
			buffer.add(", column ");
			buffer.add(x[1]);
			buffer.add(") to (line ");
			x = getInt(ret[1]);
			buffer.add(x[0]);
			buffer.add(", column ");
			buffer.add(x[1]);
			buffer.add(")");
			return buffer.ToString();
		}
		public void setSplitChars(Boolean split)
		{
			splitChars = split;
		}
		public Boolean isSplitChars()
		{
			return splitChars;
		}
	}
}
