/*
 * Splits a string into tokens in one left-to-right pass. At each position it tries, in order,
 * blanks and comments, a subclass hook, an identifier, a number and a run of other symbols, each
 * taken greedily. Every token pushed through pushToken is also recorded in pm with its source
 * span, so token indices map back to characters. All get methods share the scanner state: c holds
 * the current character and i already points past it, with 65535 marking the end. mark and reset
 * save and restore that state for lookahead.
 */
using System;
namespace com.belrabex.tokens
{
	using StringBuf = com.belrabex.std.StringBuf;
	using Error = com.belrabex.std.Error;
	using Parser = com.belrabex.util.xml.SAXParser;
	using TypeTools = com.belrabex.system.TypeTools;
	using WCharacterBase = com.belrabex.util.xml.WCharacterBase;

	/**
	* Parser used for translating the plain text
	* into a tokenized list.
	*  
	* A typical tokenized list would be:
	*  2 + 3 * sin ( x )
	* 
	*  ['2','+','3','*','sin','(','x',')']
	*/
	public class PlainTokens : Tokens
	{	
        public int c; /* current character */
		public int i;  /* current index */
		public int n;  /* size of strling */
		string str; /* string */
		public com.belrabex.std.Array<Object> tokens = new com.belrabex.std.Array<Object>();

        /// <summary>
        /// Saved by mark and restored by reset.
        /// </summary>
        int i1,c1; // used for storing a position.
        /// <summary>
        /// When true, blank and comment runs are added to tokens as plain strings without a pm
        /// entry.
        /// </summary>
        public bool storeBlanks = false;

		/// <summary>
		/// Maps token index ranges to source character ranges; getParentPositions reads it.
		/// </summary>
		public PositionsMap pm;

		public PlainTokens()
        {
			tokens = new com.belrabex.std.Array<Object>();
			pm = new PositionsMap();
		}
		
		public static PlainTokens newPlainTokens(String str)
        {
			PlainTokens pt = new PlainTokens();
			pt.parse(str);
			return pt;
		}
		
		public void parse(String str)
        {
			this.str = str;
			i = 0;
			n = str.Length;
			
			// One character is read ahead before the loop, so every get method starts with c
			// already loaded.
			nextChar();
			while (isValid(c))
            {
				int ia = i; // keeps track of where we are when getting different kind of tokens
			
				if (getBlankOrComment())
					continue;
			
				if (onParse())
                    continue;

				if (getIdent())
					continue;

				if (getNumber()) 
					continue;

				if (getSymbol())
					continue;

				// If no branch consumed input and the end has not been reached, the current
				// character cannot be tokenized and an Error is thrown.
				if (ia==i && isValid(c))
				    throw new Error(String.Concat("Nothing happened for '",c,"'."));
			}			
		}
		
		/// <summary>
		/// An override that returns true must consume input, because the loop continues without the
		/// no-progress check.
		/// </summary>
		public virtual bool onParse() { // In case PlainTokens are wrapped by another instance of PlainTokens.
			return false;
		}
		
		public virtual com.belrabex.std.Array<Object> getVector()
        {
			return this.tokens;
		}
		
        /**
         * Gets blanks or comments and add them to the tokens vector if the storeBlanks attribute is true.
         */
		public virtual bool getBlankOrComment()
        {
			// Alternates blanks and comments until neither matches, so "  # x\n  " becomes one
			// string. It returns true whenever something was consumed, even with storeBlanks
			// false.
			StringBuf buf = new StringBuf();
			while (true)
            {
				String aux = getBlank0();
				if (aux!=null) 
					buf.add(aux);
                else
                {
					aux = getComment0();
					if (aux!=null) 
						buf.add(aux);
                    else 
                        break;
				}
			}
			String str = buf.ToString();
			if (str.Length>0)
            {
                if (this.storeBlanks) this.tokens.push(str);
				return true;
			}
            else 
                return false;
		}
		
