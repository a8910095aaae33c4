/*
 * Lays out and paints a fenced group, serialized as MathML mfenced: an opening bracket string, the
 * children with separator characters between them, and a closing bracket string. onCalc must run
 * before onPaint because it fills boxDistance, height, baseline and the width arrays that painting
 * reads. Bracket widths come from StretchyChar fitted to the computed height. The setters call
 * invalidateCalc so the layout is redone after a change.
 */
namespace com.belrabex.editor.formula.box {
	using com.belrabex.common;
	using com.belrabex.util.graphics;
	using com.belrabex.util.type;

	public class BracketsBox : AbstractBox {
		public static readonly int FENCEALIGN_BASELINE = 0;
		public static readonly int FENCEALIGN_MIDDLE_BASELINE = 1;
		public static readonly int FENCEALIGN_MIDDLE = 2;

		public string open;
		public string close;
		public string separators;
		/// <summary>
		/// Holds one of the FENCEALIGN_* values and is serialized as the "wrs:valign" attribute
		/// string.
		/// </summary>
		public int fenceAlign;

		/// <summary>
		/// Gap on each side of a separator, set in onCalc to gc.getLength(0.1).
		/// </summary>
		private int boxDistance;
		private int openwidth;
		/// <summary>
		/// One fitted width per character of open; openwidth is their sum, and the close fields
		/// work the same way.
		/// </summary>
		private int[] openwidths;
		private int closewidth;
		private int[] closewidths;
		private int[] separatorwidths;

		public BracketsBox() {
			fenceAlign = FENCEALIGN_BASELINE;
		}

		public override void onCalc(GraphicsContext gc) {
			int overhang = gc.getDefaultStyles().getSpaceLength("delim-overhang", 0, gc);
			boxDistance = gc.getLength(0.1);
			AbstractBox first = getCount() > 0 ? getChild(0) : null;

			// Overhang is added above and below the first child, or below and above the letter "x"
			// when there are no children. Example: overhang 2 and a child of height 10 with
			// baseline 8 give height 14 and baseline 10.
			height = 2 * overhang;
			baseline = overhang;
			if (first != null) {
				height += first.height;
				baseline += first.baseline;
			} else {
				height += gc.getHeight("x");
				baseline += gc.getBaseline("x");
			}

			// Makes the box symmetric about the math axis. Example: baseline 10, middle 4 and
			// height 14 give above 6 and below 8, so half is 8. The baseline moves to 12 and the
			// height becomes 16, leaving 8 on each side of the axis.
			if (fenceAlign == FENCEALIGN_MIDDLE_BASELINE) {
				int above = baseline - gc.getMiddle();
				int below = height - above;
				int half = WInteger.max(above, below);
				if (below > above) {
					baseline += below - above;
				}
				height = 2 * half;
			} else if (fenceAlign == FENCEALIGN_MIDDLE) {
				// Centres the current height on the axis.
				baseline = gc.getMiddle() + height / 2;
			}

			// Bracket widths are fitted to the height as it stands here, before the loop below can
			// raise it for later children.
			openwidths = getParenthesiWidths(gc, open, height);
			openwidth = getParenthesiWidth(gc, openwidths);
			closewidths = getParenthesiWidths(gc, close, height);
			closewidth = getParenthesiWidth(gc, closewidths);

			width = openwidth + closewidth;
			if (first != null) {
				width += first.width;
				first.x = openwidth;
			}

			// Spaces are removed so that each remaining character pairs with one gap between
			// children.
			separators = separators.Replace(" ", "");

			// For each gap, the width grows by the separator width plus 2*boxDistance. When
			// separators has fewer characters than there are gaps, the last width is reused, and
			// an empty string gives a single zero width. The final subtraction removes the extra
			// gap that is counted after the last child. Example: three children of width 5, "," of
			// width 2 and boxDistance 1 give 15 + 2*(2+2) = 23 plus both brackets.
			if (getCount() > 1) {
				if (separators.Length == 0) {
					separatorwidths = new int[] { 0 };
				} else {
					separatorwidths = getParenthesiWidths(gc, separators, height);
				}
				width += separatorwidths[0] + 2 * boxDistance;
				for (int i = 1; i < getCount(); i++) {
					width += getChild(i).width + 2 * boxDistance;
					if (i <= separatorwidths.Length - 1) {
						width += separatorwidths[i];
					} else {
						width += separatorwidths[separatorwidths.Length - 1];
					}
					height = IntegerTools.max(height, getChild(i).height);
					baseline = IntegerTools.max(baseline, getChild(i).baseline + overhang);
					getChild(i).x = getChild(i - 1).x + getChild(i - 1).width + 2 * boxDistance;
					if (i - 1 <= separatorwidths.Length - 1) {
						getChild(i).x += separatorwidths[i - 1];
					} else {
						getChild(i).x += separatorwidths[separatorwidths.Length - 1];
					}
				}
				width -= 2 * boxDistance + separatorwidths[separatorwidths.Length - 1];
			}

			// Middle alignment pins every child to the top. The other modes line up each child's
			// baseline with the box baseline.
			if (fenceAlign == FENCEALIGN_MIDDLE) {
				for (int i = 0; i < getCount(); i++) {
					getChild(i).y = 0;
				}
			} else {
				for (int i = 0; i < getCount(); i++) {
					getChild(i).y = baseline - getChild(i).baseline;
				}
			}
		}

