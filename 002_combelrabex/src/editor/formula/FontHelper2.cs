using System;
namespace com.belrabex.editor.formula{
	using com.belrabex.std;
	using Utf8=com.belrabex.system.Utf8;
	using StringTools=com.belrabex.std.StringTools;
	using WCharacterBase=com.belrabex.util.xml.WCharacterBase;
	using ClientGraphicsContext=com.belrabex.util.graphics.ClientGraphicsContext;
	using BoxStyleInterface=com.belrabex.util.graphics.BoxStyleInterface;
	using DeviceFont=com.belrabex.editor.DeviceFont;
	/// <summary>
	/// Splits a text into runs that share one font and one direction. A character takes, in this
	/// order: "rootFont" or "drawFont" when CharDrawer draws it, a "round_brackets" family set by
	/// StretchyChar, the bracket fonts ("brack_sm" wins when smaller is set or "brackets" lacks
	/// the glyph), the device fonts in registration order, "negationFont" for a negated operator
	/// nobody can display, and finally the style's font family. Runs keep the logical order in a
	/// left-to-right context; in a right-to-left one they come last first, as they are laid out
	/// from the left.
	/// </summary>
	public class FontHelper2{
		private Array<DeviceFont> fonts;
		private DeviceFont bracketsLarge;
		private DeviceFont bracketsSmall;
		private bool smaller;
		private Array<String> runStrings;
		private Array<String> runFonts;
		public FontHelper2(){
			fonts=new Array<DeviceFont>();
			smaller=false;
			runStrings=new Array<String>();
			runFonts=new Array<String>();
		}
		public void addFonts(Array<DeviceFont> deviceFonts){
			if(deviceFonts==null)return;
			for(int i=0;i<deviceFonts.Length;i++){
				DeviceFont d=deviceFonts[i];
				if("brackets".Equals(d.name))bracketsLarge=d;
				else if("brack_sm".Equals(d.name))bracketsSmall=d;
				fonts.push(d);
			}
		}
		public void setBracketsSmaller(bool b){
			smaller=b;
		}
		private String computeFont(ClientGraphicsContext cgc,BoxStyleInterface s,int c){
			CharDrawer charDrawer=new CharDrawer();
			if(charDrawer.canDisplay(c,true))return "rootFont";
			if(charDrawer.canDisplay(c,false))return "drawFont";
			String family=s.getFontFamily();
			if(family!=null && StringTools.StartsWith(family,"round_brackets"))return family;
			bool small_=bracketsSmall!=null && bracketsSmall.canDisplay(s,c);
			bool large=bracketsLarge!=null && bracketsLarge.canDisplay(s,c);
			if(small_ && (smaller || !large))return bracketsSmall.name;
			if(large)return bracketsLarge.name;
			for(int i=0;i<fonts.Length;i++){
				if(fonts[i].canDisplay(s,c))return fonts[i].name;
			}
			if(WCharacterBase.getNotNegated(c)!=c && !cgc.canDisplay(family,c))return "negationFont";
			return family;
		}
		/// <summary>1 for a right-to-left character, 0 for another letter, -1 for a neutral one.</summary>
		private static int direction(int c){
			if(WCharacterBase.isRTL(c))return 1;
			return WCharacterBase.isLetter(c)?0:-1;
		}
		/// <summary>
		/// Neutral characters join the current run. An empty text gives one empty run with the font
		/// of "x", so that it can still be measured.
		/// </summary>
		public int iterateFont(ClientGraphicsContext cgc,BoxStyleInterface s,String text,bool ltrContext){
			runStrings=new Array<String>();
			runFonts=new Array<String>();
			int n=Utf8.getLength(text);
			if(n==0){
				runStrings.push("");
				runFonts.push(computeFont(cgc,s,'x'));
				return 1;
			}
			int start=0;
			int runDirection=-1;
			String font=null;
			for(int i=0;i<n;i++){
				int c=Utf8.charCodeAt(text,i);
				String f=computeFont(cgc,s,c);
				int d=direction(c);
				bool sameFont=f==(object)font || (f!=null && f.Equals(font));
				if(i>start && (!sameFont || (d>=0 && runDirection>=0 && d!=runDirection))){
					addRun(Utf8.sub(text,start,i-start),font,ltrContext);
					start=i;
					runDirection=-1;
				}
				font=f;
				if(runDirection<0)runDirection=d;
			}
			addRun(Utf8.sub(text,start,n-start),font,ltrContext);
			return runStrings.Length;
		}
		private void addRun(String str,String font,bool ltrContext){
			runStrings.insert(ltrContext?runStrings.Length:0,str);
			runFonts.insert(ltrContext?runFonts.Length:0,font);
		}
		public String getIterateString(int i){
			return runStrings[i];
		}
		public String getIterateFont(int i){
			return runFonts[i];
		}
		/// <summary>
		/// Metrics are {width, height, baseline}. Widths add up; the result is as high as the
		/// largest ascent plus the largest descent.
		/// </summary>
		public static int[] mergeMetrics(int[] acc,int[] m){
			if(m==null)return acc;
			if(acc==null)return new int[]{m[0],m[1],m[2]};
			int ascent=Math.Max(acc[2],m[2]);
			int descent=Math.Max(acc[1]-acc[2],m[1]-m[2]);
			return new int[]{acc[0]+m[0],ascent+descent,ascent};
		}
		/// <summary>The direction of the first strong character; text without one gives !ltrContext.</summary>
		public static bool isRTL(String s,bool ltrContext){
			int n=Utf8.getLength(s);
			for(int i=0;i<n;i++){
				int d=direction(Utf8.charCodeAt(s,i));
				if(d>=0)return d==1;
			}
			return !ltrContext;
		}
	}
}
