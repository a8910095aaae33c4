namespace com.belrabex.util.mathml {
	using com.belrabex.std;

	/// <summary>Turns a part that only one of two compared formulas has into the MathML that shows it.</summary>
	public interface DiffTransformerInterface {
		/// <summary>A part of the first formula that the second lacks.</summary>
		Xml deleted(Xml node);

		/// <summary>A part of the second formula that the first lacks.</summary>
		Xml inserted(Xml node);
	}
}
