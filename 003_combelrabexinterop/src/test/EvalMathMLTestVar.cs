/*
 * Holds one variable's name and value as strings; EvalMathMLTest.addVar copies the pair into its
 * variable hash.
 */
namespace com.belrabex.interop.test {
	
	
	
	
	public class EvalMathMLTestVar {
		
		private string name;
		private string value;
		
		public EvalMathMLTestVar() {
		}
		
		public virtual void setName(string name) {
			this.name = name;
		}
		
		public virtual string getName() {
			return name;
		}
		
		public virtual void setValue(string value) {
			this.value = value;
		}
		
		public virtual string getValue() {
			return value;
		}
	}
}
