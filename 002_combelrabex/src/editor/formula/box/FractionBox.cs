using System;
using com.belrabex.std;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Layout for mfrac. Child 0 is the numerator and child 1 the denominator; both are centred
	/// over the bar, and the bar lies on the math axis. linethickness follows MathML: "thin",
	/// "medium", "thick", a multiple of the default line or a length, and "0" draws no bar.
	/// </summary>
	public class FractionBox : AbstractBox
	{
		public string linethickness;
		private int thickness;
		private int barY;
		private int padding;

		public FractionBox()
		{
			linethickness = null;
		}

		public override void onCalc(GraphicsContext gc)
		{
			AbstractBox num = getChild(0);
			AbstractBox den = getChild(1);
			thickness = getThickness(gc);
			int gap = gc.getLength(actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG) ? 0.15 : 0.1);
			padding = gc.getLength(0.05);
			width = Math.Max(num.width, den.width) + 4 * padding;
			num.x = (width - num.width) / 2;
			den.x = (width - den.width) / 2;
			num.y = 0;
			barY = num.height + gap + thickness / 2;
			den.y = num.height + 2 * gap + thickness;
			baseline = barY + gc.getMiddle();
			height = Math.Max(den.y + den.height, baseline);
		}

		private int getThickness(GraphicsContext gc)
		{
			int line = gc.getLineWidth();
			int styled = gc.getDefaultStyles().getSpaceLength(actualStyles.isFlag(BoxStyle.DISPLAY_STYLE_FLAG) ? "fraction-linethickness" : "fraction-linethickness-small", -1, gc);
			// getSpaceLength gives it in pixels at this zoom (a px value stays as it is).
			if (styled >= 0) line = styled;
			string t = linethickness == null ? "" : StringTools.Trim(linethickness);
			if (t.Length == 0 || t.Equals("medium")) return line;
			if (t.Equals("thin")) return Math.Max(1, line / 2);
			if (t.Equals("thick")) return 2 * line;
			double d;
			if (Double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) return (int) Math.Round(d * line);
			return Styles.sizeToReal(gc, t, line);
		}

		public override void onPaint(GraphicsContext gc)
		{
			if (thickness <= 0) return;
			if (thickness == gc.getLineWidth()) gc.drawHorizontalLine(0, padding, barY, width - 2 * padding);
			else gc.fillRect(padding, barY - thickness / 2, width - 2 * padding, thickness);
		}

		public override void trimChildren()
		{
			BoxUtils.ensureTokensBox(this);
		}

		public override AbstractBox cloneBox()
		{
			FractionBox b = new FractionBox();
			onCloneBox(b);
			return b;
		}

		public override void onSerialize(Serializer s)
		{
			s.beginTag(this, "mfrac");
			linethickness = s.exchangeString("linethickness", linethickness, null);
			s.serializeChildren(this);
			s.endTag("mfrac");
		}
	}
}
