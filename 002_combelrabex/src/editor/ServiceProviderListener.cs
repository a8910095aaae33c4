namespace com.belrabex.editor{
	using com.belrabex.std;
	/// <summary>Receives the answer of a ServiceProvider call; status is an HTTP-like code.</summary>
	public interface ServiceProviderListener{
		void serviceAnswerReceived(string serviceName,Hash<string> parameters,int status,string answer);
		void urlAnswerReceived(string url,Hash<string> parameters,int status,string answer);
	}
}
