namespace com.belrabex.chartparsing
{
    /// <summary>
    /// Decides whether a rule may be predicted during parsing.
    /// </summary>
    public interface RuleFilterHandler
    {
        int filter(Rule r, TopDownParser tdp);
    }
}
