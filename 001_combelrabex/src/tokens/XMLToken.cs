using System;
namespace com.belrabex.tokens
{
/**
Represents a token in a XML given document. A token has a name and a type. Types are:
<ul>
<li>BEGIN_ELEMENT</li>
<li>END_ELEMENT</li>
<li>TEXT</li>
</ul> */
public class XMLToken
{
	public static readonly int BEGIN_ELEMENT=0, END_ELEMENT=1, TEXT=2, EQUAL_SIGN=3,
		QUOTE=8, OPEN_QUOTE=QUOTE, CLOSE_QUOTE=QUOTE, 
		BEGIN_TAG_ELEMENT=2+EQUAL_SIGN+END_ELEMENT, END_TAG_ELEMENT=1+BEGIN_TAG_ELEMENT;
	public string name;
	public int type;
	
	public XMLToken(string name, int type)
	{
		this.name=name;
		this.type=type;
	}
	
	public override string ToString()
	{
		if(type==BEGIN_ELEMENT) return  "<"+name+">";
		if(type==END_ELEMENT) return "</"+name+">";
		if(type==BEGIN_TAG_ELEMENT) return "<"+name+" ";
		// TEXT, quote and END_TAG_ELEMENT tokens print just their name.
		return name;
	}
	
	public bool isEqual(Object o)
	{
		if(o is XMLToken)
		{
			XMLToken xt=(XMLToken)o;
			// Compares type and name; name must not be null.
			return type==xt.type && name.Equals(xt.name);
		}else return false;
	}
}
}
