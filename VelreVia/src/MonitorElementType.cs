namespace VelreVia
{
    /// <summary>
    /// The role a monitored cell plays in its request.
    /// </summary>
    public enum MonitorElementType
    {
        Unknown,
        Value,
        Arguments,
        Formula,
        Field,
        Symbol,
        BlankField,
        BlankSymbol,
        FromDate,
        ToDate,
        SortOrder,
        MissingValueModel,
        GlueRelative,
        Denomination,
        HeaderText,
        ForecastLength
    }
}