		public override void onPaint(GraphicsContext gc) {
			paintParenthesis(gc, open, openwidths, 0);
			paintSeparators(gc, separators, separatorwidths);
			paintParenthesis(gc, close, closewidths, width - closewidth);
		}

		/// <summary>
		/// Draws each character stretched to the full height, advancing x by that character's
		/// fitted width.
		/// </summary>
		private void paintParenthesis(GraphicsContext gc, string s, int[] w, int x) {
			StretchyChar stretchy = new StretchyChar();
			for (int i = 0; i < s.Length; i++) {
				int c = s[i];
				stretchy.draw(gc, c, x, 0, baseline, w[i], height);
				x += w[i];
			}
		}

		/// <summary>
		/// Draws one separator in each gap between children, repeating the last character when the
		/// string is short. Under RTL_FLAG, x is mirrored from the box width. With an empty
		/// separator string, separator stays 0 and nothing is drawn.
		/// </summary>
		private void paintSeparators(GraphicsContext gc, string s, int[] w) {
			StretchyChar stretchy = new StretchyChar();
			int separator = 0;
			int separatorWidth = 0;
			for (int i = 0; i < getCount() - 1; i++) {
				if (i < s.Length) {
					separator = s[i];
					separatorWidth = w[i];
				}
				int x;
				if (styles.isFlag(BoxStyle.RTL_FLAG)) {
					x = width - (getChild(i).x - boxDistance);
				} else {
					x = getChild(i).x + getChild(i).width + boxDistance;
				}
				if (separator != 0) {
					stretchy.draw(gc, separator, x, 0, baseline, separatorWidth, height);
				}
			}
		}

		public static int[] getParenthesiWidths(GraphicsContext gc, string s, int height) {
			int[] widths = new int[s.Length];
			StretchyChar stretchy = new StretchyChar();
			for (int i = 0; i < s.Length; i++) {
				widths[i] = stretchy.getFitWidth(gc, gc.getWidth(s.Substring(i, 1)), height, s[i], StretchyChar.FLOOR);
			}
			return widths;
		}

		/// <summary>
		/// An empty bracket string still reserves gc.getLength(0.2) rather than zero width.
		/// </summary>
		public static int getParenthesiWidth(GraphicsContext gc, int[] widths) {
			if (widths.Length == 0) {
				return gc.getLength(0.2);
			}
			int total = 0;
			for (int i = 0; i < widths.Length; i++) {
				total += widths[i];
			}
			return total;
		}

		public override void onSerialize(Serializer s) {
			s.beginTag(this, "mfenced");
			open = s.exchangeString("open", open, "(");
			close = s.exchangeString("close", close, ")");
			separators = s.exchangeString("separators", separators, ",");
			// fenceToVerticalAlign writes the current mode, and verticalToFenceAlign maps the
			// string back; any unrecognised value becomes baseline.
			fenceAlign = verticalToFenceAlign(s.exchangeString("wrs:valign", fenceToVerticalAlign(fenceAlign), "baseline"));
			s.serializeChildren(this);
			s.endTag("mfenced");
		}

		public override void trimChildren() {
			BoxUtils.ensureTokensBox(this);
		}

		public override AbstractBox cloneBox() {
			BracketsBox box = new BracketsBox();
			onCloneBox(box);
			return box;
		}

		/// <summary>
		/// Walks up from the box found at position c to the nearest enclosing BracketsBox, and
		/// returns null if there is none.
		/// </summary>
		public static BracketsBox findBrackets(AbstractBox top, int c) {
			BoxPosition position = BoxUtils.findBoxPosition(top, c);
			for (AbstractBox box = position.b; box != null; box = box.getParent()) {
				if (box is BracketsBox) {
					return (BracketsBox) box;
				}
			}
			return null;
		}

		public void setOpenBracket(string openBracket) {
			open = openBracket;
			invalidateCalc();
		}

		public void setCloseBracket(string closeBracket) {
			close = closeBracket;
			invalidateCalc();
		}

		public int getFenceVerticalAlign() {
			return fenceAlign;
		}

		/// <summary>
		/// Layout is invalidated only when the value actually changes.
		/// </summary>
		public void setFenceVerticalAlign(int fenceAlign) {
			if (fenceAlign != this.fenceAlign) {
				this.fenceAlign = fenceAlign;
				invalidateCalc();
			}
		}

		public static int verticalToFenceAlign(string verticalAlign) {
			if ("middle-baseline".Equals(verticalAlign)) {
				return FENCEALIGN_MIDDLE_BASELINE;
			} else if ("middle".Equals(verticalAlign)) {
				return FENCEALIGN_MIDDLE;
			} else {
				return FENCEALIGN_BASELINE;
			}
		}

		public static string fenceToVerticalAlign(int fenceAlign) {
			if (fenceAlign == FENCEALIGN_MIDDLE_BASELINE) {
				return "middle-baseline";
			} else if (fenceAlign == FENCEALIGN_MIDDLE) {
				return "middle";
			} else if (fenceAlign == FENCEALIGN_BASELINE) {
				return "baseline";
			} else {
				return null;
			}
		}
	}
}
