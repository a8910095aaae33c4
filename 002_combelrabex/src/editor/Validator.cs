using com.belrabex.editor.formula.box;

namespace com.belrabex.editor
{

	/// <summary>
	/// Allows to add Validations in a formula. A validator has to provide a "validate" method
	/// that returns true if the validation was passed.
	/// </summary>
	public interface Validator
	{
		/// <summary>
		/// Returns true if the box passed the validation.
		/// </summary>
		/// <param name="box"> to validate </param>
		/// <returns> validation </returns>
		bool validate(AbstractBox box);
	}
}
