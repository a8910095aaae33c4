namespace com.belrabex.editor.formula.box.layout
{

	/// <summary>
	/// Interface that provides a set of methods needed to perform the text layout
	/// of a Text box.
	/// Not all methods and not all members of a TextBoxLayoutInfoInterface are fully
	/// used in the layout so as to have flexibility to change the behaviour of
	/// the TextBoxLayout class overwritting only one method in the LayoutCalculator
	/// class instead of overwritting all of them.
	/// </summary>
	public interface TextBoxLayoutInfoInterface
	{
		/// <summary>
		/// These metrics are used only when the matching shouldUse method returns true.
		/// </summary>
		int getWidth();

		int getHeight();

		int getBaseline();

		bool shouldUseWidth();

		/// <summary>
		/// TRUE if the box actually uses the height metric, FALSE otherwise.
		/// </summary>
		/// <returns> TRUE if the box actually uses the height metric, FALSE otherwise. </returns>
		bool shouldUseHeight();

		bool shouldUseBaseline();
	}
}
