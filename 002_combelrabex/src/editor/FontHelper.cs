/*
 * Picks a font name for each character and splits strings into runs that share one font. The
 * registered fonts and the two bracket fonts are static, so every instance sees the same list,
 * while the smaller flag and the iteration cursor belong to one instance. Call beginIterateFont
 * first, then call nextIterateFont repeatedly and read each run with getIterateString and
 * getIterateCurrentFont.
 */
using System;
using com.belrabex.util.graphics;
using com.belrabex.std;

namespace com.belrabex.editor
{
	public class FontHelper
	{
		/// <summary>
		/// Searched in registration order, so where ranges overlap the earlier font wins.
		/// </summary>
		private static Array<DeviceFont> fonts = new Array<DeviceFont>();
		private static Hash<DeviceFont> hashFont = new Hash<DeviceFont>();

		// This is an optional feature
		private static DeviceFont bracketsLarge;
		private static DeviceFont bracketsSmall;	
		
		private bool smaller;

		public FontHelper()
		{
		}

		/// <summary>
		/// Bracket fonts take priority, then the first registered font covering c, and finally the
		/// style's own family.
		/// </summary>
		public string computeFont(BoxStyleInterface s, char c)
		{
			string brackets = getBrackets(s, c);
			if (brackets != null) return brackets;
			 
			int i;
			int n = fonts.Length;
			for (i = 0; i < n; i++){
			 	DeviceFont d = fonts[i];
			 	if (d.canDisplay(s, c)) return d.name;
			}
			return s.getFontFamily();	  
		}

		private string getBrackets(BoxStyleInterface s, char c)
		{
			bool small_ = bracketsSmall != null ? bracketsSmall.canDisplay(s, c) : false;
			bool large = bracketsLarge != null ? bracketsLarge.canDisplay(s, c) : false;
			// The small font wins when it is preferred or when the large one cannot draw c; for
			// example, if both cover c and smaller is false, the large name is returned.
			if (small_ && (smaller || !large)) return bracketsSmall.name;
			else if (large) return bracketsLarge.name;
			else return null;
		}
		
		public static void setBracketsSmall(DeviceFont df)
		{
			addFont(df);
			bracketsSmall = df;
		}

		public static void setBracketsLarge(DeviceFont df)
		{
			addFont(df);
			bracketsLarge = df;
		}
		
		public void setBracketsSmaller(bool b)
		{
			smaller = b;
		}

		public static void addFont(DeviceFont df)
		{
			fonts.push(df);
			hashFont.set(df.name, df);
		}
		
		public static DeviceFont getFont(string name)
		{
			return hashFont.get(name);
		}
		
		
		private string currentStr;
		private BoxStyleInterface currentStyle;
		private string currentFont;
		private int currentPos;
		private int currentLast;

		public void beginIterateFont(BoxStyleInterface s, string str)
		{
			currentStr = str;
			currentStyle = s;
			currentLast = 0;
			currentPos = -1;
		}
		
		public bool nextIterateFont()
		{
			// An empty string yields one empty run in the font chosen for 'x'. Setting currentPos
			// to 0 makes the second call return false.
			if (currentStr.Length == 0) {
				if (currentPos == 0) return false;
				else {
					currentFont = computeFont(currentStyle, 'x');
					currentPos = 0;
					currentLast = 0;
					return true;
				}
			} else if (currentLast >= currentStr.Length) return false;
			else {
				var font = computeFont(currentStyle, currentStr[currentLast]);
				var newFont = font;
				currentPos = currentLast;
				currentLast++;
				// The run grows while the next character maps to the same font, compared by value,
				// with two nulls treated as equal; for example, "ab1" with 1 in another font gives
				// the runs "ab" and "1".
				while (currentLast < currentStr.Length) {
					newFont = computeFont(currentStyle, currentStr[currentLast]);
					if (newFont != null && font != null) {
						if (!newFont.Equals(font)) {
							break;
						}
					} else {
						if (newFont != font) {
							break;
						}
					}
					currentLast++;
				}
				currentFont = font;
				return true;
			}
		}
		

		public string getIterateString()
		{
			return currentStr.Substring(currentPos, currentLast - currentPos);
		}
		
		public string getIterateCurrentFont()
		{
			return currentFont;
		}
		
		public int[] mergeMetrics(int[] m0, int[] m)
		{
			return m0;
		}
	}
}
