/*
 * Converts between CSS text and the values the editor stores. Colours become 0xrrggbb ints,
 * declaration strings become hashes keyed by camel-cased property names, and percentages or pixel
 * lengths become numbers.
 */
namespace com.belrabex.util.css{
	using com.belrabex.std;
	using System.Globalization;
	public class CSSUtils{
		/// <summary>"#rgb", "#rrggbb" or a colour name to 0xrrggbb; -1 when unknown.</summary>
		public static int colorToInt(string css){
			css=css.Trim();
			if(css.StartsWith("#")){
				string h=css.Substring(1);
				// The short form doubles each digit: "#f80" becomes "ff8800", that is 0xff8800.
				if(h.Length==3) h=""+h[0]+h[0]+h[1]+h[1]+h[2]+h[2];
				int v;
				// Text that is not hex gives -1. The mask keeps 24 bits, so "#ff123456" yields
				// 0x123456.
				return int.TryParse(h,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out v)?v&0xffffff:-1;
			}
			System.Drawing.Color c=System.Drawing.Color.FromName(css);
			// Named colours use System.Drawing's list, so "red" gives 0xff0000. A name outside
			// that list is not a known colour and gives -1.
			return c.IsKnownColor?c.ToArgb()&0xffffff:-1;
		}

		public static string intToColor(int c){
			return "#"+(c&0xffffff).ToString("x6");
		}

		/// <summary>"a-b:x;c:y" to {aB:x, c:y}.</summary>
		public static Hash<string> cssToHash(string css){
			Hash<string> h=new Hash<string>();
			foreach(string d in css.Split(';')){
				int i=d.IndexOf(':');
				// i>0 skips pieces with no colon or an empty name, such as the empty piece after a
				// trailing ";".
				if(i>0) h.set(hyphenDelimitedToCamelCase(d.Substring(0,i).Trim()),d.Substring(i+1).Trim());
			}
			return h;
		}

		/// <summary>The inverse of cssToHash; null for a null or empty hash.</summary>
		public static string hashToCss(Hash<string> h){
			if(h==null||h.isEmpty()) return null;
			StringBuf s=new StringBuf();
			Iterator<string> it=h.keys();
			while(it.hasNext()){
				string k=it.next();
				if(s.Length>0) s.add(";");
				foreach(char c in k){
					// Each capital becomes a hyphen plus its lower case, so "maxWidth" is written
					// "max-width".
					if(char.IsUpper(c)) s.add("-"+char.ToLower(c)); else s.add(""+c);
				}
				s.add(":"+h.get(k));
			}
			return s.ToString();
		}

		public static string hyphenDelimitedToCamelCase(string s){
			string[] p=s.Split('-');
			string r=p[0];
			for(int i=1;i<p.Length;i++){
				if(p[i].Length>0) r+=char.ToUpper(p[i][0])+p[i].Substring(1);
			}
			return r;
		}

		/// <summary>"70%" to 70.</summary>
		public static double percentageToFloat(string s){
			return Std.parseFloat(s.Trim().TrimEnd('%'));
		}

		/// <summary>"14px" to 14.</summary>
		public static int pixelsToInt(string s){
			// Rounds to the nearest pixel: "14.6px" gives 15.
			return (int)System.Math.Round(Std.parseFloat(s.Trim().Replace("px","")));
		}
	}
}
