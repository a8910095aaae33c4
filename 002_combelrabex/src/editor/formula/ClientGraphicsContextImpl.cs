/*
 * Adapts a platform drawing context for formula boxes. Text is split by the font helper into runs
 * of one font, measured, mirrored against the enclosing box width when the style is right to left,
 * and corrected by per-font adjustment tables before it reaches the wrapped context.
 * beginTranslate and endTranslate keep a stack of parent widths that every right-to-left branch
 * reads, so they must be paired and must enclose any right-to-left drawing. When setFormat turns
 * on the handwritten format, text, brackets, lines, arcs and polylines are drawn as jittered
 * polylines built from glyph paths read out of a JSON resource, and text is measured from those
 * glyph bounding boxes. setStyle is the one place the style is swapped, so temporary overrides (no
 * italic for Arabic, smaller operators for one serif family) keep the old style and restore it
 * after the nested call.
 */
using System;
namespace com.belrabex.editor.formula{
	using com.belrabex.std;
	using StringBuf=com.belrabex.std.StringBuf;
	using Error=com.belrabex.std.Error;
	using Std=com.belrabex.std.Std;
	using ClientGraphicsContext=com.belrabex.util.graphics.ClientGraphicsContext;
	using BoxStyle=com.belrabex.util.graphics.BoxStyle;
	using BoxStyleInterface=com.belrabex.util.graphics.BoxStyleInterface;
	using WCharacterBase=com.belrabex.util.xml.WCharacterBase;
	using ResourceLoader=com.belrabex.system.ResourceLoader;
	using Utf8=com.belrabex.system.Utf8;
	using StringTools=com.belrabex.std.StringTools;
	using TextBox=com.belrabex.editor.formula.box.TextBox;
	using JSon=com.belrabex.util.json.JSon;
    /// <summary>
    /// Holds the current style s and one wrapped context; measurements are int arrays of width,
    /// height and baseline in that order, as read by getWidth, getHeight and getBaseline.
    /// </summary>
    public class ClientGraphicsContextImpl : GraphicsContext {
	    /// <summary>
	    /// Taken from the static cache in the constructor, so instances that wrap contexts with the
	    /// same identifier share this object and any custom adjustments parsed into it.
	    /// </summary>
	    private FontAdjust fontAdjust;
		private ClientGraphicsContext cgc;
		/// <summary>
		/// Splits a string into runs of one font and direction; the runs stay until the next
		/// iterateFont call and are read back by index.
		/// </summary>
		private FontHelper2 fontHelper;
		/// <summary>
		/// Current style; replace it only through setStyle so the wrapped context, zoom and
		/// lastFontFamily stay in step.
		/// </summary>
		private BoxStyleInterface s;
		/// <summary>
		/// Font family of the style that was active before the last setStyle; fonts whose name
		/// starts with round_brackets use this family for adjustment and table lookups.
		/// </summary>
		private String lastFontFamily;
		/// <summary>
		/// Scale for operator glyphs of the family tested in isTimesNewRomanOperator at size 16 or
		/// more; for example size 20 becomes (int)17.8 = 17.
		/// </summary>
		private static double TIMES_NEW_ROMAN_DECREASE_FACTOR=0.89;
		/// <summary>
		/// Static cache keyed by the wrapped context's identifier, created on first construction.
		/// </summary>
		private static Hash<FontAdjust> fontAdjustments=null;
		/// <summary>
		/// Stays 1 until a style change whose differences carry the zoom flag.
		/// </summary>
		private double zoom;
		/// <summary>
		/// Maps a requested or generic family to the first candidate the wrapped context reports as
		/// existing; families with no such candidate have no entry and their names pass through
		/// unchanged.
		/// </summary>
		private Hash<String> preferredSystemFonts;
		/// <summary>
		/// Stack of enclosing box widths; right-to-left drawing mirrors x against its top entry, so
		/// it needs at least one open beginTranslate.
		/// </summary>
		private ArrayInt parentWidths;
		private ArrayInt parentDirections;
		private DefaultStylesProvider styles;
		/// <summary>
		/// Set only by setFormat from the styles provider, and cleared again when no handwritten
		/// font could be parsed.
		/// </summary>
		private bool handwrittenActive;
		/// <summary>
		/// Guard raised while handwritten code measures "x", so those nested measurements take the
		/// normal font path instead of recursing into handwritten metrics.
		/// </summary>
		private bool ignoreHandwrittenMetrics;
		/// <summary>
		/// Start value of the pseudo random sequence; it is restored on every setFormat, so the
		/// same formula gets the same handwritten candidates and jitter.
		/// </summary>
		public static int HANDWRITTEN_RANDOM_SEED=0;
		private int handwrittenRandom;
		/// <summary>
		/// Fonts listed between @ markers are drawn natively even in handwritten mode; lookups wrap
		/// the name in @ so only whole names match.
		/// </summary>
		private static readonly String NOT_HANDWRITTEN_FONTS="@rootFont@drawFont@";
		private static readonly double HANDWRITTEN_KERNING=0.1;
		private static readonly double HANDWRITTEN_LEFT_MARGIN=0.0;
		private static readonly double HANDWRITTEN_RIGHT_MARGIN=0.0;
		/// <summary>
		/// Modulus, multiplier and increment of the linear congruential step in getRandom.
		/// </summary>
		private static readonly int HANDWRITTEN_RANDOM_MODULUS=2147483647/*int.MAX_VALUE*/;
		private static readonly double HANDWRITTEN_RANDOM_MULTIPLIER=2147483629/*int.MAX_VALUE - 18*/;
		private static readonly int HANDWRITTEN_RANDOM_INCREMENT=2147483587/*int.MAX_VALUE - 60*/;
		private static readonly int HANDWRITTEN_LINES_DIVISION_LEVELS=1;
		/// <summary>
		/// With the maximum displacement at 0.0, randomize returns its input unchanged, although
		/// each call still advances the random sequence.
		/// </summary>
		private static readonly double HANDWRITTEN_MAX_RANDOM_DISPLACEMENT=0.0;
		private static readonly int HANDWRITTEN_ARC_SUBLENGTH=5;
		private static readonly double HANDWRITTEN_TOP_MARGIN=0.1;
		private static readonly double HANDWRITTEN_BOTTOM_MARGIN=0.1;
		private static readonly double HANDWRITTEN_SCRIPT_REDUCTION=0.65;
		private static readonly double HANDWRITTEN_SCRIPT_MAX_LEVEL=1;
		/// <summary>
		/// Doubles ratio in handwritten measuring and drawing and the fixed bracket sizes in
		/// getMetricsImpl.
		/// </summary>
		private static readonly double HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP=2;
		private static readonly bool CRASH_ON_UNKNOWN_HANDWRITTEN_GLYPH=false;
		/// <summary>
		/// Parsed handwritten font shared by all instances: baseline, height and glyphs, where each
		/// glyph maps to candidate drawings, each a list of paths of [x, y] points.
		/// </summary>
		private static Hash<Object> handwrittenFont=null;
    	/// <summary>
    	/// Registers the wrapped context's fonts with the font helper, builds the family preference
    	/// table, and fetches or creates the shared adjustment object for this context's
    	/// identifier.
    	/// </summary>
    	public ClientGraphicsContextImpl(ClientGraphicsContext cgc):base(){
		    this.cgc=cgc;
		    
		    parentWidths=new ArrayInt();
		    parentDirections=new ArrayInt();
		    fontHelper=new FontHelper2();
		    fontHelper.addFonts(cgc.getFonts());
		    s=new BoxStyle();
		    lastFontFamily=null;
		    // Zoom starts at 1 and the random state at the seed; both are changed later only by
		    // setStyle and setFormat.
		    zoom=1;
		    ignoreHandwrittenMetrics = false;
		    handwrittenActive = false;
		    handwrittenRandom = HANDWRITTEN_RANDOM_SEED;
		    
		    preferredSystemFonts=new com.belrabex.std.Hash<String>();
		    
		    // inherit:
		    parsePreferredFont("inherit","Arial");
		    parsePreferredFont("inherit","Lucida Sans");
		    parsePreferredFont("inherit","Helvetica");
		
		    // sans-serif:
		    parsePreferredFont("sans-serif","Arial");
		    parsePreferredFont("sans-serif","Lucida Sans");
		    parsePreferredFont("sans-serif","Helvetica");

		    // monospace:
		    parsePreferredFont("monospace","Courier New");
		    parsePreferredFont("monospace","FreeMono");
		    parsePreferredFont("monospace","Courier");

		    // serif:
		    parsePreferredFont("serif","Times New Roman");
		    parsePreferredFont("serif","FreeSerif");
		    parsePreferredFont("serif","Times");

		    // Arial:
		    parsePreferredFont("Arial","Arial");
		    parsePreferredFont("Arial","Lucida Sans");
		    parsePreferredFont("Arial","Helvetica");
		    // A generic family as the last candidate is stored only when the context reports a
		    // font by that generic name as existing.
		    parsePreferredFont("Arial","sans-serif");

		    // Courier New:
		    parsePreferredFont("Courier New","Courier New");
		    parsePreferredFont("Courier New","FreeMono");
		    parsePreferredFont("Courier New","Courier");
		    parsePreferredFont("Courier New","monospace");

		    // Tahoma:
		    parsePreferredFont("Tahoma","Tahoma");
		    parsePreferredFont("Tahoma","DejaVu LGC Sans");
		    parsePreferredFont("Tahoma","Geneva");
		    parsePreferredFont("Tahoma","sans-serif");

		    // Times New Roman:
		    parsePreferredFont("Times New Roman","Times New Roman");
		    parsePreferredFont("Times New Roman","FreeSerif");
		    parsePreferredFont("Times New Roman","Times");
		    parsePreferredFont("Times New Roman","serif");

		    // Verdana:
		    parsePreferredFont("Verdana","Verdana");
		    parsePreferredFont("Verdana","DejaVu LGC Sans");
		    parsePreferredFont("Verdana","Geneva");
		    parsePreferredFont("Verdana","sans-serif");

		    // Gujarati:
		    parsePreferredFont("Gujarati","Shruti");
		    parsePreferredFont("Gujarati","Lohit Gujarati");
		    parsePreferredFont("Gujarati","Lucida Sans");
		    parsePreferredFont("Gujarati","Helvetica");
		    parsePreferredFont("Gujarati","sans-serif");
		    
		    if(fontAdjustments==null){
			    fontAdjustments=new Hash<FontAdjust>();
		    }
		    // Instances wrapping contexts with equal identifiers reuse one FontAdjust, so custom
		    // adjustments parsed through one of them are seen by the others.
		    String key=cgc.getIdentifier();
		    fontAdjust=fontAdjustments.get(key);
		    if(fontAdjust==null){
			    fontAdjust=new FontAdjust(cgc);
			    fontAdjustments.set(key,fontAdjust);
		    }
	    }
	    
