namespace com.belrabex.util.lang {
	/// <summary>Supplies the Translator of a language; supplied by the caller.</summary>
	public interface TranslatorProvider {
		Translator getTranslator(string lang);
	}
}
