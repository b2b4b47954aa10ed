namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Whether a filter group selects items to index or items to leave out.
    /// </summary>
    public enum FilterType
    {
        INCLUSION,
        EXCLUSION
    }
}
