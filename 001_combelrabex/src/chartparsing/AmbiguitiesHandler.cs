/*
 * Contract for comparing two competing parser edges and returning an integer verdict.
 */
namespace com.belrabex.chartparsing
{
    public interface AmbiguitiesHandler
    {
        int disambiguate(Edge e0, Edge e1, TopDownParser tdp);
    }
}
