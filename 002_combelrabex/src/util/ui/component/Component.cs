namespace com.belrabex.util.ui.component{
	using com.belrabex.std;
	/// <summary>A user interface element; it carries the class names that style it.</summary>
	public class Component{
		private Array<string> classes=new Array<string>();

		public Component(){
		}

		public void addClass(string name){
			if(!classes.contains(name)) classes.push(name);
		}
	}
}
