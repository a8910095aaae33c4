/*
 * Holds a partial box style made of value properties and boolean flags, each tied to one bit of
 * flagsMask that marks it as set. Styles are layered with join and joinMe, where the later style's
 * set properties overwrite. They are compared or diffed by walking the set bits of flagsMask one
 * by one and checking values with sameValue. The getters for family, script level, math variant,
 * width, max width and class type substitute a default when their bit is clear; the other getters
 * return the stored field. setParam and getParams carry the CSS-like part through a style
 * attribute.
 */
namespace com.belrabex.util.graphics{
	using com.belrabex.std;
	using CSSUtils=com.belrabex.util.css.CSSUtils;
	/// <summary>
	/// A partial style. Every flag is one bit: flags holds the boolean values and flagsMask the
	/// properties that are set, boolean or not. An unset property gives its default.
	/// </summary>
	public class BoxStyle : BoxStyleInterface{
		public const int ITALIC_FLAG=1;
		public const int BOLD_FLAG=2;
		public const int MTEXT_FLAG=4;
		public const int FORCED_LIGATURE_FLAG=8;
		public const int INVISIBLE_FLAG=16;
		public const int DISPLAY_STYLE_FLAG=32;
		public const int IGNORE_PROPORTIONAL_SIZE_FLAG=64;
		public const int POSITIONABLE_FLAG=128;
		public const int RTL_FLAG=256;
		public const int MATHVARIANT_FONT_FLAG=512;
		public const int FONT_FAMILY_FLAG=1024;
		public const int PIXELS_SIZE_FLAG=2048;
		public const int PROPORTIONAL_SIZE_FLAG=4096;
		public const int COLOR_FLAG=8192;
		public const int LINE_WIDTH_FLAG=16384;
		public const int ZOOM_FLAG=32768;
		public const int WIDTH_FLAG=65536;
		public const int MAX_WIDTH_FLAG=131072;
		public const int ALIGN_FLAG=262144;
		public const int CLASSTYPE_FLAG=524288;
		public const int SCRIPT_LEVEL_FLAG=1048576;
		public const int BACKGROUNDCOLOR_FLAG=2097152;
		// Commands: set to true, they clear the matching property when the style is joined.
		public const int REMOVE_ITALIC_FLAG=4194304;
		public const int REMOVE_FONT_FAMILY_FLAG=8388608;
		public const int REMOVE_PIXELS_SIZE_FLAG=16777216;
		public const int REMOVE_MATHVARIANT_FONT_FLAG=33554432;
		/// <summary>
		/// 511 covers the nine bits from ITALIC_FLAG to RTL_FLAG. Together with the four REMOVE
		/// commands, these are the bits whose value lives in flags; every other bit marks a value
		/// held in a field.
		/// </summary>
		private const int BOOLEAN_FLAGS=511|REMOVE_ITALIC_FLAG|REMOVE_FONT_FAMILY_FLAG|REMOVE_PIXELS_SIZE_FLAG|REMOVE_MATHVARIANT_FONT_FLAG;

		/// <summary>
		/// These values index ALIGN_NAMES, so the constants and the names must stay in the same
		/// order.
		/// </summary>
		public const int AUTO_ALIGN=0;
		public const int LEFT_ALIGN=1;
		public const int RIGHT_ALIGN=2;
		public const int CENTER_ALIGN=3;
		public const int DECIMAL_ALIGN=4;
		public const int RELATION_ALIGN=5;
		private static readonly string[] ALIGN_NAMES={"auto","left","right","center","decimal","relation"};

		/// <summary>
		/// A bit in flags counts only while the same bit is set in flagsMask.
		/// </summary>
		private int flags=0;
		private int flagsMask=0;
		private string fontFamily=null;
		/// <summary>
		/// These defaults are what the plain getters return for unset properties, and what copyFrom
		/// with -1 carries over for them.
		/// </summary>
		private int fontSize=16;
		private double p=100;
		private double zoom=1;
		private int color=0;
		private int backgroundColor=0xffffff;
		private int lineWidth=1;
		private int scriptLevel=0;
		private string mathVariantFont="";
		private int align=AUTO_ALIGN;
		private string classType="";
		private string maxWidth=null;
		private string width=null;

		public BoxStyle(){
		}

		public static BoxStyle newBoxStyle(BoxStyleInterface s){
			BoxStyle r=new BoxStyle();
			// -1 copies every field value, set or not, so the new style reads exactly as s does,
			// defaults included.
			r.copyFrom(s,-1);
			return r;
		}

		public static BoxStyle newFontSizeP(double p){
			BoxStyle r=new BoxStyle();
			r.setP(p);
			return r;
		}

