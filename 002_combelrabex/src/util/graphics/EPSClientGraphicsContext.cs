namespace com.belrabex.util.graphics {
	using com.belrabex.std;

	/// <summary>
	/// Records the drawing as Encapsulated PostScript. The body is the PDF writer's, run through a
	/// prolog that defines the PDF operators it uses in PostScript; glyphs are outlines, so
	/// basePath and embedFonts have nothing to refer to.
	/// </summary>
	public class EPSClientGraphicsContext : PDFClientGraphicsContext {
		private static readonly string PROLOG = "/m {moveto} bind def /l {lineto} bind def /c {curveto} bind def /h {closepath} bind def\n"
			+ "/f {fill} bind def /S {stroke} bind def /w {setlinewidth} bind def /d {setdash} bind def\n"
			+ "/rg {setrgbcolor} bind def /RG {setrgbcolor} bind def /q {gsave} bind def /Q {grestore} bind def\n"
			+ "/cm {matrix astore concat} bind def\n"
			+ "/re {4 2 roll moveto 1 index 0 rlineto 0 exch rlineto neg 0 rlineto closepath} bind def\n";

		public EPSClientGraphicsContext(ClientGraphicsContext metrics, string basePath, string mathml, bool embedFonts, string backgroundColor) : base(metrics, mathml, backgroundColor, -1) {
		}

		/// <summary>The EPS; the MathML source is kept in a comment, other than ASCII as character references.</summary>
		public string getEPS(int width, int height, int baseline) {
			StringBuf eps = new StringBuf();
			eps.add("%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 " + (int) System.Math.Ceiling(width * PT) + " " + (int) System.Math.Ceiling(height * PT) + "\n");
			eps.add("%%HiResBoundingBox: 0 0 " + num(width * PT) + " " + num(height * PT) + "\n%%LanguageLevel: 2\n%%EndComments\n");
			if (mathml != null) {
				eps.add("% MathML: ");
				for (int i = 0; i < mathml.Length; i++) {
					char ch = mathml[i];
					if (ch == '\n' || ch == '\r') eps.add(" ");
					else if (ch < 128) eps.add(ch);
					else {
						eps.add("&#x" + System.Char.ConvertToUtf32(mathml, i).ToString("X") + ";");
						if (System.Char.IsHighSurrogate(ch)) i++;
					}
				}
				eps.add("\n");
			}
			eps.add("%%BeginProlog\n20 dict begin\n" + PROLOG + "%%EndProlog\n");
			eps.add(getContent(width, height) + "end\nshowpage\n%%EOF\n");
			return eps.ToString();
		}
	}
}
