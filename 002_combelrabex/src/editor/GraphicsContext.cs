using System;
using com.belrabex.std;
using com.belrabex.util.graphics;
using com.belrabex.editor.formula;

namespace com.belrabex.editor
{

	/// <summary>
	/// This interface defines a platform independent graphics context that can be used to draw
	/// our equations. Method and field names are kept as close as possible to the
	/// java.awt.Graphics class.
	/// </summary>
	public interface GraphicsContext
	{

		/// <summary>
		/// Defines a window within the coordinate system.
		/// </summary>
		/// <param name="x"> Left.
		/// </param>
		/// <param name="y"> Top.
		/// </param>
		/// <param name="width"> Width.
		/// </param>
		/// <param name="height"> Height. </param>
		void beginTranslate(int x, int y, int width, int height);

		/// <summary>
		/// Draws a text.
		/// </summary>
		/// <param name="t"> Text to draw. </param>
		/// <param name="x"> X coordinate. </param>
		/// <param name="y"> Y coordinate. </param>
		/// <param name="b"> Baseline. </param>
		void drawText(int id, String t, int x, int y, int b);

		/// <summary>
		/// A second text-drawing call that takes the same arguments as drawText.
		/// </summary>
		void drawText2(int id, String t, int x, int y, int b);
		
		/// <summary>
		/// The id ties each drawn primitive to an element, the same as in drawText.
		/// </summary>
		void drawHorizontalLine(int id, int x, int y, int w);
		void drawVerticalLine(int id, int x, int y, int h);
		void drawHorizontalLineWithType(int id, int x, int y, int w, String type);
		void drawVerticalLineWithType(int id, int x, int y, int h, String type);

		/// <summary>
		/// Draws the polyline from points px and py, offset by x0 and y0, using the first length
		/// entries.
		/// </summary>
		void drawLine(int x1, int y1, int x2, int y2);
		void drawPolyline(int x0, int y0, int[] px, int[] py, int length);

		/// <summary>
		/// Closes a window within the coordinate system. Important: It should match a
		/// com.belrabex.editor.GraphicsContext#beginTranslate(int, int, int, int) call.
		/// </summary>
		/// <param name="x"> Left.
		/// </param>
		/// <param name="y"> Top.
		/// </param>
		/// <param name="width"> Width.
		/// </param>
		/// <param name="height"> Height. </param>
		void endTranslate(int x, int y, int width, int height);

		/// <summary>
		/// Returns the baseline of a specific string
		/// with some style.
		/// </summary>
		/// <param name="str"> String </param>
		/// <returns> the baseline in pixel terms </returns>
		int getBaseline(String str);
		
		/// <summary>
		/// Returns the current color.
		/// </summary>
		/// <returns> an integer with the color. </returns>
		int getColor();
		
		/// <summary>
		/// Returns the height of a specific string
		/// with some style.
		/// </summary>
		/// <param name="str"> String </param>
		/// <returns> the height in pixel terms </returns>
		int getHeight(String str);

		/// <summary>
		/// Returns the length in pixels for x pt (for 'real' measures independently
		/// of zooms).
		/// </summary>
		/// <param name="x"> length in points </param>
		/// <returns> length in pixels For ideal precission use floats, but pixel precission should be
		/// ok </returns>
		int getLength(double x);
		
		/// <summary>
		/// The vertical middle for the current style, used to centre operators and lines.
		/// </summary>
		int getMiddle();

		BoxStyleInterface getStyle();
		
		/// <summary>
		/// Returns the width of a specific string
		/// with some style.
		/// </summary>
		/// <param name="str"> String </param>
		/// <returns> the width in pixel terms </returns>
		int getWidth(String str);

		/// <summary>
		/// Returns an array with the width of each character
		/// in a string.
		/// </summary>
		/// <param name="str"> String </param>
		/// <returns> an array with the width of each character </returns>
		ArrayInt getWidths(String str, bool inverse);

		/// <summary>
		/// Tells if parenthesis two heights higher than
		/// the formula must be shown smaller than usual.
		/// This option is available to use special parenthesis
		/// for very use formulas - when a module goes between two
		/// big parenthesis, for example.
		/// </summary>
		/// <param name="b"> boolean </param>
		void setBracketsSmaller(bool b);
		
		/// <summary>
		/// Sets the new color of the context.
		/// </summary>
		/// <param name="c"> the new color </param>
		void setColor(int c);

		/// <summary>
		/// Changes the line width of the context.
		/// </summary>
		/// <param name="w"> new line width to use </param>
		void setLineWidth(int w);
		
		/// <summary>
		/// Changes the style used in the context.
		/// </summary>
		/// <param name="s"> the new style </param>
		void setStyle(BoxStyleInterface s);

		/// <summary>
		/// Draws an arc inside the given bounds. The angles follow java.awt.Graphics, the model
		/// this interface is based on.
		/// </summary>
		void drawArc(int x, int y, int width, int height, int startAngle, int arcAngle);
		
		int getLineWidth();
		
		void fillRect(int x, int y, int width, int height);
		
		/// <summary>
		/// Zoom and font metrics for the current style, given as fractional values so layouts can
		/// scale them without losing precision.
		/// </summary>
		double getZoom();
		double getXHeight();
		double getSupOffset();
		double getItalicExtraSpace();
		
		
		/// <summary>
		/// Sets the default styles provider that globally sets the format of the context.
		/// </summary>
		/// <param name="dsp"> the default styles provider </param>
		void setFormat(DefaultStylesProvider dsp);
		
		/// <summary>
		/// The provider set by setFormat.
		/// </summary>
		DefaultStylesProvider getDefaultStyles();
	}
}
