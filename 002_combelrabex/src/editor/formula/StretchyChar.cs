using System;
namespace com.belrabex.editor.formula
{
	using com.belrabex.std;
	using com.belrabex.util.graphics;
	using com.belrabex.util.xml;

	/// <summary>
	/// Manages stretchy chars like brackets and arrows.
	/// </summary>
	/*
	* Each stretchy char is built from pieces:
	*  -A beginning piece,
	*  -A middle piece that is repeated as many times as needed to get the desired size,
	*  -An optional center piece; when present the middle piece is repeated on both sides of it, and
	*  -An ending piece.
	*/
	public class StretchyChar
	{
		/// <summary>
		/// Horizontal overlapping between pieces to avoid hacking pixels/artifacts
		/// </summary>
		private static readonly int HORIZONTAL_PIXEL_OVERLAP = 1;

		/// <summary>
		/// Vertical overlapping between pieces to avoid hacking pixels/artifacts
		/// </summary>
		private static readonly int VERTICAL_PIXEL_OVERLAP = 0;

		/// <summary>
		/// Method for getFitHeight(). Generic height calculation. </summary>
		/// <seealso cref= #getFitHeight(GraphicsContext, int, int, int, int)  </seealso>
		public static readonly int ROUND = 0;

		/// <summary>
		/// Method for getFitHeight(). Height is lower or equal to original height. </summary>
		/// <seealso cref= #getFitHeight(GraphicsContext, int, int, int, int)  </seealso>
		public static readonly int FLOOR = 1;

		/// <summary>
		/// Method for getFitHeight(). Height is higher or equal to original height. </summary>
		/// <seealso cref= #getFitHeight(GraphicsContext, int, int, int, int)  </seealso>
		public static readonly int CEIL = 2;

		/// <summary>
		/// Direction for canStretch(). </summary>
		/// <seealso cref= #canStretch(int, int)  </seealso>
		public static readonly int HORIZONTAL = 0;

		/// <summary>
		/// Direction for canStretch(). </summary>
		/// <seealso cref= #canStretch(int, int)  </seealso>
		public static readonly int VERTICAL = 1;

		/// <summary>
		/// Direction for canStretch(). Both vertical and horizontal direction. </summary>
		/// <seealso cref= #canStretch(int, int)  </seealso>
		public static readonly int BOTH = 2;

		/// <summary>
		/// Line spacing to fill with stretchy characters in ems. </summary>
		public static readonly double MARGIN = 0.05;

		/*
		* Bracket font ascents.
		*/
		private static int[] roundBracketAscents = new int[] {0, 1854, 2254, 2654, 3054, 3454};

		/*
		* Vertical symbols: char, beginning, middle, ending and center pieces.
		* Last number indicates whether a single correct symbol exists.
		*/
		private static int[][] verticals = new int[][] {new int[] {WCharacterBase.ROUND_BRACKET_LEFT, 0x239b, 0x239c, 0x239d, 0, 1}, new int[] {WCharacterBase.ROUND_BRACKET_RIGHT, 0x239e, 0x239f, 0x23a0, 0, 1}, new int[] {WCharacterBase.SQUARE_BRACKET_LEFT, 0x23a1, 0x23a2, 0x23a3, 0, 1}, new int[] {WCharacterBase.SQUARE_BRACKET_RIGHT, 0x23a4, 0x23a5, 0x23a6, 0, 1}, new int[] {WCharacterBase.CURLY_BRACKET_LEFT, 0x23a7, 0x23aa, 0x23a9, 0x23a8, 1}, new int[] {WCharacterBase.CURLY_BRACKET_RIGHT, 0x23ab, 0x23ae, 0x23ad, 0x23ac, 1}, new int[] {WCharacterBase.VERTICAL_BAR, 0, 0xf402, 0, 0, 1}, new int[] {WCharacterBase.DOUBLE_VERTICAL_BAR, 0, 0xf403, 0, 0, 1}, new int[] {WCharacterBase.UPWARDS_ARROW, 0xf400, 0x23d0, 0, 0, 1}, new int[] {WCharacterBase.DOWNWARDS_ARROW, 0, 0x23d0, 0xf401, 0, 1}, new int[] {WCharacterBase.UP_DOWN_ARROW, 0xf400, 0x23d0, 0xf401, 0, 1}, new int[] {WCharacterBase.LEFT_CEILING, 0x23a1, 0x23a2, 0, 0, 0}, new int[] {WCharacterBase.RIGHT_CEILING, 0x23a4, 0x23a5, 0, 0, 0}, new int[] {WCharacterBase.LEFT_FLOOR, 0, 0x23a2, 0x23a3, 0, 0}, new int[] {WCharacterBase.RIGHT_FLOOR, 0, 0x23a5, 0x23a6, 0, 0}};

