/*
 * Converts a tree of formula boxes to and from an Xml tree by letting each box describe itself
 * once, through onSerialize, against whatever mode the serializer is in. The same calls to the
 * exchange methods, beginTag and endTag write attributes and elements in WRITE_MODE and read them
 * back in READ_MODE. In other modes they register tag prototypes, fill an attribute hash, collect
 * box info or find the nth box. Reading relies on tag2Box having been filled by an INIT_MODE pass,
 * because each element becomes a clone of the prototype registered for its name. While walking,
 * the serializer keeps the current Xml node, a stack of sibling lists and positions, and a stack
 * of inherited styles that beginInnerStyles pushes and endInnerStyles pops.
 */
using System;
using com.belrabex.common;
using com.belrabex.std;
using com.belrabex.util.graphics;
using com.belrabex.util.css;
using com.belrabex.util.xml;

using com.belrabex.editor.formula.box;

namespace com.belrabex.editor.formula {
	/// <summary>
	/// A box calls back into one instance for every step of its onSerialize, and the field mode
	/// decides what each callback does, so one box method serves all modes.
	/// </summary>
	public class Serializer {
		
		public static readonly int INIT_MODE =0;
		public static readonly int WRITE_MODE=1;
		public static readonly int READ_MODE=2;
		public static readonly int DEFAULT_READ_MODE=3;
		public static readonly int INIT_READ_MODE=4;
		public static readonly int INIT_WRITE_MODE=5;
		public static readonly int GET_TAG_MODE=6;
		public static readonly int GET_BOX_INFO=7;
		public static readonly int GET_NTH_BOX=8;
		public static readonly int SET_ATTRIBUTES=9;

		/// <summary>
		/// Public and read directly by boxes; change it through setMode so that the per-mode state
		/// is reset.
		/// </summary>
		public int mode;

		/// <summary>
		/// Root created by toXml; only WRITE_MODE adds nodes under it.
		/// </summary>
		private Xml doc;
		/// <summary>
		/// Node being written to or read from; beginQTag descends into it and endTagQ climbs back
		/// to its parent.
		/// </summary>
		private Xml current;

		//list of children of the current node
		private int currentPos;
		/// <summary>
		/// Only READ_MODE fills this, with the element children of current; currentPos is the index
		/// of the next one to read.
		/// </summary>
		private Array<Xml> currentList;

		/// <summary>
		/// Static, so the prototypes registered in INIT_MODE are shared by every Serializer
		/// instance and stay until replaced by a later registration of the same tag.
		/// </summary>
		public static Hash<AbstractBox> tag2Box=new Hash<AbstractBox>();
		/// <summary>
		/// Name of the next element, taken by beginTagQFirst before the optional tags are tried,
		/// since in READ_MODE the element decides which optional tag applies.
		/// </summary>
		private string beginTagQName;
		private bool isTopBox ;

		//stores the currentPos and currentList when we push a node
		private ArrayInt stackCurrentPos=new ArrayInt();
		private Array<Array<Xml>> stackCurrentList=new Array<Array<Xml>>();

		/// <summary>
		/// Stack of inherited styles; beginInnerStyles pushes and endInnerStyles pops, so calls
		/// must stay paired.
		/// </summary>
		private Array<BoxStyleInterface> styles= new Array<BoxStyleInterface>();
		/// <summary>
		/// Style inherited from the enclosing boxes, joined with each box's local style on the way
		/// down.
		/// </summary>
		private BoxStyleInterface currentStyle=new BoxStyle();
		/// <summary>
		/// Attribute hash used instead of Xml in INIT_READ_MODE, INIT_WRITE_MODE and
		/// SET_ATTRIBUTES; "#text" holds the text of the box.
		/// </summary>
		private Hash<string> atts ;

		/// <summary>
		/// storeTag answers GET_TAG_MODE; storeQTag remembers the optional tag chosen in beginTagQ
		/// for beginTagQLast.
		/// </summary>
		private string storeTag;
		private string storeQTag;

		/// <summary>
		/// Recreated by setMode(GET_BOX_INFO) and again in serializeBox for each box, so it holds
		/// only the last box serialized.
		/// </summary>
		private BoxInfo boxInfo;
	
		/// <summary>
		/// In GET_NTH_BOX, beginQTag numbers boxes from 0 in the order they begin and keeps the one
		/// numbered findBoxNumber.
		/// </summary>
		private AbstractBox nthbox;
		private int findBoxNumber;
		private int currentBoxNumber;

		private DefaultStylesProvider defaultStyles;
		/// <summary>
		/// Box most recently begun; endInnerStyles reads its type and styles.
		/// </summary>
		private AbstractBox currentBox;

