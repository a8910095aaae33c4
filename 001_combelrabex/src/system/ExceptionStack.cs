namespace com.belrabex.system {
	/// <summary>An exception that keeps the exception that caused it.</summary>
	public class ExceptionStack : System.Exception {
		public ExceptionStack(string msg, System.Exception inner) : base(msg, inner) {
		}
	}
}
