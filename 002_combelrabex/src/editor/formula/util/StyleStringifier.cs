/*
 * Turns a box style into a short text such as "+Bold -Italic". styleToString checks a fixed list
 * of flag constants in a set order. buildFlag keeps only the flags for which the style's
 * isFlagMask reports true. f2s writes each kept flag as "+" or "-", chosen by isFlag, followed by
 * its label. Tokens are joined by single spaces, and a style with no kept flag prints as "{}".
 */
using System;
using com.belrabex.std;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula.util
{
	public class StyleStringifier
	{
		public static string styleToString(BoxStyleInterface style)
		{
			int mask = style.getFlagsMask();
			StringBuf stringBuilder = new StringBuf();

			// The order of these calls fixes the order of tokens in the output, so reordering them
			// changes the text; a style whose mask holds Italic (cleared) and Bold (set) prints
			// "-Italic +Bold".
			buildFlag(stringBuilder, style,BoxStyle.MTEXT_FLAG,"MText");
			buildFlag(stringBuilder, style,BoxStyle.MATHVARIANT_FONT_FLAG,"MathvariantFont");
			buildFlag(stringBuilder, style,BoxStyle.FONT_FAMILY_FLAG,"FontFamily");
			buildFlag(stringBuilder, style,BoxStyle.ITALIC_FLAG,"Italic");
			buildFlag(stringBuilder, style,BoxStyle.BOLD_FLAG,"Bold");
			buildFlag(stringBuilder, style,BoxStyle.PIXELS_SIZE_FLAG,"PixelSize");
			buildFlag(stringBuilder, style,BoxStyle.DISPLAY_STYLE_FLAG,"DisplayStyle");
			buildFlag(stringBuilder, style,BoxStyle.PROPORTIONAL_SIZE_FLAG,"ProportionalSize");
			buildFlag(stringBuilder, style,BoxStyle.COLOR_FLAG,"Color");
			buildFlag(stringBuilder, style,BoxStyle.LINE_WIDTH_FLAG,"LineWidth");
			buildFlag(stringBuilder, style,BoxStyle.ZOOM_FLAG,"Zoom");
			buildFlag(stringBuilder, style,BoxStyle.WIDTH_FLAG,"Width");
			buildFlag(stringBuilder, style,BoxStyle.INVISIBLE_FLAG,"Invis");
			buildFlag(stringBuilder, style,BoxStyle.RTL_FLAG,"RTL");
			buildFlag(stringBuilder, style,BoxStyle.MAX_WIDTH_FLAG,"MaxWidth");
			buildFlag(stringBuilder, style,BoxStyle.ALIGN_FLAG,"Align");
			buildFlag(stringBuilder, style,BoxStyle.CLASSTYPE_FLAG,"Classtype");
			buildFlag(stringBuilder, style,BoxStyle.FORCED_LIGATURE_FLAG,"ForceLigature");
			buildFlag(stringBuilder, style,BoxStyle.IGNORE_PROPORTIONAL_SIZE_FLAG,"IgnoreProportionalSize");
			buildFlag(stringBuilder, style,BoxStyle.POSITIONABLE_FLAG,"Positionable");
			buildFlag(stringBuilder, style,BoxStyle.SCRIPT_LEVEL_FLAG, "ScriptLevel");
			buildFlag(stringBuilder, style, BoxStyle.BACKGROUNDCOLOR_FLAG, "BGColor");

			String ret = stringBuilder.ToString();
			// An empty buffer means no listed flag passed isFlagMask; "{}" keeps the result from
			// being an empty string.
			return (ret.Length > 0)?ret:"{}";
		}

		private static void buildFlag(StringBuf stringBuilder, BoxStyleInterface styles, int mask, String flag)
		{
			if (styles.isFlagMask(mask))
			{
				// A space goes only before the second and later tokens, so the text has no leading
				// or trailing space.
				String space = (stringBuilder.Length > 0)?" ":"";
				stringBuilder.add(space);
				stringBuilder.add(f2s(styles,mask,flag));
			}
		}

		private static String f2s(BoxStyleInterface style, int flag, String name)
		{
			return (style.isFlag(flag)?"+":"-") + name;
		}
	}
}