		String getBlank0()
        {
			StringBuf buf = new StringBuf();
			while (isValid(this.c) && isBlank(this.c))
            {
				buf.addChar(this.c);
				nextChar();
			}
			String str = buf.ToString();
			return str.Length>0? str : null;
		}
		
		String getComment0()
        {
			StringBuf buf = new StringBuf();
			// A comment runs from CHAR_HASH up to the next line break, not including it; the break
			// is then taken as a blank.
			if (isValid(this.c) && this.c == Parser.CHAR_HASH )
            {
				buf.addChar(this.c);
				nextChar();
				while (isValid(this.c) &&  this.c != Parser.CHAR_LINE_FEED && this.c != Parser.CHAR_CARRIAGE_RETURN)
                {
					buf.addChar(this.c);
					nextChar();
				}
			}
			String str = buf.ToString();
			return str.Length>0? str : null;
		}
		
		/**
		* It gets an identifier.
		*/
		public virtual bool getIdent()
        {
			StringBuf buf = new StringBuf();
			// Because c was already read, i0 is one past the token's first character, which push
			// corrects by subtracting 1.
			int i0 = this.i; 
			if (isValid(this.c) && TypeTools.isIdentifierStart(this.c))
            {
				buf.addChar(this.c);
				nextChar();
				while (isValid(this.c) && TypeTools.isIdentifierPart(this.c))
                {
					buf.addChar(this.c);
					nextChar();
				}
			}
			String str = buf.ToString();
			if (str.Length>0)
            {
				push(i0,str);
				return true;
			}
            else 
                return false;
		}
        
        /// <summary>
        /// Turns the scanner state into a source span: the start is i0-1 and the end is i-1, the
        /// index after the token. At end of input i stays at n instead of moving past it, so n is
        /// used there. For "ab+", the identifier gets (0, 2), and for "ab" alone it also gets (0,
        /// 2).
        /// </summary>
        public void push(int i0, String str) {
            int iN = i-1;
            if (!isValid(this.c)) 
                iN = n;
            pushToken(i0-1, iN, str);
        }
		
		public virtual void pushToken(long i0, long i1, String str) {
            int index = this.tokens.Length;
            // The token is registered as the one-token range index..index+1 before being appended,
            // which keeps pm aligned with token positions.
            pm.add(index, index+1, i0, i1);			
            this.tokens.push(str);
		}
        
		public virtual bool getNumber()
        {
			StringBuf buf = new StringBuf();
		
			int i0 = this.i; // we keep the position while we parse

			while (isValid(this.c) && WCharacterBase.isDigit(this.c))
            {
				buf.addChar(this.c);
				nextChar();
			}
			
			// At most one decimal point is taken, so "3.14.5" gives "3.14" and then ".5", and a
			// lone "." also becomes a token here.
			if (isValid(this.c) && this.c == Parser.CHAR_DOT)
            {
				buf.addChar(this.c);
				nextChar();
				while (isValid(this.c) && WCharacterBase.isDigit(this.c))
                {
					buf.addChar(this.c);
					nextChar();
				}
			}
			
			String str = buf.ToString();
			
			if (str.Length>0)
            {
                push(i0, str);
				return true;
			}
            else 
                return false;
		}
		
		public virtual bool getSymbol()
        {
            
			StringBuf buf = new StringBuf();
		
            int i0 = this.i; // we keep the position while we parse
        
			// Adjacent characters that are neither blank nor identifier parts are joined into a
			// single token until a blank or identifier part appears.
			while (isValid(this.c) && !TypeTools.isIdentifierPart(this.c) && !isBlank(this.c))
            {
				buf.addChar(this.c);
				nextChar();
			}
		
			String str = buf.ToString();
			
			if (str.Length>0)
            {
				push(i0, str);
				return true;
			}
            else 
                return false;
		}
        
