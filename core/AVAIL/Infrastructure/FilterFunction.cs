namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Test an index filter applies to a name.
    /// </summary>
    public enum FilterFunction
    {
        BEGINS_WITH,
        ENDS_WITH,
        CONTAINING,
        EXACTLY_MATCHING,
        REGULAR_EXPRESSION,
        FILE_TYPE
    }
}
