namespace com.belrabex.javaEditor {
	using System;
	using System.Drawing;
	using System.Drawing.Drawing2D;
	using System.Drawing.Text;
	using com.belrabex.std;
	using com.belrabex.editor;
	using com.belrabex.util.graphics;
	using com.belrabex.util.graphics.ttf;
	using Math = System.Math;
	using Point = System.Drawing.Point;

	/// <summary>
	/// The System.Drawing (GDI+) back end: measures and draws on one Graphics. Translations live on
	/// the Graphics transform. Text is placed with its box top at y and its baseline at y+b; the
	/// metrics are {advance width, cell ascent + descent, cell ascent} of the current style's font,
	/// whose pixel size is fontSize*zoom*P/100.
	/// </summary>
	public class CSharpClientGraphicsContext : ClientGraphicsContext {
		public Graphics g;
		private BoxStyleInterface s = new BoxStyle();

		// Device fonts, backed by fonts of Debian's packages (the maker's font files are not available):
		// name, family, file with the family's cmap (under /usr/share/fonts), the range of characters the
		// name claims (0 0: none, the name is only drawn with). Each family is a system font: fonts added
		// to a PrivateFontCollection, as CSharpDeviceFont does, draw as empty boxes under libgdiplus.
		private static readonly string[][] DEVICE_FONTS = new string[][] {
			new string[] {"brackets", "DejaVu Sans", "truetype/dejavu/DejaVuSans.ttf", "239b", "23ae"},
			new string[] {"math1", "DejaVu Sans", "", "2190", "22ff"},
			new string[] {"stix", "STIXGeneral", "opentype/stix/STIXGeneral-Regular.otf", "1d400", "1d7ff"},
			new string[] {"brack_sm", "DejaVu Sans", "", "239b", "23ae"},
			new string[] {"horizontal", "STIXGeneral", "", "0", "0"},
			new string[] {"math1_rtl", "DejaVu Sans", "", "0", "0"},
			new string[] {"stix_italic", "STIXGeneral", "", "0", "0"},
			new string[] {"fraktur", "STIXGeneral", "", "0", "0"},
			new string[] {"script", "STIXGeneral", "", "0", "0"},
			new string[] {"double-struck", "STIXGeneral", "", "0", "0"}
		};
		// Stand-ins for the maker's private-use pieces (U+F2xx arrows, U+F40x vertical bars and arrow heads)
		// that StretchyChar builds stretched characters from: piece, family, character drawn instead.
		// Box-drawing lines fill their DejaVu cell, so repeated pieces join. The extensions U+23AF and
		// U+23D0 are drawn with them, as the fallback fonts' low or short lines do not join.
		private static readonly string[][] PIECES = new string[][] {
			new string[] {"\uf402", "DejaVu Sans Mono", "\u2502"}, new string[] {"\uf403", "DejaVu Sans Mono", "\u2551"},
			new string[] {"\uf400", "DejaVu Sans Mono", "\u2191"}, new string[] {"\uf401", "DejaVu Sans Mono", "\u2193"},
			new string[] {"\u23d0", "DejaVu Sans Mono", "\u2502"}, new string[] {"\u23af", "DejaVu Sans", "\u2500"},
			new string[] {"\uf20b", "DejaVu Sans", "\u2500"}, new string[] {"\uf20c", "DejaVu Sans", "\u2500"},
			new string[] {"\uf200", "DejaVu Sans", "\u2192"}, new string[] {"\uf201", "DejaVu Sans", "\u2190"},
			new string[] {"\uf202", "DejaVu Sans", "\u21bc"}, new string[] {"\uf203", "DejaVu Sans", "\u21c0"},
			new string[] {"\uf204", "DejaVu Sans Mono", "\u22a3"}, new string[] {"\uf205", "DejaVu Sans Mono", "\u22a2"},
			new string[] {"\uf208", "DejaVu Sans", "\u21d0"}, new string[] {"\uf209", "DejaVu Sans", "\u21d2"},
			new string[] {"\uf20a", "DejaVu Sans", "\u2550"}, new string[] {"\uf20d", "DejaVu Sans", "\u2550"},
			new string[] {"\uf20e", "DejaVu Sans", "\u2550"}
		};
		private static Hash<string[]> pieces = new Hash<string[]>();
		// "round_brackets"+ascent (StretchyChar): the brackets font scaled by ascent/1854, so that the
		// parenthesis grows from name to name as the ascents do.
		private static readonly string ROUND_BRACKETS = "round_brackets";
		private static readonly double ROUND_BRACKETS_BASE = 1854;
		// "brack_sm", which StretchyChar takes when fewer than three full pieces fit: the pieces at
		// two thirds, so that a bracket between the largest "round_brackets" and three full pieces
		// is still built from pieces.
		private static readonly double BRACK_SM_SCALE = 2 / 3.0;
		private static Array<DeviceFont> fonts = null;
		private static Hash<string> families = new Hash<string>();
		private static Hash<int[]> cmaps = new Hash<int[]>();
		private static System.Collections.Generic.Dictionary<string, Font> fontCache = new System.Collections.Generic.Dictionary<string, Font>();
		private static string fallbackFamily = null;
		private static StringFormat format = null;

