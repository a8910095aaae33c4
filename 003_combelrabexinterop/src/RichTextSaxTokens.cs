/*
 * XMLTextTokens lexes plain text into runs of blanks, runs of digits and identifiers, and it
 * extends http, https and ftp identifiers into whole URLs. RichTextSaxTokens builds its token
 * vector once from a SAX tokenizer's items. Text between two quote tokens, or text closing an open
 * mtext element, is lexed with those rules. Other text is split around registered special
 * characters, and XML tokens are copied through. Every token records the SAX item it came from, so
 * getParentPositions and toStringPosition can map positions back to the tokenizer.
 */
using System;
using com.belrabex.std;
using com.belrabex.system;
using com.belrabex.tokens;
using com.belrabex.util.xml;

namespace com.belrabex.interop
{
	public class XMLTextTokens : PlainTokens
	{
		public XMLTextTokens() : base ()
		{
		}

		override public bool getBlankOrComment()
		{
			int start = i;
			StringBuf buf = new StringBuf();
			while (isValid(c) && isBlank(c))
			{
				buf.addChar(c);
				nextChar();
			}
			String str = buf.ToString();
			// The blank run is consumed and true is returned even when storeBlanks is off and
			// nothing is pushed.
			if (str.Length > 0)
			{
				if (storeBlanks) push(start, str);
				return true;
			}
			else
				return false;
		}

		override public bool getNumber()
		{
			StringBuf buf = new StringBuf();
			int start = i;

			// Only digits are taken, so "3.5" yields "3" and leaves "." for another rule.
			while (isValid(c) && WCharacterBase.isDigit(c))
			{
				buf.addChar(c);
				nextChar();
			}

			String str = buf.ToString();
			if (str.Length > 0)
			{
				push(start, str);
				return true;
			}
			else
				return false;
		}

		override public bool getIdent()
		{
			StringBuf buf = new StringBuf();
			int start = i;

			if (isValid(c) && TypeTools.isIdentifierStart(c))
			{
				buf.addChar(c);
				nextChar();

				while (isValid(c) && TypeTools.isIdentifierPart(c))
				{
					buf.addChar(c);
					nextChar();
				}

				String s = buf.ToString();
				if ((s.Equals("http") || s.Equals("https") || s.Equals("ftp")) && c == SAXParser.CHAR_COLON)
				{
					while (isValid(c) && isURLPart(c))
					{
						buf.addChar(c);
						nextChar();
					}
				}
			}
			String s2 = buf.ToString();
			if (s2.Length > 0)
			{
				push(start, s2);
				return true;
			}
			else
				return false;
		}

		private bool isURLPart(int c)
		{
			if (TypeTools.isIdentifierPart(c))
				return true;

			Iterator<int> it = Utf8.getIterator("-/:?#=&.%");
			while (it.hasNext())
			{
				int next = it.next();
				if (c == next)
					return true;
			}
			return false;
		}
	}

	public class RichTextSaxTokens : XMLTextTokens, Tokens
	{
		private SAXTokenizer t;
		private int saxindex;
		private Array<String> oneChars;

		public RichTextSaxTokens(SAXTokenizer t) : base ()
		{
			this.t = t;
			this.oneChars = new Array<String>();
		}

		override public Array<Object> getVector()
		{
			// The vector is built only while it is null or empty; afterwards the cached one is
			// returned, so special characters must be registered before the first call.
			if (tokens == null || tokens.Length == 0)
			{
				tokens = new Array<Object>();
				Array<Object> v = t.getVector();
				bool quoteBefore = false;
				bool quoteAt = false;
				bool quoteAfter = false;
				bool isMtext = false;
				for (saxindex = 0; saxindex < v.Length; ++saxindex)
				{
					Object obj = v[saxindex];

					// The three flags slide one item per iteration, so quoteBefore and quoteAfter
					// describe the items on either side of the current one.
					quoteBefore = quoteAt;
					quoteAt = quoteAfter;
					quoteAfter = saxindex + 1 < v.Length && v[saxindex + 1] is XMLToken && ((XMLToken)v[saxindex + 1]).type == XMLToken.QUOTE;
					bool isBetweenQuotes = (obj is String) && quoteBefore && quoteAfter;
					// This is a string directly followed by an end-element token. Combined below
					// with isMtext, it means the text content of an open mtext.
					bool isClosedMtext =
						(obj is String) && saxindex + 1 < v.Length && (v[saxindex + 1] is XMLToken) &&
						((XMLToken)v[saxindex + 1]).type == XMLToken.END_ELEMENT;
					if (obj is XMLToken)
					{
						XMLToken xt = (XMLToken)obj;
						if (xt.type == XMLToken.BEGIN_ELEMENT || xt.type == XMLToken.BEGIN_TAG_ELEMENT)
						{
							if (xt.name.Equals("mtext"))
							{
								isMtext = true;
							}
						}
						else if (xt.type == XMLToken.END_ELEMENT)
						{
							if (xt.name.Equals("mtext"))
							{
								isMtext = false;
							}
						}
					}
					// Since && binds tighter than ||, the condition reads as isBetweenQuotes ||
					// (isClosedMtext && isMtext).
					if (isBetweenQuotes || isClosedMtext && isMtext)
					{
						parse((String)obj);
					}
					else if (obj is String)
					{
						String s = (String)obj;
						for (;;)
						{
							int indexOf = -1;
							// The earliest occurrence of any special string is found. For example,
							// with "+" registered, "a+b" is pushed as "a", "+" and "b".
							for (int j = 0; j < oneChars.Length; j++)
							{
								String one = oneChars[j];
								int indexOfSpecialChar = s.IndexOf(one);
								if (indexOfSpecialChar > -1)
								{
									if (indexOf == -1 || indexOfSpecialChar < indexOf)
									{
										indexOf = indexOfSpecialChar;
									}
								}
							}
							if (indexOf > -1)
							{
								String before = s.Substring(0, (indexOf) - 0);
								// Exactly one UTF-16 unit is split off at the match.
								String bchar = s.Substring(indexOf, (indexOf + 1) - (indexOf));
								s = s.Substring((indexOf + 1));
								if (before.Length != 0)
								{
									pushToken(0, 0, before);
								}
								pushToken(0, 0, bchar);
							}
							else
							{
								break;
							}
						}
						if (s.Length != 0)
						{
							pushToken(0, 0, s);
						}
					}
					else
					{
						// A non-string item maps one-to-one from its new token index to its SAX
						// index.
						pm.add(this.tokens.Length, this.tokens.Length + 1, saxindex, saxindex + 1);
						this.tokens.push(obj);
					}
				}
			}
			return this.tokens;
		}

		override public void pushToken(long i0, long i1, String str)
		{
			// The given positions are ignored, and every token is recorded against the SAX item
			// being processed.
			base.pushToken(saxindex, (saxindex + 1), str);
		}

		override public Tokens getParent()
		{
			return t;
		}

		override public long[] getParentPositions(long a, long b)
		{
			return pm.getOutter(a, b);
		}

		override public String toStringPosition(long a, long b)
		{
			long[] rpos = getParentPositions(a, b);
			return t.toStringPosition(rpos[0], rpos[1]);
		}

		public void pushSpecialChar(String ch)
		{
			oneChars.push(ch);
		}
	}
}