		/// <summary>
		/// A null provider leaves defaultStyles null, and getDefaultStylesByBox then falls back to
		/// the inherited style alone.
		/// </summary>
		public Serializer(DefaultStylesProvider defaultStyles) {
			mode=INIT_MODE;
			isTopBox=true;
			if (defaultStyles!=null) {
				this.defaultStyles=defaultStyles;
			}
		}

		/// <summary>
		/// Besides setting mode, resets the state that mode fills: a new atts for INIT_WRITE_MODE,
		/// a new boxInfo for GET_BOX_INFO, and the box counter for GET_NTH_BOX.
		/// </summary>
		public void setMode(int m) {
			mode=m;
			if (mode==INIT_WRITE_MODE) {
				atts=new Hash<string>();
			}
			if (mode==GET_BOX_INFO) {
				boxInfo=new BoxInfo();
			}
			if (mode==GET_NTH_BOX) {
				currentBoxNumber=0;
			}
		}

		public int getMode() {
			return mode;
		}

		public string exchangeString(string name,string s,string dflt) {
			return exchangeObject(name,s,dflt,"string");
		}

		/// <summary>
		/// Arrays travel as a single space-separated attribute: ["a","b"] is written as "a b", and
		/// reading "a  b" gives back ["a","b"] because split drops the empty pieces.
		/// </summary>
		public string[] exchangeStringArray(string name,string[] s,string[] dflt) {
			if (mode==WRITE_MODE||mode==INIT_WRITE_MODE) {
				exchangeString(name,join(s),join(dflt));
				return s;
			}else if (mode==DEFAULT_READ_MODE) {
				return dflt;
			}else if (mode==READ_MODE||mode==INIT_READ_MODE||mode==SET_ATTRIBUTES) {
				return split(exchangeString(name,null,join(dflt)));
			}else return s;
		}

		/// <summary>
		/// The style hash travels as one CSS string; a null result, such as on a null read, is
		/// passed on as null instead of an empty hash.
		/// </summary>
		public Hash<string> exchangeStyle(string name,Hash<string> h,Hash<string> dflt) {
			string s;
			string ss;
			
			s=CSSUtils.hashToCss(h);
			ss=CSSUtils.hashToCss(dflt);
			s=exchangeString(name,s,ss);
			if (s==null) return null;
			return CSSUtils.cssToHash(s);
		}
	
		//tries to exchange an object.
		//This method returns an string representation of obj
		public string exchangeObject(string name,object obj,object dflt,string type) {
			// Names starting with "#" are not Xml attributes, so the Xml modes skip them, while
			// INIT_READ_MODE still reads them from atts.
			string s;

			if (mode==WRITE_MODE) {
				if (!StringTools.StartsWith(name, "#")) {
					// A value equal to its default is removed instead of written, so defaults
					// never appear in the output and READ_MODE restores them from dflt.
					if (obj==null || (obj==dflt && obj==null) || obj.Equals(dflt)) {
						current.remove(name);
					} else {
						current.set(name,obj.ToString());
					}
				}
			}else if (mode==READ_MODE) {
				if (!StringTools.StartsWith(name, "#")) {
					s=WXmlUtils.getAttribute(current,name);
					// A missing attribute reads as the default's string form.
					if (s==null) return safeToString(dflt);
					return s;
				}
			}else if (mode==DEFAULT_READ_MODE) {
				if (!StringTools.StartsWith(name, "#")) return safeToString(dflt);
			}else if (mode==INIT_READ_MODE || mode==SET_ATTRIBUTES) {
				//an attribute, replaced on latter XML reads by the style #text content.
				if (mode==INIT_READ_MODE || !StringTools.StartsWith(name, "#")) {			
					s=atts.get(name);
					if (s==null) return safeToString(dflt);
					return s;
				}
			}else if (mode==INIT_WRITE_MODE) {
				if (obj==null) {
					atts.remove(name);
				} else {
					atts.set(name,obj.ToString());
				}
			}else if (mode==GET_BOX_INFO) {
				// Each exchanged property is recorded as [name, value, default, type] without
				// touching the Xml.
				object[] po;
				
				po=new object[4];
				po[0]=name;
				po[1]=obj;
				po[2]=dflt;
				po[3]=type;				
				boxInfo.props.push(po);
			}
			// The fallback result for every mode and every branch that returned nothing above: the
			// string form of the value the box passed in.
			return safeToString(obj);
		}
		
		public string safeToString(object obj) {
			if (obj==null) return null;
			else return obj.ToString();			
		}
		
