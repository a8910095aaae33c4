/*
 * Scans a whole string once in the constructor, recording line and column pairs around tags in vec
 * so getLocation can later report where the n-th recorded tag begins or ends. A CHAR_LESS_THAN
 * pushes its own position, and a CHAR_GREATER_THAN pushes the position just after it. When
 * CHAR_BAR precedes the closing character, the begin/end pair is recorded twice. When
 * CHAR_INTERROGATION follows CHAR_LESS_THAN, everything recorded so far is cleared and that
 * construct adds nothing. Line breaks are tracked through the previous character d.
 */
using System;

namespace com.belrabex.tokens {
	using Parser = com.belrabex.util.xml.SAXParser;
	using TypeTools = com.belrabex.system.TypeTools;
	using WCharacterBase = com.belrabex.util.xml.WCharacterBase;
	using Arrays = com.belrabex.util.type.Arrays;

    public class LineCounter {
	
	    private int line, column;
        private com.belrabex.std.Array<int[]> vec; // vec is a unidimensional vector. each pair 
                             // stands for the (line,column) location of each tag-character.

	    // input information

        private int i;
        private int n;
        private String str;

	    /// <summary>
	    /// d holds the previous character; it is -1 before the first one and 0 right after a CR LF
	    /// pair.
	    /// </summary>
	    private int d = -1;

	    public LineCounter(String str) {
		    vec = new com.belrabex.std.Array<int[]>();
		    this.str = str;
		    line = 1;
		    i = 0;
		    n = str.Length;
		    // read does not advance i, so the constructor increments it after each call.
		    while (i<n) {
			    read();
			    i++;
		    }
	    }

        public int read0()
        {
		    if (i<n) 
                return str[i];
            else
                return -1;
	    }

        public int read()
        {
		    int c = read0();
            int [] aux;
		
		    if (c == Parser.CHAR_LESS_THAN) 
               vec.push(new int[]{ line, column});
		
            if ( (c == Parser.CHAR_GREATER_THAN) ) {
			    // For a closing character preceded by CHAR_BAR, the end position is pushed, then
			    // the last begin again, and the end once more below, giving two identical pairs.
			    if (d == Parser.CHAR_BAR) {
				    aux = vec[vec.Length-1];
				    vec.push(new int[]{line, column + 1});
				    vec.push(aux);
			    }
			
			    if (d == Parser.CHAR_INTERROGATION) {}
				// Don't mind about that; we are checking <?
			    else
				    vec.push(new int[]{line, column + 1});
			
		    }
		    if ( (c == Parser.CHAR_INTERROGATION && d == Parser.CHAR_LESS_THAN) ) // Checking <?
                Arrays.clear(vec);
     
		
		    // A CR always starts a new line, and an LF starts one only when it does not directly
		    // follow a CR, so CR LF counts once. Line breaks do not advance the column; newLine
		    // resets it to 0.
		    if (c == 10) {
			    if (d == 13) d = 0; else { d=c; newLine(); }
		    } else if ( (c == 13) ) {
			    d=c;
			    if (d == 10) d = 0; else { d=c; newLine(); }
		    } else { 
                column++; 
                d=c; 
            }
		
		    return c;
	    }

	    void newLine() {
		    line++;
		    column = 0;
	    }

	    public int[] getLocation(int n, bool begin) {
		    // Entry 2n is the begin and 2n+1 the end of the n-th pair, so getLocation(1, false)
		    // reads vec[3]; an index out of range yields {-1, -1}.
		    return getLocationImpl(2*n + (begin? 0 : 1));
	    }

	
	    private int[] getLocationImpl(int n) {
		    if (n < 0 || n >= vec.Length)
			    return new int[]{-1,-1};
		    return vec[n];
	    }
    }
}
