/*
 * Collects the string constants used as alignment, spacing, direction and matrix line-type
 * attribute values, along with helpers that turn size attributes into lengths for a
 * GraphicsContext. sizeToReal reads a trimmed size string by its unit and converts it through the
 * context's zoom or its getLength. realToSizeInPixels divides by that same zoom, and
 * newFontWithSize derives a font size from the height of "x" in the current style.
 */
namespace com.belrabex.editor.formula {
	public class Styles {
		public static readonly int UNDEFINED = - 1;
		
		public static readonly string AXIS = "axis";
		
		public static readonly string BASELINE = "baseline";
		
		public static readonly string TOP = "top";
		
		public static readonly string BOTTOM = "bottom";
		
		public static readonly string CENTER = "center";
		
		public static readonly string LEFT = "left";
		
		public static readonly string RIGHT = "right";
		
		public static readonly string DECIMAL = "decimal";
		
		public static readonly string RELATION = "relation";
		
		public static readonly string AUTO = "auto";
		
		public static readonly string LOOSE = "loose";
		
		public static readonly string MEDIUM = "medium";
		
		public static readonly string TIGHT = "tight";
		
		public static readonly string DECIMAL_POINT = "decimalpoint";
		
		public static readonly string NORTH = "n";
		
		public static readonly string SOUTH = "s";
		
		public static readonly string EAST = "e";
		
		public static readonly string WEST = "w";
		
		public static readonly string NORTH_EAST = "ne";
		
		public static readonly string NORTH_WEST = "nw";
		
		public static readonly string SOUTH_EAST = "se";
		
		public static readonly string SOUTH_WEST = "sw";
		
		public static readonly string LEFT_TOP = "lefttop";
		
		public static readonly string STACKED_RIGHT_RIGHT = "stackedrightright";
		
		public static readonly string MEDIUM_STACKED_RIGHT_RIGHT = "mediumstackedrightright";
		
		public static readonly string SHORT_STACKED_RIGHT_RIGHT = "shortstackedrightright";
		
		public static readonly string RIGHT_TOP = "righttop";
		
		public static readonly string LEFT_BARS_RIGHT = "left/\\right";
		
		public static readonly string LEFT_PARENTHESIS_RIGHT = "left)(right";
		
		public static readonly string COLON_RIGHT_EQUAL_RIGHT = ":right=right";
		
		public static readonly string STACKED_LEFT_LEFT = "stackedleftleft";
		
		public static readonly string STACKED_LEFT_LINE_TOP = "stackedleftlinetop";

		// Matrix line types.
		public static readonly string LINETYPE_SOLID = "solid";
		public static readonly string LINETYPE_THICK = "thick";
		public static readonly string LINETYPE_DASHED = "dashed";
		public static readonly string LINETYPE_DOTTED = "dotted";

		public static string[] halign = new string[]{"left", "center", "right"};
		
		/// <summary>
		/// Listed in the same order as cssValign, so one index gives both forms: index 2 pairs
		/// center with middle, and index 0 pairs axis with an empty CSS value.
		/// </summary>
		public static string[] mathmlValign = new string[]{"axis", "top", "center", "bottom", "baseline"};

		public static string[] cssValign = new string[]{"", "top", "middle", "bottom", "baseline"};
		
		public Styles() {
		}
		
		public static com.belrabex.util.graphics.BoxStyle newFontWithSize(com.belrabex.editor.GraphicsContext graphicsContext, int height) {
			int em = graphicsContext.getHeight("x");
			com.belrabex.util.graphics.BoxStyleInterface style = graphicsContext.getStyle();
			// The current size p is scaled by the ratio of the wanted height to the x height in
			// integer arithmetic, so height 20, p 12 and an x height of 10 give 24.
			com.belrabex.util.graphics.BoxStyle newfont = com.belrabex.util.graphics.BoxStyle.newFontSizeP(height * style.getP() / em);
			return newfont;
		}
		
		public static int realToSizeInPixels(com.belrabex.editor.GraphicsContext gc, int real) {
			// Undoes the zoom that sizeToReal applies and truncates toward zero, so real 30 at
			// zoom 2 gives 15.
			return (int) (real / gc.getZoom());
		}
		
		/// <summary>
		/// Null or blank input yields dflt, but a non-empty string with none of the recognised
		/// units yields 0.
		/// </summary>
		public static int sizeToReal(com.belrabex.editor.GraphicsContext gc, string size, int dflt) {
			if (size == null) {
				return dflt;
			}
			
			size = com.belrabex.std.StringTools.Trim(size);
			if (size.Length == 0) {
				return dflt;
			}
			
			int index;
			// Units are tried in the order px, em, ex, % at their first occurrence, and the number
			// is everything before the unit, so "10px" at zoom 2 gives 20.
			if ((index = size.IndexOf("px")) >= 0) {
				return (int) (com.belrabex.std.Std.parseInt(size.Substring(0, index)) * gc.getZoom());
			}
			if ((index = size.IndexOf("em")) >= 0) {
				return gc.getLength(com.belrabex.std.Std.parseFloat(size.Substring(0, index)));
			}
			if ((index = size.IndexOf("ex")) >= 0) {
				// An ex is taken as half an em, so "2ex" is measured as 1 em.
				return gc.getLength(com.belrabex.std.Std.parseFloat(size.Substring(0, index)) * 0.5);
			}
			if ((index = size.IndexOf("%")) >= 0) {
				// Percentages come back as the bare number with no zoom or scaling, so "50%" gives
				// 50.
				return com.belrabex.std.Std.parseInt(size.Substring(0, index));
			}
			return 0;
		}
	}
}