		public bool exchangeBoolean(string name,bool b,bool dflt) {
			string s;

			// The result is true only for the exact string "true"; a null result gives back dflt.
			s=exchangeObject(name,StdBoolean.valueOf(b),StdBoolean.valueOf(dflt),"boolean");
			if (s==null) return dflt;
			return s.Equals("true");
		}
		
		public int exchangeInteger(string name,int b,int dflt) {
			string s;

			s=exchangeObject(name,b,dflt,"integer");
			if (s==null) return dflt;
			return Std.parseInt(s);
		}

		/// <summary>
		/// Touches neither Xml nor atts: WRITE_MODE returns v and every other mode returns dflt.
		/// </summary>
		public int exchangeChoice(string name,int v,string[] ss,int dflt) {
			if (mode==WRITE_MODE) return v;
			return dflt;
		}

		/// <summary>
		/// Raw node text to the characters it stands for: MathML named entities, character
		/// references and the XML entities are decoded; an unknown name stays as it is.
		/// </summary>
		private static string unescapeText(string raw) {
			// Group 1 holds the reference without "&" and ";", for example "lt" for "&lt;" or
			// "#x41" for "&#x41;"; if translateEntity throws, the whole match is kept as it was.
			return System.Text.RegularExpressions.Regex.Replace(raw,"&(#x[0-9a-fA-F]+|#[0-9]+|[A-Za-z][A-Za-z0-9]*);",m=>{
				try {
					return com.belrabex.chartparsing.XMLConverter.translateEntity(m.Groups[1].Value);
				} catch (Exception) {
					return m.Value;
				}
			});
		}

		public string exchangeText(string s,string dflt) {
			Xml t;
			string ss;

			// WRITE_MODE escapes the text when writing and READ_MODE unescapes it when reading, so
			// text with markup characters survives the round trip.
			if (mode==WRITE_MODE) {
				// Xml keeps text raw (as written), so the box text is escaped here.
				t=WXmlUtils.createPCData(current,WXmlUtils.htmlEscape(s));
				current.addChild(t);
			}else if (mode==READ_MODE) {
				s=dflt;
				// Reads only the first child node of the current element; without one, dflt is
				// returned.
				t=current.firstChild();
				if (t!=null) {
					s=unescapeText(WXmlUtils.getNodeValue(t));
				}
			}else if (mode==INIT_READ_MODE) {
				//When initializing on read mode, the replecemet of #text is stored in "#text" of atts
				ss=atts.get("#text");
				if (ss==null) return safeToString(dflt);
				return ss;
			}else if (mode==INIT_WRITE_MODE) {
				//On initilization we do not write #text, we store it into "#text".
				if (s==null) {
					atts.remove("#text");
				}else {
					atts.set("#text",s);
				}				
			}
			return s;
		}

		//tells the serializer to begin to write an optional node named tag.
		//Current is the int mode on which the optional node is sent to serialize
		//desired is the mode on which the node is serialized
		public int beginTagQ(AbstractBox box,string tag,int current,int desired) {
			// In INIT_MODE every optional tag is registered, so any of them can be resolved to
			// this box while reading.
			if (mode==INIT_MODE) {
				storeTag=null;
				tag2Box.set(tag,box);
			}
			if (mode==GET_TAG_MODE) {
				if (current==desired) storeTag=tag;
			}
			if (mode==GET_BOX_INFO) {
				if (current==desired) storeQTag=tag;
			}
			
			if (mode==WRITE_MODE) {
				if (current==desired) storeQTag=tag;
			}

			// When the pending element name matches, the caller's mode switches to desired, so the
			// element picks which optional branch is read.
			if (mode==READ_MODE) {
				if (beginTagQName.Equals(tag)) {
					storeQTag=tag;
					return desired;
				}
			}
			return current;
		}
		
		//we assume we serialize a set of optional tags. In read mode we dont know the
		//name of th first tag because it is optional. We need to store it.
		public void beginTagQFirst() {
			Xml t;
			
			if (mode==READ_MODE) {
				// Looks at the next element without consuming it, so beginTag can still take it
				// afterwards.
				t=currentList[currentPos];
				beginTagQName=t.nodeName;
			}
		}

		//the mode of the current serialization is reset to the mode of the last
		//beginTagQ. Box is the box that holds the beginTagQ
		//example: <q><t/></q> <q/> where q is optional and beginTagQ are tagged as A t as B
		//after reading <q><t/></q> this method changes the mode to B and serializes <t> on mode B
		//but when reading <q></q> only trigers onSerialize which sets storeQTag to A but
		//beginTag(box,storeQTag) is not called and type q is never seialized
		//This method serialize q on mode A 
		public void beginTagQLast(AbstractBox box) {
			// Only acts after a beginTagQ has stored a tag, and then requires that element to be
			// present.
			if (storeQTag!=null) beginTag(box,storeQTag);
		}