	    /// <summary>
	    /// The first existing candidate wins: once a family has an entry, later calls for it return
	    /// at once, even if their candidate also exists.
	    /// </summary>
	    private void parsePreferredFont(String fontFamily,String candidate){
			if(preferredSystemFonts.exists(fontFamily)){
				//already parsed;
				return;
			}
			if(cgc.fontExists(candidate)){
				preferredSystemFonts.set(fontFamily,candidate);
			}
		}

		/// <summary>
		/// Pushes the box width and direction after forwarding; endTranslate pops both, so calls
		/// must nest like brackets.
		/// </summary>
		public void beginTranslate(int x,int y,int width,int height){
			cgc.beginTranslate(x,y,width,height);
			parentWidths.push(width);
			parentDirections.push(s.isFlag(BoxStyle.RTL_FLAG)?1:0);
		}
		
		/// <summary>
		/// Public entry point; all of the work is in drawText2, which can call itself for the
		/// italic Arabic case.
		/// </summary>
		public void drawText(int id,String t,int x,int y,int b){
			drawText2(id,t,x,y,b);	
		}
		
		/// <summary>
		/// Rewrites each code point with the shift returned for the style's math variant font,
		/// keeping the original code point when the wrapped context cannot show the shifted one in
		/// the font name that the shift call puts into result[0]. Returns t unchanged when the
		/// style lacks the math variant flag or font name.
		/// </summary>
		public String azToMathvariantFontWithCanDisplay(String t){
			if(!s.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG) || s.getMathVariantFont()==null)return t;
			String mathvariantFont=s.getMathVariantFont();
			String stringResult="";
			int i=0;
			// Works on code points, so the length, index and character conversion all go through
			// Utf8.
			int charsLength=Utf8.getLength(t);
			while(i<charsLength){
				int charCode=Utf8.charCodeAt(t,i);
				Array<String> result=new Array<String>();
				int shift=TextBox.charCodeToMathvariantFontShift(charCode,mathvariantFont,result);
				if (this.cgc.canDisplay(result[0],charCode+shift)){
					stringResult+=Utf8.uchr(charCode+shift);
				}else{
					stringResult+=Utf8.uchr(charCode);
				}
				++i;
			}
			return stringResult;				
		}

		/// <summary>
		/// Draws t as font runs, measuring every run in a first pass and drawing them in a second
		/// pass.
		/// </summary>
		public void drawText2(int id, String t, int x, int y, int b){
			// Italic is dropped for Arabic text by drawing with a copy of the style without the
			// italic flag, then restoring the previous style object.
			if(s.isFlag(BoxStyle.ITALIC_FLAG) && WCharacterBase.isArabianString(t)){
				BoxStyleInterface old=s;
				BoxStyle style=BoxStyle.newBoxStyle(s);
				style.setFlag(BoxStyle.ITALIC_FLAG,false);
				this.setStyle(style);
				this.drawText2(id,t,x,y,b);
				this.setStyle(old);
			}else{
				bool environmentIsRTL=false;
				if(s.isFlag(BoxStyle.RTL_FLAG)){
					environmentIsRTL=true;
					// Mirrors the start against the enclosing width; for example, width 100 and x
					// 10 give 90, which is the right edge of the text.
					x=parentWidths[parentWidths.Length - 1] - x;
				}

				t=TextBox.azMathvariantFontToUnicode(t,s.getMathVariantFont());
				///Native Font
				int iterateFontResult=fontHelper.iterateFont(cgc,s,t,!environmentIsRTL);
				int i;
				Array<String> strings=new Array<String>();
				Array<String> fonts=new Array<String>();
				ArrayInt lengths=new ArrayInt();
               
				i=0;
				while(i<iterateFontResult){
					String str=fontHelper.getIterateString(i);
					String font=fontHelper.getIterateFont(i);
					
					// Only the width of each run is kept for placing the runs.
					int length=getMetricsImpl(font,str)[0];
					strings.push(str);
					fonts.push(font);
					lengths.push(length);
					// In right-to-left mode x moves left by each run width, so after this loop it
					// is the left edge of the whole text; from 90 with runs of 20 and 30 it ends
					// at 40.
					if(environmentIsRTL){
						x-=length;	
					}
					i++;
				}
				
				// The second pass draws the runs in stored order, starting from the left edge
				// found above.
				i=0;
				while(i<iterateFontResult){
					// In handwritten mode, bracket and horizontal extender fonts go to line
					// drawing and other fonts outside NOT_HANDWRITTEN_FONTS go to glyph paths; all
					// remaining runs go to drawTextImpl.
					if(this.handwrittenActive && NOT_HANDWRITTEN_FONTS.IndexOf("@"+fonts[i]+"@")<0){
						if(fonts[i].Equals("brackets") || fonts[i].Equals("brack_sm") || fonts[i].Equals("horizontal")){
							drawHandwrittenBrackets(id, strings[i], x, y, b);
						}else{
							drawHandwrittenText(id, fonts[i], strings[i], x, y,  b);
						}
					}else{
						drawTextImpl(id,fonts[i],strings[i],x,y,b);
					}
					
					// Advances by the width measured before drawing, so runs of 20 and 30 starting
					// at 40 are placed at 40 and 60.
					x+=lengths[i];
					i++;
				}

			}
		}
		
		/// <summary>
		/// Draws one run in one font; getMetricsImpl follows the same font branches to measure it.
		/// </summary>
		private void drawTextImpl(int id, String fontName, String str, int x, int y, int b){
			BoxStyleInterface original=null;
			// Operator runs of the tested serif family are drawn with a smaller copy of the style,
			// which is restored at the end of this method.
			if(this.isTimesNewRomanOperator(fontName, str))
			{
				original=s;
				BoxStyle bs=BoxStyle.newBoxStyle(s);
				int fontSize=this.getTimesNewRomanFontSize(bs);
				bs.setFontSize(fontSize);
				this.setStyle(bs);
			}

			// drawFont and rootFont runs are drawn by CharDrawer through this context instead of
			// with a native font.
			if(fontName!=null && (fontName.Equals("drawFont") || fontName.Equals("rootFont"))){
				CharDrawer charDrawer=new CharDrawer();
				charDrawer.setRTL(this.s.isFlag(BoxStyle.RTL_FLAG));
				charDrawer.drawText(this,id,str,x,y,b);
			}else if(fontName!=null && fontName.Equals("negationFont")){
				//Native graphics does not support negation of a character. Trying to find equivalent character
				int i=str[0];
				//This only removes the bar
				int j=WCharacterBase.getNotNegated(i);
				String notNegatedChar=Std.fromCharCode(j);

				if(s.isFlag(BoxStyle.RTL_FLAG)){
					// x was already mirrored by drawText2, so the character and the stroke below
					// go straight to the wrapped context, in a separate math font for right to
					// left.
					this.cgc.drawText(id,"math1_rtl",notNegatedChar,x,y,b);
				}else{
					this.cgc.drawText(id,"math1",notNegatedChar,x,y,b);
				}
				// With a width of 20 and a baseline of 24, xOff is 8 and yOff is 4; the
				// left-to-right stroke runs from (x+12, y+4) to (x+8, y+28), and right to left
				// swaps the horizontal ends.
				int[] metrics=getMetrics(notNegatedChar);
				int xOff=4*metrics[0]/10;
				int yOff=metrics[2]/6;
				if(s.isFlag(BoxStyle.RTL_FLAG)){
					cgc.drawLine(x+xOff,y+yOff,x+metrics[0]-xOff,y+metrics[2]+yOff);
				}else{
					cgc.drawLine(x+metrics[0]-xOff,y+yOff,x+xOff,y+metrics[2]+yOff);
				}
			}else{
				// Generic names are swapped for their stored preference before the adjustment
				// lookup, so adjustments are keyed by the font actually used.
				if(this.preferredSystemFonts.exists(fontName)){
					fontName=this.preferredSystemFonts.get(fontName);
				}
				
				int[] dataArray=new int[]{x,y,b};
                // Only x changes here; y and the baseline pass through the position adjustment
                // unchanged.
                dataArray=this.applyFontAdjustment(dataArray, fontName, str, false);
				

				this.cgc.drawText(id,fontName,str,dataArray[0],dataArray[1],dataArray[2]);
			}
			if(original!=null){
				this.setStyle(original);
			}			
		}

