namespace TrendEditor
{
    /// <summary>
    /// What the trend select dialog is opened for: a new trend file, or a change of the trends
    /// shown.
    /// </summary>
    public enum TrendDialogMode
    {
        New,
        Select
    }

    /// <summary>
    /// The order the trend select dialog lists the trends in.
    /// </summary>
    public enum TrendDialogParameterOrder
    {
        ByParameterName,
        ByXmlTrendId
    }
}
