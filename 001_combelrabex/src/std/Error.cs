/*
 * Program exception type. The cause-only form reuses the cause's message and keeps the cause as
 * InnerException.
 */
using System;

namespace com.belrabex.std {
	public class Error : Exception {
		public Error(string msg) : base(msg) {}
		public Error(Exception cause) : base(cause.Message, cause) {}
		public Error(string msg, Exception cause) : base(msg, cause) {}
	}
}
