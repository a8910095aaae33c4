/*
 * Splits a LaTeX-like string into string tokens in one pass when constructed. For each token index
 * pair (k, k+1) it records the character span that token came from. Reading uses one character of
 * lookahead in c, with i already one past it, and -1 in c marks the end of input. In math mode,
 * blanks and #-comments are skipped, and each character or backslash command becomes a token.
 * Commands such as \text..., \begin, \end, \hspace, \dir and \style, or a "[" right after "\\",
 * switch to text mode, which keeps letter runs and collapsed blanks until the bracket depth
 * returns to zero.
 */
using System;
using StringBuf=com.belrabex.std.StringBuf;
using Array=com.belrabex.std.Array<object>;
namespace com.belrabex.tokens{	
	public class LaTeXTokens : Tokens{	
		private static readonly int MATH_MODE=0;
		private static readonly int TEXT_MODE=1;
		private int mode=MATH_MODE;
		/// <summary>
		/// Bracket depth in text mode; braces and square brackets change the same counter.
		/// </summary>
		private int group=0;
		private bool first;
		private bool eof;
		/// <summary>
		/// Index of the next character to read; the current character c is at i-1.
		/// </summary>
		private int i;
		/// <summary>
		/// Start of the last token's character span; i1 is where it ends.
		/// </summary>
		private int i0;
		private int i1;
		private int n;
		private int c;
		private String str;
		public Array tokens=new Array();
		private PositionsMap pm=new PositionsMap();
		public LaTeXTokens(String str)
		{
			parse(str);
		}
		public void next()
		{
			// At end of input c becomes -1 and i stays at n.
			if(i<n){
				c=str[i];
				i++;
			}else c=-1;
		}
		public void push(int i0, String str)
		{
			int i1=i-1;
			if(i==n)i1=n;
			pushToken(i0-1,i1,str);
		}
		public void pushToken(long i0, long i1, string str)
		{
			int num=tokens.Length;
			// Token k covers token positions k to k+1, which map to characters i0 to i1.
			pm.add(num, num+1, i0, i1);
			tokens.push(str);
		}
		public bool isValid(int c)
		{
			return c>=0;
		}
		private void parse(String str) 
		{
			this.str=str;
			n=str.Length;
			i=0;
			i0=0;
			i1=0;
			first=true;
			// Reading stops when nextTokenImpl returns null, at end of input or when a backslash
			// is the last character.
			for(String t=nextTokenImpl();t!=null; t=nextTokenImpl())
			{
				pushToken(i0,i1,t);
			}
		}
		
		public String nextTokenImpl()
		{
			// Loads the first lookahead character on the first call.
			if(first){
				next();
				first=false;
			}
			if(!isValid(c))return null;
			String t;
			if(mode==TEXT_MODE)
			{
				t=readTextToken();
				if(t!=null) 
				{
					if(t.Equals("{") || t.Equals("["))group++;
					if(t.Equals("}") || t.Equals("]"))group--;
					// Returns to math mode once the depth is zero, which happens right after one
					// token if that token is not a bracket.
					if(group==0){
						mode=MATH_MODE;
					}
				}
			}
			else
			{
				t=readMathToken();
				// StartsWith matches \text and any longer command beginning with it.
				if(t!=null && (t.Equals(@"\hspace") || t.Equals(@"\dir") || t.StartsWith(@"\text") || t.Equals(@"\begin") || t.Equals(@"\end") || t.Equals(@"\style")))
				{
					mode=TEXT_MODE;
					ignoreBlanks();
				}
				else if(t!=null && tokens.Length>0 && tokens[tokens.Length-1].Equals(@"\\") && t.Equals("["))
				{
					mode=TEXT_MODE;
					group++;
				}
			}
			return t;
		}
		private String readMathToken()
		{
			ignoreBlanks();
			if(!isValid(c))return null;
			if(c=='\\')
			{
				// For "\alpha" at offset 0 the token is "\alpha" with span 1 to 6, which leaves
				// the backslash outside the span.
				return readCommand();
			}
			else
			{
				i0=i-1;
				i1=i;
				String t=""+(char)c;
				next();
				return t;
			}
		}
		private String readCommand()
		{
			StringBuf sb=new StringBuf();
			sb.addChar(c);
			next();
			// A backslash at the end of input yields null, which ends tokenization.
			if(!isValid(c))return null;
			if(isCommandCharacter(c))
			{
				i0=i-1;
				i1=i;
				sb.addChar(c);
				next();
				while(isValid(c) && isCommandCharacter(c))
				{
					sb.addChar(c);
					i1=i;
					next();
				}
			}
			else
			{
				// A backslash before a blank gives the token "\" and uses up the blank. Any other
				// non-letter gives a two-character token such as "\{".
				if(isBlank(c))
				{
					i0=i-1;
					i1=i;
					next();
				}
				else
				{
					i0=i-1;
					i1=i;
					sb.addChar(c);
					next();
				}
			}
			return sb.ToString();
		}
		
		private String readTextToken()
		{
			if(!isValid(c))return null;
			string res;
			if(c=='\\')
			{
				res=readCommand();
			}
			else
			{
				// In text mode a run of ASCII letters is one token.
				if(isCommandCharacter(c))
				{
					StringBuf sb=new StringBuf();
					i0=i-1;
					i1=i;
					while(isValid(c) && isCommandCharacter(c))
					{
						sb.addChar(c);
						next();
						i1=i;
					}
					res=sb.ToString();
				}
				else
				{
					// A run of blanks becomes a single " " token.
					if(isBlank(c))
					{
						i0=i-1;
						i1=i;
						while(isValid(c) && isBlank(c))
						{
							next();
							i1=i;
						}
						res=" ";
					}
					else
					{
						res=""+(char)c;
						next();
					}
				}
			}

			return res;
		}
		
		public void ignoreBlanks()
		{
			if(!isValid(c))return;
			bool ok;
			do
			{
				ok=true;
				// Skips spaces, newlines, carriage returns and tabs, and treats # as a comment
				// running to the end of the line.
				if(c==' ' || c=='\n' || c=='\r' || c=='\t')
				{
					ok=false;
					next();
				}
				else if(c=='#')
				{
					next();
					while(isValid(c) && c!='\n' && c!='\r')next();
					ok=false;
				}
			}while(!ok);
		}
		
		public static bool isBlank(int c)
		{
			return c==' ' || c=='\n' || c=='\r' || c=='\t' || c==0xFEFF;
		}
		
		private bool isCommandCharacter(int n)
		{
			char c = (char) n;
			// Only ASCII letters count, so digits and accented letters end a command.
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
		}
		
		/// <summary>
		/// Returns the vector of tokens.
		/// </summary>
		/// <returns> The vector of tokens.
		/// </returns>
		public Array getVector()
		{
			return tokens;
		}
		
		/// <summary>
		/// Returns the parent token reference.
		/// </summary>
		/// <returns> the parent Tokens object.
		/// </returns>
		public Tokens getParent()
		{
			// The root level: no parent, and positions map straight to characters.
			return null;
		}
		
		public long[] getParentPositions(long a, long b)
		{
			// With no tokens, the span is 0 to 0.
			if(tokens.Length>0)return pm.getOutter(a, b);
			long[] x=new long[2];
			return x;
		}
		
		/// <summary>
		/// Returns a human readable position of the given tokens.
		/// </summary>
		public string toStringPosition(long a, long b)
		{
			long[] i=getParentPositions(a, b);
			return "characters from " + i[0] + " to " + i[1] + ".";
		}		
	}	
}
