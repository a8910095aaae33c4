using System;
using com.belrabex.std;
using com.belrabex.util.xml;

namespace com.belrabex.editor.formula.box
{
	/// <summary>
	/// Layout for msqrt (one child, the base) and mroot (child 0 the index, child 1 the base;
	/// MathML writes the base first). The radical is the stretchy ROOT character of StretchyChar,
	/// fitted to the base height and widened with tail pieces under a wide index; the overbar
	/// starts at its top right corner.
	/// </summary>
	public class RootBox : AbstractBox
	{
		public static readonly int SQRT = 0;
		public static readonly int ROOT = 1;
		private static int[] rootOrder = new int[] {1, 0};

		public int type;
		private int rootTop;
		private int rootWidth;
		private int rootHeight;

		public RootBox()
		{
			type = SQRT;
		}

		public override void onCalc(GraphicsContext gc)
		{
			StretchyChar sc = new StretchyChar();
			AbstractBox b = getChild(getCount() - 1);
			AbstractBox index = getCount() > 1 ? getChild(0) : null;
			int line = gc.getLineWidth();
			int gap = gc.getLength(0.1);
			int basicWidth = gc.getWidth(Std.fromCharCode(WCharacterBase.ROOT));
			// Distance from the overbar centre to the top of the base.
			int top = line - line / 2 + gap;
			rootHeight = sc.getFitHeight(gc, 0, top + b.height, WCharacterBase.ROOT, StretchyChar.CEIL);
			rootWidth = sc.getFitWidth(gc, index == null ? 0 : index.width + basicWidth / 3, rootHeight, WCharacterBase.ROOT, StretchyChar.CEIL);
			rootTop = line / 2;
			if (index != null)
			{
				// StretchyChar draws the tail under the index 40% of the glyph height above its
				// bottom; the tallest glyph is the vertical one.
				int glyph = Math.Min(rootHeight, gc.getHeight(Std.fromCharCode(WCharacterBase.ROOT_VERTICAL)));
				int indexBottom = (int) Math.Floor(rootHeight - glyph * 0.4) - 1 - gap;
				rootTop = Math.Max(rootTop, index.height - indexBottom);
				index.x = Math.Max(0, rootWidth - basicWidth / 3 - index.width);
				index.y = rootTop + indexBottom - index.height;
			}
			b.x = rootWidth + gap;
			b.y = rootTop + top;
			width = b.x + b.width + gc.getLength(0.05);
			height = Math.Max(rootTop + rootHeight, b.y + b.height);
			baseline = b.y + b.baseline;
		}

		public override void onPaint(GraphicsContext gc)
		{
			// Root glyphs have their baseline 0.1 above their bottom, so this puts the glyph
			// bottom at the bottom of the radical.
			new StretchyChar().draw(gc, WCharacterBase.ROOT, 0, rootTop, rootHeight - gc.getLength(0.1), rootWidth, rootHeight);
			gc.drawHorizontalLine(0, rootWidth - 1, rootTop, width - rootWidth + 1);
		}

		public override void trimChildren()
		{
			BoxUtils.ensureTokensBox(this);
		}

		public override AbstractBox cloneBox()
		{
			RootBox b = new RootBox();
			b.type = type;
			onCloneBox(b);
			return b;
		}

		public override void onSerialize(Serializer s)
		{
			if (getCount() > 0) type = getCount() > 1 ? ROOT : SQRT;
			s.beginTagQFirst();
			type = s.beginTagQ(this, "msqrt", type, SQRT);
			type = s.beginTagQ(this, "mroot", type, ROOT);
			s.beginTagQLast(this);
			if (type == ROOT) s.serializeChildrenOrder(this, rootOrder);
			else s.serializeChildren(this);
			s.endTagQ();
		}
	}
}
