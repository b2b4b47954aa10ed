namespace Hydrogen.Net.Synchronization.Work
{
    /// <summary>
    /// One change of a synchronized entity, posted when performed.
    /// </summary>
    public interface ISyncWorkUnit
    {
        void Perform();
    }
}
