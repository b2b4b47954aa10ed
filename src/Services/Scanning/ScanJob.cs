using AVAIL.Infrastructure.Interfaces;

namespace Hydrogen.Net.Services.Scanning
{
    /// <summary>
    /// A request to find the file of a content item that is no longer at LocationToScan, or, with
    /// ProcessIndex, to index the file already found at GoodPath.
    /// </summary>
    public class ScanJob : IScanJob
    {
        public string Avaid { get; set; }

        public string LocationToScan { get; set; }

        public IChannel DestinationChannel { get; set; }

        public bool ProcessIndex { get; set; }

        public string GoodPath { get; set; }
    }
}