		/// <summary>
		/// a overlaid by the properties that b sets: b wins. b's REMOVE flags clear the matching
		/// properties.
		/// </summary>
		public static BoxStyle join(BoxStyleInterface a,BoxStyleInterface b){
			BoxStyle r=newBoxStyle(a);
			r.joinMe(b);
			return r;
		}

		/// <summary>The properties of a that b lacks or holds with another value.</summary>
		public static BoxStyle removeEqual(BoxStyleInterface a,BoxStyleInterface b){
			BoxStyle r=new BoxStyle();
			int m=a.getFlagsMask();
			// Walks single bits upward until it passes the highest set bit of m. The f!=0 check
			// ends the loop if the shift runs off the int.
			for(int f=1;f!=0 && f<=m;f<<=1){
				// Example: if a and b both set color to red, color is left out. If a sets zoom 2
				// and b sets no zoom, zoom is copied.
				if((m&f)!=0 && !(b.isFlagMask(f) && sameValue(a,b,f))){
					r.copyFrom(a,f);
				}
			}
			return r;
		}

		private static bool sameValue(BoxStyleInterface a,BoxStyleInterface b,int f){
			// Booleans compare through isFlag, so a flag set to false and an unset flag compare
			// equal.
			if((f&BOOLEAN_FLAGS)!=0) return a.isFlag(f)==b.isFlag(f);
			switch(f){
				case MATHVARIANT_FONT_FLAG: return a.getMathVariantFont()==b.getMathVariantFont();
				case FONT_FAMILY_FLAG: return a.getFontFamily()==b.getFontFamily();
				case PIXELS_SIZE_FLAG: return a.getFontSize()==b.getFontSize();
				case PROPORTIONAL_SIZE_FLAG: return a.getP()==b.getP();
				case COLOR_FLAG: return a.getColor()==b.getColor();
				case LINE_WIDTH_FLAG: return a.getLineWidth()==b.getLineWidth();
				case ZOOM_FLAG: return a.getZoom()==b.getZoom();
				case WIDTH_FLAG: return a.getWidth()==b.getWidth();
				case MAX_WIDTH_FLAG: return a.getMaxWidth()==b.getMaxWidth();
				case ALIGN_FLAG: return a.getAlign()==b.getAlign();
				case CLASSTYPE_FLAG: return a.getClassType()==b.getClassType();
				case SCRIPT_LEVEL_FLAG: return a.getScriptLevel()==b.getScriptLevel();
				case BACKGROUNDCOLOR_FLAG: return a.getBackgroundColor()==b.getBackgroundColor();
			}
			return true;
		}

		/// <summary>Copies from s the properties in mask (-1: all, with the unset ones' values).</summary>
		private void copyFrom(BoxStyleInterface s,int mask){
			// With -1 the whole mask of s is taken; otherwise only the requested bits that s
			// actually sets.
			int m=mask==-1?s.getFlagsMask():(mask&s.getFlagsMask());
			int bools=m&BOOLEAN_FLAGS;
			int sf=0;
			for(int f=1;f!=0 && f<=bools;f<<=1){
				if((bools&f)!=0 && s.isFlag(f)) sf|=f;
			}
			// Only the boolean bits in m are replaced; the other boolean bits keep their values.
			// flagsMask only gains bits here.
			flags=(flags&~bools)|sf;
			flagsMask|=m;
			// With all, every field is copied, so unset properties bring their getter's value,
			// such as "inherit" for the family, instead of keeping this style's old value.
			bool all=mask==-1;
			if(all||(m&MATHVARIANT_FONT_FLAG)!=0) mathVariantFont=s.getMathVariantFont();
			if(all||(m&FONT_FAMILY_FLAG)!=0) fontFamily=s.getFontFamily();
			if(all||(m&PIXELS_SIZE_FLAG)!=0) fontSize=s.getFontSize();
			if(all||(m&PROPORTIONAL_SIZE_FLAG)!=0) p=s.getP();
			if(all||(m&COLOR_FLAG)!=0) color=s.getColor();
			if(all||(m&LINE_WIDTH_FLAG)!=0) lineWidth=s.getLineWidth();
			if(all||(m&ZOOM_FLAG)!=0) zoom=s.getZoom();
			if(all||(m&WIDTH_FLAG)!=0) width=s.getWidth();
			if(all||(m&MAX_WIDTH_FLAG)!=0) maxWidth=s.getMaxWidth();
			if(all||(m&ALIGN_FLAG)!=0) align=s.getAlign();
			if(all||(m&CLASSTYPE_FLAG)!=0) classType=s.getClassType();
			if(all||(m&SCRIPT_LEVEL_FLAG)!=0) scriptLevel=s.getScriptLevel();
			if(all||(m&BACKGROUNDCOLOR_FLAG)!=0) backgroundColor=s.getBackgroundColor();
		}

