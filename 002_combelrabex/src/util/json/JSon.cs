/*
 * A recursive-descent parser over the fields s and i, where i is the read position. value chooses
 * what to parse from the first character after whitespace, and each sub-parser advances i past
 * what it read. encode walks a value tree back into text, recursing into hashes and arrays. The
 * get helpers cast decoded values.
 */
namespace com.belrabex.util.json{
	using com.belrabex.std;
	using System.Globalization;
	/// <summary>
	/// JSON to and from Hash&lt;object&gt; (objects), Array&lt;object&gt; (arrays), string, int or
	/// double, bool and null. decode also accepts single-quoted strings.
	/// </summary>
	public class JSon{
		private string s;
		private int i;

		public static object decode(string json){
			JSon p=new JSon();
			p.s=json;
			p.i=0;
			object v=p.value();
			p.space();
			// Only whitespace may follow the single top-level value; for example, "1 2" throws at
			// position 2.
			if(p.i<json.Length) throw new Error("JSON: unexpected '"+json[p.i]+"' at "+p.i);
			return v;
		}

		private void space(){
			while(i<s.Length && char.IsWhiteSpace(s[i])) i++;
		}

		private object value(){
			space();
			if(i>=s.Length) throw new Error("JSON: unexpected end");
			char c=s[i];
			if(c=='{'){
				Hash<object> h=new Hash<object>();
				i++;
				space();
				if(s[i]=='}'){i++;return h;}
				while(true){
					space();
					// A key is parsed as any value and then cast, so a number used as a key throws
					// on the cast.
					string k=(string)value();
					space();
					expect(':');
					h.set(k,value());
					space();
					if(s[i]==','){i++;continue;}
					expect('}');
					return h;
				}
			}
			if(c=='['){
				Array<object> a=new Array<object>();
				i++;
				space();
				if(s[i]==']'){i++;return a;}
				while(true){
					a.push(value());
					space();
					if(s[i]==','){i++;continue;}
					expect(']');
					return a;
				}
			}
			if(c=='"'||c=='\'') return str(c);
			if(s.Substring(i).StartsWith("true")){i+=4;return true;}
			if(s.Substring(i).StartsWith("false")){i+=5;return false;}
			if(s.Substring(i).StartsWith("null")){i+=4;return null;}
			int start=i;
			while(i<s.Length && "+-.eE0123456789".IndexOf(s[i])>=0) i++;
			string n=s.Substring(start,i-start);
			int iv;
			// The number text is tried first as an int and then as a double; for example, "12"
			// gives int 12, "1.5" gives a double, and "3000000000" overflows int and becomes a
			// double.
			if(int.TryParse(n,NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out iv)) return iv;
			double d;
			if(double.TryParse(n,NumberStyles.Float,CultureInfo.InvariantCulture,out d)) return d;
			throw new Error("JSON: unexpected '"+c+"' at "+start);
		}

		private void expect(char c){
			if(i>=s.Length || s[i]!=c) throw new Error("JSON: '"+c+"' expected at "+i);
			i++;
		}

		private string str(char q){
			System.Text.StringBuilder b=new System.Text.StringBuilder();
			i++;
			while(s[i]!=q){
				char c=s[i++];
				if(c=='\\'){
					c=s[i++];
					switch(c){
						case 'n': b.Append('\n'); break;
						case 't': b.Append('\t'); break;
						case 'r': b.Append('\r'); break;
						case 'b': b.Append('\b'); break;
						case 'f': b.Append('\f'); break;
						case 'u': b.Append((char)int.Parse(s.Substring(i,4),NumberStyles.HexNumber)); i+=4; break;
						default: b.Append(c); break;
					}
				}else{
					b.Append(c);
				}
			}
			i++;
			return b.ToString();
		}

		public static string encode(object o){
			if(o==null) return "null";
			if(o is bool) return ((bool)o)?"true":"false";
			if(o is string){
				System.Text.StringBuilder b=new System.Text.StringBuilder("\"");
				foreach(char c in (string)o){
					// Only the quote, the backslash and control characters are escaped; non-ASCII
					// characters are written as they are.
					if(c=='"'||c=='\\') b.Append('\\').Append(c);
					else if(c<32) b.Append("\\u").Append(((int)c).ToString("x4"));
					else b.Append(c);
				}
				return b.Append('"').ToString();
			}
			if(o is Hash<object>){
				Hash<object> h=(Hash<object>)o;
				StringBuf b=new StringBuf();
				Iterator<string> it=h.keys();
				while(it.hasNext()){
					string k=it.next();
					b.add((b.Length>0?",":"")+encode(k)+":"+encode(h.get(k)));
				}
				return "{"+b.ToString()+"}";
			}
			if(o is Array<object>){
				StringBuf b=new StringBuf();
				foreach(object x in (Array<object>)o) b.add((b.Length>0?",":"")+encode(x));
				return "["+b.ToString()+"]";
			}
			// Numbers and other values are written in invariant culture, so 1.5 is always written
			// as "1.5".
			return System.Convert.ToString(o,CultureInfo.InvariantCulture);
		}

		public static Array<object> getArray(object o){
			return (Array<object>)o;
		}

		public static Hash<object> getHash(object o){
			return (Hash<object>)o;
		}

		public static int getInt(object o){
			// A non-int value is truncated toward zero; for example, 2.9 gives 2.
			return o is int?(int)o:(int)System.Convert.ToDouble(o,CultureInfo.InvariantCulture);
		}

		public static double getFloat(object o){
			return System.Convert.ToDouble(o,CultureInfo.InvariantCulture);
		}
	}
}
