/*
 * Contract that turns a session into per-language strings and answers calc and
 * initial-geometry-file queries.
 */
namespace com.belrabex.interop
{
	public interface Session2Omega
	{
		string[] transform(string session, string lang);

		bool isCalc(string session);

		string getInitialGeometryFile(string session);
	}
}