		/*
		* Horizontal symbols: char, beginning, middle, ending and center pieces.
		* Last number indicates whether a single correct symbol exists.
		*/
		private static int[][] horizontals = new int[][] {new int[] {WCharacterBase.TOP_CURLY_BRACKET, 0xf302, 0x23af, 0xf303, 0xf305, 0}, new int[] {WCharacterBase.BOTTOM_CURLY_BRACKET, 0xf300, 0x23af, 0xf301, 0xf304, 0}, new int[] {WCharacterBase.LEFTWARDS_ARROW, 0xf201, 0x23af, 0xf20c, 0, 1}, new int[] {WCharacterBase.LONG_LEFTWARDS_ARROW, 0xf201, 0x23af, 0xf20c, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_ARROW, 0xf20b, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LONG_RIGHTWARDS_ARROW, 0xf20b, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LEFTRIGHT_ARROW, 0xf201, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LONG_LEFT_RIGHT_ARROW, 0xf201, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LEFTWARDS_ARROW_FROM_BAR, 0xf201, 0x23af, 0xf204, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_ARROW_FROM_BAR, 0xf205, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LEFTWARDS_ARROW_WITH_HOOK, 0xf201, 0x23af, 0xf206, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_ARROW_WITH_HOOK, 0xf207, 0x23af, 0xf200, 0, 1}, new int[] {WCharacterBase.LEFTWARDS_HARPOON_WITH_BARB_UPWARDS, 0xf202, 0x23af, 0xf20c, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_HARPOON_WITH_BARB_UPWARDS, 0xf20b, 0x23af, 0xf203, 0, 1}, new int[] {WCharacterBase.LEFTWARDS_DOUBLE_ARROW, 0xf208, 0xf20a, 0xf20e, 0, 1}, new int[] {WCharacterBase.LONG_LEFTWARDS_DOUBLE_ARROW, 0xf208, 0xf20a, 0xf20e, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_DOUBLE_ARROW, 0xf20d, 0xf20a, 0xf209, 0, 1}, new int[] {WCharacterBase.LONG_RIGHTWARDS_DOUBLE_ARROW, 0xf20d, 0xf20a, 0xf209, 0, 1}, new int[] {WCharacterBase.LEFT_RIGHT_DOUBLE_ARROW, 0xf208, 0xf20a, 0xf209, 0, 1}, new int[] {WCharacterBase.LONG_LEFT_RIGHT_DOUBLE_ARROW, 0xf208, 0xf20a, 0xf209, 0, 1}, new int[] {WCharacterBase.MACRON, 0, 0x23af, 0, 0, 0}, new int[] {WCharacterBase.COMBINING_LOW_LINE, 0, 0x23af, 0, 0, 0}, new int[] {WCharacterBase.TOP_PARENTHESIS, 0xf306, 0x23af, 0xf307, 0, 0}, new int[] {WCharacterBase.BOTTOM_PARENTHESIS, 0xf308, 0x23af, 0xf309, 0, 0}, new int[] {WCharacterBase.TOP_SQUARE_BRACKET, 0xf30a, 0x23af, 0xf30b, 0, 0}, new int[] {WCharacterBase.BOTTOM_SQUARE_BRACKET, 0xf30c, 0x23af, 0xf30d, 0, 0}, new int[] {WCharacterBase.DOUBLE_HORIZONTAL_BAR, 0xf20d, 0xf20a, 0xf20e, 0, 0}, new int[] {WCharacterBase.LEFTWARDS_ARROW_OVER_RIGHTWARDS_ARROW, 0xf210, 0xf20f, 0xf213, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_ARROW_OVER_LEFTWARDS_ARROW, 0xf212, 0xf20f, 0xf211, 0, 1}, new int[] {WCharacterBase.LEFTWARDS_HARPOON_OVER_RIGHTWARDS_HARPOON, 0xf214, 0xf20f, 0xf217, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_HARPOON_OVER_LEFTWARDS_HARPOON, 0xf216, 0xf20f, 0xf215, 0, 1}, new int[] {WCharacterBase.RIGHTWARDS_ARROW_ABOVE_SHORT_LEFTWARDS_ARROW, 0xf30e, 0xf20f, 0xf30f, 0, 1}, new int[] {WCharacterBase.SHORT_RIGHTWARDS_ARROW_ABOVE_LEFTWARDS_ARROW, 0xf310, 0xf20f, 0xf311, 0, 1}, new int[] {WCharacterBase.LINE, 0xf205, 0x23af, 0xf204, 0, 1}, new int[] {WCharacterBase.SEGMENT, 0xf205, 0x23af, 0xf20c, 0, 1}};

		/*
		* Vectorial symbols: char, direction and the points of the drawn lines in thousandths.
		* Direction is 0 (H) 1 (V) 2 (H and V)
		*/
		private static int[][] vectorial = new int[][] {new int[] {WCharacterBase.MATHEMATICAL_LEFT_ANGLE_BRACKET, VERTICAL, 800, 899, 201, 500, 800, 101}, new int[] {WCharacterBase.MATHEMATICAL_RIGHT_ANGLE_BRACKET, VERTICAL, 201, 899, 800, 500, 201, 101}, new int[] {WCharacterBase.CIRCUMFLEX_ACCENT, HORIZONTAL, 51, 700, 500, 101, 949, 700}, new int[] {WCharacterBase.MODIFIER_LETTER_CIRCUMFLEX_ACCENT, HORIZONTAL, 51, 700, 500, 101, 949, 700}, new int[] {WCharacterBase.CARON, HORIZONTAL, 51, 101, 500, 700, 949, 101}};