        /**
         * Finds a word between quotes.
         */
        public bool getString() {
            
            	// parse does not call this method. A double quote directly after a backslash does
            	// not close the string, and the closing quote is kept in the token.
            	StringBuf buf = new StringBuf();
			    int i0 = this.i;
            
                if (isValid(this.c) && c == Parser.CHAR_DOUBLE_QUOT) {
                    
                    buf.addChar(this.c);
                    int ch = this.c;
                    nextChar();
                    
                    while (isValid(this.c) && (ch == Parser.CHAR_BACKSLASH || c != Parser.CHAR_DOUBLE_QUOT)) {
                        buf.addChar(this.c);
                        ch = this.c;
                        nextChar();
                    }
                    buf.addChar(this.c);
                    nextChar();
                }
            
                String str = buf.ToString();
  			
			if (str.Length>0) {
				push(i0,str);
                return true;
			} else return false;
			
        }
        
        public virtual bool isBlank(int c)
        {
            // handling blanks
            return c==Parser.CHAR_SPACE || c==Parser.CHAR_LINE_FEED || c==Parser.CHAR_CARRIAGE_RETURN || c==Parser.CHAR_TAB || c==0xFEFF /* this is the UTF-8 BOM character */;
        }
	
		public bool isValid(int c)
        {
			// 65535 is the end marker set by nextChar, so a U+FFFF character in the input is
			// treated as the end.
			return c!=65535;
		}

		public void nextChar()
        {
			// At the end i stays at n, which push relies on when it computes the end of the last
			// token.
			if (i < n) 
            {
				c = str[i];
                i++;
            } 
            else 
            {
				c = 65535;
            }
		}
	
		static int getLinesImpl(string str){
			// Counts line breaks, with a lone CR, lone LF, CR LF or LF CR each counting once;
			// "a\r\nb\n" gives 2.
			int before = 0, after = 0, lines = 0;
			
			for (int i = 0; i < str.Length; i++) {
				before = after;
				after = str[i];
			
				// CRLF and LFCR pairs each count as one line. Resetting after to 0 once a pair is
				// complete means that "\r\n\r\n" still counts two.
				if (after == Parser.CHAR_CARRIAGE_RETURN && before != Parser.CHAR_LINE_FEED) {
					lines++;
					before = 0;
				}
				
				if (after == Parser.CHAR_LINE_FEED && before != Parser.CHAR_CARRIAGE_RETURN) {
					lines++;
					before = 0;
				}

				if ((before == Parser.CHAR_LINE_FEED && after == Parser.CHAR_CARRIAGE_RETURN) ||
					(before == Parser.CHAR_CARRIAGE_RETURN && after == Parser.CHAR_LINE_FEED)) {
					after = 0;
				}
			}

			return lines;
		}

        /// <summary>
        /// Sums line breaks over the first n entries of v, each of which is cast to String.
        /// </summary>
        public static int getLines(com.belrabex.std.Array<Object> v, int n)
        {
            int linesCounter = 0;
            for (int i = 0; i < n; ++i)
                linesCounter += getLinesImpl((String)v[i]);
            return linesCounter;
        }

        public virtual Tokens getParent() {
			return null;
		}
		
        public virtual long[] getParentPositions(long a, long b) {
            // Maps the token range back to source positions through pm.
            return pm.getOutter(a, b);
        }
        
        public virtual String toStringPosition(long a, long b) {
            return null;
        }

		/// <summary>
		/// Joins the non-null entries' ToString values, with one space between them when space is
		/// true; null entries are skipped without leaving an extra space.
		/// </summary>
		public static String toString2(com.belrabex.std.Array<Object> v, bool space) {
			StringBuf sb = new StringBuf();
			bool first = true;
			for (int i=0; i<v.Length; i++) {
				if (v[i]!=null) {
					if ( (space && !first) ) 
                        sb.add(" ");
					sb.add(v[i].ToString());
					first = false;
				}
			}
			return sb.ToString();
		}

        /// <summary>
        /// Only i and c are saved, so reset does not remove tokens pushed after mark.
        /// </summary>
        public void mark() {
            i1 = i;
            c1 = c;
        }

        public void reset() {
            i = i1;
            c = c1;
        }
	}
}