		/// <summary>
		/// Adjusts data in place and returns the same array. The font key is lower-cased, and a
		/// round_brackets font uses the previous family's entry when one is recorded.
		/// </summary>
		private int[] applyFontAdjustment(int[] data,String fontName,String str,bool isMetrics){
			String font=fontName;
			if(this.lastFontFamily!=null){
				if(StringTools.StartsWith(fontName,"round_brackets")){
					font=this.lastFontFamily;	
					if(this.preferredSystemFonts.exists(font)){
						font=this.preferredSystemFonts.get(font);
					}
				}
			}
			font=font.ToLower();
			String italicSufix=this.s.isFlag(BoxStyle.ITALIC_FLAG)?":italic":":not-italic";
	        
	        // The font's own table is applied first and the table named all second, so one string
	        // can receive up to eight summed corrections.
	        Hash<ArrayDouble> currentFontAdjustment=this.fontAdjust.adjustments.get(font);
	        this.applyFontAdjustmentImpl(data, currentFontAdjustment, str, italicSufix, isMetrics);
	        currentFontAdjustment=this.fontAdjust.adjustments.get("all");
	        this.applyFontAdjustmentImpl(data, currentFontAdjustment, str, italicSufix, isMetrics);
	        return data;
		}

		/// <summary>
		/// Four keys are tried in each table: the string with its italic suffix, the string alone,
		/// all with the suffix, and all alone. Each entry found adds to the same array, and a null
		/// table changes nothing.
		/// </summary>
		private void applyFontAdjustmentImpl(int[] data, Hash<ArrayDouble> currentFontAdjustment, String str, String italicSufix, bool isMetrics){
			if(currentFontAdjustment!=null){
				//Metrics
				if(isMetrics){
				    data=this.addAdjustmentToMetrics(data,currentFontAdjustment.get(str+italicSufix));
				    data=this.addAdjustmentToMetrics(data,currentFontAdjustment.get(str));
				    data=this.addAdjustmentToMetrics(data,currentFontAdjustment.get("all"+italicSufix));
				    data=this.addAdjustmentToMetrics(data,currentFontAdjustment.get("all"));
				}else{
					//Position
				    data=this.addAdjustmentToPosition(data,currentFontAdjustment.get(str+italicSufix));
				    data=this.addAdjustmentToPosition(data,currentFontAdjustment.get(str));
				    data=this.addAdjustmentToPosition(data,currentFontAdjustment.get("all"+italicSufix));
				    data=this.addAdjustmentToPosition(data,currentFontAdjustment.get("all"));
				}
			}
		}

		/// <summary>
		/// Shifts x by the first adjustment value in font-size units; at font size 20 a value of
		/// 0.05 adds (int)1.0 = 1.
		/// </summary>
		private int[] addAdjustmentToPosition(int[] position,ArrayDouble adjustment){
			if(adjustment!=null){
				position[0]+=(int)(adjustment[0]*this.s.getFontSize());
			}
			return position;
		}

		/// <summary>
		/// Measures t by measuring each font run through getMetricsImpl and merging the results
		/// with FontHelper2.mergeMetrics.
		/// </summary>
		private int[] getMetrics(String t){
			int i;
	    	int[] metrics=null;
	    	int[] partialMetrics=null;
	    	// Runs are split for the style's direction, as in drawText2.
	    	i=fontHelper.iterateFont(cgc, s, t, !this.s.isFlag(BoxStyle.RTL_FLAG));

			for(int j=0;j<i;j++){
				String str=fontHelper.getIterateString(j);
				String font=fontHelper.getIterateFont(j);
				partialMetrics=this.getMetricsImpl(font,str);
				// The metrics of all runs are merged into one array. An empty string is one empty
				// run, measured in the font of "x".
				metrics=FontHelper2.mergeMetrics(metrics,partialMetrics);
			}
			return metrics;
		}
		private int[] getMetricsImpl(String fontName,String str){
			// Handwritten metrics apply only when the guard is down, handwritten mode is on and
			// the font is not in NOT_HANDWRITTEN_FONTS.
			if(this.ignoreHandwrittenMetrics == false && this.handwrittenActive && NOT_HANDWRITTEN_FONTS.IndexOf("@"+fontName+"@")<0){
				if(fontName.Equals("brackets") || fontName.Equals("brack_sm")){
					// This avoid infinite loop when parentesis is tried to be measured with handwritten font
					this.ignoreHandwrittenMetrics = true;
					// Bracket size comes from the normal metrics of x; with the ratio at 2, an x
					// of width 10 and height 20 gives width 30, height 12 and a baseline equal to
					// the height.
					int[] aux=getMetrics("x");
					//Hardcoded values
					aux[0] = (int)Math.Round(aux[0]*1.5*HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP);
					aux[1] = (int)Math.Round(aux[1]*0.3*HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP);
					aux[2] = aux[1];
					this.ignoreHandwrittenMetrics = false;
					return aux;
				} else if (fontName.Equals("horizontal")) {
					// Horizontal extenders use twice the size of x, so width 10 and height 20
					// become 20 and 40, with the baseline equal to the height.
					int[] aux=getMetrics("x");
					//Hardcoded values
					aux[0] = (int)Math.Round(aux[0]*HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP);
					aux[1] = (int)Math.Round(aux[1]*HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP);
					aux[2] = aux[1];
					return aux;
				} else return getHandwrittenMetrics(str);
			}else{
				// The same italic override as in drawText2, so Arabic text is measured as it is
				// drawn.
				if(this.s.isFlag(BoxStyle.ITALIC_FLAG) && WCharacterBase.isArabianString(str)){
					BoxStyleInterface old=s;
					BoxStyle style=BoxStyle.newBoxStyle(s);
					style.setFlag(BoxStyle.ITALIC_FLAG, false);
					this.setStyle(style);
					
					int[] ret=this.getMetricsImpl(fontName, str);
					this.setStyle(old);
					return ret;
				}else{
					if(fontName!=null && preferredSystemFonts.exists(fontName)){
						fontName=preferredSystemFonts.get(fontName);
					}
		
					// CharDrawer measures the fonts it draws, through this context.
					if(fontName!=null && (fontName.Equals("drawFont") || fontName.Equals("rootFont"))){
						CharDrawer charDrawer=new CharDrawer();
						return charDrawer.getMetrics(this,str);
					}else{
						BoxStyleInterface original=null;
						if(this.isTimesNewRomanOperator(fontName, str))
						{
							original=s;
							BoxStyle bs=BoxStyle.newBoxStyle(s);
							int fontSize=this.getTimesNewRomanFontSize(bs);
							bs.setFontSize(fontSize);
							this.setStyle(bs);
						}
						
						// The wrapped context's result is copied before adjustment, so corrections
						// never write into the array it returned.
						int[] metrics=cgc.getMetrics(fontName,str);
						int[] data=new int[]{metrics[0],metrics[1],metrics[2]};
		                data=this.applyFontAdjustment(data, fontName, str, true);
						if(original!=null){
							this.setStyle(original);
						}
						return data;

					}
				}
			}
		}

		/// <summary>
		/// Grows width, height and baseline by adjustment values scaled by font size, zoom and the
		/// style's P as a percentage. At size 20, zoom 1 and P 100 the factor is 20, so values 0.05
		/// and 0.1 at indices 0 and 2 add (int)3.0 = 3 to the width.
		/// </summary>
		private int[] addAdjustmentToMetrics(int[] metrics, ArrayDouble adjustment){
			if(adjustment!=null){
				double fac=this.s.getFontSize()*this.zoom*this.s.getP()/100.0;
				metrics[0]+=(int)((adjustment[0]+adjustment[2])*fac);
				metrics[1]+=(int)((adjustment[1]+adjustment[3])*fac);
				metrics[2]+=(int)((adjustment[1]+adjustment[8])*fac);
			}
			return metrics;
		}
		
