namespace com.belrabex.chartparsing
{
    /// <summary>
    /// Maps a rule label to its transformation text.
    /// </summary>
    public interface GrammarIdentsBuilder
    {
        string getTranslation(string id);
    }
}
