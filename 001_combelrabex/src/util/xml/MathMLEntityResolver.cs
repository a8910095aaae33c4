/*
 * Turns a MathML entity name into an integer code point, or -1 when the name is unknown. The
 * static constructor parses a fixed table of name=hex pairs once into a dictionary that every
 * instance shares. resolveEntity looks in that dictionary first and falls back to
 * WebUtility.HtmlDecode only when the name is missing, so a name in the table takes its table
 * value even where HTML gives it another. Instances hold no state of their own.
 */
using System.Collections.Generic;

namespace com.belrabex.util.xml {
	/// <summary>Resolves MathML named entities to code points: the HTML 4 names through WebUtility, plus the
	/// MathML names below that HTML 4 lacks or maps otherwise (name=hex code point). Names are case sensitive.</summary>
	public class MathMLEntityResolver {
		/// <summary>
		/// Entries are separated by single spaces, and each holds one '=' with the name before it
		/// and a hexadecimal code point, without prefix, after it. A doubled, leading or trailing
		/// space yields an empty entry with no '=', and Substring(0, -1) then throws inside the
		/// static constructor, which leaves the type unusable. Names are compared exactly as
		/// written, so "pm" and "PM" are different keys.
		/// </summary>
		private static readonly string MATHML_NAMES =
			"InvisibleTimes=2062 it=2062 ApplyFunction=2061 af=2061 InvisibleComma=2063 ic=2063 PlusMinus=B1 pm=B1"
			+ " MinusPlus=2213 mp=2213 mnplus=2213 ThinSpace=2009 VeryThinSpace=200A MediumSpace=205F NegativeThinSpace=200B"
			+ " NegativeMediumSpace=200B NegativeThickSpace=200B NegativeVeryThinSpace=200B ZeroWidthSpace=200B"
			+ " NonBreakingSpace=A0 NoBreak=2060 NewLine=A Tab=9 DifferentialD=2146 dd=2146 ExponentialE=2147 ee=2147"
			+ " exponentiale=2147 ImaginaryI=2148 ii=2148 Integral=222B Sum=2211 Product=220F Coproduct=2210 PartialD=2202"
			+ " Del=2207 NotEqual=2260 leq=2264 GreaterEqual=2265 geq=2265 GreaterFullEqual=2267 LessFullEqual=2266 leqq=2266"
			+ " geqq=2267 lE=2266 gE=2267 leqslant=2A7D geqslant=2A7E les=2A7D ges=2A7E LessSlantEqual=2A7D"
			+ " GreaterSlantEqual=2A7E ll=226A gg=226B Lt=226A Gt=226B NestedLessLess=226A NestedGreaterGreater=226B nle=2270"
			+ " nge=2271 nlt=226E ngt=226F nless=226E ngtr=226F approx=2248 TildeTilde=2248 ap=2248 Tilde=223C TildeEqual=2243"
			+ " TildeFullEqual=2245 NotTilde=2241 nsim=2241 ape=224A bumpe=224F doteq=2250 DotEqual=2250 esim=2242"
			+ " EqualTilde=2242 triangleq=225C trie=225C Congruent=2261 NotCongruent=2262 nequiv=2262 Proportional=221D"
			+ " propto=221D vprop=221D Equal=2A75 RightArrow=2192 rightarrow=2192 srarr=2192 LeftArrow=2190 leftarrow=2190"
			+ " slarr=2190 LeftRightArrow=2194 leftrightarrow=2194 UpArrow=2191 uparrow=2191 DownArrow=2193 downarrow=2193"
			+ " UpDownArrow=2195 updownarrow=2195 varr=2195 DoubleRightArrow=21D2 Implies=21D2 Rightarrow=21D2"
			+ " DoubleLeftArrow=21D0 Leftarrow=21D0 DoubleLeftRightArrow=21D4 iff=21D4 Leftrightarrow=21D4 DoubleUpArrow=21D1"
			+ " Uparrow=21D1 DoubleDownArrow=21D3 Downarrow=21D3 mapsto=21A6 map=21A6 RightTeeArrow=21A6 LeftTeeArrow=21A4"
			+ " mapstoleft=21A4 hookleftarrow=21A9 hookrightarrow=21AA larrhk=21A9 rarrhk=21AA longrightarrow=27F6"
			+ " LongRightArrow=27F6 xrarr=27F6 longleftarrow=27F5 LongLeftArrow=27F5 xlarr=27F5 longleftrightarrow=27F7"
			+ " LongLeftRightArrow=27F7 xharr=27F7 Longrightarrow=27F9 DoubleLongRightArrow=27F9 xrArr=27F9 Longleftarrow=27F8"
			+ " DoubleLongLeftArrow=27F8 xlArr=27F8 Longleftrightarrow=27FA DoubleLongLeftRightArrow=27FA xhArr=27FA"
			+ " nearr=2197 searr=2198 nwarr=2196 swarr=2199 rightharpoonup=21C0 leftharpoonup=21BC RightVector=21C0"
			+ " LeftVector=21BC rharu=21C0 lharu=21BC rlarr=21C4 lrarr=21C6 RightArrowLeftArrow=21C4 LeftArrowRightArrow=21C6"
			+ " rightleftarrows=21C4 leftrightarrows=21C6 rlhar=21CC lrhar=21CB Equilibrium=21CC ReverseEquilibrium=21CB"
			+ " rightleftharpoons=21CC leftrightharpoons=21CB Element=2208 in=2208 NotElement=2209 ReverseElement=220B"
			+ " SuchThat=220B SubsetEqual=2286 subseteq=2286 Subset=22D0 subset=2282 SupersetEqual=2287 supseteq=2287"
			+ " Superset=2283 supset=2283 nsube=2288 nsup=2285 nsupe=2289 subsetneq=228A supsetneq=228B Union=22C3"
			+ " Intersection=22C2 bigcup=22C3 bigcap=22C2 xcup=22C3 xcap=22C2 emptyset=2205 varnothing=2205 emptyv=2205"
			+ " ForAll=2200 Exists=2203 NotExists=2204 nexist=2204 nexists=2204 Not=2AEC And=2A53 Or=2A54 wedge=2227 vee=2228"
			+ " CenterDot=B7 centerdot=B7 cdot=10B Cross=2A2F plus=2B lpar=28 rpar=29 lsqb=5B rsqb=5D lbrack=5B rbrack=5D"
			+ " lang=27E8 rang=27E9 lcub=7B rcub=7D lbrace=7B rbrace=7D verbar=7C vert=7C Verbar=2016 Vert=2016 VerticalBar=2223 mid=2223"
			+ " parallel=2225 DoubleVerticalBar=2225 par=2225 nmid=2224 nparallel=2226 angle=2220 measuredangle=2221"
			+ " langle=27E8 rangle=27E9 LeftAngleBracket=27E8 RightAngleBracket=27E9 LeftCeiling=2308 RightCeiling=2309"
			+ " LeftFloor=230A RightFloor=230B ctdot=22EF vellip=22EE dtdot=22F1 utdot=22F0 mldr=2026 ell=2113 hbar=210F"
			+ " planck=210F planckh=210E hslash=210F Re=211C Im=2111 aleph=2135 beth=2136 gimel=2137 naturals=2115"
			+ " integers=2124 rationals=211A reals=211D complexes=2102 primes=2119 Nopf=2115 Zopf=2124 Qopf=211A Ropf=211D"
			+ " Copf=2102 Popf=2119 epsiv=3F5 varepsilon=3F5 straightepsilon=3F5 epsi=3B5 phiv=3D5 varphi=3D5 straightphi=3D5"
			+ " thetav=3D1 vartheta=3D1 varpi=3D6 sigmav=3C2 varsigma=3C2 kappav=3F0 varkappa=3F0 rhov=3F1 varrho=3F1"
			+ " Gammad=3DC gammad=3DD digamma=3DD ohm=3A9 OverBar=203E UnderBar=5F Hat=5E DiacriticalTilde=2DC dot=2D9"
			+ " DiacriticalDot=2D9 DoubleDot=A8 die=A8 Dot=A8 conint=222E oint=222E ContourIntegral=222E Int=222C iiint=222D"
			+ " tint=222D qint=2A0C Sqrt=221A compfn=2218 SmallCircle=2218 CirclePlus=2295 CircleTimes=2297 CircleMinus=2296"
			+ " CircleDot=2299 ominus=2296 odot=2299 osol=2298 star=2606 starf=2605 ast=2A midast=2A percnt=25 dollar=24"
			+ " excl=21 quest=3F colon=3A semi=3B comma=2C period=2E sol=2F bsol=5C num=23 equals=3D lowbar=5F grave=60"
			+ " DiacriticalGrave=60 DiacriticalAcute=B4 sharp=266F flat=266D natural=266E therefore=2234 Therefore=2234"
			+ " because=2235 Because=2235 smallsetminus=2216 setminus=2216 Backslash=2216 setmn=2216 complement=2201 comp=2201"
			+ " top=22A4 bottom=22A5 bot=22A5 UpTee=22A5 DownTee=22A4 vdash=22A2 dashv=22A3 RightTee=22A2 LeftTee=22A3"
			+ " models=22A7 vDash=22A8 Vdash=22A9 ltimes=22C9 rtimes=22CA bowtie=22C8 diamond=22C4 Diamond=22C4 diam=22C4"
			+ " triangle=25B5 utri=25B5 dtri=25BF bigtriangleup=25B3 bigtriangledown=25BD square=25A1 Square=25A1 squ=25A1"
			+ " blacksquare=25AA EmptySmallSquare=25FB mho=2127 angst=C5 OverBrace=23DE UnderBrace=23DF OverParenthesis=23DC"
			+ " UnderParenthesis=23DD OverBracket=23B4 UnderBracket=23B5 circledR=AE copysr=2117 Colon=2237 Proportion=2237"
			+ " coloneq=2254 Assign=2254 eqcolon=2255 prec=227A succ=227B preceq=2AAF succeq=2AB0 PrecedesEqual=2AAF"
			+ " SucceedsEqual=2AB0 Precedes=227A Succeeds=227B sqsubset=228F sqsupset=2290 sqsubseteq=2291 sqsupseteq=2292"
			+ " SquareUnion=2294 SquareIntersection=2293 sqcup=2294 sqcap=2293 uplus=228E UnionPlus=228E bigoplus=2A01"
			+ " bigotimes=2A02 bigodot=2A00 biguplus=2A04 bigsqcup=2A06 bigwedge=22C0 bigvee=22C1 xwedge=22C0 xvee=22C1"
			+ " wr=2240 amalg=2A3F coprod=2210 lmoust=23B0 rmoust=23B1 vArr=21D5 check=2713 checkmark=2713 cross=2717";
		/// <summary>
		/// The key is the entity name without '&amp;' and ';', and the value is its code point.
		/// Only the static constructor writes to it, and only resolveEntity reads it.
		/// </summary>
		private static readonly Dictionary<string, int> names = new Dictionary<string, int>();