		//tells the serializer to begin to write a necessary node named tag
		public void beginTag(AbstractBox box, string tag) {
			bool t=beginQTag(box,tag);
			// beginQTag only fails in READ_MODE, when the next element is missing or has another
			// name.
			if (!t) throw new Error("Tag "+tag+" not found.");
		}

		public bool beginQTag(AbstractBox box, string tag) {
			Xml t;
			currentBox=box;
			if (mode==INIT_MODE) {
				tag2Box.set(tag, box);	
			}
			if (mode==GET_TAG_MODE) {
				storeTag=tag;
			}
			if (mode==GET_BOX_INFO) {
				boxInfo.tagName=tag;
			}
			if (mode==WRITE_MODE) {
				t=current.createElement(tag);
				current.addChild(t);
				current=t;
				// Styles are begun after the element is created and entered, so their attributes
				// land on the new element.
				beginInnerStyles(box);
			}
			if (mode==GET_NTH_BOX) {
				if (currentBoxNumber==findBoxNumber) {
					nthbox=box;
				}
				currentBoxNumber++;
			}
			
			if (mode==READ_MODE) {
				if (pushNext(tag)) {
					beginInnerStyles(box);
				}else {
					return false;
				}
			}
			if (mode==SET_ATTRIBUTES || mode==INIT_WRITE_MODE) {
				beginInnerStyles(box);
			}
			return true;
		}

		//try to begin a node with the name tag. Returns false if the next node has another name
		private bool pushNext(string tag) {
			Xml t;
			// Advances the parent's position before saving it, so after the matching popCurrent
			// reading resumes at the next sibling.
			if (!(currentPos<currentList.Length)) return false;
			t=currentList[currentPos];
			if (!t.nodeName.Equals(tag)) return false;
			currentPos++;
			pushCurrent();
			current=t;
			currentPos=0;
			// Only element children are listed, so text nodes are never taken for boxes.
			currentList=WXmlUtils.getElements(current);
			return true;
		}

		//end a node of type t
		public void endTagQ() {
			// Modes other than WRITE_MODE and READ_MODE neither move nor pop here.
			if (mode==WRITE_MODE) {
				endInnerStyles();
				current=current.parent();
			}else if (mode==READ_MODE) {
				endInnerStyles();
				popCurrent();
			}
		}
		
		//end a necessary node named tag
		public void endTag(string tag) {
			string s;

			if (mode==WRITE_MODE) {
				s=current.nodeName;
				// Only WRITE_MODE checks the name; READ_MODE trusts the pairing of begin and end
				// calls.
				if (!s.Equals(tag)) throw new Error("Begin and end tags do not match.");
			}
			endTagQ();
		
		}

		private void pushCurrent() {
			stackCurrentList.push(currentList);
			stackCurrentPos.push(currentPos);
		}

		private void popCurrent() {
			currentList=stackCurrentList.pop();
			currentPos=stackCurrentPos.pop();
			current=current.parent();
		}

		public void serializeChildren(AbstractBox box) {
			bool isTopB;
			AbstractBox t;
	
			// isTopBox is cleared while the children are serialized and restored afterwards, so
			// nested calls see it false.
			isTopB=isTopBox;
			isTopBox=false;
			
			if (mode==WRITE_MODE || mode==GET_NTH_BOX) {
				for (int ik=0;ik<box.getCount();ik++) {
					serializeBox(box.getChild(ik));
				}				
			}else if (mode==READ_MODE) {
				// noTrim stays true while children are appended one by one, and updatePositions
				// runs once after the last append.
				box.noTrim=true;
				do {
					t=getNextChildren();
					if (t!=null) box.appendBox(t);
				}while (t!=null);
				box.noTrim=false;
				box.updatePositions();
			}
			isTopBox=isTopB;
		}
		
		public void serializeChildrenOrder(AbstractBox box, int[] pos) {
			int ik;
			AbstractBox[] bs;
			
			if (mode==WRITE_MODE || mode==GET_NTH_BOX) {
				for (ik=0;ik<pos.Length;ik++) serializeBox(box.getChild(pos[ik]));
			}else if (mode==READ_MODE) {
				bs=new AbstractBox[pos.Length];
				// The kth element read goes to slot pos[k], which reverses the write order. With
				// pos {1,0}, child 1 is written first; on read the first element fills bs[1], the
				// second bs[0], and appending bs in index order restores the original order.
				for (ik=0;ik<pos.Length;ik++) bs[pos[ik]]=getNextChildren();
				for (ik=0;ik<pos.Length;ik++) box.appendBox(bs[ik]);
			}
		}

