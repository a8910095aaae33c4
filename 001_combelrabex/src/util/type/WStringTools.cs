namespace com.belrabex.util.type {
	/// <summary>Only named by an alias (MathML2AccessibleText.cs); nothing is called on it.</summary>
	public class WStringTools {
	}
}
