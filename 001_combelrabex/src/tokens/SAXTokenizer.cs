/*
 * Turns an XML source into a flat token list by acting as the SAX content handler, and records
 * which line and column span each token range came from. Parsing starts inside the private
 * constructor, which is reached through the three static factories. Element starts and ends,
 * attribute names, "=", quotes, values and buffered text all become tokens through add. Each
 * emitted range is stored in a PositionsMap, with line and column packed into one long.
 * toStringPosition later maps a token range back to that source span.
 */
using System;

using com.belrabex.std;
using com.belrabex.util.xml;
using com.belrabex.util.type;

namespace com.belrabex.tokens
{
	public class SAXTokenizer : Tokens, ContentHandler
	{	
		/// <summary>
		/// Stays true until endDocument arrives or the root element closes; getVector refuses to
		/// return tokens before then.
		/// </summary>
		private bool parsing = true;
		/// <summary>
		/// Line, column and token count at the previous SAX event; these mark where the next
		/// recorded token range starts.
		/// </summary>
		private int lastLine = 0, lastCol = 0, lastToken = 0;
		private int lastNoTextLine = 0, lastNoTextCol = 0, lastNoTextToken = 0; // Position of last element without text characters
		private int token = 0, line = 0, col = 0;
		private Array<Object> tokens;
		
		private int pos;
		private StringBuf sb;
		/// <summary>
		/// Keyed by token index ranges, with the source positions packed by getLong.
		/// </summary>
		private PositionsMap pm;
		
		// MathML namespace
		private static readonly string MATHML_NAMESPACE = "http://www.w3.org/1998/Math/MathML";
		private string fileName;
		private bool splitChars;
		
		private LineCounter lc;

		/// <summary>
		/// Counts element starts, element ends and processing instructions; the LineCounter
		/// branches look up locations by this count.
		/// </summary>
		private int tag;
		
		/// <summary>
		/// Element nesting depth; returning to zero marks the close of the root element.
		/// </summary>
		private int depth;
		
		private string[] ignoreAtts;
		
		private SAXParser sxp;
		
		private void setIgnoreAttributes(string[] names)
		{
			ignoreAtts = names;
		}
		
		public void setFileName(string fileName){
			this.fileName = fileName;
		}
	
	        public void startDocument ()
		{
			tag = 0;
			setLastLocator(false);
		}
	    
	    public void endDocument ()
		{
			parsing = false;
	    }

	    public void startElement (string uri, string localName,
				      string qName, Attributes atts)
	    {
			tag++;
			depth++;
			// Pending text is flushed first so it gets its own tokens and position ahead of this
			// element's tokens.
			flushCharacters();
			setLocator();
			// Prefers the local name, falls back to the qualified name when the parser gives none,
			// then drops any prefix.
			string name = localName!=null && localName.Length>0 ? localName : qName;
			name = removeNamespace(name);
			// If any attributes are kept, the element yields a begin-tag token, then name, "=",
			// quote, value and quote for each attribute, then ">". For <mi class="x"> the tokens
			// are "<mi ", class, =, quote, x, quote, ">". Without kept attributes the element is a
			// single begin token.
			if(atts!=null && atts.getLength()>0)
			{
				Array<string> caa=new Array<string>();
				for(int i=0;i<atts.getLength();i++)
				{
					string att=atts.getName(i); // getLocalName would be better, but FOP fails.
					if(!isIgnoredAttribute(att)) Arrays.insertSorted(caa, att);
			}
			
			if(caa.Length>0)
			{
			string[] catts=new string[caa.Length];
			for(int i=0;i<caa.Length;i++) catts[i]=caa[i];
				add(name, XMLToken.BEGIN_TAG_ELEMENT);
				for(int i=0;i<catts.Length;i++)
				{
				string attName=catts[i];
				string val=atts.getValueFromName(catts[i]);
				// Only the attribute name changes to xmlns; the value token still carries the
				// namespace string.
				if (attName.StartsWith("xmlns:") && atts.getValueFromName(attName).Equals(MATHML_NAMESPACE))
				{
				 // MathML namespace is ignored
					attName="xmlns";
					
				}
				addAttribute(attName, val);
				}
				add(">", XMLToken.END_TAG_ELEMENT);
			}
			else add(name, XMLToken.BEGIN_ELEMENT);
			}
			else add(name, XMLToken.BEGIN_ELEMENT);
          
			// The recorded range covers the tokens just added, from lastToken up to the current
			// list length.
			if(lc!=null) setTagTokenPosition(tag-1, lastToken, tokens.Length);
			else setTokenPosition(lastToken, tokens.Length, lastLine, lastCol, line, col);

			setLastLocator(false);
	    }
		
