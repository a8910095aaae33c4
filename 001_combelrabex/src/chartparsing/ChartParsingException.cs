/*
 * Base exception for chart-parsing failures, whose getShortMessage returns the full message and
 * can be overridden to give a condensed form.
 */
using System;
using com.belrabex.system;

namespace com.belrabex.chartparsing {
	using EReg = com.belrabex.std.EReg;

    public class ChartParsingException : System.Exception 
    {
        public ChartParsingException(String str) : base(str) { 
		}

		public virtual String getShortMessage() {
			return this.Message;
		}
	}
}
