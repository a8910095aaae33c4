/*
 * Describes a named font by an inclusive range of character codes, used to decide whether that
 * font can draw a character.
 */
using com.belrabex.util.graphics;
using com.belrabex.std;

namespace com.belrabex.editor
{
	public class DeviceFont
	{
		public string name;
		private int x0;
		private int x1;
		
		public DeviceFont()
		{
		}
		
		public static DeviceFont newDeviceFont(string name, int x0, int x1)
		{
			DeviceFont d = new DeviceFont();
			d.name = name;
			d.x0 = x0;
			d.x1 = x1;
			return d;
		}
		
		public virtual bool canDisplay(BoxStyleInterface s, int c)
		{
			// Both ends of the range count, and the style argument is ignored.
			return (c >= x0 && c <= x1);
		}
	}
}
