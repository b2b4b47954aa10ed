using System.Collections.Generic;
using System.IO;

namespace Hydrogen.Net.Helpers
{
    public static class CloudContentDirectorySearchHelper
    {
        private static readonly string[] CLOUD_ASSOCIATE_NONIMAGE_FORMATS = new string[] { ".txt" };

        /// <summary>
        /// The "name.*" pattern matches every extension, image files and the given file included.
        /// </summary>
        public static IEnumerable<string> FindNonImageFilesWithSameName(string filepath, SearchOption searchOption)
        {
            string directory = Path.GetDirectoryName(filepath);
            string filterstring = Path.GetFileNameWithoutExtension(filepath);
            // Throws if the directory does not exist, and with AllDirectories also matches
            // same-named files in subfolders.
            return Directory.GetFiles(directory, filterstring + ".*", searchOption);
        }


        /// <summary>
        /// Returns the files next to the given file that share its name and carry an associated non-image extension.
        /// </summary>
        /// 
        /// <param name="filepath"></param>
        /// <param name="searchOption"></param>
        public static IEnumerable<string> GetAssociatedCloudContentFiles(string filepath, SearchOption searchOption)
        {
            // Only ".txt" is listed, so at most one path is returned, in the same folder as the
            // given file.
            var returnValue = new List<string>();
            for (var i = 0; i < CLOUD_ASSOCIATE_NONIMAGE_FORMATS.Length; i++)
            {
                string format = CLOUD_ASSOCIATE_NONIMAGE_FORMATS[i];
                try
                {
                    string directory = Path.GetDirectoryName(filepath);
                    string filename = Path.GetFileNameWithoutExtension(filepath);
                    // "photo.jpg" becomes "photo.txt" in the same folder; searchOption is not
                    // used.
                    string associatedFilename = Path.ChangeExtension(filepath, format);

                    //if we dont get some exception means that we have the file
                    using (File.OpenRead(associatedFilename)) { }
                    // Added only if it could be opened; a missing file, locked file or bad path is
                    // silently skipped.
                    returnValue.Add(associatedFilename);
                }
                catch
                {

                }
            }
            return returnValue;
        }
    }

}
