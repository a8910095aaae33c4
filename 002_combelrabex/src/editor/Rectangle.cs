/*
 * Holds a mutable integer rectangle; set overwrites all four fields in place, and newRectangle0
 * returns a new instance already filled in.
 */
namespace com.belrabex.editor {
	public class Rectangle {

		public int x, y;
		public int width, height;

		public Rectangle() {
			
		}

		public void set(int x, int y, int width, int height) {
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public static Rectangle newRectangle0(int x, int y, int width, int height) {
			Rectangle r = new Rectangle();
			r.x = x;
			r.y = y;
			r.width = width;
			r.height = height;
			return r;
		}
	}
}
