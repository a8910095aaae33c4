namespace com.belrabex.util.graphics {
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using com.belrabex.std;
	using com.belrabex.util.css;
	using CSharpClientGraphicsContext = com.belrabex.javaEditor.CSharpClientGraphicsContext;
	using DeviceFont = com.belrabex.editor.DeviceFont;
	using Math = System.Math;

	/// <summary>
	/// Base of the writers that record the drawing as text (SVG, PDF, PostScript). Measuring goes to
	/// the wrapped context, which also receives every style, so that text is shaped with the fonts it
	/// measured. Lines are laid out as the GDI+ context lays them; arcs become polylines; text
	/// becomes glyph outlines unless the writer can name fonts.
	/// </summary>
	public abstract class VectorClientGraphicsContext : ClientGraphicsContext {
		protected ClientGraphicsContext metrics;
		protected BoxStyleInterface s = new BoxStyle();
		protected StringBuf body = new StringBuf();
		protected bool outlines = true;
		private int tx = 0;
		private int ty = 0;

		public VectorClientGraphicsContext(ClientGraphicsContext metrics) {
			this.metrics = metrics;
		}

		/// <summary>Fills the rectangle with the current color.</summary>
		protected abstract void rect(double x, double y, double w, double h);

		/// <summary>Strokes the polyline with the current color and line width; dash is null, "dashed" or "dotted".</summary>
		protected abstract void stroke(double[] x, double[] y, int n, string dash);

		/// <summary>Fills the path (nonzero winding) with the current color.</summary>
		protected abstract void fill(GraphicsPath p);

		/// <summary>Writes text by font name, with its baseline starting at (x,y); only called when outlines is false.</summary>
		protected virtual void text(Font f, string t, double x, double y) {
		}

		public static string num(double v) {
			return Math.Round(v, 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>The CSS color of a background, or -1 for none or transparent.</summary>
		public static int backgroundToInt(string css) {
			if (css == null || css.Length == 0 || css.Equals("transparent")) return -1;
			return CSSUtils.colorToInt(css) & 0xffffff;
		}

		/// <summary>Fills the whole area with the background, then the watermark's diagonal stripes as the PNG has them.</summary>
		protected void paintBackground(int width, int height, int background, int watermark) {
			BoxStyleInterface old = s;
			BoxStyle style = BoxStyle.newBoxStyle(s);
			if (background != -1) {
				style.setColor(background);
				s = style;
				rect(0, 0, width, height);
			}
			if (watermark != -1) {
				style.setColor(watermark & 0xffffff);
				s = style;
				GraphicsPath p = new GraphicsPath();
				for (int k = 0; k < width + height; k += 20) {
					p.AddPolygon(new PointF[] {new PointF(k, 0), new PointF(k + 10, 0), new PointF(k + 10 - height, height), new PointF(k - height, height)});
				}
				fill(p);
			}
			s = old;
		}

		public void beginTranslate(int x, int y, int width, int height) {
			tx += x;
			ty += y;
		}

		public void endTranslate(int x, int y, int width, int height) {
			tx -= x;
			ty -= y;
		}

		public void setStyle(BoxStyleInterface s, BoxStyle differences) {
			this.s = s;
			metrics.setStyle(s, differences);
		}

		public int[] getMetrics(string font, string text) {
			return metrics.getMetrics(font, text);
		}

		public bool canDisplay(string font, int codePoint) {
			return metrics.canDisplay(font, codePoint);
		}

		public bool fontExists(string family) {
			return metrics.fontExists(family);
		}

		public Array<DeviceFont> getFonts() {
			return metrics.getFonts();
		}

		public string getIdentifier() {
			return metrics.getIdentifier();
		}

		public bool selects(string selector) {
			return metrics.selects(selector);
		}

		public int getLineWidth() {
			return metrics.getLineWidth();
		}

		public void drawText(int id, string font, string text, int x, int y, int b) {
			CSharpClientGraphicsContext m = metrics as CSharpClientGraphicsContext;
			if (m == null || text.Length == 0) return;
			if (outlines) {
				GraphicsPath p = m.getTextPath(font, text, x, y, b);
				p.Transform(new Matrix(1, 0, 0, 1, tx, ty));
				fill(p);
			} else {
				string[] t = m.standIn(font, text);
				this.text(m.getFont(t[0]), t[1], tx + x, ty + y + b);
			}
		}

		public void drawLine(int x1, int y1, int x2, int y2) {
			stroke(new double[] {tx + x1, tx + x2}, new double[] {ty + y1, ty + y2}, 2, null);
		}

		public void drawHorizontalLine(int id, int x, int y, int width) {
			int w = getLineWidth();
			fillRect(x, y - w / 2, width, w);
		}

		public void drawVerticalLine(int id, int x, int y, int height) {
			int w = getLineWidth();
			fillRect(x - w / 2, y, w, height);
		}

		public void drawHorizontalLineWithType(int id, int x, int y, int width, string type) {
			if ("dashed".Equals(type) || "dotted".Equals(type)) {
				stroke(new double[] {tx + x, tx + x + width}, new double[] {ty + y + .5, ty + y + .5}, 2, type);
			} else {
				drawHorizontalLine(id, x, y, width);
			}
		}

		public void drawVerticalLineWithType(int id, int x, int y, int height, string type) {
			if ("dashed".Equals(type) || "dotted".Equals(type)) {
				stroke(new double[] {tx + x + .5, tx + x + .5}, new double[] {ty + y, ty + y + height}, 2, type);
			} else {
				drawVerticalLine(id, x, y, height);
			}
		}

		public void drawPolyline(int x0, int y0, int[] px, int[] py, int n) {
			double[] x = new double[n];
			double[] y = new double[n];
			for (int i = 0; i < n; i++) {
				x[i] = tx + x0 + px[i];
				y[i] = ty + y0 + py[i];
			}
			if (n > 1) stroke(x, y, n, null);
		}

		/// <summary>Angles as java.awt: degrees, counter-clockwise from 3 o'clock; drawn in steps of at most 5 degrees.</summary>
		public void drawArc(int x, int y, int width, int height, int startAngle, int arcAngle) {
			int n = Math.Max(2, Math.Abs(arcAngle) / 5 + 2);
			double[] px = new double[n];
			double[] py = new double[n];
			for (int i = 0; i < n; i++) {
				double a = (startAngle + arcAngle * i / (double) (n - 1)) * Math.PI / 180;
				px[i] = tx + x + width / 2.0 * (1 + Math.Cos(a));
				py[i] = ty + y + height / 2.0 * (1 - Math.Sin(a));
			}
			stroke(px, py, n, null);
		}

		public void fillRect(int x, int y, int width, int height) {
			rect(tx + x, ty + y, width, height);
		}
	}
}