		public void serializeChildrenInverseOrder(AbstractBox box) {
			if (mode==WRITE_MODE || mode==GET_NTH_BOX) {
				int ik;
				int lim=box.getCount();

				// Children are written last to first; on read each is inserted at index 0, so C,
				// B, A read back as A, B, C.
				for (ik=0;ik<box.getCount();ik++) {
					serializeBox(box.getChild(lim-ik-1));
				}
			}else if (mode==READ_MODE) {
				AbstractBox t;

				do {
					t=getNextChildren();
					if (t!=null) box.insertBox(0,t);
				}while (t!=null);
			}
		}

		public void serializeChild(AbstractBox box,int i) {
			if (mode==WRITE_MODE || mode==GET_NTH_BOX) {
				serializeBox(box.getChild(i));
			}else if (mode==READ_MODE) {
				AbstractBox t=getNextChildren();
				// Reads the next element whatever i is, so children must be read in the order they
				// were written.
				box.appendBox(t);
			}
		}
		
		//only called on READ_MODE
		private AbstractBox getNextChildren() {
			Xml t;
			AbstractBox bcloned;
			AbstractBox box;

			if (currentPos<currentList.Length) {
				t=currentList[currentPos];
				// Throws on an element name no box registered in INIT_MODE. Serializing the clone
				// runs its beginTag, which consumes the element and advances currentPos.
				box=tag2Box.get(t.nodeName);
				if (box==null) throw new Error("Unknown node "+t.nodeName);
				bcloned=box.cloneBox();
				serializeBox(bcloned);
				return bcloned;
			}else return null;
		}

		public void serializeBox(AbstractBox box) {
			if (mode==GET_BOX_INFO) {
				boxInfo=new BoxInfo();
			}
			box.onSerialize(this);
		}

		public Xml toXml(AbstractBox box) {
			doc=Xml.createDocument();
			current=doc;
			serializeBox(box);
			// After balanced begin and end calls, current is back at doc; an element named
			// "__document" is also mapped back to the document root.
			if (current.nodeType==Xml.Element && current.nodeName.Equals("__document")) {
				current=doc;
			}
			return current;
		}

		public AbstractBox fromXml(Xml xml) {
			AbstractBox box;
			TextBox tb;
			string s;

			current=xml;
			currentList=WXmlUtils.getElements(xml);
			currentPos=0;
			// Reads only the first element child of xml; with no element child, the unescaped
			// string form of xml becomes a TextBox.
			box=getNextChildren();
			if (box==null) {
				tb=new TextBox();
				s=xml.ToString();
				tb.setText(WXmlUtils.htmlUnescape(s));
				return tb;
			}else return box;
		}

		private BoxStyleInterface getDefaultStylesByBox(AbstractBox box) {
			BoxStyleInterface s2;
			BoxStyleInterface s;
			BoxStyle x;
			
			// Without a provider, only the inherited style counts as the default.
			if (this.defaultStyles==null) return currentStyle;
			s2=defaultStyles.getDefaultStyles();
			s=defaultStyles.getDefaultStyle(box);
			// Global defaults, then the box's own default, then the inherited style, joined in
			// that order; DISPLAY_STYLE_FLAG is then removed from the result.
			x=BoxStyle.join(s2,s);
			x=BoxStyle.join(x,currentStyle);
			x.removeFromFlag(BoxStyle.DISPLAY_STYLE_FLAG);
			return x;
		}

