/*
 * A token of an XML element that also carries an id string.
 */
using System;
namespace com.belrabex.tokens
{
	public class XMLIdToken : XMLToken
	{
		public String id;
		public XMLIdToken(String name, int type, String id)
			: base(name, type)
		{
			this.id = id;
		}
	}
}