		/// <summary>
		/// Returns the adequate height to stretch the char. </summary>
		/// <param name="c"> The character to stretch </param>
		/// <param name="width"> The width of the box where char need to fit </param>
		/// <param name="height"> The height of the box where char need to fit </param>
		/// <param name="mode"> The way to get prefered height.
		/// The way char is round to fit with the pieces. Valid ways are: <br/>
		/// -StretchableChar.ROUND. <br/>
		/// -StretchableChar.FLOOR. <br/>
		/// -StretchableChar.CEIL. <br/>
		/// For example to stretch a '[' in an area of 30x100 that could overflow because borders are bigger mode would be FLOOR to stretch the char only to a height of 90. if mode is CEIL it would stretch it to a height of 120. </param>
		/// <returns> Prefered height for that char </returns>
		public int getFitHeight(GraphicsContext gc, int width, int height, int c, int mode)
		{
			if (c == WCharacterBase.ROOT)
			{
				return getRootHeight(gc, height, mode);
			}

			if (c == WCharacterBase.ROUND_BRACKET_LEFT || c == WCharacterBase.ROUND_BRACKET_RIGHT)
			{
				int[] sizes = getRoundBracketHeight(gc, height, mode);
				if (sizes != null)
				{
					return sizes[0];
				}
			}

			// Vertical symbols are tried first; a char not found in either table keeps the
			// requested height.
			int h = getFitSize(gc, width, height, c, mode, verticals, true, true);
			if (h > -1)
			{
				return h;
			}
			h = getFitSize(gc, width, height, c, mode, horizontals, true, false);
			if (h > -1)
			{
				return h;
			}
			return height;
		}

		/// <summary>
		/// Returns the adequate width to stretch the char. </summary>
		/// <param name="c"> The character to stretch </param>
		/// <param name="width"> The width of the box where char need to fit </param>
		/// <param name="height"> The height of the box where char need to fit </param>
		/// <param name="mode"> The way to get prefered width.
		/// The way is char is round to fit with the pieces. Valid ways are: <br/>
		/// -StretchableChar.ROUND. <br/>
		/// -StretchableChar.FLOOR. <br/>
		/// -StretchableChar.CEIL. <br/>
		/// <seealso cref= #getFitHeight(Graphics, int, int, int, int) </seealso>
		/// <returns> Prefered width for that char </returns>
		public int getFitWidth(GraphicsContext gc, int width, int height, int c, int mode)
		{
			if (c == WCharacterBase.ROOT)
			{
				return getRootWidth(gc, width, mode);
			}

			int w = getFitSize(gc, width, height, c, mode, verticals, false, true);
			if (w > -1)
			{
				return w;
			}
			w = getFitSize(gc, width, height, c, mode, horizontals, false, false);
			if (w > -1)
			{
				return w;
			}
			return width;
		}

		/// <summary>
		/// Returns the adequate size to stretch the char. </summary>
		/// <param name="c"> The char </param>
		/// <param name="width"> The width </param>
		/// <param name="height"> The height </param>
		/// <param name="mode"> The mode: round, ceil, floor </param>
		/// <param name="a"> The array where chars are chosen </param>
		/// <param name="fitDirHeight">  True if you want to fit char height, false else </param>
		/// <param name="vertical"> Checks if char is vertical </param>
		/// <returns> The adequate size to stretch char </returns>
		private int getFitSize(GraphicsContext gc, int width, int height, int c, int mode, int[][] a, bool fitDirHeight, bool vertical)
		{
			// Pieces are always measured upright: italics are turned off on a copy of the style,
			// and the previous style is restored before returning.
			BoxStyleInterface prevStyle = gc.getStyle();
			BoxStyle style = BoxStyle.newBoxStyle(prevStyle);
			style.setFlag(BoxStyle.ITALIC_FLAG, false);

			if (c == WCharacterBase.ROUND_BRACKET_LEFT || c == WCharacterBase.ROUND_BRACKET_RIGHT)
			{
				int[] sizes = getRoundBracketHeight(gc, height, mode);
				if (!fitDirHeight && sizes != null)
				{
					if (sizes[1] != 0)
					{
						style.setFontFamily("round_brackets" + sizes[1]);
						gc.setStyle(style);
					}
					int w = gc.getWidth("(");
					if (sizes[1] != 0)
					{
						gc.setStyle(prevStyle);
					}
					return w;
				}
			}

			gc.setStyle(style);
			int i;
			// -1 tells the callers that the char is not in this table, so they can try the next
			// table or keep the requested size.
			int res = -1;
			for (i = 0; i < a.Length; i++)
			{
				if (a[i][0] == c)
				{
					// Must run before measuring pieces, because it can switch to smaller bracket
					// glyphs and change every piece size.
					setBracketsFont(gc, a[i][2], height);

					int[] sizes = getPiecesSizes(gc, a[i], vertical, vertical);
					int[] nums = getNums(vertical ? height : width, sizes, mode);

					if (isDrawStandardChar(a[i], nums))
					{//system symbol
						if (fitDirHeight)
						{ //wants height
							res = getPieceHeight(gc, c);
						}
						else
						{
							res = gc.getWidth(Std.fromCharCode(c));
						}
					}
					else
					{
						if (vertical == fitDirHeight)
						{
							res = sizes[0] + nums[0] * sizes[1] + sizes[2] + sizes[3];
							// A symbol made only of a middle piece, with zero repetitions, would
							// measure 0; one middle piece is reported instead, matching how the
							// draw methods force one repetition.
							if (res == 0)
							{
								res = sizes[1];
							}
						}
						else
						{
							res = max0(getPiecesSizes(gc, a[i], fitDirHeight, vertical));
							if (vertical)
							{
								// Vertical symbols are drawn shifted by MARGIN in x, so the
								// measured width reserves that margin on both sides.
								res += 2 * gc.getLength(MARGIN);
							}
						}
					}
					break;
				}
			}
			gc.setStyle(prevStyle);

			return res;
		}