		//Begins some attributes with mtx style
		//must be called also on set_attributes mode
		public void beginInnerStyles(AbstractBox box) {
			BoxStyleInterface defaultBoxStyle;	//default for the box
			BoxStyle locallystyled,i;
			bool isState,isBold,isItalic;
			string mathvariant_font;
			string displaystyle;
			string mathcolor,mathbackground;
			string display;
			string classtype,alignment,rtl;

			styles.push(currentStyle);
			defaultBoxStyle=getDefaultStylesByBox(box);
			defaultBoxStyle=normalizeBoldItalic(defaultBoxStyle,null);

			// Only what differs from the defaults is kept, so only those properties are written as
			// attributes.
			locallystyled=BoxStyle.removeEqual(box.styles, defaultBoxStyle);
			// After normalizing, bold and italic are either both set or both unset, so the
			// mathvariant below sees both.
			locallystyled=normalizeBoldItalic(locallystyled,defaultBoxStyle);


			isState=false;isBold=false;isItalic=false;
			mathvariant_font=null;

			bool isMathvariantFont=locallystyled.isFlagMask(BoxStyle.MATHVARIANT_FONT_FLAG);
			if (locallystyled.isFlagMask(BoxStyle.BOLD_FLAG)
					|| locallystyled.isFlagMask(BoxStyle.ITALIC_FLAG) 
					|| isMathvariantFont) {
				isState=true;
				isBold=locallystyled.isFlag(BoxStyle.BOLD_FLAG);
				isItalic=locallystyled.isFlag(BoxStyle.ITALIC_FLAG);
			}

			// Example: bold only, with font "fraktur", gives "bold-fraktur"; neither bold nor
			// italic, with font "script", gives just "script".
			if (isState) {
				if (isItalic && isBold) {
					mathvariant_font="bold-italic";
				}else if (isBold){
					mathvariant_font="bold";
				}else if (isItalic){
					mathvariant_font="italic";
				}else {
					mathvariant_font="normal";
				}
				if (isMathvariantFont) {
					if (mathvariant_font.Equals("normal")) {
						mathvariant_font=locallystyled.getMathVariantFont();
					} else {
						mathvariant_font += "-" + locallystyled.getMathVariantFont();
					}
				}
			} else {
				mathvariant_font = "";//fixed:""
			}
			
			Hash<string> h = null;
			if (mode == WRITE_MODE) {
				h = BoxStyle.getParams (locallystyled);
			}
			// Only WRITE_MODE supplies the style hash; in READ_MODE the parsed "style" attribute
			// is joined into the local style.
			h = exchangeStyle ("style", h, null);
			if (h != null && mode == READ_MODE) {
				i = new BoxStyle ();
				i.setParams (h);
				locallystyled.joinMe (i);
			}
			
			classtype="";
			if (locallystyled.isFlagMask(BoxStyle.CLASSTYPE_FLAG)) {
				classtype=locallystyled.getClassType();
			}
			// Each attribute below is exchanged with default "", so an empty value is left out
			// when writing and reads back as "".
			classtype=exchangeString("class",classtype,"");
			if (classtype!="") {
				locallystyled.setClassType(classtype);
			}

			rtl="";
			if (locallystyled.isFlagMask(BoxStyle.RTL_FLAG)) {
				rtl = locallystyled.isFlag(BoxStyle.RTL_FLAG) ? "rtl" : "ltr";
			}
			alignment=exchangeString("dir", rtl,"");
			if (alignment.Length>0) {
				locallystyled.setFlag(BoxStyle.RTL_FLAG, alignment.Equals("rtl"));
			}

			string allowMathmlPositionable = "";
			if (locallystyled.isFlagMask (BoxStyle.POSITIONABLE_FLAG)) {
				allowMathmlPositionable = locallystyled.isFlag (BoxStyle.POSITIONABLE_FLAG) ? "true" : "false";
			}
			string positionable = exchangeString ("wrs:positionable", allowMathmlPositionable, "");
			if (positionable.Length > 0) {
				bool isPositionable = !positionable.Equals ("false");
				locallystyled.setFlag (BoxStyle.POSITIONABLE_FLAG, isPositionable);
			}

			mathvariant_font=exchangeString("mathvariant",mathvariant_font,"");
			mathcolor="";
			if (locallystyled.isFlagMask(BoxStyle.COLOR_FLAG)) {
				mathcolor=CSSUtils.intToColor(locallystyled.getColor());
			}	
			mathcolor=exchangeString("mathcolor",mathcolor,"");
			mathbackground="";
			if (locallystyled.isFlagMask(BoxStyle.BACKGROUNDCOLOR_FLAG)) {
				mathbackground=CSSUtils.intToColor(locallystyled.getBackgroundColor());
			}	
			mathbackground=exchangeString("mathbackground",mathbackground,"");
			displaystyle="";
			display = "";
			if (locallystyled.isFlagMask(BoxStyle.DISPLAY_STYLE_FLAG)) {
				// The top box uses display block/inline and any other box uses displaystyle
				// true/false; on read both set the same flag.
				if (box.isTopBox()) {
					display = locallystyled.isFlag (BoxStyle.DISPLAY_STYLE_FLAG) ? "block" : "inline";

				}else {
					displaystyle=locallystyled.isFlag(BoxStyle.DISPLAY_STYLE_FLAG)?"true":"false";
				}
			}
			displaystyle=exchangeString("displaystyle",displaystyle,"");
			display = exchangeString ("display", display, "");
			alignment="";
			if (locallystyled.isFlagMask(BoxStyle.ALIGN_FLAG)) {
				alignment=BoxStyle.alignToString(locallystyled.getAlign());
			}
			alignment=exchangeString("indentalign", alignment,"");
			
			string mathsizestr = "";
			if (locallystyled.isFlagMask(BoxStyle.PIXELS_SIZE_FLAG)) {
				// Pixel size is written with a "px" suffix, for example 14 gives "14px", and is
				// read back as the fontSize param.
				mathsizestr = locallystyled.getFontSize() + "px";
			}
			mathsizestr = exchangeString ("mathsize", mathsizestr, "");



			if (mode == READ_MODE || mode == SET_ATTRIBUTES) {

				bool isMathItalic = isItalic;
				bool isMathBold = isBold;
				bool mathfont = isItalic;
				isMathvariantFont = false;

				// The prefix sets bold and italic: "bold-script" gives bold, not italic, and then
				// font "script" below; "normal" clears both.
				if (mathvariant_font.StartsWith ("bold-italic")) {
					isMathvariantFont = true;
					isMathBold = true;
					mathfont = isMathItalic = true;
				} else if (mathvariant_font.StartsWith ("bold")) {
					isMathvariantFont = true;
					isMathBold = true;
					mathfont = isMathItalic = false;
				} else if (mathvariant_font.StartsWith ("italic")) {
					isMathvariantFont = true;
					isMathBold = false;
					mathfont = isMathItalic = true;
				} else if (mathvariant_font.Equals ("normal")) {
					isMathvariantFont = true;
					isMathBold = false;
					mathfont = isMathItalic = false;
				}

				if (!mathfont) {
					// A double-struck font is only taken when not bold, so "bold-double-struck"
					// sets no font here.
					if (mathvariant_font.EndsWith ("fraktur") ||
					    mathvariant_font.EndsWith ("script") ||
					    (mathvariant_font.EndsWith ("double-struck") && !isMathBold)) {

						isMathvariantFont = true;

						string mathvariant = "";
						if (mathvariant_font.EndsWith ("fraktur")) mathvariant = "fraktur";
						else if (mathvariant_font.EndsWith ("double-struck")) mathvariant = "double-struck";
						else if (mathvariant_font.EndsWith ("script")) mathvariant = "script";
						locallystyled.setMathVariantFont (mathvariant);
					}
				}

				if (isMathvariantFont) {
					bool forceSetFlag = false;
					if (box.isTextBox ()) {
						TextBox tb = (TextBox)box;
						// In READ_MODE this reads the text of the current element; text of more
						// than one character in a TEXT_MI box forces the italic flag to be stored.
						string ss = exchangeText (null, "");
						if (ss != null && ss.Length > 1) {
							forceSetFlag = tb.type == TextBox.TEXT_MI;
						}
					}

					// Italic is stored when it differs from the default, when forced above, or
					// when the box is not a text box; bold follows the same rule without the
					// forcing.
					if (defaultBoxStyle == null ||defaultBoxStyle.isFlag(BoxStyle.ITALIC_FLAG) != isMathItalic ||
					    forceSetFlag || !box.isTextBox()
					    ) {
						locallystyled.setFlag(BoxStyle.ITALIC_FLAG,isMathItalic);
					}
					if (defaultBoxStyle == null ||defaultBoxStyle.isFlag(BoxStyle.BOLD_FLAG) != isMathBold || !box.isTextBox()) {
		                locallystyled.setFlag(BoxStyle.BOLD_FLAG,isMathBold);
		            }

						
					
				}

				if (mathcolor.Length>0) {
					// The colour is parsed the same way as mathbackground, so hex and named
					// colours are accepted.
					locallystyled.setColor(CSSUtils.colorToInt(mathcolor));
				}
				// A "transparent" background is ignored and leaves any background already set.
				if (mathbackground.Length > 0 && !mathbackground.Equals ("transparent")) {
					locallystyled.setBackgroundColor (CSSUtils.colorToInt (mathbackground));
				}
				if (displaystyle.Length > 0) {
					locallystyled.setFlag (BoxStyle.DISPLAY_STYLE_FLAG, "true".Equals (displaystyle));
				}
				if (display.Length > 0) {
					if (display.Equals ("block")) {
						locallystyled.setFlag (BoxStyle.DISPLAY_STYLE_FLAG, true);
					}else if (display.Equals ("inline")) {
						locallystyled.setFlag (BoxStyle.DISPLAY_STYLE_FLAG, false);
					}
				}
				if (alignment.Length>0) {
					locallystyled.setAlign(BoxStyle.stringToAlign(alignment));
				}
				if (mathsizestr.Length>0) {
					locallystyled.setParam("fontSize",mathsizestr);
				}
				// In READ_MODE and SET_ATTRIBUTES the box's styles are replaced by the parsed
				// local style.
				box.styles=locallystyled;
			}
			// The joined style becomes the inheritance for child boxes until endInnerStyles pops
			// it.
			currentStyle = BoxStyle.join (currentStyle, locallystyled);
		}