		public CSharpClientGraphicsContext(Graphics g) {
			this.g = g;
			g.TextRenderingHint = TextRenderingHint.AntiAlias;
			g.SmoothingMode = SmoothingMode.AntiAlias;
			initFonts();
		}

		private static void initFonts() {
			lock (families) {
				if (fonts != null) return;
				format = (StringFormat) StringFormat.GenericTypographic.Clone();
				format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
				Array<DeviceFont> a = new Array<DeviceFont>();
				foreach (string[] p in PIECES) pieces.set(p[0], new string[] {p[1], p[2]});
				foreach (string[] d in DEVICE_FONTS) {
					families.set(d[0], d[1]);
					if (d[2].Length > 0) {
						string path = "/usr/share/fonts/" + d[2];
						if (System.IO.File.Exists(path)) {
							TrueTypeFont ttf = new TrueTypeFont();
							ttf.loadSimple(Bytes.ofData(System.IO.File.ReadAllBytes(path)));
							cmaps.set(d[1], ttf.getChars());
						}
					}
					if (d[3].Equals("0")) continue;
					DeviceFont df = DeviceFont.newDeviceFont(d[0], Convert.ToInt32(d[3], 16), Convert.ToInt32(d[4], 16));
					a.push(df);
				}
				try {
					fallbackFamily = new FontFamily("no-such-font-family").Name;
				} catch (Exception) {
				}
				fonts = a;
			}
		}

		/// <summary>The font that draws text named font in the current style.</summary>
		public Font getFont(string font) {
			double scale = 1;
			string family = font == null ? "sans-serif" : font;
			if (family.StartsWith(ROUND_BRACKETS)) {
				scale = Std.parseInt(family.Substring(ROUND_BRACKETS.Length)) / ROUND_BRACKETS_BASE;
				family = "brackets";
			} else if (family.Equals("brack_sm")) {
				scale = BRACK_SM_SCALE;
			}
			FontStyle style = FontStyle.Regular;
			if (s.isFlag(BoxStyle.BOLD_FLAG)) style |= FontStyle.Bold;
			if (s.isFlag(BoxStyle.ITALIC_FLAG) || family.Equals("stix_italic")) style |= FontStyle.Italic;
			if (families.exists(family)) family = families.get(family);
			float size = (float) Math.Max(1.0, s.getFontSize() * s.getZoom() * s.getP() / 100 * scale);
			string key = family + "|" + size + "|" + (int) style;
			lock (fontCache) {
				Font f;
				if (!fontCache.TryGetValue(key, out f)) {
					FontFamily ff;
					try {
						ff = new FontFamily(family);
					} catch (ArgumentException) {
						ff = FontFamily.GenericSansSerif;
					}
					if (!ff.IsStyleAvailable(style)) style = FontStyle.Regular;
					f = new Font(ff, size, style, GraphicsUnit.Pixel);
					fontCache[key] = f;
				}
				return f;
			}
		}

		/// <summary>{font, text} to measure and draw: the stand-in of a piece, else font and text as given.</summary>
		public string[] standIn(string font, string text) {
			string[] p = pieces.get(text);
			return p != null ? p : new string[] {font, text};
		}

		/// <summary>The cell ascent of f in pixels.</summary>
		private static float getAscent(Font f) {
			return f.Size * f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style);
		}

		/// <summary>The outline of text as drawText draws it, in this context's coordinates.</summary>
		public GraphicsPath getTextPath(string font, string text, int x, int y, int b) {
			string[] t = standIn(font, text);
			Font f = getFont(t[0]);
			GraphicsPath p = new GraphicsPath();
			p.AddString(t[1], f.FontFamily, (int) f.Style, f.Size, new PointF(x, y + b - getAscent(f)), format);
			return p;
		}

		private Color getColor() {
			return Color.FromArgb(unchecked((int) 0xff000000) | (s.getColor() & 0xffffff));
		}

