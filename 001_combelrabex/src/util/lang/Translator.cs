namespace com.belrabex.util.lang {
	/// <summary>Translates words of the omega output into a language; supplied by the caller.</summary>
	public interface Translator {
		string t(string word);
	}
}
