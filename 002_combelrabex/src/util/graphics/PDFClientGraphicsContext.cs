/*
 * Turns drawing calls into PDF content-stream operators and wraps them into a complete file. The
 * inherited drawing methods reach rect, stroke and fill, and each appends operators to body in the
 * color of the current style s. getPDF reads the size stored by setWidthHeightBaseline, so that
 * call must come first. getContent puts the background and the pixel-to-point transform in front
 * of the recorded drawing.
 */
namespace com.belrabex.util.graphics {
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using com.belrabex.std;

	/// <summary>
	/// Records the drawing as a one-page PDF, glyphs as outlines. It is written as a string of
	/// 7-bit ASCII, so that it survives being sent as text. A pixel is 0.75 pt (96 dpi).
	/// </summary>
	public class PDFClientGraphicsContext : VectorClientGraphicsContext {
		protected static readonly double PT = 0.75;
		protected string mathml;
		protected string background;
		private int watermark;
		private int width = 0;
		private int height = 0;

		public PDFClientGraphicsContext(ClientGraphicsContext metrics, string mathml, string backgroundColor, int watermarkColor) : base(metrics) {
			this.mathml = mathml;
			background = backgroundColor;
			watermark = watermarkColor;
		}

		public void setWidthHeightBaseline(int width, int height, int baseline) {
			this.width = width;
			this.height = height;
		}

		/// <summary>The color as three numbers from 0 to 1.</summary>
		private static string rgb(int c) {
			// Each channel is scaled to 0..1 and rounded to two decimals by num; for example,
			// 0xff8000 gives "1 0.5 0".
			return num(((c >> 16) & 255) / 255.0) + " " + num(((c >> 8) & 255) / 255.0) + " " + num((c & 255) / 255.0);
		}

		protected override void rect(double x, double y, double w, double h) {
			body.add(rgb(s.getColor()) + " rg " + num(x) + " " + num(y) + " " + num(w) + " " + num(h) + " re f\n");
		}

		protected override void stroke(double[] x, double[] y, int n, string dash) {
			int w = getLineWidth();
			// Dotted gives the pattern [w 2w] and any other non-null dash gives [4w 2w], both with
			// phase 0; for example, w=1 dotted gives "[1 2] 0 d", and "[]" gives a solid line.
			body.add(rgb(s.getColor()) + " RG " + w + " w " + (dash == null ? "[]" : "dotted".Equals(dash) ? "[" + w + " " + 2 * w + "]" : "[" + 4 * w + " " + 2 * w + "]") + " 0 d");
			for (int i = 0; i < n; i++) body.add(" " + num(x[i]) + " " + num(y[i]) + (i == 0 ? " m" : " l"));
			body.add(" S\n");
		}

		protected override void fill(GraphicsPath p) {
			PointF[] pt = p.PathPoints;
			byte[] type = p.PathTypes;
			if (pt.Length == 0) return;
			body.add(rgb(s.getColor()) + " rg");
			int i = 0;
			while (i < pt.Length) {
				// The low three bits are the GDI+ point type: 0 starts a subpath (m), 1 is a line
				// (l) and 3 is a Bezier point. A Bezier segment uses three points, the two control
				// points and the end point, so last skips ahead by two. The 0x80 bit on the end
				// point closes the subpath (h).
				int k = type[i] & 7;
				int last = i;
				if (k == 3) {
					last = i + 2;
					body.add(" " + num(pt[i].X) + " " + num(pt[i].Y) + " " + num(pt[i + 1].X) + " " + num(pt[i + 1].Y));
				}
				body.add(" " + num(pt[last].X) + " " + num(pt[last].Y) + (k == 0 ? " m" : k == 1 ? " l" : " c"));
				if ((type[last] & 0x80) != 0) body.add(" h");
				i = last + 1;
			}
			body.add(" f\n");
		}

		/// <summary>The drawing under a transform from pixels (y down) to points (y up), after the background.</summary>
		protected string getContent(int width, int height) {
			StringBuf drawing = body;
			body = new StringBuf();
			// The matrix maps pixel (x,y) to (0.75x, 0.75(height-y)) in points with y up; for
			// example, with height 100, pixel y=0 lands at 75 pt.
			body.add("q " + num(PT) + " 0 0 " + num(-PT) + " 0 " + num(height * PT) + " cm\n");
			paintBackground(width, height, backgroundToInt(background), watermark);
			string content = body.ToString() + drawing.ToString() + "Q\n";
			// body is put back to the recorded drawing, so the background is not added to it and
			// drawing can go on after the call.
			body = drawing;
			return content;
		}

		/// <summary>The PDF; the MathML source is kept in the document information as /MathML.</summary>
		public string getPDF() {
			string content = getContent(width, height);
			StringBuf info = new StringBuf();
			info.add("<FEFF");
			string m = mathml == null ? "" : mathml;
			// A PDF text string in UTF-16BE hex after the FEFF byte-order mark; for example, "a"
			// becomes <FEFF0061>.
			for (int i = 0; i < m.Length; i++) info.add(((int) m[i]).ToString("X4"));
			info.add(">");
			string[] objects = new string[] {
				"<</Type/Catalog/Pages 2 0 R>>",
				"<</Type/Pages/Kids[3 0 R]/Count 1>>",
				"<</Type/Page/Parent 2 0 R/MediaBox[0 0 " + num(width * PT) + " " + num(height * PT) + "]/Resources<<>>/Contents 4 0 R>>",
				"<</Length " + content.Length + ">>\nstream\n" + content + "endstream",
				"<</MathML" + info.ToString() + ">>"
			};
			StringBuf pdf = new StringBuf();
			pdf.add("%PDF-1.4\n");
			int[] offsets = new int[objects.Length];
			for (int i = 0; i < objects.Length; i++) {
				// The file is 7-bit ASCII, so character counts equal byte offsets, as the xref
				// table and /Length need.
				offsets[i] = pdf.Length;
				pdf.add((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
			}
			int xref = pdf.Length;
			// Each xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type
			// letter, a space and a newline. Entry 0 is the free-list head, so Size is the object
			// count plus 1.
			pdf.add("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
			for (int i = 0; i < objects.Length; i++) pdf.add(offsets[i].ToString("D10") + " 00000 n \n");
			pdf.add("trailer\n<</Size " + (objects.Length + 1) + "/Root 1 0 R/Info 5 0 R>>\nstartxref\n" + xref + "\n%%EOF\n");
			return pdf.ToString();
		}
	}
}
