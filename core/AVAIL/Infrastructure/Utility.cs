using System.IO;

namespace AVAIL.Infrastructure
{
    /// <summary>
    /// Shared helpers.
    /// </summary>
    public static class Utility
    {
        public static class Environment
        {
            /// <summary>
            /// Full path of <paramref name="fileName"/> in the user's data folder
            /// (ApplicationData\Avail), which is created when absent.
            /// </summary>
            public static string AvailAppData(string fileName)
            {
                var folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Avail");
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, fileName);
            }
        }
    }
}
