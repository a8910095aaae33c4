namespace com.belrabex.util.test {
	/// <summary>One entry of a TestList; records its results in ass.</summary>
	public interface Test {
		void test(Assertions ass);
	}
}