	    /// <summary>
	    /// An empty or null value still yields both quote tokens, with no text token between them.
	    /// </summary>
	    private void addAttribute(string name, string value)
		{
			add(name, XMLToken.TEXT);
			add("=", XMLToken.TEXT);
			add("\"", XMLToken.OPEN_QUOTE);
			if(value!=null && value.Length!=0)
			{
			   add(value, XMLToken.TEXT);
			}
			add("\"", XMLToken.CLOSE_QUOTE);  
	    }        
	    
	    public void endElement (string uri, string localName, string qName)
	    {
			tag++;
			flushCharacters();
			setLocator();
			string name = localName!=null && localName.Length>0 ? localName : qName;
			name = removeNamespace(name);
			add(name, XMLToken.END_ELEMENT);
			if(lc!=null) setTagTokenPosition(tag-1, lastToken, tokens.Length);
			else setTokenPosition(lastToken, tokens.Length, lastLine, lastCol, line, col);
			setLastLocator(false);
			depth--;
		
			// Closing the outermost element sets parsing to false before endDocument is seen.
			if(depth==0)
			{
				parsing = false;
			}
	    }

	    public void characters (string content)
		{
			// Text moves only lastLine and lastCol, not the no-text fields, so a text token later
			// spans from the last markup event to the last text chunk.
			setLastLocator(true);
			sb.add(content);
	    }
	    
	    public void processingInstruction (string target, string data)
		{
			// Counted as a tag event for the tag numbering, but it emits no token.
			tag++;
			setLastLocator(false);
		}
		
	  public void showTextLocation(string str, int tag)
	  {
	    if(lc==null) return;
		int[] lc0=lc.getLocation(tag-1, false);
		int[] lc1=lc.getLocation(tag, true);
		System.Console.WriteLine(str+": "+lc0[0]+":"+lc0[1] + "-->" + lc1[0]+":"+lc1[1]);
	  }
	  public void showLocation(string str, int tag)
	  {
            if (lc == null) return;
            int[] lc0 = lc.getLocation(tag, true);
            int[] lc1 = lc.getLocation(tag, false);
	    System.Console.WriteLine("<"+str+">: "+lc0[0] + ":" + lc0[1] + "-->" + lc1[0]+":"+lc1[1]);
	  }

	/// <summary>
	/// Whitespace-only text is discarded; any other text becomes one token, or one token per
	/// character when split mode is on. The buffer is emptied afterwards either way.
	/// </summary>
	private void flushCharacters()
	{
		string str=sb.ToString();
		if(str.Length==0) return;
		
		if(com.belrabex.std.StringTools.Trim(str).Length>0)
		{
		   if(!isSplitChars())
		   {
		   add(str, XMLToken.TEXT);
		   if(lc!=null) setTextTokenPosition(tag-1, lastToken, tokens.Length);
		   else setTokenPosition(lastToken, tokens.Length, lastNoTextLine, lastNoTextCol, lastLine, lastCol);
                }
                else
                {
		   for(int i=0;i<str.Length;i++)
		   {
			add(""+str[i], XMLToken.TEXT);
		   if(lc!=null) setTextTokenPosition(tag-1, lastToken, tokens.Length);
		   else setTokenPosition(lastToken, tokens.Length, lastNoTextLine, lastNoTextCol, lastLine, lastCol);
		   }
		}
		
                }
		sb=new StringBuf();

	}	

	/// <summary>
	/// TEXT tokens are stored as bare strings and every other type as an XMLToken, so consumers
	/// tell them apart by their runtime type.
	/// </summary>
	private void add(string str, int type)
	{
		if(type==XMLToken.TEXT) tokens.push(str);
		else tokens.push(new XMLToken(str, type));
	}
	
	
	public  bool isParsing()
	{
		return parsing;
	}
	
	
	/// <summary>
	/// Parsing starts here with this object as the handler, and entities are resolved through
	/// MathMLEntityResolver.
	/// </summary>
	private SAXTokenizer(string source, string sourceName, bool split, string[] ignoreAtts)
	{
		tokens=new Array<Object>();
		
		sb=new StringBuf();
		pm=new PositionsMap();
		if(sourceName!=null)
		{
			setFileName(sourceName);
		}
		
		setIgnoreAttributes(ignoreAtts);
		setSplitChars(split);
		
		sxp=new SAXParser();
		sxp.addEntityResolver(new MathMLEntityResolver());

		sxp.parse(source, this);
	}

