namespace com.belrabex.std {
	/// <summary>An ordering: negative, 0 or positive as a sorts before, with or after b.</summary>
	public interface Comparator<T> {
		int compare(T a, T b);
	}
}
