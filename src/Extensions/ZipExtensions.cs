/*
 * Adds an overwrite option to zip extraction. Without overwrite it defers to the framework's
 * method. With it, each entry is written individually, replacing existing files.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Hydrogen.Net.Extensions {
  public static class ZipExtensions {
    public static void ExtractToDirectory(this ZipArchive archive, string destinationDirectoryName, bool overwrite) {
      if (!overwrite) {
        archive.ExtractToDirectory(destinationDirectoryName);
        return;
      }

      // The trailing separator stops a sibling folder such as out2 from matching the prefix out.
      string destinationRoot = Path.GetFullPath(destinationDirectoryName).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

      foreach (ZipArchiveEntry file in archive.Entries) {
        string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryName, file.FullName));
        // Entries whose resolved path leaves the destination, for example through .. segments, are
        // skipped.
        if (!completeFileName.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase)) {
          continue;
        }

        string directory = Path.GetDirectoryName(completeFileName);

        if (!Directory.Exists(directory)) {
          Directory.CreateDirectory(directory);
        }

        // An empty Name marks a directory entry, which only needs its folder created.
        if (file.Name != "") {
          file.ExtractToFile(completeFileName, true);
        }
      }
    }
  }
}
