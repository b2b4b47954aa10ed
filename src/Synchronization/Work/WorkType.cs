namespace Hydrogen.Net.Synchronization.Work
{
    /// <summary>
    /// The change a work unit reports to the data-sync store.
    /// </summary>
    public enum WorkType
    {
        Add,
        Update,
        Delete
    }
}