		public void beginTranslate(int x, int y, int width, int height) {
			g.TranslateTransform(x, y);
		}

		public void endTranslate(int x, int y, int width, int height) {
			g.TranslateTransform(-x, -y);
		}

		public void setStyle(BoxStyleInterface s, BoxStyle differences) {
			this.s = s;
		}

		public int[] getMetrics(string font, string text) {
			string[] t = standIn(font, text);
			Font f = getFont(t[0]);
			int width = text.Length == 0 ? 0 : (int) Math.Round(g.MeasureString(t[1], f, PointF.Empty, format).Width);
			float descent = f.Size * f.FontFamily.GetCellDescent(f.Style) / f.FontFamily.GetEmHeight(f.Style);
			return new int[] {width, (int) Math.Round(getAscent(f) + descent), (int) Math.Round(getAscent(f))};
		}

		public void drawText(int id, string font, string text, int x, int y, int b) {
			string[] t = standIn(font, text);
			Font f = getFont(t[0]);
			using (Brush brush = new SolidBrush(getColor())) {
				g.DrawString(t[1], f, brush, x, y + b - getAscent(f), format);
			}
		}

		/// <summary>
		/// Device fonts and the families behind them answer from their character map; any other
		/// family is taken to display everything. Pieces with a stand-in display in any font.
		/// </summary>
		public bool canDisplay(string font, int codePoint) {
			if (pieces.exists(Std.fromCharCode(codePoint))) return true;
			string family = families.exists(font) ? families.get(font) : font;
			int[] chars = cmaps.get(family);
			if (chars == null) return !families.exists(font);
			return System.Array.BinarySearch(chars, codePoint) >= 0;
		}

		/// <summary>
		/// A family exists when the system has it, under its name or as an alias set up for it
		/// (Arial is served by Liberation Sans), and not only as the fallback for unknown names.
		/// </summary>
		public bool fontExists(string family) {
			try {
				string name = new FontFamily(family).Name;
				return name.Equals(family, StringComparison.OrdinalIgnoreCase) || !name.Equals(fallbackFamily);
			} catch (ArgumentException) {
				return false;
			}
		}

		public Array<DeviceFont> getFonts() {
			return fonts;
		}

		public string getIdentifier() {
			return "csharp";
		}

		public bool selects(string selector) {
			return "csharp".Equals(selector);
		}

		public int getLineWidth() {
			return (int) Math.Max(1, Math.Round(s.getLineWidth() * s.getZoom()));
		}

		private Pen newPen(string type) {
			Pen pen = new Pen(getColor(), getLineWidth());
			if ("dashed".Equals(type)) pen.DashPattern = new float[] {4, 2};
			else if ("dotted".Equals(type)) pen.DashPattern = new float[] {1, 2};
			return pen;
		}

		public void drawLine(int x1, int y1, int x2, int y2) {
			using (Pen pen = newPen(null)) {
				g.DrawLine(pen, x1, y1, x2, y2);
			}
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
				using (Pen pen = newPen(type)) {
					g.DrawLine(pen, x, y + .5f, x + width, y + .5f);
				}
			} else {
				drawHorizontalLine(id, x, y, width);
			}
		}

		public void drawVerticalLineWithType(int id, int x, int y, int height, string type) {
			if ("dashed".Equals(type) || "dotted".Equals(type)) {
				using (Pen pen = newPen(type)) {
					g.DrawLine(pen, x + .5f, y, x + .5f, y + height);
				}
			} else {
				drawVerticalLine(id, x, y, height);
			}
		}

		public void drawPolyline(int x0, int y0, int[] px, int[] py, int n) {
			if (n < 2) return;
			Point[] points = new Point[n];
			for (int i = 0; i < n; i++) points[i] = new Point(x0 + px[i], y0 + py[i]);
			using (Pen pen = newPen(null)) {
				g.DrawLines(pen, points);
			}
		}

		/// <summary>Angles as java.awt: counter-clockwise, while GDI+ turns clockwise.</summary>
		public void drawArc(int x, int y, int width, int height, int startAngle, int arcAngle) {
			if (width <= 0 || height <= 0) return;
			using (Pen pen = newPen(null)) {
				g.DrawArc(pen, x, y, width, height, -startAngle, -arcAngle);
			}
		}

		public void fillRect(int x, int y, int width, int height) {
			using (Brush brush = new SolidBrush(getColor())) {
				g.FillRectangle(brush, x, y, width, height);
			}
		}
	}
}
