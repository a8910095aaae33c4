/*
 * Turns a parent token list into one for content MathML: each presentation MathML element, with
 * everything inside it, becomes one PresentationToken, and each text token shaped like a number is
 * split into sign, integer digits, point and fraction digits. The list is built on the first
 * getVector and kept. pm records, for each output token, the parent tokens it came from, so
 * getParentPositions and toStringPosition can map positions back to the parent.
 */
using System;
namespace com.belrabex.tokens
{
	public class ContentMathMLTokenizer : Tokens
	{
		private static String[] presentationElements = new String[] {
			"mi","mn","mo","mtext","mspace","ms","mglyph","mrow","mfrac","msqrt","mroot",
			"mstyle","merror","mpadded","mphantom","mfenced","menclose","msub","msup","msubsup","munder","mover",
			"munderover","mmultiscripts","mtable","mlabeledtr","mtr","mtd","maligngroup","malignmark","maction"
		};
		private Tokens st;
		private com.belrabex.std.Array<Object> vector;
		private PositionsMap pm;
		public ContentMathMLTokenizer(Tokens st)
		{
			this.st = st;
		}
		public com.belrabex.std.Array<Object> getVector()
		{
			if (vector == null)
			{
				computeVector();
			}
			return vector;
		}
		public void computeVector()
		{
			com.belrabex.std.Array<Object> vector = st.getVector();
			// Rebuilds both the output list and the position map from scratch on every call.
			this.vector = new com.belrabex.std.Array<Object>();
			this.pm = new PositionsMap();
			for (int i = 0; i < vector.Length; i++)
			{
				Object o = vector[i];
				int v0 = i;
				if (o is XMLToken)
				{
					XMLToken xt = (XMLToken)o;
					if (xt.type == XMLToken.BEGIN_ELEMENT || xt.type == XMLToken.BEGIN_TAG_ELEMENT)
					{
						String tagName = xt.name;
						if (isPresentationMathMLTag(tagName))
						{
							com.belrabex.std.StringBuf buffer = new com.belrabex.std.StringBuf();
							buffer.add(o.ToString());
							// status counts open elements with the same tag name; other tags are
							// copied without counting. <mrow><mrow></mrow></mrow> gives 1, 2, 1, 0
							// and stops after the outer end tag; with no matching end the rest of
							// the list is consumed.
							int status = 1;
							while (status > 0 && i + 1 < vector.Length)
							{
								i++;
								o = vector[i];
								if (o is XMLToken)
								{
									xt = (XMLToken)o;
									if ((xt.type == XMLToken.BEGIN_ELEMENT || xt.type == XMLToken.BEGIN_TAG_ELEMENT) && xt.name.Equals(tagName))
									{
										status++;
									}
									else if (xt.type == XMLToken.END_ELEMENT && xt.name.Equals(tagName))
									{
										status--;
									}
								}
								buffer.add(o.ToString());
							}
							// The whole run, parent tokens v0 through i, becomes one output token
							// built from their ToString text.
							o = new PresentationToken(buffer.ToString());
						}
					}
				}
				else if (o is String)
				{
					// The pattern is anchored, so only a whole number is split; only non-empty
					// groups are emitted, "-3.5" giving "-", "3", ".", "5".
					com.belrabex.std.EReg matcher = new com.belrabex.std.EReg("^([+-])?(\\d*)?(\\.)?(\\d*)?$", "");
					String str = (String)o;
					if (matcher.match(str))
					{
						o = null;
						for (int j = 1; j < 5; j++)
						{
							String s = matcher.matched(j);
							if (s != null && s.Length > 0)
							{
								if (o != null)
								{
									this.vector.push(o);
									// Each earlier piece of a split number is pushed here and
									// mapped to the same parent range; the last piece is pushed
									// below.
									pm.add(v0, i, this.vector.Length - 1, this.vector.Length);
								}
								o = s;
							}
						}
					}
				}
				this.vector.push(o);
				pm.add(v0, i, this.vector.Length - 1, this.vector.Length);
			}
		}
		public Tokens getParent()
		{
			return st;
		}
		/// <summary>
		/// Translates an output token range into the parent's positions via pm.
		/// </summary>
		public long[] getParentPositions(long a, long b)
		{
			return pm.getOutter(a, b);
		}
		public String toStringPosition(long a, long b)
		{
			long[] x = getParentPositions(a, b);
			return st.toStringPosition(x[0], x[1]);
		}
		/// <summary>
		/// Linear lookup of the tag name in presentationElements.
		/// </summary>
		public static Boolean isPresentationMathMLTag(String tag)
		{
			for (int i = 0; i < presentationElements.Length; i++)
			{
				if (presentationElements[i].Equals(tag))
					return true;
			}
			return false;
		}
	}
}