		/// <summary>
		/// Draws a stretchy char. </summary>
		/// <param name="gc"> The graphics </param>
		/// <param name="c"> The char to paint </param>
		/// <param name="x"> The x coord for paint </param>
		/// <param name="y"> The y coord for paint </param>
		/// <param name="baseline"> The baseline </param>
		/// <param name="width"> The width of the char </param>
		/// <param name="height"> The height of the char </param>
		public void draw(GraphicsContext gc, int c, int x, int y, int baseline, int width, int height)
		{
			if (c == WCharacterBase.ROOT)
			{
				drawRoot(gc, x, y, baseline, width, height);
				return;
			}

			if (c == WCharacterBase.ROUND_BRACKET_LEFT || c == WCharacterBase.ROUND_BRACKET_RIGHT)
			{
				// Round brackets are drawn with FLOOR so the chosen glyph never exceeds the box;
				// if even the largest bracket font is too short, sizes is null and the bracket
				// falls through to the piece-built path below.
				int[] sizes = getRoundBracketHeight(gc, height, FLOOR);
				if (sizes != null)
				{
					BoxStyleInterface prevStyle = gc.getStyle();
					BoxStyle style = BoxStyle.newBoxStyle(prevStyle);
					style.setFlag(BoxStyle.ITALIC_FLAG, false);
					if (sizes[1] != 0)
					{
						style.setFontFamily("round_brackets" + sizes[1]);
					}
					gc.setStyle(style);
					// Only bracket fonts above the first one are recentred. The baseline is moved
					// so the glyph sits in the middle of the box: with height 100, bracket height
					// 80 and a glyph baseline of 60, baseline = 100 - 10 - (80 - 60) = 70.
					if (sizes[1] > roundBracketAscents[1])
					{
						baseline = height - (int) Math.Round((height - sizes[0]) / 2.0) - (sizes[0] - gc.getBaseline("("));
					}
					gc.drawText(0, Std.fromCharCode(c), x, y, baseline);
					gc.setStyle(prevStyle);
					return;
				}
			}

			BoxStyleInterface prevStyle2 = gc.getStyle();
			BoxStyle style2 = BoxStyle.newBoxStyle(prevStyle2);
			style2.setFlag(BoxStyle.ITALIC_FLAG, false);
			gc.setStyle(style2);
			int i;
			for (i = 0; i < verticals.Length; i ++)
			{
				if (verticals[i][0] == c)
				{
					drawVerticalStretchy(gc, verticals[i], x, y, baseline, height);
					gc.setStyle(prevStyle2);
					return;
				}
			}
			for (i = 0; i < horizontals.Length; i ++)
			{
				if (horizontals[i][0] == c)
				{
					drawHorizontalStretchy(gc, horizontals[i], x, y, baseline, width);
					gc.setStyle(prevStyle2);
					return;
				}
			}
			for (i = 0; i < vectorial.Length; i ++)
			{
				if (vectorial[i][0] == c)
				{
					drawVectorial(gc, vectorial[i], x, y, width, height, baseline);
					gc.setStyle(prevStyle2);
					return;
				}
			}

			gc.drawText(0, Std.fromCharCode(c), x, y, baseline);
			gc.setStyle(prevStyle2);

		}

		/// <summary>
		/// Gets width or height of the pieces of a stretchy character. </summary>
		/// <param name="gc"> The graphics </param>
		/// <param name="chars"> The chars with the stretchy char structure </param>
		/// <param name="height"> True if you want height sizes </param>
		/// <returns> The height of each char piece </returns>
		private int[] getPiecesSizes(GraphicsContext gc, int[] chars, bool height, bool vertical)
		{
			// Each table row is char, four pieces and a flag, so the two outer columns are
			// skipped; sizes[0..3] are the beginning, middle, ending and center pieces.
			int count = chars.Length - 2;
			int[] sizes = new int[count];
			if (height)
			{
				for (int i = 0; i < count; i ++)
				{
					sizes[i] = getPieceHeight(gc, chars[i + 1]);
				}
			}
			else
			{
				for (int i = 0; i < count; i ++)
				{
					sizes[i] = getPieceWidth(gc, chars[i + 1]);
					// The horizontal overlap is applied only to horizontal symbols; widths of
					// vertical symbols are used as thickness, not as advances.
					if (HORIZONTAL_PIXEL_OVERLAP > 0 && !vertical)
					{
						// Index 2 is the ending piece; it keeps its full width because nothing is
						// drawn after it to overlap. Other pieces are shortened by the overlap so
						// neighbours cover the seam, but never to 0 or below.
						if (i != 2)
						{
							if (sizes[i] > HORIZONTAL_PIXEL_OVERLAP)
							{
								sizes[i] -= HORIZONTAL_PIXEL_OVERLAP;
							}
						}
					}
				}
			}
			return sizes;
		}

		/// <summary>
		/// Gets the max value of a vector >= 0 </summary>
		/// <param name="v"> The vector </param>
		/// <returns> The max vector value but at least 0 </returns>
		private int max0(int[] v)
		{
			// Starting at 0 keeps the result non-negative, and an empty array gives 0.
			int max = 0;
			for (int i = 0; i < v.Length; i ++)
			{
				if (max < v[i])
				{
					max = v[i];
				}
			}
			return max;
		}

