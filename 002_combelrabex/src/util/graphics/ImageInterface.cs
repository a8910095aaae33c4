/*
 * A pixel image addressed by x and y with ARGB colors: it hands out a ClientGraphicsContext to
 * draw on, cuts sub-images and saves itself in a named format as Bytes.
 */
namespace com.belrabex.util.graphics{
	using Bytes=com.belrabex.std.Bytes;
	public interface ImageInterface{
		int getWidth();
		int getHeight();
		int getRGB(int x,int y);
		void setRGB(int x,int y,int argb);
		/// <summary>An alpha of 0 gives a transparent background.</summary>
		void clearWithColor(int argb);
		ClientGraphicsContext getClientGraphics();
		ClientGraphicsContext2D getClientGraphics2D();
		ImageInterface subImage(int x,int y,int w,int h);
		Bytes save(string format);
		void destroy();
		bool isBackground(int x,int y);
	}
}
