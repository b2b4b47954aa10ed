namespace AVAIL.Infrastructure
{
    /// <summary>
    /// What an index filter is tested against.
    /// </summary>
    public enum FilterAppliesTo
    {
        FILES_ONLY,
        FOLDERS_ONLY
    }
}