		//ends a mtx style. Must be called on every mode.
		public void endInnerStyles() {
			// Must pair with a beginInnerStyles, or later boxes inherit the wrong style.
			currentStyle=styles.pop();
			//In read mode when a formulabox is initialized with an string (<math>Hozlo</math>)
			//the attribute isItalic must be set to its defualt value.
			if (mode==READ_MODE && currentBox.isTextBox()) {
				// Applies only in READ_MODE when defaultStyles is set; if auto-italic is
				// off and no italic was read, the default italic is set explicitly.
				if (defaultStyles!=null && !defaultStyles.isAutoItalicEnabled() && 
						!currentBox.styles.isFlagMask(BoxStyle.ITALIC_FLAG)) {
					currentBox.styles.setFlag(BoxStyle.ITALIC_FLAG, 
							getDefaultStylesByBox(currentBox).isFlag(BoxStyle.ITALIC_FLAG));
				}
			}
		}

		public string getStoreTag() {
			return storeTag;
		}

		public BoxInfo geStoreBoxInfo() {
			return boxInfo;
		}

		public void setDefaultStylesProvider(DefaultStylesProvider dsp) {
			defaultStyles=dsp;			
		}
		
		public AbstractBox getNthBox() {
			return nthbox;
		}
			
		public void setFindBoxNumber(int n) {
			findBoxNumber=n;
		}
		
