namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Outcome of storing a link for later navigation.
    /// </summary>
    public class LinkStoreResult
    {
        public string Link { get; private set; }

        public bool IsValid { get; set; }

        public LinkStoreResult(string link)
        {
            Link = link;
        }
    }
}
