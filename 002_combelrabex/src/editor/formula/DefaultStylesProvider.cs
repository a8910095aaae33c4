using System;
using com.belrabex.editor.formula.box;
using com.belrabex.util.graphics;

namespace com.belrabex.editor.formula
{

	/// <summary>
	/// Any class providing default styles should implement this interface
	/// </summary>
	public interface DefaultStylesProvider
	{
		
		/// <summary>
		/// Compute the style of a box.
		/// </summary>
		/// <param name="b"> box </param>
		/// <returns> the style </returns>
		BoxStyle getDefaultStyle(AbstractBox b);
		
		/// <summary>
		/// Returns the single defualt styles.
		/// This methods should not be used except to initialize STYLE chooser.
		/// </summary>
		/// <returns> the single defualt styles </returns>
		BoxStyleInterface getDefaultStyles();
		
		/// <summary>
		/// Sets the single default styles.
		/// Note: this method creates stores a copy of the styles.
		/// </summary>
		/// <param name="styles"> styles to copy-paste </param>
		void setDefaultStyles(BoxStyleInterface styles);

		/// <summary>
		/// Gets the desired default styles, that is, the last styles obtained from
		/// the toolbar when a new styles were required. It doesn't matter if the
		/// required styles are not actually set.
		/// </summary>
		/// <returns> the desired styles </returns>
		BoxStyleInterface getDesiredDefaultStyles();
		
		/// <summary>
		/// Get the formula to compute the style of its childre.
		/// It's equivalent to call getDefaultStyle on every children.
		/// </summary>
		/// <param name="box"> father box </param>
		void updateStyles(AbstractBox box);
		
		/// <summary>
		/// Returns the length of the named space in pixels, or dflt when the key is not known.
		/// </summary>
		int getSpaceLength(String key, int dflt, GraphicsContext gc);
		
		/// <summary>
		/// These flags tell callers how to lay out and render a formula by default.
		/// </summary>
		bool isDefaultStretchy();
		
		bool isHandwritten();
		
		bool getAutoformat();
		
		String getCustomFontAdjust();
		
		bool isAutoItalicEnabled();
	}
}
