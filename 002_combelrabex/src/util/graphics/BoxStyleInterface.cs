namespace com.belrabex.util.graphics{
	/// <summary>
	/// Read-only view of a style. isFlagMask tells whether a property is set; isFlag gives the
	/// value of a boolean property.
	/// </summary>
	public interface BoxStyleInterface{
		bool isFlag(int flag);
		bool isFlagMask(int flag);
		int getFlagsMask();
		string getFontFamily();
		int getFontSize();
		double getP();
		double getZoom();
		int getColor();
		int getBackgroundColor();
		int getLineWidth();
		int getScriptLevel();
		string getMathVariantFont();
		int getAlign();
		string getClassType();
		string getMaxWidth();
		string getWidth();
	}
}
