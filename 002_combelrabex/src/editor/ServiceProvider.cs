namespace com.belrabex.editor{
	using com.belrabex.std;
	using System.Collections.Generic;
	using PublicServices=com.belrabex.editor.services.PublicServices;
	using MathMLToInternalService=com.belrabex.editor.formula.services.MathMLToInternalService;
	/// <summary>
	/// Answers the editor's service calls at once, inside the call, through the library's own
	/// services: EditorModel.setMathML loads its formula from the answer. A "resource" is not
	/// served here: EditorModel has looked for it among the library's resources before asking.
	/// </summary>
	public class ServiceProvider{
		/// <summary>Objects are registered for asynchronous answers; answers here are synchronous, so nothing is kept.</summary>
		public static void addObject(object o){
		}

		public static void callService(string name,Hash<string> parameters,ServiceProviderListener l){
			string answer;
			int status=200;
			try{
				answer=answerService(name,parameters);
				if(answer==null){
					status=404;
					answer="Not found: "+name;
				}
			}catch(System.Exception e){
				status=500;
				answer=e.Message;
			}
			l.serviceAnswerReceived(name,parameters,status,answer);
		}

		private static string answerService(string name,Hash<string> p){
			switch(name){
				case "mathml2internal":
					return new MathMLToInternalService().toInternal(p.get("mml"));
				case "latex2mathml":
					return PublicServices.getInstance().latex2mathml(p.get("latex"),false,null);
				case "content2mathml":
					return PublicServices.getInstance().content2mathml(p.get("content"),null);
				case "mathml2content":
					Dictionary<string,string> props=new Dictionary<string,string>();
					if(p.exists("grammar")) props["grammar"]=p.get("grammar");
					return PublicServices.getInstance().mathml2content(p.get("input"),props);
			}
			return null;
		}

		/// <summary>There is no remote service on this side: the answer is 404.</summary>
		public static void callURL(string url,Hash<string> parameters,ServiceProviderListener l){
			l.urlAnswerReceived(url,parameters,404,"Not found: "+url);
		}
	}
}