		/// <summary>
		/// Returns number of pieces of a stretchy char. </summary>
		/// <param name="size">  The size (width or height) </param>
		/// <param name="sizes"> The sizes of the parts </param>
		/// <param name="mode">  The rounding mode </param>
		/// <returns> Array with stretchy min and max needed to fit a char stretchy </returns>
		private int[] getNums(int size, int[] sizes, int mode)
		{
			int[] nums = new int[3];
			// A missing middle piece means nothing can be repeated, so all counts stay 0.
			if (sizes[1] == 0)
			{
				return nums;
			}
			if (sizes[3] == 0)
			{ //Only 1 stretch
				nums[0] = toInt((double)(size - sizes[0] - sizes[2]) / sizes[1], mode);
				// Negative counts appear when the fixed pieces alone are larger than the requested
				// size; they are clamped so the symbol is drawn at its minimum size.
				if (nums[0] < 0)
				{
					nums[0] = 0;
				}
			}
			else
			{ //Stretch in two places
				// With a center piece the repeated middle is split evenly on both sides. Example:
				// size 100, beginning 20, middle 10, ending 20, center 10 with FLOOR: (100 - 50) /
				// 20 = 2.5, giving 2 per side and 4 in total.
				nums[1] = toInt((size - sizes[0] - sizes[2] - sizes[3]) / (2.0 * sizes[1]), mode);
				if (nums[1] < 0)
				{
					nums[1] = 0;
				}
				nums[2] = nums[1];
				nums[0] = nums[1] + nums[2];
			}
			return nums;
		}

		/// <summary>
		/// Checks if its a standard char. </summary>
		/// <param name="chars"> Chars of symbol </param>
		/// <param name="num"> Number of repetitions of symbol </param>
		/// <returns> True if char is standard, false else </returns>
		private bool isDrawStandardChar(int[] chars, int[] num)
		{
			// Column 5 says a single ready-made glyph exists; it is used only when not even one
			// middle repetition fits.
			return chars[5] != 0 && num[0] == 0;
		}

		/// <summary>
		/// Draws horizontal stretchy chars. </summary>
		/// <seealso cref= #drawVerticalStretchy </seealso>
		/// <param name="gc"> The graphics where text will be painted </param>
		/// <param name="chars"> A vector of symbols that will be used in stretchy </param>
		/// <param name="x"> Absolute x left position </param>
		/// <param name="y"> Absolute y top position </param>
		/// <param name="baseline"> The baseline of the bracket </param>
		/// <param name="width"> The width of the stretchy </param>
		private void drawHorizontalStretchy(GraphicsContext gc, int[] chars, int x, int y, int baseline, int width)
		{
			// For chars reported by isStretchyLTR the RTL flag is switched off on the current
			// style object itself while drawing, then set back to its earlier value, so the pieces
			// are not mirrored.
			bool rtl = WCharacterBase.isStretchyLTR(chars[0]);
			bool wasRTL = gc.getStyle().isFlag(BoxStyle.RTL_FLAG);

			BoxStyle style;
			if (rtl)
			{
				style = (BoxStyle) gc.getStyle();
				style.setFlag(BoxStyle.RTL_FLAG, false);
			}
			int[] sizes = getPiecesSizes(gc, chars, false, false);
			int[] nums = getNums(width, sizes, FLOOR);

			if (isDrawStandardChar(chars, nums))
			{//system symbol

				gc.drawText(0, Std.fromCharCode(chars[0]), x, y, baseline);
			}
			else
			{
				int currentW = sizes[0] + sizes[2] + sizes[3] + nums[0] * sizes[1];
				// Same rule as in getFitSize: a symbol with only a middle piece and zero
				// repetitions is drawn with one middle piece.
				if (currentW == 0)
				{
					nums[0] = 1;
					currentW = sizes[1];
				}

				// The assembled symbol is centred in the given width, rounding the spare space
				// down on the left.
				x += (int) Math.Floor((width - currentW) / 2.0);


				if (chars[1] != 0)
				{
					repeatHorizontal(gc, chars[1], sizes[0], 1, x, y, baseline);
					x += sizes[0];
				}
				if (chars[4] == 0)
				{ //1 part in the middle
					repeatHorizontal(gc, chars[2], sizes[1], nums[0], x, y, baseline);
					x += nums[0] * sizes[1];
				}
				else
				{ //2 parts in the middle
					repeatHorizontal(gc, chars[2], sizes[1], nums[1], x, y, baseline);
					x += nums[1] * sizes[1];

					repeatHorizontal(gc, chars[4], sizes[3], 1, x, y, baseline);
					x += sizes[3];

					repeatHorizontal(gc, chars[2], sizes[1], nums[2], x, y, baseline);
					x += nums[2] * sizes[1];
				}

				if (chars[3] != 0)
				{
					repeatHorizontal(gc, chars[3], sizes[2], 1, x, y, baseline);
				}
			}

			if (rtl)
			{
				style = (BoxStyle) gc.getStyle();
				style.setFlag(BoxStyle.RTL_FLAG, wasRTL);
			}
		}