		/// <summary>
		/// Runs once, before the class is first used. A name listed twice keeps the value of its
		/// last entry, because assigning through the indexer replaces an existing key instead of
		/// throwing.
		/// </summary>
		static MathMLEntityResolver() {
			foreach (string e in MATHML_NAMES.Split(' ')) {
				// For "pm=B1", i is 2, the key is "pm" and the value is Convert.ToInt32("B1", 16)
				// = 177.
				int i = e.IndexOf('=');
				names[e.Substring(0, i)] = System.Convert.ToInt32(e.Substring(i + 1), 16);
			}
		}

		/// <summary>
		/// There is nothing to set up, because the table is static and is already filled when this
		/// runs.
		/// </summary>
		public MathMLEntityResolver() {
		}

		/// <summary>The code point of &amp;name;, or -1 when the name is unknown.</summary>
		public int resolveEntity(string name) {
			// A name in the table returns at once without using the HTML decoder: for "pm" the
			// result is 177.
			int c;
			if (names.TryGetValue(name, out c)) return c;
			// For any other name, "&name;" is built and HTML-decoded. WebUtility.HtmlDecode
			// returns an unknown reference unchanged, so d == r marks the name as unknown: "foo"
			// gives "&foo;" back, and the result is -1. For "amp", d is "&", which differs from r
			// and is one character long, so the code from Utf8.charCodeAt is returned.
			string r = "&" + name + ";", d = System.Net.WebUtility.HtmlDecode(r);
			// A name that decodes to more than one character, as counted by Utf8.getLength, gives
			// -1, because one int can carry only one code point.
			return d != r && com.belrabex.system.Utf8.getLength(d) == 1 ? com.belrabex.system.Utf8.charCodeAt(d, 0) : -1;
		}
	}
}