		public BoxStyle cloneStyle(){
			return newBoxStyle(this);
		}

		/// <summary>In-place join: the properties s sets win.</summary>
		public void joinMe(BoxStyleInterface s){
			// Copying comes first and the REMOVE commands are applied after it, so a style that
			// both sets a property and removes it ends with the property removed. The REMOVE bits
			// are copied along with the other booleans, so this style still carries them.
			copyFrom(s,s.getFlagsMask());
			if(s.isFlag(REMOVE_ITALIC_FLAG)) removeFromFlag(ITALIC_FLAG);
			if(s.isFlag(REMOVE_FONT_FAMILY_FLAG)) removeFromFlag(FONT_FAMILY_FLAG);
			if(s.isFlag(REMOVE_PIXELS_SIZE_FLAG)) removeFromFlag(PIXELS_SIZE_FLAG);
			if(s.isFlag(REMOVE_MATHVARIANT_FONT_FLAG)) removeFromFlag(MATHVARIANT_FONT_FLAG);
		}

		/// <summary>
		/// Drops the value properties that other sets itself, and with flags also its boolean
		/// ones, so other keeps them.
		/// </summary>
		public void restrict(BoxStyleInterface other,bool flags){
			int m=other.getFlagsMask();
			if(!flags) m&=~BOOLEAN_FLAGS;
			// Only flagsMask bits are cleared. The fields and flags keep their values but read as
			// unset, and isFlag is then false for the cleared booleans.
			flagsMask&=~m;
		}

		public bool equalStyle(BoxStyleInterface s){
			return equalStyleIgnoringFlags(s,0,false);
		}

		/// <summary>Equality that ignores the properties in ignored (with ignoreValues, all values but the boolean flags).</summary>
		public bool equalStyleIgnoringFlags(BoxStyleInterface s,int ignored,bool ignoreValues){
			// Example: ignored=COLOR_FLAG lets two styles differ only in color. With ignoreValues,
			// keep shrinks to the boolean bits, so all value properties are skipped.
			int keep=~ignored;
			if(ignoreValues) keep&=BOOLEAN_FLAGS;
			if((flagsMask&keep)!=(s.getFlagsMask()&keep)) return false;
			int m=flagsMask&keep;
			for(int f=1;f!=0 && f<=m;f<<=1){
				if((m&f)!=0 && !sameValue(this,s,f)) return false;
			}
			return true;
		}

		public void setFlag(int flag,bool v){
			if(v) flags|=flag; else flags&=~flag;
			// Setting false still marks the flag as set. A later join therefore overwrites a true
			// with false, whereas after removeFromFlag it would leave the true in place.
			flagsMask|=flag;
		}

		public void removeFromFlag(int flag){
			flagsMask&=~flag;
			flags&=~flag;
		}

		public bool isFlag(int flag){
			return (flags&flagsMask&flag)!=0;
		}

		public bool isFlagMask(int flag){
			return (flagsMask&flag)!=0;
		}

		public int getFlagsMask(){
			return flagsMask;
		}

		/// <summary>
		/// Each setter stores the value and marks its bit, so a value equal to the default still
		/// counts as set.
		/// </summary>
		public void setColor(int c){color=c;flagsMask|=COLOR_FLAG;}
		public int getColor(){return color;}
		public void setBackgroundColor(int c){backgroundColor=c;flagsMask|=BACKGROUNDCOLOR_FLAG;}
		public int getBackgroundColor(){return backgroundColor;}
		public void setFontFamily(string f){fontFamily=f;flagsMask|=FONT_FAMILY_FLAG;}
		/// <summary>"inherit" when unset.</summary>
		public string getFontFamily(){return isFlagMask(FONT_FAMILY_FLAG)?fontFamily:"inherit";}
		public void setFontSize(int px){fontSize=px;flagsMask|=PIXELS_SIZE_FLAG;}
		public int getFontSize(){return fontSize;}
		public void setP(double percent){p=percent;flagsMask|=PROPORTIONAL_SIZE_FLAG;}
		public double getP(){return p;}
		public void setZoom(double z){zoom=z;flagsMask|=ZOOM_FLAG;}
		public double getZoom(){return zoom;}
		public void setLineWidth(int w){lineWidth=w;flagsMask|=LINE_WIDTH_FLAG;}
		public int getLineWidth(){return lineWidth;}
		public void setScriptLevel(int l){scriptLevel=l;flagsMask|=SCRIPT_LEVEL_FLAG;}
		public int getScriptLevel(){return isFlagMask(SCRIPT_LEVEL_FLAG)?scriptLevel:0;}
		public void setAlign(int a){align=a;flagsMask|=ALIGN_FLAG;}
		public int getAlign(){return align;}
		/// <summary>"fraktur", "script" or "double-struck".</summary>
		public void setMathVariantFont(string f){mathVariantFont=f;flagsMask|=MATHVARIANT_FONT_FLAG;}
		/// <summary>"" when unset.</summary>
		public string getMathVariantFont(){return isFlagMask(MATHVARIANT_FONT_FLAG)?mathVariantFont:"";}
		public void setMaxWidth(string w){maxWidth=w;flagsMask|=MAX_WIDTH_FLAG;}
		public string getMaxWidth(){return isFlagMask(MAX_WIDTH_FLAG)?maxWidth:null;}
		public string getWidth(){return isFlagMask(WIDTH_FLAG)?width:null;}
		/// <summary>Space-separated class names.</summary>
		public void setClassType(string c){classType=c==null?"":c;flagsMask|=CLASSTYPE_FLAG;}
		public string getClassType(){return isFlagMask(CLASSTYPE_FLAG)?classType:"";}

