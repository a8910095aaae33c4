namespace com.belrabex.util.test {
	/// <summary>Aliased by the test sources, which use nothing from it.</summary>
	public class Accessory {
	}
}