		/// <summary>
		/// Draws vertical stretchy chars. </summary>
		/// <seealso cref= #drawHorizontalStretchy </seealso>
		/// <param name="gc"> The graphics where text will be painted </param>
		/// <param name="chars"> A vector of symbols that will be used in stretchy </param>
		/// <param name="x"> Absolute x left position </param>
		/// <param name="y"> Absolute y top position </param>
		/// <param name="baseline"> The baseline of the bracket </param>
		/// <param name="height"> The height of the stretchy </param>
		private void drawVerticalStretchy(GraphicsContext gc, int[] chars, int x, int y, int baseline, int height)
		{
			setBracketsFont(gc, chars[2], height);
			int[] sizes = getPiecesSizes(gc, chars, true, true);
			int[] nums = getNums(height, sizes, FLOOR);

			if (isDrawStandardChar(chars, nums))
			{//system symbol
				gc.drawText(0, Std.fromCharCode(chars[0]), x, y, baseline);
			}
			else
			{
				int currentH = sizes[0] + sizes[2] + sizes[3] + nums[0] * sizes[1];
				if (currentH == 0)
				{
					nums[0] = 1;
					currentH = sizes[1];
				}

				// The spare space is split two thirds above and one third below, rounded; for
				// example 30 spare pixels push the symbol down by 20.
				y += (int) Math.Round(2.0 / 3 * (height - currentH));
				x += gc.getLength(MARGIN);
				// The curly bracket center pieces are wider because getPieceWidth adds 0.1 em;
				// this shift keeps the drawn pieces aligned with that extra width.
				if (chars[4] == 0x23a8)
				{ //fixes offset of the center piece (curly bracket)
					x += gc.getLength(0.1);
				}
				if (chars[1] != 0)
				{
					repeatVertical(gc, chars[1], 1, x, y);
					y += sizes[0];
				}
				if (chars[4] == 0)
				{ //1 part in the middle
					repeatVertical(gc, chars[2], nums[0], x, y);
					y += nums[0] * sizes[1];
				}
				else
				{ //2 parts in the middle
					repeatVertical(gc, chars[2], nums[1], x, y);
					y += nums[1] * sizes[1];
					repeatVertical(gc, chars[4], 1, x, y);
					y += sizes[3];
					repeatVertical(gc, chars[2], nums[2], x, y);
					y += nums[2] * sizes[1];
				}
				if (chars[3] != 0)
				{
					repeatVertical(gc, chars[3], 1, x, y);
				}
			}
		}

		/// <summary>
		/// Takes the correct size for curly and typical brackets </summary>
		/// <param name="gc"> The graphic context with style set </param>
		/// <param name="c"> The char of the bracket </param>
		/// <param name="height"> The height that brackets MUST fit </param>
		private void setBracketsFont(GraphicsContext gc, int c, int height)
		{
			gc.setBracketsSmaller(false);
			// Smaller brackets are used when fewer than three middle pieces fit; the integer
			// division rounds down, so 2.9 pieces already counts as fewer than three.
			if (height / getPieceHeight(gc, c) < 3)
			{
				gc.setBracketsSmaller(true);
			}
		}

		/// <summary>
		/// Get height of a stretchy char piece. </summary>
		/// <param name="pieceChar"> The character </param>
		/// <returns> The height of the stretchy char piece, 0 if chr is not defined </returns>
		private int getPieceHeight(GraphicsContext gc, int pieceChar)
		{
			int height = (pieceChar != 0) ? gc.getHeight(Std.fromCharCode(pieceChar)) : 0;
			// The overlap is subtracted only from heights above it, so a piece never measures 0 or
			// less because of it.
			if (VERTICAL_PIXEL_OVERLAP > 0)
			{
				if (height > VERTICAL_PIXEL_OVERLAP)
				{
					height -= VERTICAL_PIXEL_OVERLAP;
				}
			}
			return height;
		}

		/// <summary>
		/// Get width of a stretchy char piece. </summary>
		/// <param name="pieceChar"> The character </param>
		/// <returns> The width of the stretchy char piece, 0 if chr is not defined </returns>
		private int getPieceWidth(GraphicsContext gc, int pieceChar)
		{
			int width;
			if (pieceChar == 0)
			{
				width = 0;
			}
			else
			{
				width = gc.getWidth(Std.fromCharCode(pieceChar));

				// add a little margin to draw brackets since some are drawn too close to the symbols 
				if (pieceChar == 0x23a8 || pieceChar == 0x23ac)
				{
					// Center pieces of curly brackets get 0.1 em extra so the bracket does not
					// touch the content next to it.
					width += gc.getLength(0.1);
				}
			}
			return width;
		}

		/// <summary>
		/// Set ascent of round bracket according to the required height and rounding mode. </summary>
		/// <param name="gc"> The context </param>
		/// <param name="height"> The required height </param>
		/// <param name="mode"> The rounding mode </param>
		/// <returns> An int array [bracketheight, ascent], null if the required height doesn't fit. </returns>
		private int[] getRoundBracketHeight(GraphicsContext gc, int height, int mode)
		{
			BoxStyleInterface prevStyle = gc.getStyle();
			BoxStyle style = BoxStyle.newBoxStyle(prevStyle);
			style.setFlag(BoxStyle.ITALIC_FLAG, false);

			int lighterH = -1;
			int h = -1;
			int i;
			// The first entry, 0, keeps the current font family and so measures the ordinary "("
			// glyph; later entries switch to the "round_brackets" font of that ascent. Sizes are
			// assumed to grow with the index, so the first fitting entry is the smallest one that
			// fits.
			for (i = 0; i < roundBracketAscents.Length && h == -1; i ++)
			{
				if (roundBracketAscents[i] != 0)
				{
					style.setFontFamily("round_brackets" + roundBracketAscents[i]);
					gc.setStyle(style);
				}
				int height2 = gc.getHeight("(");
				if (lighterH == -1)
				{
					lighterH = height2;
				}

				if (mode == CEIL)
				{
					if (height <= height2)
					{
						h = height2;
						break;
					}
				}
				else if (mode == FLOOR)
				{
					if (height == height2)
					{
						h = height2;
						break;
					}
					if (height <= height2)
					{
						h = lighterH;
						// FLOOR keeps the previous, shorter size, so the index is stepped back to
						// match it. When the very first size already fits, i becomes -1 and is
						// clamped to 0 below, giving the default font.
						i --;
						break;
					}
				}
				else if (mode == ROUND)
				{
					// ROUND only matches when the height lies strictly between two consecutive
					// sizes; it then picks the nearer one and steps i back when the shorter one
					// wins. A height equal to a size, or below the first size, matches nothing
					// here and yields null.
					if (height > lighterH && height < height2)
					{
						if (height - lighterH < height2 - height)
						{
							h = lighterH;
							i --;
						}
						else
						{
							h = height2;
						}
						break;
					}
				}
				lighterH = height2;
			}
			if (i < 0)
			{
				i = 0;
			}
			gc.setStyle(prevStyle);

			// Null means no bracket font satisfied the mode, for example a height above the
			// largest glyph; callers then fall back to the piece tables.
			if (h == -1)
			{
				return null;
			}
			else
			{
				int[] result = new int[2];
				result[0] = h; //bracket height
				result[1] = roundBracketAscents[i]; //bracket ascent
				return result;
			}
		}

