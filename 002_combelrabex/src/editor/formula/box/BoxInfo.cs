using System;
using com.belrabex.std;

namespace com.belrabex.editor.formula.box
{
	/**
	* Contains the fields that can be retrieved about a box in a getFullInfo exported method call
	*/
	public class BoxInfo
	{
		public int position;
		public string tagName;
		public Array<Object[]> props;

		public BoxInfo() { 
			props = new Array<Object[]>();
		}
	}
}