		/// <summary>
		/// Example: b1 has italic=true and bold unset, b2 has bold=true, so the copy gets
		/// bold=true; with b2 null the missing flag is set to false. b1 is left untouched.
		/// </summary>
		private BoxStyle normalizeBoldItalic(BoxStyleInterface b1, BoxStyleInterface b2) {
			BoxStyle s;
			bool b;

			s=BoxStyle.newBoxStyle(b1);
			if (b1.isFlagMask(BoxStyle.ITALIC_FLAG)) {
				if (!b1.isFlagMask(BoxStyle.BOLD_FLAG)) {
					b=b2!=null && b2.isFlag(BoxStyle.BOLD_FLAG);
					s.setFlag(BoxStyle.BOLD_FLAG,b);
				}
			}else if (b1.isFlagMask(BoxStyle.BOLD_FLAG)) {
				b=b2!=null && b2.isFlag(BoxStyle.ITALIC_FLAG);
				s.setFlag(BoxStyle.ITALIC_FLAG,b);
			}
			return s;
		}
		
		//split and join could be static functions in StdString, but it must be done on external lib

		public static string[] split(string s) {
			if (s==null) return null;
			string[] ss1;
			int k,ik;
			string s1;
			string[] ss2;
			char[] t=new char[1];
			t[0]=' ';

			// Pieces left empty by repeated spaces are compacted in place; a new, shorter array is
			// made only if some were dropped, and "" gives an empty array.
			ss1=s.Split(t);
			k=0;
			for (ik=0;ik<ss1.Length;ik++) {
				s1=ss1[ik];
				if (s1.Trim().Length!=0) {
					ss1[k++]=s1;
				}
			}
			if (k==ss1.Length) return ss1;
			else {
				ss2=new string[k];
				for (ik=0;ik<k;ik++) {
					ss2[ik]=ss1[ik];
				}
				return ss2;
			}
		}

		/// <summary>
		/// Null gives null and an empty array gives "", so null and empty stay distinct in
		/// WRITE_MODE.
		/// </summary>
		public static string join(string[] ss) {
			if (ss==null) return null;
			StringBuf sb=new StringBuf();
			for (int ik=0;ik<ss.Length;ik++) {
				if (ik>0) sb.add(" ");
				sb.add(ss[ik]);
			}
			return sb.ToString();
		}
		
		public Hash<string> getAttributes() {
			return atts;
		}
		
		/// <summary>
		/// Set before INIT_READ_MODE or SET_ATTRIBUTES, since those modes read atts without
		/// creating it.
		/// </summary>
		public void setAttributes(Hash<string> atts) {
			this.atts=atts;
		}	

		public DefaultStylesProvider getDefaultStyles() {
			return defaultStyles;
		}
	}
}
