/*
 * Wraps a System.Drawing font, loaded from a resource file, from raw bytes, or by installed family
 * name. Byte-loaded fonts go into one static PrivateFontCollection. The static fontNames list
 * records the family names already taken, so each load picks the family it has just added. The
 * static chars table holds the code points parsed from each font's data, keyed by family name, and
 * canDisplay(int) looks them up.
 */
namespace com.belrabex.javaEditor {
	using System;
	using com.belrabex.std;
	using com.belrabex.system;
	using System.Drawing;
	using System.IO;
	using System.Drawing.Text;
	using com.belrabex.util.graphics.ttf;
	using com.belrabex.util.graphics;
	using com.belrabex.editor;
	
	
	public class CSharpDeviceFont : DeviceFont {
		
		private static PrivateFontCollection _fontCollection = new PrivateFontCollection();
		
		private static Array<String> fontNames = new Array<String>();

		private System.Drawing.Font font;

		private char c;

		public CSharpDeviceFont(String name, String fileName, char c) {
			this.name = name;
			this.c = c;
			try {
				font = getFontResource(fileName);
			}
			catch(Exception e) {
				// When a ".otf" file fails to load, the same path is retried with ".ttf"; an error
				// from that retry propagates. Any other extension rethrows with the original error
				// in the message.
				int lastPoint = fileName.LastIndexOf(".");
				

				String extension = Std.substr(fileName, lastPoint + 1);


				// Bug in .NET for loading OTFs, replace them with TTFs
				if (extension.Equals("otf")) {
					String ttfFileName = Std.substr(fileName, 0, lastPoint) + ".ttf";
					font = getFontResource(ttfFileName);
				}
				else {
					throw new Exception("Error loading font " + name + " from file " + fileName + ": " + e);
				}
			}


		}
		
		/// <summary>
		/// Reads the whole resource into a byte array and hands it to loadFontData. A missing
		/// resource throws an Error.
		/// </summary>
		private System.Drawing.Font getFontResource(String fileName) {
			using (System.IO.Stream @is = Storage.getResourceStream(fileName)) {
				if (@is == null) throw new Error("Font " + name + ":" + fileName + " not found.");
				else {
					byte[] fontData = new byte[@is.Length];
					@is.Read(fontData, 0, (int) @is.Length);
					@is.Close();

					System.Drawing.Font font = loadFontData(fontData);
					
					return font;
				}
			}


		}
		
		public CSharpDeviceFont(String name, byte[] fontData, char c) {
			this.name = name;
			this.c = c;
			font = loadFontData(fontData);
		}
		
		public CSharpDeviceFont(String name, char c) {
			this.name = name;
			this.c = c;
			font = new System.Drawing.Font(name, 16, System.Drawing.FontStyle.Regular);
		}

		/// <summary>
		/// The bytes are copied to unmanaged memory for AddMemoryFont. Families lists every family
		/// added so far, so the first one not yet in fontNames is taken as the new font. Example:
		/// with A and B already recorded, loading C selects C.
		/// </summary>
		private unsafe System.Drawing.Font loadFontData(byte[] fontData) {

			System.IntPtr pFontData = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(fontData.Length);
			System.Runtime.InteropServices.Marshal.Copy(fontData, 0, pFontData, fontData.Length);
			_fontCollection.AddMemoryFont(pFontData, fontData.Length);
			
			FontFamily[] families = _fontCollection.Families;
			
			FontFamily family = null;
			 foreach (FontFamily f in families) {
				 if (!fontNames.contains(f.Name)) {
					 family = f;
					 break;
				 }
			 }
			 
			 fontNames.push (family.Name);
			 
			 loadChars(family.Name, fontData);

			 
			 // An instance named "stix_italic" gets italic style; all the others get regular
			 // style, each at size 13.
			 if (name.Equals("stix_italic")) font = new System.Drawing.Font (family, 13f, FontStyle.Italic);
		 	 else font = new System.Drawing.Font (family, 13f);
			
			
			 return font;
		}

		/// <summary>
		/// An instance named "a" serves only italic text, and only SansSerif when a font family is
		/// set. "Arial" serves only Arial or SansSerif styles and refuses code points 0x2000 to
		/// 0x2FFF. Every other name falls through to the code point lookup.
		/// </summary>
		public override bool canDisplay(BoxStyleInterface s, int c) {
			if (name.Equals("a")) {
				if (s.isFlagMask(BoxStyle.FONT_FAMILY_FLAG) && 
						!s.getFontFamily().Equals("SansSerif", StringComparison.InvariantCultureIgnoreCase)) return false;
				if (!s.isFlag(BoxStyle.ITALIC_FLAG)) return false;
			}
			
			if (name.Equals("Arial")) {
				if (s.getFontFamily() != null)
					if (s.getFontFamily().Equals("Arial", StringComparison.InvariantCultureIgnoreCase)
							|| s.getFontFamily().Equals("SansSerif", StringComparison.InvariantCultureIgnoreCase)) {
						return (c < 0x2000) || (c > 0x2fff);
					}
					else {
						return false;
					}
				else 
					return false;
			}
			
			return canDisplay(c);
		}

		/// <summary>
		/// Linear search of the code points stored under this font's family name. A family with no
		/// entry, such as one built only from an installed name, reports false.
		/// </summary>
		public bool canDisplay(int c) {

			int[] charsFont = chars.get(this.font.Name);
			
			if(charsFont == null){
				return false;
			}
			
			for (int i = 0; i < charsFont.Length; ++i) {
				if (charsFont[i] == c) {
					return true;
				}
			}

			return false;
		}

		public System.Drawing.Font getFont() {
			return font;
		}
		
		private static Hash<int[]> chars = new Hash<int[]>();

		/// <summary>
		/// Parses the raw font data with TrueTypeFont and stores its character list under the
		/// family name.
		/// </summary>
		private static void loadChars(String name, Byte[] fontdata) {
			TrueTypeFont ttf = new TrueTypeFont();
			ttf.loadSimple(new Bytes(fontdata));
			int[] chars = ttf.getChars();
			CSharpDeviceFont.chars.set(name, chars);
		}
		
		public char getBaselineChar() {
			return c;
		}
	}
}