	private void ensureNoParsing(){
		if(parsing) throw new Error("Already parsing.");
	}
	
	/// <summary>
	/// With text false, the no-text position is updated as well, so it marks the end of the last
	/// markup event.
	/// </summary>
	private void setLastLocator(bool text)
	{
		lastLine=sxp.getLineNumber();
		lastCol=sxp.getColumnNumber();
		lastToken=tokens.Length;
		if(!text)
		{
			lastNoTextLine=lastLine;
			lastNoTextCol=lastCol;
			lastNoTextToken=tokens.Length;
		}
	}
	
	private void setLocator()
	{
		token=tokens.Length;
		line=sxp.getLineNumber();
		col=sxp.getColumnNumber();
	}

	public  Tokens getParent()
	{
		return null;
	}

	private void setTagTokenPosition(int tag, int lastToken, int token)
	{
		int[] lc0=lc.getLocation(tag, true);
		int[] lc1=lc.getLocation(tag, false);
		setTokenPosition(lastToken, token, lc0[0], lc0[1], lc1[0], lc1[1]);
	}
	
	/// <summary>
	/// Pairs the false location of the previous tag with the true location of the current one, the
	/// reverse of setTagTokenPosition, which uses both locations of the same tag.
	/// </summary>
	private void setTextTokenPosition(int tag, int lastToken, int token)
	{
		int[] lc0=lc.getLocation(tag-1, false);
		int[] lc1=lc.getLocation(tag, true);
		setTokenPosition(lastToken, token, lc0[0], lc0[1], lc1[0], lc1[1]);
	}

	private void setTokenPosition(int lastToken, int token, int line0, int col0, int line1, int col1)
	{
		pm.add(lastToken, token, getLong(line0, col0), getLong(line1, col1));
	}
	
	private long getLong(int line, int col)
	{
		long l=((long)line)<<32;
		l+=col;
		return l;
	}
	
	public static int[] getInt(long x)
	{
		long l1=x>>32;
		long l2=x&0xFFFFFFFFL;
		
		int[] v=new int[2];
		v[0]=(int)l1;
		v[1]=(int)l2;
		return v;
	}

	public long[] getParentPositions(long begin, long end)
	{
		return pm.getOutter(begin, end);
	}
	
	/// <summary>
	/// Throws while parsing is still true; the array returned is the tokenizer's own list, not a
	/// copy.
	/// </summary>
	public  Array<Object> getVector()
	{
		ensureNoParsing();
		return tokens;
	}
	

	public string toStringPosition(long begin, long end)
	{
		// A null result from the map means no stored range encloses the given token range.
		long[] r=pm.getOutter(begin, end);
		if(r==null) return "unknown";
		string str="characters from ";
		int[] v=getInt(r[0]);
		str+="(line " + v[0] + ", column " + v[1] + ")";
		str+=" to ";
		v=getInt(r[1]);
		str+="(line "+v[0]+", column "+v[1]+")";
		if(fileName!=null) str+=" at file '"+fileName+"'";
		return str;
	}


  public  bool isSplitChars() {
    return splitChars;
  }

  public  void setSplitChars(bool splitChars) {
    this.splitChars = splitChars;
  }

  /// <summary>
  /// Same as newSAXTokenizer, except that each text character becomes its own token.
  /// </summary>
  public  static SAXTokenizer newSaxTokenizerSplitCharacters(string source, string sourceName)
  {
	return new SAXTokenizer(source, sourceName, true, null);
  }

  public  static SAXTokenizer newSAXTokenizer(string source, string sourceName)
  {
	return new SAXTokenizer(source, sourceName, false, null);
  }

  public  static SAXTokenizer newSAXTokenizerWithIgnoreAttributes(string source, string sourceName, string[] ignoreAtts)
  {
	return new SAXTokenizer(source, sourceName, false, ignoreAtts);
  }
	
	
	/// <summary>
	/// Compares exactly with the name as the parser reports it; a null list ignores no attribute.
	/// </summary>
	private bool isIgnoredAttribute(string qname)
	{
		if (ignoreAtts!=null)
		{
			for(int i=0;i<ignoreAtts.Length;i++)
			{
				if(ignoreAtts[i].Equals(qname)) return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Everything up to and including the first colon is dropped, so "m:mi" becomes "mi"; names
	/// without a colon pass through unchanged.
	/// </summary>
	private string removeNamespace(string name)
	{
		int dot;
		if((dot=name.IndexOf(":"))!=-1)
		{
			name=name.Substring(dot+1); // we assure that the prefix of all the MathML tags of interest is 'm'
		}
		return name;
	}
}
}
