namespace com.belrabex.util.graphics{
	using com.belrabex.std;
	using DeviceFont=com.belrabex.editor.DeviceFont;
	/// <summary>
	/// The platform back end that measures and draws. Coordinates are pixels relative to the
	/// origin set by the open beginTranslate calls.
	/// </summary>
	public interface ClientGraphicsContext{
		void beginTranslate(int x,int y,int width,int height);
		void endTranslate(int x,int y,int width,int height);
		/// <summary>differences holds only the properties that changed since the last call.</summary>
		void setStyle(BoxStyleInterface s,BoxStyle differences);
		/// <summary>{width, height, baseline} of text in font, for the current style.</summary>
		int[] getMetrics(string font,string text);
		/// <summary>The box's top left is (x,y) and its baseline is at y+b.</summary>
		void drawText(int id,string font,string text,int x,int y,int b);
		bool canDisplay(string font,int codePoint);
		bool fontExists(string family);
		Array<DeviceFont> getFonts();
		string getIdentifier();
		bool selects(string selector);
		void drawLine(int x1,int y1,int x2,int y2);
		void drawHorizontalLine(int id,int x,int y,int width);
		void drawVerticalLine(int id,int x,int y,int height);
		/// <summary>type is "solid", "dashed" or "dotted".</summary>
		void drawHorizontalLineWithType(int id,int x,int y,int width,string type);
		void drawVerticalLineWithType(int id,int x,int y,int height,string type);
		/// <summary>The points are relative to (x0,y0).</summary>
		void drawPolyline(int x0,int y0,int[] px,int[] py,int n);
		/// <summary>Angles in degrees, counter-clockwise from 3 o'clock, as java.awt.Graphics.drawArc.</summary>
		void drawArc(int x,int y,int width,int height,int startAngle,int arcAngle);
		void fillRect(int x,int y,int width,int height);
		int getLineWidth();
	}
}
