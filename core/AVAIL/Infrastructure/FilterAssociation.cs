namespace AVAIL.Infrastructure
{
    /// <summary>
    /// How a filter joins the filter before it: NONE for the first, AND within a set, OR starts a new set.
    /// </summary>
    public enum FilterAssociation
    {
        NONE,
        AND,
        OR
    }
}