		/// <summary>
		/// Computes root char height </summary>
		/// <param name="gc"> The drawing context </param>
		/// <param name="height"> The needed height </param>
		/// <param name="mode"> The rounding mode </param>
		/// <returns> The computed height </returns>
		private int getRootHeight(GraphicsContext gc, int height, int mode)
		{
			int topH = gc.getHeight(Std.fromCharCode(WCharacterBase.ROOT));
			// The step is truncated to whole pixels, about two pixels per root variant. Example:
			// zoom 1.5 gives a step of 3; with a glyph height of 20 and a requested height of 40,
			// 20 / 3 = 6.67 becomes 7 steps with CEIL, giving 41.
			double zoomF = (int)(2 * gc.getZoom());
			double diff = Math.Max((1.0 * (height - topH)) / zoomF, 0);
			int n = toInt(diff, mode);
			return (int)(topH + n * zoomF); //nearly 2 pixels per char line
		}

		/// <summary>
		/// Computes root width </summary>
		/// <param name="gc"> The drawing context </param>
		/// <param name="width"> The needed width </param>
		/// <param name="mode"> The rounding mode </param>
		/// <returns> The computed width </returns>
		private int getRootWidth(GraphicsContext gc, int width, int mode)
		{
			int basicW = gc.getWidth(Std.fromCharCode(WCharacterBase.ROOT));
			int diff = width - basicW;
			if (diff > 0)
			{
				int dotWidth = gc.getLength(0.1);
				// The gap is widened by 1.25 of a 0.1 em dot before it is divided into tail
				// pieces; the result is a whole number of tail pieces plus the root glyph without
				// tail.
				int diff2 = diff + (int) Math.Round(1.25 * dotWidth);
				int leftTailW = gc.getWidth(Std.fromCharCode(WCharacterBase.ROOT_LEFT_TAIL));
				int n = toInt(1.0 * diff2 / leftTailW, mode);
				return n * leftTailW + gc.getWidth(Std.fromCharCode(WCharacterBase.ROOT_NO_TAIL));
			}
			return basicW;
		}

		/// <summary>
		/// Decides formula to round double to integer. </summary>
		/// <param name="d"> The double </param>
		/// <param name="mode"> The rounding mode </param>
		/// <returns> The integer </returns>
		private int toInt(double d, int mode)
		{
			if (mode == ROUND)
			{
				return (int)Math.Round(d);
			}
			if (mode == FLOOR)
			{
				return (int)Math.Floor(d);
			}
			if (mode == CEIL)
			{
				return (int)Math.Ceiling(d);
			}
			// An unknown mode gives 0, which makes every count 0 and leaves symbols at their
			// minimum size.
			return 0;
		}

		/// <summary>
		/// Draws a root char </summary>
		/// <param name="gc"> The context </param>
		/// <param name="x"> Absolute x left position </param>
		/// <param name="y"> Absolute y top position </param>
		/// <param name="baseline"> The baseline of the bracket </param>
		/// <param name="width"> The width of the stretchy </param>
		/// <param name="height"> The height of the stretchy </param>
		private void drawRoot(GraphicsContext gc, int x, int y, int baseline, int width, int height)
		{
			int rootChar = WCharacterBase.ROOT;
			string root = Std.fromCharCode(rootChar);
			int diff = width - gc.getWidth(root);
			// When the root is wider than its basic glyph the left tail is drawn separately, so
			// the tail-less variant is used instead.
			int verticalChar = (diff <= 0) ? rootChar : WCharacterBase.ROOT_NO_TAIL;
			int topH = gc.getHeight(root);
			double zoomF = (2 * gc.getZoom());
			int diff2 = height - topH;
			int n = (int) Math.Round(diff2 / zoomF);
			bool drawV = false;
			if (diff2 > 0)
			{
				// Taller root variants are consecutive code points after the base char, one per
				// step of twice the zoom. Beyond the last variant the largest one is used and a
				// vertical line extends it.
				if (n < (WCharacterBase.ROOT_VERTICAL - WCharacterBase.ROOT))
				{
					verticalChar += n;
				}
				else
				{
					verticalChar += (WCharacterBase.ROOT_VERTICAL - WCharacterBase.ROOT);
					drawV = true;
				}
			}
			if (diff > 0)
			{
				zoomF = gc.getLength(0.1);
				// The tail pieces are drawn with their baseline at 40% of the root glyph height
				// above the bottom of the box.
				int topt = (int) Math.Floor(height - gc.getHeight(Std.fromCharCode(verticalChar)) * 0.4);
				int diff3 = diff + (int) Math.Round(1.25 * zoomF);
				int leftTailW = gc.getWidth(Std.fromCharCode(WCharacterBase.ROOT_LEFT_TAIL));
				int n2 = (int) Math.Floor(1.0 * diff3 / leftTailW);
				int currentW = n2 * leftTailW;
				// The tail pieces are right-aligned to the extra width by starting at the part of
				// the gap they do not fill.
				repeatHorizontal(gc, WCharacterBase.ROOT_LEFT_TAIL, leftTailW, n2, x + (diff3 - currentW), y, topt);
			}
			if (drawV)
			{
				drawVertical(gc, WCharacterBase.ROOT_VERTICAL_LINE, height, x + width - 1, y, gc.getBaseline(Std.fromCharCode(WCharacterBase.ROOT_VERTICAL_LINE)));
			}
			gc.drawText(1, Std.fromCharCode(verticalChar), x + diff, y, baseline);
		}

