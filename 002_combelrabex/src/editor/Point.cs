/*
 * Holds an integer x, y pair; newPoint0 builds one with both coordinates set.
 */
namespace com.belrabex.editor
{
	public class Point
	{
		public int x;
		public int y;
		public Point()
		{

		}
		public static Point newPoint0(int x, int y)
		{
			Point a = new Point();
			a.x = x;
			a.y = y;
			return a;
		}
	}
}
