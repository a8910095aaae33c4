using System;
using com.belrabex.system;

namespace com.belrabex.editor.formula
{
	/// <summary>
	/// Class to draw mathematical symbols. To draw symbols you need
	/// a graphics context that will do the drawing and the character
	/// to be drawn. Roots, stretchy characters, variable width spaces
	/// and characters translated to equivalent ones are handled here.
	/// </summary>
	public class CharDrawer
	{
		/// <summary>
		/// Only mirrors the x coordinates of root glyphs; the style's RTL flag is cleared while
		/// drawing, so this field alone decides the root's direction.
		/// </summary>
		private bool rtl;

		/// <summary>
		/// Characters that are drawn as stretchy characters.
		/// </summary>
		private static int[] stretchydraw = 
		{
			com.belrabex.util.xml.WCharacterBase.MATHEMATICAL_LEFT_ANGLE_BRACKET,
			com.belrabex.util.xml.WCharacterBase.MATHEMATICAL_RIGHT_ANGLE_BRACKET,
			com.belrabex.util.xml.WCharacterBase.LEFT_CEILING,
			com.belrabex.util.xml.WCharacterBase.RIGHT_CEILING,
			com.belrabex.util.xml.WCharacterBase.LEFT_FLOOR,
			com.belrabex.util.xml.WCharacterBase.RIGHT_FLOOR	
		};