		/// <summary>
		/// Repeats n times char c with width w. </summary>
		/// <param name="gc"> The graphics </param>
		/// <param name="c"> The char to repeat </param>
		/// <param name="w"> The width of char c </param>
		/// <param name="n"> The number of times to repeat </param>
		/// <param name="x"> The x left position </param>
		/// <param name="y"> The y top position </param>
		/// <param name="b"> The baseline position  </param>
		private void repeatHorizontal(GraphicsContext gc, int c, int w, int n, int x, int y, int b)
		{
			string s = Std.fromCharCode(c);
			for (int i = 0; i < n; i ++)
			{
				gc.drawText(i, s, x, y, b);
				x += w;
			}
		}

		/// <summary>
		/// Repeats n times char c vertically. </summary>
		/// <param name="gc"> The graphics </param>
		/// <param name="c"> The char to repeat </param>
		/// <param name="n"> The number of times to repeat </param>
		/// <param name="x"> The x left position </param>
		/// <param name="y"> The y top position </param>
		private void repeatVertical(GraphicsContext gc, int c, int n, int x, int y)
		{
			string s = Std.fromCharCode(c);
			int b = gc.getBaseline(s);
			// Pieces are stacked by their measured height, so any vertical overlap set in
			// getPieceHeight applies between them.
			int h = getPieceHeight(gc, c);
			for (int i = 0; i < n; i ++)
			{
				gc.drawText(i, s, x, y, b);
				y += h;
			}
		}

		/// <summary>
		/// Draws a line of repeated equal chars </summary>
		/// <param name="gc"> The graphics </param>
		/// <param name="c"> The char </param>
		/// <param name="height"> The line's height </param>
		/// <param name="x"> The x left position </param>
		/// <param name="y"> The y top position </param>
		private void drawVertical(GraphicsContext gc, int c, int height, int x, int y, int baseline)
		{
			string s = Std.fromCharCode(c);
			int h = getPieceHeight(gc, c);
			int numPieces = 0;
			// Whole pieces are drawn while they fit; the remaining height is filled with a plain
			// line of exactly that length.
			while (!(numPieces + h > height))
			{
				gc.drawText(0, s, x, y + numPieces, baseline);
				numPieces += h;
			}
			gc.drawVerticalLine(0, x, y + numPieces, height - numPieces);
		}


		/// <summary>
		/// Returns true if char is stretchable in a specific direction. </summary>
		/// <param name="c"> The codepoint of the char </param>
		/// <param name="direction"> The direction of the calculation (HORIZONTAL, VERTICAL, BOTH) </param>
		/// <returns> True if it can be stretched, false if it cannot be stretched </returns>
		public bool canStretch(int c, int direction)
		{
			// The root is handled separately by the root methods, so it stretches in every
			// direction without a table row.
			if (c == WCharacterBase.ROOT)
			{
				return true;
			}
			int[][] chars;
			if (direction == HORIZONTAL)
			{
				chars = horizontals;
			}
			else
			{
				// BOTH and VERTICAL both search the vertical table; vectorial chars are matched by
				// their own direction, and BOTH in a row matches any direction.
				chars = verticals;
			}

			for (int i = 0; i < chars.Length; i ++)
			{
				if (c == chars[i][0])
				{
					return true;
				}
			}
			for (int i = 0; i < vectorial.Length; i ++)
			{
				if (c == vectorial[i][0] && (vectorial[i][1] == direction || vectorial[i][1] == BOTH))
				{
					return true;
				}
			}
			return false;
		}

		private void drawVectorial(GraphicsContext g, int[] points, int x, int y, int width, int height, int baseline)
		{
			int i;
			// Calculate column positions.
			int nColumns = (points.Length - 2) / 2;
			int[] xs = new int[nColumns];
			int[] ys = new int[nColumns];
			// Points are in thousandths of the box. Each point is placed from the previous one by
			// a rounded delta, so rounding errors add up along the path. Example: width 30 and x =
			// 800 gives an offset of 24.
			xs[0] = x + (int) Math.Round(width * points[2] / 1000.0, 0);
			ys[0] = y + (int) Math.Round(height * points[3] / 1000.0, 0);
			for (i = 1; i < nColumns; i++)
			{
				double dx = width * (points[i * 2 + 2] - points[(i - 1) * 2 + 2]) / 1000.0;
				double dy = height * (points[i * 2 + 3] - points[(i - 1) * 2 + 3]) / 1000.0;
				xs[i] = xs[i - 1] + (int) Math.Round(dx, 0);
				ys[i] = ys[i - 1] + (int) Math.Round(dy, 0);
			}
			for (i = 1; i < nColumns; i++)
			{
				g.drawLine(xs[i-1],ys[i-1],xs[i],ys[i]);
			}
		}

	}

}
