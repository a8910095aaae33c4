/*
 * Exception type derived from ApplicationException, with the usual empty, message,
 * message-with-inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace com.belrabex.editor.services {
	public class ServicesException : System.ApplicationException {
		public ServicesException() {
		}
 
		public ServicesException(string message) : base(message) {
		}

		public ServicesException(string message, Exception inner) : base(message, inner) {
		}
		
		protected ServicesException(SerializationInfo info, StreamingContext context) {
		}
	}
}