		/// <summary>
		/// Dictionary for direct translation between characters. 
		/// </summary>
		private static int[][] dictionary =
		{
				new int[]{com.belrabex.util.xml.WCharacterBase.DOUBLE_STRUCK_ITALIC_CAPITAL_D, 'D'},
				new int[]{com.belrabex.util.xml.WCharacterBase.DOUBLE_STRUCK_ITALIC_SMALL_D, 'd'},
				new int[]{com.belrabex.util.xml.WCharacterBase.DOUBLE_STRUCK_ITALIC_SMALL_E, 'e'},
				new int[]{com.belrabex.util.xml.WCharacterBase.DOUBLE_STRUCK_ITALIC_SMALL_I, 'i'},
				new int[]{com.belrabex.util.xml.WCharacterBase.VAREPSILON, com.belrabex.util.xml.WCharacterBase.EPSILON},
				new int[]{com.belrabex.util.xml.WCharacterBase.PLANCKOVER2PI, '\x0127'},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_RIGHTWARDS_ARROW, com.belrabex.util.xml.WCharacterBase.RIGHTWARDS_ARROW},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_LEFTWARDS_ARROW, com.belrabex.util.xml.WCharacterBase.LEFTWARDS_ARROW},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_LEFT_RIGHT_ARROW, com.belrabex.util.xml.WCharacterBase.LEFTRIGHT_ARROW},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_RIGHTWARDS_DOUBLE_ARROW, com.belrabex.util.xml.WCharacterBase.RIGHTWARDS_DOUBLE_ARROW},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_LEFTWARDS_DOUBLE_ARROW, com.belrabex.util.xml.WCharacterBase.LEFTWARDS_DOUBLE_ARROW},
				new int[]{com.belrabex.util.xml.WCharacterBase.LONG_LEFT_RIGHT_DOUBLE_ARROW, com.belrabex.util.xml.WCharacterBase.LEFT_RIGHT_DOUBLE_ARROW}
		};
		
		/// <summary>
		/// Variable space characters translation table. Those are not standard
		/// widths but spaces with variable width relative to the current
		/// font size (1024 is one unit). A negative value marks a width
		/// computed otherwise.
		/// </summary>
		private static int[][] spaces =
		{
				new int[]{com.belrabex.util.xml.WCharacterBase.EN_QUAD,512},
				new int[]{com.belrabex.util.xml.WCharacterBase.EM_QUAD,1024},
				new int[]{com.belrabex.util.xml.WCharacterBase.EN_SPACE,512},
				new int[]{com.belrabex.util.xml.WCharacterBase.EM_SPACE,1024},
				new int[]{com.belrabex.util.xml.WCharacterBase.THICK_SPACE,341},
				new int[]{com.belrabex.util.xml.WCharacterBase.MID_SPACE,256},
				new int[]{com.belrabex.util.xml.WCharacterBase.SIX_PER_EM_SPACE,171},
				new int[]{com.belrabex.util.xml.WCharacterBase.FIGIRE_SPACE,-1},
				new int[]{com.belrabex.util.xml.WCharacterBase.PUNCTUATION_SPACE,-1},
				new int[]{com.belrabex.util.xml.WCharacterBase.THIN_SPACE,171},
				new int[]{com.belrabex.util.xml.WCharacterBase.HAIR_SPACE,80},
				new int[]{com.belrabex.util.xml.WCharacterBase.ZERO_WIDTH_SPACE,0},
				new int[]{com.belrabex.util.xml.WCharacterBase.ZERO_WIDTH_NON_JOINER,0},
				new int[]{com.belrabex.util.xml.WCharacterBase.ZERO_WIDTH_JOINER,0},
				new int[]{com.belrabex.util.xml.WCharacterBase.NARROW_NO_BREAK_SPACE,171},
				new int[]{com.belrabex.util.xml.WCharacterBase.MEDIUM_MATHEMATICAL_SPACE,228},
				new int[]{com.belrabex.util.xml.WCharacterBase.WORD_JOINER,0},
				new int[]{com.belrabex.util.xml.WCharacterBase.NEGATIVE_THIN_SPACE,-1},
		};

		/// <summary>
		/// Constructor.
		/// </summary>
		public CharDrawer()
		{
			rtl = false; 
		}

		/// <summary>
		/// Sets RTL mode.
		/// </summary>
		/// <param name="rtl">The RTL mode</param>
		public void setRTL(bool rtl)
		{
			// Takes effect on the next root drawn; drawChar does not read the style's RTL flag to
			// set it.
			this.rtl = rtl;
		}

		/// <summary>
		/// Draw a character.
		/// </summary>
		/// <param name="gc">The graphics context where to draw.</param>
		/// <param name="id">The character to be drawn.</param>
		/// <param name="str">The string whose first character is drawn.</param>
		/// <param name="x">The box horizontal position.</param>
		/// <param name="y">The box vertical position.</param>
		/// <param name="b">The box baseline.</param>
		/// <returns>Always 0.</returns>
		public int drawText(ClientGraphicsContextImpl gc, int id, string str, 
			int x, int y, int b)
		{
			// y is the vertical position of the box. b is the vertical position
			// of its baseline relative to the box
			drawChar(gc, com.belrabex.system.Utf8.charCodeAt(str, 0), x, y, b);
			// The return value carries no width or status, so callers must use getMetrics for
			// sizes.
			return 0;
		}


		/// <summary>
		/// Gets the metrics of this character. Use this method to
		/// get the size of the character.
		/// </summary>
		/// <param name="gc">Graphics Context.</param>
		/// <param name="str">The character to be drawn.</param>
		/// <returns>int @{ width; height; baseline @}</returns>
		public int[] getMetrics(ClientGraphicsContextImpl gc, string str)
		{
			// Only the first character of str is measured. The result is null for a character
			// canDisplay would reject, so callers should check canDisplay first.
			return this.getMetricsImpl(gc, com.belrabex.system.Utf8.charCodeAt(str, 0));
		}

		/// <summary>
		/// Flag to indicate if a character can be displayed. Returns
		/// true if the character is one of the predefined
		/// symbols. If the second parameter is true
		/// it will check for roots only.
		/// </summary>
		/// <param name="c">The character to be drawn.</param>
		/// <param name="isRoot">Flag to indicate if this character is a root.</param>
		/// <returns>True if it can be shown.</returns>
		public bool canDisplay(int c, bool isRoot)
		{
			// Root mode accepts the whole range from ROOT up to and including ROOT_VERTICAL_LINE,
			// so any new root code must stay inside it.
			if (isRoot) return c >= com.belrabex.util.xml.WCharacterBase.ROOT && 
				c <= com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL_LINE;
			// Invisible characters are accepted although drawChar draws nothing for them;
			// getMetricsImpl gives them zero width.
			if (com.belrabex.util.xml.WCharacterBase.isInvisible(c)) return true;
			// NEGATIVE_THIN_SPACE is also in the spaces table, so the dictionary check below would
			// accept it as well.
			if (c == com.belrabex.util.xml.WCharacterBase.NEGATIVE_THIN_SPACE) return true;
			if (isDictionary(c, dictionary) != -1) return true;
			if (isDictionary(c, spaces) != -1) return true;

			return inArray(c, stretchydraw) != -1;
		}

		/// <summary>
		/// Finds the entry of a character in a dictionary.
		/// </summary>
		/// <param name="c">The character to be tested.</param>
		/// <param name="dic">The dictionary.</param>
		/// <returns>The index of the entry, or -1 if the character is not in the dictionary.</returns>
		private int isDictionary(int c, int[][] dic)
		{
			for (int i = 0; i < dic.Length; i ++)
			{
				// Only column 0 is matched; the first matching row wins, so duplicate keys shadow
				// later rows.
				if (dic[i][0] == c) return i;
			}
			return -1;
		}

		/// <summary>
		/// Finds whether the character is present or not in an array.
		/// </summary>
		/// <param name="v">The character to be checked.</param>
		/// <param name="a">The array.</param>
		/// <returns>The index of the character, or -1 if it is not present.</returns>
		private int inArray(int v, int[] a)
		{ 
			for (int i = 0; i < a.Length; i ++)
			{
				if (a[i] == v) return i;
			}
			return -1;
		}


		/// <summary>
		/// Performs the drawing of a character. There are therefore
		/// three different ways of drawing a character, root-drawing,
		/// stretchy-drawing and dictionary-drawing. Stretchy-drawing
		/// implies that the character is stretchy, this is that the character
		/// can be modified (enlarged for example) in a way that 
		/// resembles to the real mathematical representation. A good
		/// example is the closure paretheses. A character whose size
		/// does not vary is non stretchy. However the character is
		/// allowed to be modified in size so as to keep the size proportion
		/// with the text size.
		/// </summary>
		/// <param name="g">Graphics context.</param>
		/// <param name="c">The character.</param>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		/// <param name="b">The baseline.</param>
		private void drawChar(ClientGraphicsContextImpl g, int c, 
			int x, int y, int b)
		{
			// The style is changed in place, so the RTL flag must be restored on every path before
			// returning.
			com.belrabex.util.graphics.BoxStyle style = (com.belrabex.util.graphics.BoxStyle)g.getStyle();
			// Save RTL flag
			bool rtlTmp = style.isFlag(com.belrabex.util.graphics.BoxStyle.RTL_FLAG);
			// Clearing RTL here keeps g from mirroring stretchy or translated glyphs; root
			// direction is handled by the rtl field instead.
			style.setFlag(com.belrabex.util.graphics.BoxStyle.RTL_FLAG, false);
			
			// The tests are independent ifs rather than else-if, so a character matching several
			// ranges is drawn by each of them.
			if (c >= com.belrabex.util.xml.WCharacterBase.ROOT
				&& c < com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL)
				drawRootChar(g, x, y + b, c - com.belrabex.util.xml.WCharacterBase.ROOT, true);
			if (c == com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL)
				drawVerticalRootChar(g, x, y + b, true);
			if (c >= com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL && 
				c < com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL_VERTICAL)
				drawRootChar(g, x, y + b, c - com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL, false);
			if (c == com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL_VERTICAL)
				drawVerticalRootChar(g, x, y + b, false); 
			if (c == com.belrabex.util.xml.WCharacterBase.ROOT_LEFT_TAIL)
				g.drawHorizontalLine(0, x, y + b - 1, g.getWidth(com.belrabex.std.Std.fromCharCode(c)));
			if (c == com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL_LINE)
				g.drawVerticalLine(0, x, y + b - g.getBaseline(com.belrabex.std.Std.fromCharCode(c)), g.getHeight(com.belrabex.std.Std.fromCharCode(c)));
			if (inArray(c, stretchydraw) != -1)
			{
				// The 0.5 and 1 font-unit lengths match the width and height getMetricsImpl gives
				// angle brackets.
				new StretchyChar().draw(g, c, x, y, b, g.getLength(.5), g.getLength(1));
			}
			int i;
			if ((i = isDictionary(c, dictionary)) != -1)
			{
				string str = Utf8.uchr(dictionary[i][1]);
				// Spaces draw nothing; only their width from getMetricsImpl matters.
				g.drawText(0, str, x, y, b);
			}
			// Restore RTL flag
			((com.belrabex.util.graphics.BoxStyle)g.getStyle()).setFlag(com.belrabex.util.graphics.BoxStyle.RTL_FLAG, rtlTmp);
		}
		/// <summary>
		/// Calculate the dimensions of a character depending on the char class (stretchy, root or dictionary)
		/// </summary>
		/// <param name="g">Graphics Context.</param>
		/// <param name="c">The character to be drawn.</param>
		/// <returns>int[] @{ Width; Height; Baseline @}.</returns>
		private int[] getMetricsImpl(ClientGraphicsContextImpl g, int c)
		{
			// The branch order must stay in step with drawChar so a character is measured the way
			// it is drawn.
			if (c >= com.belrabex.util.xml.WCharacterBase.ROOT &&
				c < com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL)
				return getRootMetrics(g, c - com.belrabex.util.xml.WCharacterBase.ROOT);
			else if (c == com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL)
				return getRootMetrics(g, c - com.belrabex.util.xml.WCharacterBase.ROOT);
			else if (c >= com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL &&
				c < com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL_VERTICAL)
				return getRootMetrics(g, c - com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL);
			else if (c == com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL_VERTICAL)
				return getRootMetrics(g, c - com.belrabex.util.xml.WCharacterBase.ROOT_NO_TAIL);
			else if (c == com.belrabex.util.xml.WCharacterBase.ROOT_LEFT_TAIL)
				return new int[]{com.belrabex.common.WInteger.max(g.getLength(.1),1), g.getLength(.5), g.getLength(.5)};
			else if (c == com.belrabex.util.xml.WCharacterBase.ROOT_VERTICAL_LINE)
				return new int[]{1, g.getLength(.5), g.getLength(.5)};
			else if (c == com.belrabex.util.xml.WCharacterBase.MATHEMATICAL_LEFT_ANGLE_BRACKET ||
				c == com.belrabex.util.xml.WCharacterBase.MATHEMATICAL_RIGHT_ANGLE_BRACKET)
				return new int[]{g.getLength(.5), g.getLength(1), g.getBaseline("x")};
			else if (inArray(c, stretchydraw) != -1)
			{
				// Calculate the metrics
				StretchyChar sc = new StretchyChar();
				int width = g.getWidth("x");
				int height = g.getHeight("x");
				return new int[]{sc.getFitWidth(g, width, height, c, StretchyChar.ROUND),
					sc.getFitHeight(g, width, height, c, StretchyChar.ROUND), g.getBaseline("x")};
			}
			else if (com.belrabex.util.xml.WCharacterBase.isInvisible(c))
			{
				// Invisible characters take no width
				return new int[]{0, g.getHeight("x"), g.getBaseline("x")};
			}
			else
			{
				int i;
				if ((i = isDictionary(c, dictionary)) != -1)
				{
					string str = Utf8.uchr(dictionary[i][1]);
					return new int[]{g.getWidth(str), g.getHeight(str), g.getBaseline(str)};
				}
				else if ((i = isDictionary(c, spaces)) != -1)
				{
					int width = 0;
					int width2 = spaces[i][1];
					if (width2 >= 0)
					{
						// Widths are in 1/1024 of a unit; for example 341 gives about a third of
						// getLength(1) and 171 about a sixth.
						width = g.getLength(width2 / 1024.0);
					}
					else if (c == com.belrabex.util.xml.WCharacterBase.NEGATIVE_THIN_SPACE)
					{
						// This negative width pulls the next symbol left by 0.2 units.
						width = -g.getLength(.2);
					}
					else if (c == com.belrabex.util.xml.WCharacterBase.FIGIRE_SPACE)
					{
						// A figure space is as wide as a digit, measured with "0" in the current
						// font.
						width = g.getWidth("0");
					}
					else if (c == com.belrabex.util.xml.WCharacterBase.PUNCTUATION_SPACE)
					{
						width = g.getWidth(".");
					}
					// Every space reports a height of one length unit and the baseline of "x", so
					// spaces of any width line up with text.
					return new int[]{width, g.getLength(1), g.getBaseline("x")};
				}
				else return null;
			}
		}

		/// <summary>
		/// Draw a root character.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="x">The horizontal position.</param>
		/// <param name="y">The vertical position.</param>
		/// <param name="size">The root thickness determined by the number of its children.</param>
		///	<param name="nail">Flag to check if the root has a "tail".</param>
		private void drawRootChar(ClientGraphicsContextImpl g, int x, int y, int size, bool nail)
		{
			// Here a root character is drawn. The coordinates are relative
			// to the image x and y position. They range from 0-1.
			double[][] coords = new double[][]
				{
					new double[]{1.1, 0},
					new double[]{1.0, 0},
					new double[]{.52, .99},
					new double[]{.19, .6}
				};
			double[] coords2 = new double[] {.09, .65}; 
			if (rtl)
			{
				// In RTL mode transpose x coordinates
				coords[0][0] = 1 - coords[0][0];
				coords[1][0] = 1 - coords[1][0];
				coords[2][0] = 1 - coords[2][0];
				coords[3][0] = 1 - coords[3][0];
				coords2[0] = 1 - coords2[0];
			}
			int[] m = getRootMetrics(g, size);
			// Subtracting 1 keeps a coordinate of 1.0 on the last pixel inside the box.
			int rwidth = m[0]-1;
			int rheight = m[1]-1;
			int rbaseline = m[2];
			int[] x2 = new int[coords.Length];
			int[] y2 = new int[coords.Length];
			for (int i = 0; i < coords.Length; i ++)
			{
				x2[i] = (int)Math.Floor(coords[i][0] * rwidth);
				// Y values are relative to the baseline: y = 0 maps to -rbaseline, i.e. the top of
				// the glyph.
				y2[i] = (int)(Math.Floor(coords[i][1] * rheight) - rbaseline);
			}

			g.drawPolyline(x, y, x2, y2, 4);

			// Back to the root symbol's tail.
			int dy = (int)Math.Floor(g.getLineWidth()*.5*.70711);
			int[] x3 = new int[]{x2[2] + dy, x2[3] + dy, (int)Math.Floor(coords2[0] * rwidth)};
			int[] y3 = new int[]{y2[2] - dy, y2[3] - dy, (int)Math.Floor(coords2[1] * rheight) - rbaseline};
			// With nail false only the first two points are drawn, leaving out the tail end.
			g.drawPolyline(x, y, x3, y3, (nail ? 3 : 2));
		}

		/// <summary>
		/// Draw a vertical root character.
		/// </summary>
		/// <param name="g">The graphics context.</param>
		/// <param name="x">The horizontal coordinate.</param>
		/// <param name="y">The vertical coordinate.</param>
		/// <param name="nail">Flag to indicate if the root contains a "tail".</param>
		private void drawVerticalRootChar(ClientGraphicsContextImpl g, int x, int y, bool nail)
		{ 
			double[][] coords = new double[][]
				{
					new double[]{1, .95},
					new double[]{1, 1},
					new double[]{.27, .6}
				};
			double[] coords2 = new double[] {.09, .65};

			if (rtl)
			{
				coords[0][0] = 1 - coords[0][0];
				coords[1][0] = 1 - coords[1][0];
				coords[2][0] = 1 - coords[2][0];
				coords2[0] = 1 - coords2[0];
			}
			// 31 is the fixed size index for vertical roots; getMetricsImpl must give the same
			// index for ROOT_VERTICAL.
			int[] m = getRootMetrics(g, 31);
			int rwidth = m[0]-1;
			int rheight = m[1]-1;
			int rbaseline = m[2];
			int[] x2 = new int[coords.Length], y2 = new int[coords.Length];
			for (int i = 0; i < coords.Length; i ++)
			{
				x2[i] = (int)Math.Floor(coords[i][0] * rwidth);
				y2[i] = (int)(Math.Floor(coords[i][1] * rheight) - rbaseline);
			}
			g.drawPolyline(x, y, x2, y2, 3);
			// Back to the root symbol's tail.
			int dy = (int)Math.Floor(g.getLineWidth()*.5*.70711);
			int[] x3 = new int[]{(int)Math.Floor((double)(x2[1] + dy)), 
				(int)Math.Floor((double)(x2[2] + dy)),
					(int)Math.Floor(coords2[0] * rwidth)};
			int[] y3 = new int[]{(int)Math.Floor((double)(y2[1] - dy)), 
				(int)Math.Floor((double)(y2[2] - dy)),
					(int)Math.Floor(coords2[1] * rheight) - rbaseline};
			g.drawPolyline(x, y, x3, y3, (nail ? 3 : 2));
		}

		/// <summary>
		/// Calculate the root metrics depending on the "size" of the root. 
		/// </summary>
		/// <param name="g">The graphics context.</param>
		///	<param name="characterIndex">The "size" of the root.</param>
		/// <returns>Width, Height and Baseline of the root.</returns>
		private int[] getRootMetrics(ClientGraphicsContextImpl g, int characterIndex)
		{
			int rwidth, rheight, rbaseline;
			int characterGrowFactor = 2;
			rwidth = g.getLength(.65);
			// Height grows by 2 zoomed pixels per size step; for example with getLength(1)=20,
			// index 3 and zoom 1 this gives 26.
			int rectSideLength = (int)Math.Round(g.getLength(1) + (characterIndex * characterGrowFactor * g.getZoom()));
			rheight = rbaseline = rectSideLength;
			// The baseline sits 0.1 units above the bottom, so the tail drops just below the text
			// baseline.
			return new int[]{rwidth, rheight, rbaseline-g.getLength(.1)};
		}
	}
}
