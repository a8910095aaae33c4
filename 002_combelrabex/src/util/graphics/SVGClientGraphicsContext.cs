namespace com.belrabex.util.graphics {
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using com.belrabex.std;
	using com.belrabex.util.css;
	using com.belrabex.util.xml;

	/// <summary>
	/// Records the drawing as SVG. With embedFonts the glyphs go in as outlines, so the SVG shows
	/// the same shapes everywhere; without it text is written with its font family, which the
	/// viewer must have.
	/// </summary>
	public class SVGClientGraphicsContext : VectorClientGraphicsContext {
		private string background;
		private int watermark;
		private string mathml = null;

		/// <summary>basePath is not used: there are no font files to refer to.</summary>
		public SVGClientGraphicsContext(ClientGraphicsContext metrics, object unused, string basePath, bool embedFonts, string backgroundColor, int watermarkColor) : base(metrics) {
			outlines = embedFonts;
			background = backgroundColor;
			watermark = watermarkColor;
		}

		public void setMathML(string mathml) {
			this.mathml = mathml;
		}

		private string color() {
			return CSSUtils.intToColor(s.getColor() & 0xffffff);
		}

		protected override void rect(double x, double y, double w, double h) {
			body.add("<rect x=\"" + num(x) + "\" y=\"" + num(y) + "\" width=\"" + num(w) + "\" height=\"" + num(h) + "\" fill=\"" + color() + "\"/>");
		}

		protected override void stroke(double[] x, double[] y, int n, string dash) {
			int w = getLineWidth();
			body.add("<polyline fill=\"none\" stroke=\"" + color() + "\" stroke-width=\"" + w + "\"");
			if (dash != null) body.add(" stroke-dasharray=\"" + ("dotted".Equals(dash) ? w + " " + 2 * w : 4 * w + " " + 2 * w) + "\"");
			body.add(" points=\"");
			for (int i = 0; i < n; i++) body.add((i > 0 ? " " : "") + num(x[i]) + "," + num(y[i]));
			body.add("\"/>");
		}

		protected override void fill(GraphicsPath p) {
			PointF[] pt = p.PathPoints;
			byte[] type = p.PathTypes;
			if (pt.Length == 0) return;
			StringBuf d = new StringBuf();
			for (int i = 0; i < pt.Length; i++) {
				int k = type[i] & 7;
				if (k == 0) d.add("M");
				else if (k == 1) d.add("L");
				else if ((type[i - 1] & 7) != 3) d.add("C");
				d.add(num(pt[i].X) + " " + num(pt[i].Y) + " ");
				if ((type[i] & 0x80) != 0) d.add("Z");
			}
			body.add("<path fill=\"" + color() + "\" d=\"" + d.ToString().Trim() + "\"/>");
		}

		protected override void text(Font f, string t, double x, double y) {
			body.add("<text x=\"" + num(x) + "\" y=\"" + num(y) + "\" font-family=\"" + WXmlUtils.htmlEscape(f.FontFamily.Name) + "\" font-size=\"" + num(f.Size) + "px\"");
			if (f.Italic) body.add(" font-style=\"italic\"");
			if (f.Bold) body.add(" font-weight=\"bold\"");
			body.add(" fill=\"" + color() + "\">" + WXmlUtils.htmlEscape(t) + "</text>");
		}

		/// <summary>
		/// The SVG of the recorded drawing. Its vertical-align puts the baseline on the text
		/// baseline when the SVG stands inline in HTML; the MathML source goes into metadata.
		/// </summary>
		public Xml getSVG(int width, int height, int baseline) {
			StringBuf drawing = body;
			body = new StringBuf();
			paintBackground(width, height, backgroundToInt(background), watermark);
			string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" xml:space=\"preserve\" width=\"" + width + "\" height=\"" + height + "\" viewBox=\"0 0 " + width + " " + height + "\" style=\"vertical-align:" + (baseline - height) + "px\">";
			if (mathml != null) svg += "<metadata>" + WXmlUtils.htmlEscape(mathml) + "</metadata>";
			svg += body.ToString() + drawing.ToString() + "</svg>";
			body = drawing;
			return WXmlUtils.parseXML(svg);
		}
	}
}
