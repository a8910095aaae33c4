namespace com.belrabex.util.ui.component{
	/// <summary>A component that holds a value.</summary>
	public interface Field{
		string getValue();
		void setValue(string value);
		Component getComponent();
	}
}
