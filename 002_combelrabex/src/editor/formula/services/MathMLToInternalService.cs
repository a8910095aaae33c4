/*
 * Removes spaces before the `>` of closing tags in a MathML string. If the result is Content
 * MathML, it is sent to the "content2mathml" service and that service's answer is returned
 * instead. ServiceProviderListenerImpl keeps the answer passed to serviceAnswerReceived, and
 * toInternal reads it right after callService returns. If no answer has been stored by then, the
 * result is null.
 */
using System;
using com.belrabex.editor.formula.services;
using com.belrabex.std;
using com.belrabex.util.xml;
namespace com.belrabex.editor.formula.services{
	public class ServiceProviderListenerImpl : ServiceProviderListener {
		private String answer;
		public ServiceProviderListenerImpl() {
			answer = null;
		}
		public void serviceAnswerReceived(String serviceName, Hash<String> parameters, int status, String answer) {
			this.answer = answer;
		}
		public void urlAnswerReceived(String url, Hash<String> parameters, int status, String answer) {
		}
		public String getAnswer() {
			return answer;
		}
	}
	public class MathMLToInternalService {
		public MathMLToInternalService() {
		}
		public String toInternal(String mathml) {
			mathml = prepareMathML(mathml);
			if (MathMLUtils.isContentMathML(mathml)) {
				Hash<String> _g = new Hash<String>();
				_g.set("content", mathml);
				ServiceProviderListenerImpl sl = new ServiceProviderListenerImpl();
				ServiceProvider.callService("content2mathml", _g, sl);
				mathml = sl.getAnswer();
			}
			return mathml;
		}
		public static String prepareMathML(String mathml) {
			// Captures the tag name of a closing tag and drops the spaces before `>`, so "</mi  >"
			// becomes "</mi>".
			EReg _g = new EReg("\\<\\/([a-zA-Z]*) *\\>", "g");
			return _g.replace(mathml, "</$1>");
		}
	}
}
