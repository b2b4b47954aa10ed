namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Comparison of a file-size filter.
    /// </summary>
    public enum ConditionalOperator
    {
        EQUAL_TO,
        GREATER_THAN,
        LESS_THAN,
        GREATER_THAN_OR_EQUAL_TO,
        LESS_THAN_OR_EQUAL_TO
    }
}
