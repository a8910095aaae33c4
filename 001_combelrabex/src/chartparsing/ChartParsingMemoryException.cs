using System;
namespace com.belrabex.chartparsing{
	/// <summary>
	/// The parsing application has consumed too much memory during the parsing of a formula.
	/// </summary>
	public class ChartParsingMemoryException : ChartParsingException{
		
		/// <summary>
		/// Constructs a ChartParsingMemoryException
		/// </summary>
		/// <param name="msg"> an error message 
		/// </param>
		public ChartParsingMemoryException(System.String msg):base(msg)
		{
		}
	}
}
