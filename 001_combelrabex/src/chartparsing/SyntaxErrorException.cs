using System;

namespace com.belrabex.chartparsing {
	using EReg = com.belrabex.std.EReg;
	using StringBuf = com.belrabex.std.StringBuf;
	
	/// <summary>
	/// Exception used to inform someone that there has been a syntax error. 
	/// It will store some positions in the input where this error occured.
	/// </summary>
	public class SyntaxErrorException : ChartParsingException {
		private com.belrabex.std.Array<long[]> trace; // positions in terms of the source

		public SyntaxErrorException(String str, com.belrabex.std.Array<long[]> trace) : base(str) {
			this.trace = trace;
		}
		
		public static SyntaxErrorException newSyntaxErrorException(String str, int a, int b) {
			com.belrabex.std.Array<long[]> trace = new com.belrabex.std.Array<long[]>();
			trace.push(new long[]{a,b});
			return new SyntaxErrorException(str, trace);
		}

		/// <summary>
	    /// Return the trace of this exception, as a vector of pairs: [begin,end]. It can be null.
	    /// </summary>
	    public com.belrabex.std.Array<long[]> getTrace() {
		    return this.trace;
	    }

		/// <summary>
	    /// Returns the positions associated with the top level of the token. So call it when you know the 
	    /// view of the inputs that you want.
	    /// </summary>
	    public long[] getTopPositions() {		
		    // Uses the last trace entry, which is taken to be the outermost view of the positions.
		    if (this.trace==null) return null;
		    return this.trace[trace.Length-1];
	    }
		
		public override String getShortMessage() {
			String str = this.Message;
			// Without a trace the full message is returned unchanged.
			if (this.trace == null)
				return str;
			// Line breaks are replaced first so the single-line regular expressions can match
			// across the whole message. CRLF is replaced before the lone CR and LF.
			str = str.Replace("\r\n", " ");
			str = str.Replace("\r", " ");
			str = str.Replace("\n", " ");
			
			StringBuf sbuf = new StringBuf();
			sbuf.add("Syntax error");
			EReg r1 = new EReg(".*characters from (\\d+) to (\\d+).*", "");
			EReg flexer = new EReg(".*characters from \\(line (\\d+), column (\\d+)\\) to \\(line (\\d+), column (\\d+)\\).*", "");
			
			// A character range is tried before line/column positions, then the end-of-input
			// wording. The first match decides the location part.
			if (r1.match(str)) {
				sbuf.add(" from character ");
				sbuf.add(r1.matched(1));
				sbuf.add(" to character ");
				sbuf.add(r1.matched(2));
				sbuf.add(".");
			} else if (flexer.match(str)) {
				sbuf.add(" from line ");
				sbuf.add(flexer.matched(1));
				sbuf.add(" column ");
				sbuf.add(flexer.matched(2));
				sbuf.add(" to line ");
				sbuf.add(flexer.matched(3));
				sbuf.add(" column ");
				sbuf.add(flexer.matched(4));
				sbuf.add(".");
			} else if (str.IndexOf("by the end of input")!=-1) {
				sbuf.add(" at the end of the input.");
			} else {
				sbuf.add(".");
			}
			// Picks up the symbol quoted after "but found symbol", with single or double quotes.
			EReg r2 = new EReg(".*but found symbol ['\"]([^'\"]*)['\"].*", "");
			if (r2.match(str)) {
				sbuf.add(" Unexpected '");
				sbuf.add(r2.matched(1));
				sbuf.add("'.");
			}
			
			
			
			return sbuf.ToString();
		}
	}
}