		public bool hasClassType(string c){
			// Padding both sides with spaces matches whole names only: "ab" is not found in "abc
			// d".
			return (" "+getClassType()+" ").IndexOf(" "+c+" ")>=0;
		}

		public void addClassType(string c){
			if(hasClassType(c)) return;
			string t=getClassType();
			setClassType(t.Length==0?c:t+" "+c);
		}

		public void removeClassType(string c){
			if(!hasClassType(c)) return;
			// Trim drops the padding spaces, so removing the only name leaves "".
			string t=(" "+getClassType()+" ").Replace(" "+c+" "," ").Trim();
			setClassType(t);
		}

		public static string alignToString(int a){
			return a>=0 && a<ALIGN_NAMES.Length?ALIGN_NAMES[a]:"auto";
		}

		public static int stringToAlign(string s){
			int i=System.Array.IndexOf(ALIGN_NAMES,s);
			// Unknown names map to AUTO_ALIGN, and the match is case-sensitive.
			return i<0?AUTO_ALIGN:i;
		}

		/// <summary>
		/// Sets the CSS-like entries of p (camel-cased keys, in any case); other keys are ignored.
		/// </summary>
		public void setParams(Hash<string> p){
			Iterator<string> it=p.keys();
			while(it.hasNext()){
				string k=it.next();
				setParam(k,p.get(k));
			}
		}

		public void setParam(string k,string v){
			// A null value is ignored, so the property keeps its current state.
			if(v==null) return;
			v=v.Trim();
			// Keys are lower-cased, so "fontSize" and "FONTSIZE" both match, while a hyphenated
			// name such as "font-size" does not.
			switch(k.ToLower()){
				case "zoom":
					setZoom(Std.parseFloat(v));
					break;
				case "fontsize":
					// Example: "70%" sets p to 70 and "14px" sets fontSize to 14. A value that
					// starts otherwise, such as "large", changes nothing.
					if(v.EndsWith("%")){
						setP(CSSUtils.percentageToFloat(v));
					}else if(v.Length>0 && char.IsDigit(v[0])){
						setFontSize(CSSUtils.pixelsToInt(v));
					}
					break;
				case "fontfamily":
					setFontFamily(v);
					break;
				case "fontweight":
					// Any weight other than exactly "bold" sets the flag to false, which still
					// marks it as set.
					setFlag(BOLD_FLAG,v=="bold");
					break;
				case "fontstyle":
					setFlag(ITALIC_FLAG,v=="italic");
					break;
				case "color":
					// An unknown colour stores -1 and still marks color as set.
					setColor(CSSUtils.colorToInt(v));
					break;
				case "width":
					// This class has no setter for width, so it is set only here.
					width=v;
					flagsMask|=WIDTH_FLAG;
					break;
				case "maxwidth":
					setMaxWidth(v);
					break;
			}
		}

		/// <summary>
		/// The entries of s not written by their own MathML attributes, for the style attribute;
		/// setParams reads them back.
		/// </summary>
		public static Hash<string> getParams(BoxStyleInterface s){
			Hash<string> h=new Hash<string>();
			// Only family, proportional size, width and max width are written here. The size goes
			// out as a percentage, so p=70 gives "70%", which setParam reads back through its "%"
			// branch.
			if(s.isFlagMask(FONT_FAMILY_FLAG)) h.set("fontFamily",s.getFontFamily());
			if(s.isFlagMask(PROPORTIONAL_SIZE_FLAG)) h.set("fontSize",com.belrabex.system.TypeTools.floatToString(s.getP())+"%");
			if(s.isFlagMask(WIDTH_FLAG)) h.set("width",s.getWidth());
			if(s.isFlagMask(MAX_WIDTH_FLAG)) h.set("maxWidth",s.getMaxWidth());
			return h;
		}
	}
}