		/// <summary>
		/// Right to left mirrors the left end to width - x - w, so x 10 and w 20 in a width of 100
		/// start at 70.
		/// </summary>
		public void drawHorizontalLine(int id,int x,int y,int w){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
					x=parentWidths[parentWidths.Length-1] - x - w;
			}
			// Handwritten lines become jittered polylines between the two ends.
			if (handwrittenActive){
				drawHandwrittenLine(x, y, x+w, y);
			}else{
				cgc.drawHorizontalLine(id,x,y,w);
			}
			
		}

		/// <summary>
		/// Right to left mirrors to width - x - 1, so x 10 in a width of 100 becomes 89.
		/// </summary>
		public void drawVerticalLine(int id,int x,int y,int h){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
					x=parentWidths[parentWidths.Length - 1] - x-1;
			}
			if (handwrittenActive){
				drawHandwrittenLine(x, y, x, y+h);
			}else{
				cgc.drawVerticalLine(id,x,y,h);
			}
		}

		/// <summary>
		/// Typed lines are mirrored like the plain ones but are drawn natively even in handwritten
		/// mode.
		/// </summary>
		public void drawHorizontalLineWithType(int id,int x,int y,int w,String type){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
					x=parentWidths[parentWidths.Length-1] - x - w;
			}
			cgc.drawHorizontalLineWithType(id,x,y,w,type);
		}

		public void drawVerticalLineWithType(int id,int x,int y,int h,String type){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
					x=parentWidths[parentWidths.Length - 1] - x-1;
			}
			cgc.drawVerticalLineWithType(id,x,y,h,type);
		}

		/// <summary>
		/// Both ends are mirrored to width - x - 1 before drawing.
		/// </summary>
		public void drawLine(int x1,int y1,int x2,int y2){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
				int width=parentWidths[parentWidths.Length-1];
				x1=width - x1-1;
				x2=width - x2-1;
			}
			if (handwrittenActive){
				drawHandwrittenLine(x1,y1,x2,y2);
			}else{
				cgc.drawLine(x1,y1,x2,y2);
			}
		}
		
		/// <summary>
		/// Pops this box's entries before forwarding, undoing beginTranslate.
		/// </summary>
		public void endTranslate(int x,int y,int width,int height){
			this.parentDirections.pop();
			this.parentWidths.pop();
			cgc.endTranslate(x,y,width,height);
		}
		
		public int getBaseline(String str){
			// Index 2 of a measurement is the baseline, 1 the height and 0 the width.
			return this.getMetrics(str)[2];
		}
		
		public int getColor(){
			return s.getColor();
		}
		
		public int getHeight(String str){
			return getMetrics(str)[1];
		}
		
		/// <summary>
		/// Vertical middle as a fraction of the height of x, taken from the per-font middles table
		/// with 0.3 as the fallback; with an x height of 20 the fallback gives 6.
		/// </summary>
		public int getMiddle(){
			String font= this.getActualFontName();
			String yAdjust=this.fontAdjust.middles.get(font.ToLower());
			if (yAdjust!=null){
				return this.getLength(Std.parseFloat(yAdjust));
			}else{
				return this.getLength(0.3);
			}
		}

		/// <summary>
		/// Converts a length given in x heights to pixels, rounded; 0.1 at an x height of 20 gives
		/// 2.
		/// </summary>
		public int getLength(double x){
			return (int)Math.Round(getHeight("x")*x);
		}

		public BoxStyleInterface getStyle(){
			return s;
		}
		
		public int getWidth(String str){
			return getMetrics(str)[0];
		}

		/// <summary>
		/// Returns caret offsets for str: one before the first character and one after each
		/// character, so n characters give n+1 entries. Where a caret of the other direction must
		/// appear, the remaining part of the run is measured instead of the part already passed.
		/// </summary>
		public ArrayInt getWidths(String str, bool inverse){
			ArrayInt widths=new ArrayInt();
			
			// This is the number of fonts used for this string (emoji is one example)
			bool environmentIsRTL=s.isFlag(BoxStyle.RTL_FLAG);
			int length=fontHelper.iterateFont(cgc, s, str, !environmentIsRTL);
			ArrayInt leftMargins=null;

			// The movement per font sequence is calculated
			String iterateString;
			if (environmentIsRTL) {
				// In right-to-left mode each run's left offset comes from getLeftMargins, and runs
				// are visited from last to first.
				leftMargins=getLeftMargins(length);
				iterateString=fontHelper.getIterateString(length - 1);
			} else {
				iterateString=fontHelper.getIterateString(0);
			}

			int currentWidth;
			int width=0;

			// Inverse calculation of the first caret position
			bool targetIsRTL=FontHelper2.isRTL(iterateString, !environmentIsRTL);
			bool inverseCaretDoesAppear=inverse && inverseCaretMustAppear(environmentIsRTL, targetIsRTL);
			int partialWidth;
			// Left to right, the first entry is 0 unless an inverse caret appears, in which case
			// it is the first run's width. Right to left, it is the last run's width unless an
			// inverse caret appears, in which case it is 0. Right to left then adds that run's
			// left margin.
			if (inverseCaretDoesAppear==environmentIsRTL) {
				partialWidth = 0;
			} else if (environmentIsRTL) {
				partialWidth = getMetricsImpl(fontHelper.getIterateFont(length-1), iterateString)[0];
			} else {
				partialWidth = getMetricsImpl(fontHelper.getIterateFont(0), iterateString)[0];
			}
			
			if(environmentIsRTL){
				partialWidth+=leftMargins[length-1];
			}
			widths.push(partialWidth);

			int i=0;
			while(i<length) {

				int margin=0;
				int realIndex=0;
				String neightbourString=null;
				String neightbourFont=null;
				// The neighbour is the next run in visiting order; it is used when a caret at the
				// end of a run has to be placed across that neighbour.
				if (environmentIsRTL) {
					realIndex=length - i - 1;
					margin=leftMargins[realIndex];
					if(realIndex>0) {
						neightbourString=fontHelper.getIterateString(realIndex-1);
						neightbourFont=fontHelper.getIterateFont(realIndex-1);
					}
				} else {
					realIndex=i;
					if (realIndex < length-1) {
						neightbourString=fontHelper.getIterateString(realIndex+1);
						neightbourFont=fontHelper.getIterateFont(realIndex+1);
					}
				}

				String font=fontHelper.getIterateFont(realIndex);
				String partial=fontHelper.getIterateString(realIndex);
				int partialLength=Utf8.getLength(partial);
				
				targetIsRTL=FontHelper2.isRTL(partial, !environmentIsRTL);
				int partialCharacterWidth=getMetricsImpl(font, partial)[0];
				// Left to right without inverse carets, a run whose prefixes measure 5 and 11
				// pushes width+5 and width+11, where width is the sum of the earlier runs.
				int m=0;
				while(m<partialLength){
					// Without inverse, the last position of a run always takes the normal
					// measurement, and only inner positions may be measured as inverse carets.
					bool nextPositionIsDisplayed = inverse || m<partialLength-1;
					bool inverseCaretVisible = nextPositionIsDisplayed && inverseCaretMustAppear(environmentIsRTL, targetIsRTL);
					if(inverseCaretVisible){
						String substring;
						if(environmentIsRTL){
							substring = Utf8.sub(partial,0,m + 1);
						} else{
							substring = Utf8.sub(partial,m + 1,partialLength - (m + 1));
						}
						currentWidth=getMetricsImpl(font,substring)[0];
					} else if(inverse && m==partialLength-1 && neightbourString!=null && inverseCaretMustAppear(environmentIsRTL, FontHelper2.isRTL(neightbourString, !environmentIsRTL))) {
						if(environmentIsRTL) {
							currentWidth=-getMetricsImpl(neightbourFont, neightbourString)[0];
						} else {
							currentWidth=partialCharacterWidth + getMetricsImpl(neightbourFont, neightbourString)[0];
						}
					} else {
						String substring;
						if(environmentIsRTL){
							substring = Utf8.sub(partial,m + 1,partialLength - (m + 1));
						} else{
							substring = Utf8.sub(partial,0,m+1);
						}
						// Normal case: left to right it is the prefix through m; right to left it
						// is the part after m, added to the run's margin.
						currentWidth=getMetricsImpl(font,substring)[0];
					}
					if(environmentIsRTL){
						widths.push(margin + currentWidth);
					}else{
						widths.push(width + currentWidth);
					}
					++m;
				}
				// width sums whole run widths for left-to-right entries; right-to-left entries use
				// the run's margin instead.
				width+=partialCharacterWidth;
				++i;
			}
			return widths;
		}
		
		/// <summary>
		/// Single-run variant that fills three caller-supplied arrays and returns the total width;
		/// it throws when the string needs more than one run. For "ab" with widths 5 and 6, left to
		/// right gives widths [0, 5, 11], inverseWidths [0, 5, 11] and characterWidths [5, 6];
		/// right to left gives widths [11, 5, 0].
		/// </summary>
		public int getWidthsFast(String str, ArrayInt widths, ArrayInt inverseWidths, ArrayInt characterWidths){
			bool environmentIsRTL=s.isFlag(BoxStyle.RTL_FLAG);
			int length=fontHelper.iterateFont(cgc, s, str, environmentIsRTL);
			if(length>1){
				throw new Error("string isn't unique in directionality and font");
			}
			String font=fontHelper.getIterateFont(0);
			
			// Both position arrays start with 0 for the caret before the first character; widths
			// should arrive empty, because right to left later writes the total into index 0.
			widths.push(0);
			inverseWidths.push(0);
			int charsIndex=0;
			int charsLength=Utf8.getLength(str);
			int width=0;
			while(charsIndex<charsLength) {			
				// Each character is measured on its own and the widths are summed.
				int partialCharacterWidth=getMetricsImpl(font, Utf8.characterAt(str, charsIndex))[0];
				width+=partialCharacterWidth;
				if(environmentIsRTL) {
					// Right to left, the last character's entry is 0, and the total replaces the
					// leading 0 after the loop.
					widths.push(charsIndex < charsLength - 1 ? width : 0);
				}else {
					widths.push(width);
				}
				inverseWidths.push(width);
				characterWidths.push(partialCharacterWidth);
				++charsIndex;
			}
			if(environmentIsRTL) {
				widths[0]=width;
			}
			return width;
		}

		/// <summary>
		/// Formats the array as [ 1, 2 ]; an empty array gives [  ].
		/// </summary>
		private String printArray(ArrayInt a){
			String r="[ ";
			int i=0;
			int len=a.Length;
			while(i<len){
				r+= (i>0 ? ", " : "") + a[i];
				++i;
			}
			return r+ " ]";
		}
		
		/**
		* Returns true when inverse caret should appear depending on the configuration of this context, the string context and the target string context.
		* In LTR contexts it appears for RTL characters only with forced ligature or text flags; in RTL contexts it appears for LTR characters that are not italic or are text.
		*/
		private bool inverseCaretMustAppear(bool environmentIsRTL, bool targetIsRTL) {
			if(targetIsRTL){
				// forced_ligature flag must not apply to left margins exceptions - inverse caret must appear before the word.
				// Note: mspace has forced_ligature flag but not MTEXT_FLAG, thus cursor will not appear before the word (Cursor is inverse traversed).
				return !environmentIsRTL && (s.isFlag(BoxStyle.FORCED_LIGATURE_FLAG) || s.isFlag(BoxStyle.MTEXT_FLAG));
			}else{
				// For example, in a right-to-left style that is italic and not text, a
				// left-to-right target gets no inverse caret.
				return environmentIsRTL && (!s.isFlag(BoxStyle.ITALIC_FLAG) || s.isFlag(BoxStyle.MTEXT_FLAG));
			}
		}

		/// <summary>
		/// Left offsets of the first n runs as prefix sums of their widths, so widths 10, 20 and 30
		/// give [0, 10, 30]. It reads the runs from the last iterateFont call, so it must follow
		/// one.
		/// </summary>
		public ArrayInt getLeftMargins(int n){
			ArrayInt r=new ArrayInt();
			int width=0;
			int i=0;
			while(i<n){
				r.push(width);
				String str=fontHelper.getIterateString(i);
				String font=fontHelper.getIterateFont(i);
				width+=getMetricsImpl(font,str)[0];
				++i;
			}
			return r;	
		}

		/// <summary>
		/// Counts the code points in runs i+1 through n-1; with run lengths 2, 3 and 4, i = 0 and n
		/// = 3 it returns 7.
		/// </summary>
		public int getRealPos(int i,int n){
			int re=0;
			i+=1;
			while(i<n){
				re+=Utf8.getLength(fontHelper.getIterateString(i));
				++i;
			}
			return re;
		}

		public void setBracketsSmaller(bool b){
			fontHelper.setBracketsSmaller(b);	
		}

		/// <summary>
		/// Color and line width changes build a modified copy of the style and go through setStyle,
		/// so the wrapped context receives only the differences.
		/// </summary>
		public void setColor(int c){
			BoxStyle style=BoxStyle.newBoxStyle(s);
			style.setColor(c);
			setStyle(style);	
		}
		
		public void setLineWidth(int w){
			BoxStyle style=BoxStyle.newBoxStyle(s);
			style.setLineWidth(w);
			setStyle(style);		
		}
		
		/// <summary>
		/// Records the outgoing family first, then passes the new style and the fields that differ
		/// from the old one; zoom is refreshed only when those differences carry the zoom flag.
		/// </summary>
		public void setStyle(BoxStyleInterface s){
			lastFontFamily=this.s.getFontFamily();
			BoxStyle differencies=BoxStyle.removeEqual(s,this.s);
			this.s=s;
			cgc.setStyle(s,differencies);
			if(differencies.isFlagMask(BoxStyle.ZOOM_FLAG)){
				zoom=differencies.getZoom();
			}
		}

		public int getLineWidth(){
			return cgc.getLineWidth();
		}

		/// <summary>
		/// Right to left mirrors both the box and the angles: start 120 with arc 60 becomes start 0
		/// with arc 60, the same span reflected about the vertical axis.
		/// </summary>
		public void drawArc(int x, int y, int width, int height, int startAngle, int arcAngle){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
				x=parentWidths[parentWidths.Length-1] - x - width;
				startAngle=180 - startAngle - arcAngle;
			}
			if (handwrittenActive){
				drawHandwrittenArc(x, y, width, height, startAngle, arcAngle);
			}else{
				cgc.drawArc(x, y, width, height, startAngle, arcAngle);
			}
		}

		/// <summary>
		/// Mirrored like a horizontal line and always filled natively.
		/// </summary>
		public void fillRect(int x, int y, int width, int height){
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
					x=parentWidths[parentWidths.Length - 1] - x-width;
			}
			cgc.fillRect(x, y, width, height);
		}
		
		public double getZoom(){
			return this.zoom;
		}
		
		/// <summary>
		/// x height as a fraction per font from the adjustment table, or 0.4 when the font has no
		/// entry.
		/// </summary>
		public double getXHeight(){
			String fontName=this.getActualFontName();
			String xAdjust=this.fontAdjust.xHeights.get(fontName.ToLower());
			if(xAdjust!=null){
				return Std.parseFloat(xAdjust);
			}else{
				return 0.4;
			}
		}
		
		public double getSupOffset(){
			return this.getOffset(this.fontAdjust.fontSupOffsets);
		}
		
		/// <summary>
		/// Returns 0 when the resolved font has no entry in the given table.
		/// </summary>
		private double getOffset(Hash<String> offsets){
			String font= getActualFontName();
			String offset=offsets.get(font.ToLower());
			if (offset!=null){
				return Std.parseFloat( offset);
			}else{
				return 0;
			}
		}
		
		/// <summary>
		/// Returns 0.05 when the font has no entry.
		/// </summary>
		public double getItalicExtraSpace(){
			String font= getActualFontName();
			String xAdjust=this.fontAdjust.italicExtraSpaces.get(font.ToLower());
			if (xAdjust!=null){
				return Std.parseFloat( xAdjust);
			}else{
				return 0.05;
			}
		}

		/// <summary>
		/// Resolves the font the current style uses for x, through the preference table and, for
		/// round_brackets fonts, through the previous family. It runs iterateFont, so it replaces
		/// the runs that callers read by index.
		/// </summary>
		private String getActualFontName(){
			this.fontHelper.iterateFont(this.cgc,this.s,"x",true);
			String font= this.fontHelper.getIterateFont(0);
			if(this.preferredSystemFonts.exists(font)){
				font=this.preferredSystemFonts.get(font);
			}
			if(this.lastFontFamily!=null){
				if(StringTools.StartsWith(font,"round_brackets")){
					font=this.lastFontFamily;	
					if(this.preferredSystemFonts.exists(font)){
						font=this.preferredSystemFonts.get(font);
					}
				}
			}
			return font;
		}
		
		/**
		* Draws a series of points with lines between them to form a polyline. 
		* In rtl contexts, px will be mirrorized (not copied).
		* @param x0 X coordinate of initial point
		* @param y0 Y coordinate of initial point
		* @param px An array of points X offsets
		* @param py An array of points Y offsets
		* @param length Amount of points
		*/
		public void drawPolyline(int x0, int y0, int[] px, int[] py, int length){
			// Mirroring treats the spread of x0 and all px values as the box width; with x0 5, px
			// [0, 10] and width 100, box is 10, x0 becomes 85 and px becomes [10, 0].
			if(this.s.isFlag(BoxStyle.RTL_FLAG)){
				int minX=x0;
				int maxX=x0;
				int i=0;
				while(i<length){
					if(px[i]<minX){
						minX=px[i];
					}
					if(px[i]>maxX){
						maxX=px[i];
					}
					++i;
				}
				int box=maxX - minX;
				int width=parentWidths[parentWidths.Length - 1];
				x0=width - x0 - box;
				i=0;
				while(i<length){
					px[i]=box - px[i];
					++i;
				}
			}
			// In handwritten mode the already mirrored points are subdivided and jittered.
			if (handwrittenActive){
				drawHandwrittenPolyline(x0, y0, px, py, length);
			}else{
				cgc.drawPolyline(x0, y0, px, py, length);
			}
		}

		/// <summary>
		/// Resets the random sequence, stores the styles and loads the handwritten font once for
		/// all instances; if the parser returns null, which it does for null resource text,
		/// handwritten mode stays off.
		/// </summary>
		public void setFormat(DefaultStylesProvider dsp){
			handwrittenRandom = HANDWRITTEN_RANDOM_SEED;
			styles = dsp;
			handwrittenActive = dsp.isHandwritten();
			if (handwrittenActive && handwrittenFont == null) {
				ResourceLoader resourceLoader =new ResourceLoader();
				String font = resourceLoader.loadResource("fonts/handwritten.json");
				handwrittenFont = parseHandwrittenFontJSON(font);
				if(handwrittenFont == null) {
					//Error parsing handwritten font		
					handwrittenActive = false;
				}
			}
			
			// Custom adjustments are parsed into the shared FontAdjust on every call.
			fontAdjust.parseCustomFontAdjust(styles.getCustomFontAdjust());
		}

		public DefaultStylesProvider getDefaultStyles()
		{
			return styles;
		}
		
		/// <summary>
		/// True for math1 or negationFont runs under the tested serif family style, unless the run
		/// contains an apostrophe.
		/// </summary>
		private bool isTimesNewRomanOperator(String fontName, String str) {
			if ("Times New Roman".Equals(this.s.getFontFamily()) && ("math1".Equals(fontName) || "negationFont".Equals(fontName))) {
				for (int i = 0; i < str.Length; i++) {
					if (str[i]=='\'') {
						return false;
					}
				}
				return true;
			} else {
				return false;
			}
		  }

		  /// <summary>
		  /// Sizes below 16 are returned as they are; larger sizes are scaled and truncated.
		  /// </summary>
		  private int getTimesNewRomanFontSize(BoxStyle bs) {
			int fontSize = bs.getFontSize();
			if (fontSize < 16) {
			  return fontSize;
			} else {
			  return (int) (fontSize * TIMES_NEW_ROMAN_DECREASE_FACTOR);
			}
		  }

		/// <summary>
		/// Scale from font units to pixels: the x height over the font's height, times 0.65 per
		/// script level with a cap of one level. With an x height of 20 and a font height of 100,
		/// level 0 gives 0.2 and level 2 gives 0.13.
		/// </summary>
		private double getHandwrittenRatio(int xHeight){
			return xHeight / JSon.getFloat(handwrittenFont.get("height")) * Math.Pow(HANDWRITTEN_SCRIPT_REDUCTION, Math.Min(s.getScriptLevel(), HANDWRITTEN_SCRIPT_MAX_LEVEL));
		}

		/// <summary>
		/// Measures t as handwritten glyphs. Width is the sum of the scaled reference glyph widths
		/// plus kerning per glyph, and unknown characters count as the width of x. Height and
		/// baseline come from the x height, the margins and how far the glyphs reach.
		/// </summary>
		private int[] getHandwrittenMetrics(string t){
			int[] metrics=new int[3];
			// This avoid infinite loop when parentesis is tried to be measured with handwritten font
			this.ignoreHandwrittenMetrics = true;
			// These measurements of x run under the guard, so they use the normal font metrics.
			metrics[1]=getHeight("x");
			int xWidth=getWidth("x");
			int topMargin=getLength(HANDWRITTEN_TOP_MARGIN);
			int bottomMargin=getLength(HANDWRITTEN_BOTTOM_MARGIN);
			this.ignoreHandwrittenMetrics = false;
			// Kerning is a tenth of the x height, for example 2 at height 20.
			int kerning = (int) Math.Round(HANDWRITTEN_KERNING * metrics[1]);
			metrics[0] = (int) Math.Round(HANDWRITTEN_LEFT_MARGIN * metrics[1]) +
				(int) Math.Round(HANDWRITTEN_RIGHT_MARGIN * metrics[1]);
			int i=0;
			int length=Utf8.getLength(t);
			double ratio = getHandwrittenRatio(metrics[1])*HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP;
			Hash<Object> glyphs=JSon.getHash(handwrittenFont.get("glyphs"));
			// ymin and ymax of the combination of all chars. 
			int ymin=metrics[1], ymax=metrics[1];
			while(i<length){
				string character=normalizeHandwrittenCharCode(Utf8.characterAt(t, i));
				if(glyphs.exists(character)){
					Array<Object> candidates=JSon.getArray(glyphs.get(character));
					Array<Object> refCharacter=JSon.getArray(candidates[0]);
					int[] boundingBox = getHandwrittenGlyphBoundingBox(refCharacter);
					// Width always uses the first candidate, so a reference 40 units wide at ratio
					// 0.4 adds 16 plus kerning.
					metrics[0]+=(int) Math.Round((boundingBox[2] - boundingBox[0])*ratio);
					metrics[0]+=kerning;
					int y=(int) Math.Round((boundingBox[1])*ratio);
					if(y < ymin){
						ymin=y;
					}
					y=metrics[1] - (int) Math.Round((boundingBox[3])*ratio);
					if(y < ymax){
						ymax=y;
					}
				}else{
					if(CRASH_ON_UNKNOWN_HANDWRITTEN_GLYPH){
						throw new Error("Unknown handwritten glyph: "+character);
					}else{
						//Unknown character, assuming same width as x
						metrics[0]+=xWidth;
					}
				}
				++i;
			}
			// The baseline is the font's baseline scaled by ratio, moved down by the top margin
			// and up by ymin below.
			metrics[2]=(int) Math.Round(JSon.getInt(handwrittenFont.get("baseline")) * ratio);
			metrics[1]+=topMargin + bottomMargin;
			metrics[2]+=topMargin;
			//Selected boundings
			metrics[1]-= (ymin + ymax);
			metrics[2]-= ymin;
			return metrics;
		}

		/// <summary>
		/// Picks one candidate drawing by taking the next random value modulo the candidate count;
		/// each call advances the sequence.
		/// </summary>
		private Array<Object> chooseHandwrittenGlyph(Object candidates){
			Array<Object> candidatesList=JSon.getArray(candidates);
			return JSon.getArray(candidatesList[getRandom() % candidatesList.Length]);
		}

		/// <summary>
		/// Maps one single-unit character code to another before glyph lookup; every other string
		/// is returned as it is.
		/// </summary>
		private String normalizeHandwrittenCharCode(String character){
			if(character.Length==1){
				int charCode=character[0];
				if(charCode==8722){
					return Std.fromCharCode(45);
				}
			}
			return character;
		}

		/// <summary>
		/// Draws t glyph by glyph as polylines. Each glyph uses a pseudo random candidate scaled
		/// horizontally to the width of the first candidate, so the advance is the same whichever
		/// candidate is chosen.
		/// </summary>
		private void drawHandwrittenText(int id, string fontName, string t, int x, int y, int b){
			// Avoid infinite loop when parentesis is tried to be measured with handwritten font
			this.ignoreHandwrittenMetrics = true;
			int xWidth=getWidth("x");
			int xHeight=getHeight("x");
			int topMargin=getLength(HANDWRITTEN_TOP_MARGIN);
			int kerning = (int) Math.Round(HANDWRITTEN_KERNING * xHeight);
			this.ignoreHandwrittenMetrics = false;

			// Each glyph is drawn half a kerning step to the right of its slot.
			int xMargin=(int) Math.Round((double) kerning / 2);

			x+=(int)Math.Round(HANDWRITTEN_LEFT_MARGIN * xHeight);
			int i=0;
			int length=Utf8.getLength(t);
			double ratio = getHandwrittenRatio(xHeight) * HANDWRITTEN_RATIO_TO_AVOID_POINT_OVERLAP;
			//Calculate baseline
			int baseline=topMargin + (int) Math.Round(JSon.getInt(handwrittenFont.get("baseline")) * ratio);
			Hash<Object> glyphs=JSon.getHash(handwrittenFont.get("glyphs"));

			while(i<length){
				string character=normalizeHandwrittenCharCode(Utf8.characterAt(t, i));
				if(glyphs.exists(character)){
					Array<Object> definition=JSon.getArray(glyphs.get(character));
					Array<Object> reference=chooseHandwrittenGlyph(definition);
					int[] referenceBoundingBox=getHandwrittenGlyphBoundingBox(JSon.getArray(definition[0]));
					int[] selectedBoundingBox=getHandwrittenGlyphBoundingBox(reference);
					// A glyph with zero width would not appear.
					if(selectedBoundingBox[2]==selectedBoundingBox[0]){
						++selectedBoundingBox[2];
					}
					// Compute the scaling factors of the width and height
					double s=1.0 * (referenceBoundingBox[2]-referenceBoundingBox[0]) / (selectedBoundingBox[2]-selectedBoundingBox[0]);
					Iterator<Object> paths=reference.iterator();
					while(paths.hasNext()){
						Array<Object> currentPath=JSon.getArray(paths.next());
						int currentPathLength=currentPath.Length;
						int[] px=new int[currentPathLength];
						int[] py=new int[currentPathLength];
						int j=0;
						while(j<currentPathLength){
							Array<Object> pointscoord=JSon.getArray(currentPath[j]);
							// x is measured from the candidate's left edge and scaled by both
							// factors; y keeps the glyph's own origin and is scaled by ratio only.
							px[j]=(int)Math.Round((JSon.getInt(pointscoord[0])-selectedBoundingBox[0])*s*ratio);
							py[j]=(int)Math.Round((JSon.getInt(pointscoord[1])*ratio));
							++j;
						}
						// Glyph origins are placed at topMargin + y + b - baseline. These
						// polylines go straight to the wrapped context, so no mirroring or jitter
						// from this class is applied.
						this.cgc.drawPolyline(xMargin + x, topMargin + y+b-baseline, px, py, currentPathLength);
					}
					// The advance is the reference width plus kerning, the same step that
					// getHandwrittenMetrics counts.
					x+=kerning;
					x+=(int) Math.Round((referenceBoundingBox[2]-referenceBoundingBox[0])*ratio);
				}else{
					// An unknown character advances by the width of x, as in
					// getHandwrittenMetrics.
					if(CRASH_ON_UNKNOWN_HANDWRITTEN_GLYPH){
						throw new Error("Unknown handwritten glyph: "+character);
					}else{
						//Unknown character, assuming same width as x
						x+=xWidth;
					}
				}
				++i;
			}
		}

		/// <summary>
		/// Draws one bracket or extender piece, chosen by its first character code, from arcs,
		/// polylines and lines sized by the piece's handwritten metrics. These calls go through
		/// this class, so right-to-left mirroring and handwritten jitter both apply.
		/// </summary>
		private void drawHandwrittenBrackets(int id, string t, int x, int y, int b){
			int leftParen = t[0];
			int[] metrics=getMetrics(t);
			// Moves y from the baseline position to the top of the piece.
			y += (b - metrics[2]);
			
			int widthMid = (int) Math.Round(metrics[0] / 2.0);
			int heightMid = (int) Math.Round(metrics[1] / 2.0);
			int baseLineMetrics=(int) Math.Round(metrics[2] / 2.0);
			int topLineForHorizontalExtensibles=(int) Math.Round(metrics[2]*3/4.0);
			
			// Codes not listed in either chain draw nothing.
			if (leftParen == 9115 || leftParen == 9127) {
				// Draw upper left ( '）', '⨎'
				drawArc(x + widthMid, y, metrics[0], metrics[1] * 2, 120, 60);
			} else if (leftParen == 9117 || leftParen == 9129) {
				// Draw lower left ( '）', '⨏'
				drawArc(x + widthMid, y - metrics[1], metrics[0], metrics[1] * 2, 180, 60);
			}
			// This is a separate if chain, but its codes differ from those tested above, so a
			// piece still draws a single shape.
			if (leftParen == 9118 || leftParen == 9131) {
				// Draw upper right ( '（', '⨍'
				drawArc(x - widthMid, y, metrics[0], metrics[1] * 2, 60, -60);
			} else if (leftParen == 9120 || leftParen == 9133) {
				// Draw lower right ( '（', '⨌'
				drawArc(x - widthMid, y - metrics[1], metrics[0], metrics[1] * 2, 0, -60);
			} else if (leftParen == 9121) {
				// Draw '[', '⎡'
				int[] px=new int[3];
				int[] py=new int[3];
				px[0] = metrics[0];
				px[1] = widthMid;
				px[2] = widthMid;
				py[0] = 0;
				py[1] = 0;
				py[2] = metrics[1];
				drawPolyline(x, y, px, py, 3);
			} else if (leftParen == 9123) {
				// Draw ']', '⎤'
				int[] px=new int[3];
				int[] py=new int[3];
				px[0] = widthMid;
				px[1] = widthMid;
				px[2] = metrics[0];
				py[0] = 0;
				py[1] = metrics[1];
				py[2] = metrics[1];
				drawPolyline(x, y, px, py, 3);
			} else if (leftParen == 9124) {
				// Draw '[', '⎢'
				int[] px=new int[3];
				int[] py=new int[3];
				px[0] = 0;
				px[1] = widthMid;
				px[2] = widthMid;
				py[0] = 0;
				py[1] = 0;
				py[2] = metrics[1];
				drawPolyline(x, y, px, py, 3);
			} else if (leftParen == 9126) {
				// Draw ']', '⎥'
				int[] px=new int[3];
				int[] py=new int[3];
				px[0] = widthMid;
				px[1] = widthMid;
				px[2] = 0;
				py[0] = 0;
				py[1] = metrics[1];
				py[2] = metrics[1];
				drawPolyline(x, y, px, py, 3);
			} else if (leftParen == 9128) {
				// Draw '{', '⎨'
				drawArc(x, y - heightMid, widthMid, metrics[1], 0, -90);
				drawArc(x, y + heightMid, widthMid, metrics[1], 90, -90);
			} else if (leftParen == 9132) {
				// Draw '}', '⎬'
				drawArc(x + widthMid, y - heightMid, widthMid, metrics[1], 180, 90);
				drawArc(x + widthMid, y + heightMid, widthMid, metrics[1], 90, 90);
			} else if (leftParen == 62466 || leftParen == 9116 || leftParen ==
				9119 || leftParen == 9122 || leftParen == 9125 || leftParen ==
				9130 || leftParen == 9134) {
				// Vertical extender pieces: one line down the middle, the full height of the
				// piece.
				drawVerticalLine(0, x + widthMid, y, metrics[1]);
			} else if (leftParen == 9135) {
				drawHorizontalLine(0, x, y + topLineForHorizontalExtensibles, metrics[0]);
			} else if (leftParen == 61963) {
				// Draw long left arrow corner '⎴'
				drawHorizontalLine(0, x + widthMid, y + topLineForHorizontalExtensibles, metrics[0] - widthMid);
			} else if (leftParen == 61964) {
				// Draw long right arrow corner '⎵'
				drawHorizontalLine(0, x, y + topLineForHorizontalExtensibles, metrics[0] - widthMid);
			} else if (leftParen == 61967) {
				// Two horizontal lines, at half the baseline and at the baseline.
				drawHorizontalLine(0, x, y + baseLineMetrics, metrics[0]);
				drawHorizontalLine(0, x, y + metrics[2], metrics[0]);
			} else if (leftParen == 61952) {
				// Draw long left arrow ⟵
				drawArrowHead(x, y, metrics[0] - widthMid, metrics[2], topLineForHorizontalExtensibles, true);
			} else if (leftParen == 61953) {
				// Draw long right arrow ⟶
				drawArrowHead(x + widthMid, y, metrics[0] - widthMid, metrics[2], topLineForHorizontalExtensibles, false);
			} else if (leftParen == 61968) {
				// Draw long left arrow >
				drawArrowHead(x + widthMid, y, metrics[0] - widthMid, metrics[2], baseLineMetrics, false);
				drawHorizontalLine(0, x + widthMid, y + metrics[2], metrics[0] - widthMid);
			} else if (leftParen == 61969) {
				// Draw long right arrow >
				drawArrowHead(x, y, metrics[0] - widthMid, metrics[2], baseLineMetrics, true);
				drawHorizontalLine(0, x, y + metrics[2], metrics[0] - widthMid);
			} else if (leftParen == 61970) {
				// Draw long left arrow >
				drawHorizontalLine(0, x + widthMid, y + baseLineMetrics, metrics[0] - widthMid);
				drawArrowHead(x + widthMid, y, metrics[0] - widthMid, metrics[2], metrics[2], false);
			} else if (leftParen == 61971) {
				// Long right arrow >
				drawHorizontalLine(0, x, y + baseLineMetrics, metrics[0] - widthMid);
				drawArrowHead(x, y, metrics[0] - widthMid, metrics[2], metrics[2], true);
			} else if (leftParen == 61972) {
				// Draw long left arrow >
				drawHarpoonHead(x + widthMid, y, metrics[0] - widthMid, metrics[2], baseLineMetrics, false, true);
				drawHorizontalLine(0, x + widthMid, y + metrics[2], metrics[0] - widthMid);
			} else if (leftParen == 61973) {
				// Draw long right arrow >
				drawHarpoonHead(x, y, metrics[0] - widthMid, metrics[2], baseLineMetrics, true, true);
				drawHorizontalLine(0, x, y + metrics[2], metrics[0] - widthMid);
			} else if (leftParen == 61974) {
				// Draw long left arrow >
				drawHorizontalLine(0, x + widthMid, y + baseLineMetrics, metrics[0] - widthMid);
				drawHarpoonHead(x + widthMid, y, metrics[0] - widthMid, metrics[2], metrics[2], false, false);
			} else if (leftParen == 61975) {
				// Long right arrow >
				drawHorizontalLine(0, x, y + baseLineMetrics, metrics[0] - widthMid);
				drawHarpoonHead(x, y, metrics[0] - widthMid, metrics[2], metrics[2], true, false);
			} else if (leftParen == 62214) {
				// Quarter arcs of an ellipse twice the piece width, placed at half the baseline.
				drawArc(x, y + baseLineMetrics, metrics[0] * 2, baseLineMetrics, 180, -90);
			} else if (leftParen == 62215) {
				drawArc(x - metrics[0], y + baseLineMetrics, metrics[0] * 2, baseLineMetrics, 90, -90);
			}
		}

		/// <summary>
		/// Draws a two-point barb ending at arrowVerticalPosition, whose other end sits a fifth of
		/// baseline above or below the shaft (20 gives 4), and then the shaft across width at that
		/// height.
		/// </summary>
		private void drawHarpoonHead(int x, int y, int width, int baseline, int arrowVerticalPosition, bool toRight, bool toTop){
			int displacement = 
						(int) Math.Round(baseline /5.0);
			int[] px=new int[2];
			int[] py=new int[2];
			if (toRight) {
				px[0] = 0;
				px[1] = width;
			} else {
				px[0] = width;
				px[1] = 0;
			}
			if (toTop) {
				py[0] = arrowVerticalPosition - displacement;
			} else {
				py[0] = arrowVerticalPosition + displacement;
			}
			py[1] = arrowVerticalPosition;
			drawPolyline(x, y, px, py, 2);
			drawHorizontalLine(0, x, y+arrowVerticalPosition, width);
		}

		/// <summary>
		/// Draws a three-point head whose tip is at width when toRight and at 0 otherwise, plus the
		/// shaft across width.
		/// </summary>
		private void drawArrowHead(int x, int y, int width, int baseline, int arrowVerticalPosition,
				bool toRight) {
			int displacement = 
				(int) Math.Round(baseline /5.0);
			int[] px=new int[3];
			int[] py=new int[3];
			if (toRight) {
				px[0] = 0;
				px[1] = width;
				px[2] = 0;
			} else {
				px[0] = width;
				px[1] = 0;
				px[2] = width;
			}
			// The barbs sit one displacement above and below the shaft and meet at the tip.
			py[0] = arrowVerticalPosition - displacement;
			py[1] = arrowVerticalPosition;
			py[2] = arrowVerticalPosition + displacement;
			drawPolyline(x, y, px, py, 3);
			drawHorizontalLine(0, x, y+arrowVerticalPosition, width);
		}

		/// <summary>
		/// Returns [minX, minY, maxX, maxY] over all points of all paths; a glyph with no points
		/// gives all zeros.
		/// </summary>
		private int[] getHandwrittenGlyphBoundingBox(Array<Object> glyph){
			bool first=false;
			int[] result = new int[]{0,0,0,0};
			Iterator<Object> paths=glyph.iterator();
			while(paths.hasNext()){
				Array<Object> path=JSon.getArray(paths.next());
				Iterator<Object> points=path.iterator();
				while(points.hasNext()){
					Array<Object> coords = JSon.getArray(points.next());
					int x=JSon.getInt(coords[0]);
					int y=JSon.getInt(coords[1]);
						// first records whether any point has been seen; the first point sets all
						// four bounds.
						if(!first){
							//Initial glyph
							result[0]=x;
							result[1]=y;
							result[2]=x;
							result[3]=y;
							first=true;
						}else{
							if(x<result[0]){
								result[0]=x;
							}
							if(x>result[2]){
								result[2]=x;
							}
							if(y<result[1]){
								result[1]=y;
							}
							if(y>result[3]){
								result[3]=y;
							}
						}
				}
			}
			return result;
		}
		
		/// <summary>
		/// Turns the line into a two-point polyline relative to its start.
		/// </summary>
		public void drawHandwrittenLine(int x1, int y1, int x2, int y2){
			int[] xs = new int[]{0, x2 - x1};
			int[] ys = new int[]{0, y2 - y1};
			drawHandwrittenPolyline(x1, y1, xs, ys, 2);
		}

		/// <summary>
		/// Each segment is subdivided and jittered on its own and then appended, so a shared vertex
		/// appears twice: three points give two segments of three points, six in total. Segment
		/// ends are kept because randomizeArray skips the first and last entries.
		/// </summary>
		public void drawHandwrittenPolyline(int x0, int y0, int[] px, int[] py, int length){
			ArrayInt x=new ArrayInt();
			ArrayInt y=new ArrayInt();
			int i=1;
			while(i < length){
				ArrayInt lineX=new ArrayInt();
				ArrayInt lineY=new ArrayInt();
				lineX.push(px[i-1]);
				lineY.push(py[i-1]);
				lineX.push(px[i]);
				lineY.push(py[i]);
				insertHandwrittenPoints(lineX, lineY, 0, HANDWRITTEN_LINES_DIVISION_LEVELS);
				randomizeArray(lineX);
				randomizeArray(lineY);
				x=x.concat(lineX);
				y=y.concat(lineY);
				++i;
			}
			cgc.drawPolyline(x0, y0, this.haxeIntArrayToJavaIntArray(x), this.haxeIntArrayToJavaIntArray(y), x.Length);
		}

		/// <summary>
		/// Recursively inserts midpoints between indices i and i+1, down to level levels, on the
		/// first and last segment only; [0, 10] at one level becomes [0, 5, 10]. It stops when the
		/// midpoint rounds onto an end point, as (3,0) and (4,0) give (4,0).
		/// </summary>
		private void insertHandwrittenPoints(ArrayInt xs, ArrayInt ys, int i, int level){
			if(!(level > 0)){
				return;
			}
			int length = xs.Length;
			int newX = (int) Math.Round((xs[i] + xs[i+1])/2.0); //take average value of the two points
			int newY = (int) Math.Round((ys[i] + ys[i+1])/2.0);
			if((newX == xs[i] && newY == ys[i]) || (newX == xs[i+1] && newY == ys[i+1])){
				//if new point is between old value stop. Avoid infinite loop.
				return;
			}
			xs.insert(i + 1, newX);
			ys.insert(i + 1, newY);
			// After an insert, recursion continues on the new first half when i is the start, and
			// on the new last half when i+1 was the last index.
			if(i == 0){
				insertHandwrittenPoints(xs, ys, 0, level-1);
			}
			if(i + 2 == length){
				insertHandwrittenPoints(xs, ys, xs.Length - 2, level-1);
			}
		}

		//Draw hand drawn oval from ellipse
		private void drawHandwrittenArc(int x0, int y0, int width, int height, int startAngle, int arcAngle){
			double a = (width + this.getLineWidth()) / 2.0;
			double b = (height + this.getLineWidth()) / 2.0;
			double c = (a - b) * (a - b) / ((a + b) * (a + b));
			double circumference = Math.PI * (a + b) * (1 + 3 * c / (10 + Math.Sqrt((4 - 3 * c))));
			double arcPercentage = arcAngle / (double)360;
			// Width and height 20 with line width 2 give a = b = 11 and a perimeter near 69.1; a
			// 60 degree arc gives ceil(2.30) = 3, which is raised to 4.
			int n = (int) Math.Ceiling(arcPercentage * circumference/ HANDWRITTEN_ARC_SUBLENGTH);
			if(n < 0){
				n = -n;
			}
			if(n < 4){
				n = 4;
			}

			// Negating both angles mirrors them about the horizontal axis before sine sets the y
			// coordinate.
			startAngle = -startAngle;
			arcAngle = -arcAngle;
			double angularLength = (double)arcAngle / n;
			ArrayInt x=new ArrayInt();
			ArrayInt y=new ArrayInt();
			int i=0;
			// n - 1 points are stepped from the start, and the exact end angle is added last, so
			// the arc always ends on its end point.
			while(i < n - 1){
				double currentAngle = startAngle + angularLength * i;
				currentAngle *= Math.PI / 180;
				// Points are relative to the box corner: cos and sin place them on the ellipse
				// centred at (a, b).
				x.push( (int) Math.Round(Math.Cos(currentAngle)*a + a) );
				y.push( (int) Math.Round(Math.Sin(currentAngle)*b + b) );
				++i;
			}
			x.push( (int) Math.Round(Math.Cos((startAngle + arcAngle)*Math.PI/180.0) * a + a) );
			y.push( (int) Math.Round(Math.Sin((startAngle + arcAngle)*Math.PI/180.0) * b + b) );
			randomizeArray(x);
			randomizeArray(y);
			// The count passed is n, matching the n - 1 stepped points plus the end point.
			cgc.drawPolyline(x0 , y0, this.haxeIntArrayToJavaIntArray(x), this.haxeIntArrayToJavaIntArray(y), n);
		}

		/// <summary>
		/// Only inner entries are moved, so the first and last coordinates stay fixed.
		/// </summary>
		private void randomizeArray(ArrayInt coords){
			int i=1;
			int length=coords.Length-1;
			while(i < length){
				coords[i] = (int) Math.Round(this.randomize(coords[i]));
				++i;
			}
		}

		/// <summary>
		/// Shifts x by d times the random value over the modulus, minus d/2, where d is
		/// HANDWRITTEN_MAX_RANDOM_DISPLACEMENT.
		/// </summary>
		private double randomize(double x){
			return x + HANDWRITTEN_MAX_RANDOM_DISPLACEMENT*this.getRandom()/HANDWRITTEN_RANDOM_MODULUS - HANDWRITTEN_MAX_RANDOM_DISPLACEMENT/2;
		}

		private int getRandom(){
			//All casts are to prevent int overflow in C#.
			this.handwrittenRandom = (int) ((HANDWRITTEN_RANDOM_MULTIPLIER * this.handwrittenRandom + HANDWRITTEN_RANDOM_INCREMENT) % HANDWRITTEN_RANDOM_MODULUS);
			return this.handwrittenRandom;
		}

		/// <summary>
		/// Copies the ArrayInt into a new int[] of the same length for the wrapped context's
		/// polyline call.
		/// </summary>
		private int[] haxeIntArrayToJavaIntArray(ArrayInt input){
			int len=input.Length;
			int[] output=new int[len];
			for (int i=0; i<len; ++i)
				output[i]=input[i];
			return output;
		}
		
		/// <summary>
		/// Reads baseline, height and glyphs with a small scanner rather than a general JSON
		/// parser. The glyphs object is taken to end at the first } after its opening, and each
		/// quoted key's value starts two characters after its closing quote.
		/// </summary>
		private Hash<Object> parseHandwrittenFontJSON(String json){
			if(json==null) {
				return null;
			} else {
				Hash<Object> result=new Hash<Object>();
				result.set("baseline",getJSONValue("baseline",json));
				result.set("height",getJSONValue("height",json));
				String aux="\"glyphs\":{";
				// i is the first character after the glyphs opening brace.
				int i=json.IndexOf(aux) + aux.Length;
				//Find closing "}" position
				int j=json.IndexOf("}", i) + 1;
				String glyphsString=json.Substring(i,j - i);
				Hash<Object> glyphs = new Hash<Object>();
				result.set("glyphs", glyphs);

				int idx=0;
				// Scans for a quote, reads the key up to the next quote, lets parseJSONGlyph
				// consume the value, and resumes one past the index it returns.
				while(idx < glyphsString.Length){
					String c = glyphsString.Substring(idx, 1);
					if(c.Equals("\"")){
						j=glyphsString.IndexOf("\"", idx + 1);
						String character = glyphsString.Substring(idx + 1, j - idx - 1);
						idx = parseJSONGlyph(glyphsString, j + 2, glyphs, character);
					}
					++idx;
				}
				return result;
			}
		}
		
		/// <summary>
		/// Returns the number after "word": up to the next comma, or up to the next } when no comma
		/// follows; "baseline":80, gives 80.
		/// </summary>
		private double getJSONValue(String word, String json){
			String aux="\"" + word + "\":";
			int i=json.IndexOf(aux) + aux.Length;
			int j=json.IndexOf(",", i);
			if(j < 0)
				j=json.IndexOf("}", i);
			return Std.parseFloat(json.Substring(i,j - i));
		}
		
		/// <summary>
		/// Copies input, turning each backslash u followed by four hex digits into that character;
		/// all other characters, other escapes included, are copied unchanged.
		/// </summary>
		private String parseJSONString(String input){
			StringBuf result = new StringBuf();
			int i=0;
			while(i < input.Length) {
				String c = input.Substring(i, 1);

				if(c.Equals("\\") && input.Substring(i + 1, 1).Equals("u")) {
					String codedChar=input.Substring(i + 2, 4);
					// The four digits are read as hexadecimal through the 0x prefix.
					result.add(Std.fromCharCode(Std.parseInt("0x" + codedChar)));
					//Coded char has 4 digits
					//1 for u and 4 for the coded char
					i += 1 + 4;
				} else {
					result.add(c);
				}
				i++;
			}
			return result.ToString();
		}
		
		/// <summary>
		/// Parses one glyph value starting at i: depth 1 opens the candidate list stored under the
		/// decoded key, depth 2 one candidate, depth 3 one path, and at depth 4 a point is read
		/// directly and skipped to its closing bracket. Returns the index of the bracket that
		/// closes depth 1.
		/// </summary>
		private int parseJSONGlyph(String glyphs, int i, Hash<Object> glyphsContainer, String glyphCode){
			glyphCode=parseJSONString(glyphCode);
			int bracketCounter=0;
			Array<Object> main=null;
			Array<Object> submain=null;
			Array<Object> line=null;
			while(i < glyphs.Length){
				String c=glyphs.Substring(i, 1);
				if(c.Equals("[")){
					++bracketCounter;
					if(bracketCounter == 1){
						main=new Array<Object>();
						glyphsContainer.set( glyphCode, main);
					}else if(bracketCounter == 2){
						submain=new Array<Object>();
						main.push( submain);
					}else if(bracketCounter == 3){
						line=new Array<Object>();
						submain.push( line);
					}else if(bracketCounter == 4){
						Array<Object> at=new Array<Object>();
						// The two numbers are read between the bracket, the first comma and the
						// first ], so a point must be written as [x,y] with nothing nested inside.
						int commaIdx=glyphs.IndexOf(",", i);
						int closingBracketIdx=glyphs.IndexOf("]", i);
						at.push( Std.parseFloat(glyphs.Substring(i + 1, commaIdx - i - 1)));
						at.push( Std.parseFloat(glyphs.Substring(commaIdx + 1, closingBracketIdx - commaIdx - 1)));
						line.push(at);
						i=closingBracketIdx;
						--bracketCounter;
					}
				}else if(c.Equals("]")){
					--bracketCounter;
					if(!(bracketCounter > 0)){return i;}
				}
				++i;
			}
			return i;
		}

		/// <summary>
		/// Builds a copy of the glyph in which every x is replaced by glyphBoundingBox[0] minus x;
		/// the y values are reused unchanged.
		/// </summary>
		private Array<Object> flipHandwrittenGlyph(Array<Object> glyph, int[] glyphBoundingBox){
			Array<Object> r=new Array<Object>();
			Iterator<Object> paths=glyph.iterator();
			while(paths.hasNext()){
				Array<Object> n=JSon.getArray(paths.next());
				Array<Object> p1=new Array<Object>();
				Iterator<Object> points=n.iterator();
				while(points.hasNext()){
					Array<Object> p2=JSon.getArray(points.next());
					Array<Object> p3=new Array<Object>();
					p3.push(glyphBoundingBox[0]-JSon.getInt(p2[0]));
					p3.push(p2[1]);
					p1.push(p3);
				}
				r.push(p1);
			}
			return r;
		}
    }
}
