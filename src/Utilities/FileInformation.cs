namespace Hydrogen.Net.Utilities
{
    using System;
    using System.IO;
    using System.Threading.Tasks;
    /// <summary>
    /// Encapsulates metadata information about a file and provides methods to "touch" the file by reading its contents,
    /// which updates its last access time. The class caches touch state to avoid redundant reads for idempotence,
    /// supporting multiple calls efficiently without repeated disk I/O.
    /// </summary>
    public class FileInformation
    {
        /// <summary>
        /// Gets the full path of the file.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the date and time the file was last modified, in UTC.
        /// </summary>
        public DateTime DateModified { get; private set; }

        /// <summary>
        /// Gets the size of the file in bytes.
        /// </summary>
        public long FileSize { get; private set; }

        /// <summary>
        /// Gets the simple name of the file.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Indicates whether the file has been touched (read) to update access time.
        /// </summary>
        public bool IsTouched { get; private set; }

        /// <summary>
        /// The UTC timestamp of the most recent touch operation.
        /// </summary>
        public DateTime LastTouchTime { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileInformation"/> class with specified metadata.
        /// </summary>
        /// <param name="filepath">The full path to the file.</param>
        /// <param name="dateModified">The UTC last modification timestamp of the file.</param>
        /// <param name="fileSize">The size of the file in bytes.</param>
        /// <param name="fileName">The name of the file without the directory.</param>
        public FileInformation(string filepath, DateTime dateModified, long fileSize, string fileName)
        {
            // These values are captured once and never refreshed. A cached instance can report an
            // old size or modification time until the cache entry expires.
            this.FilePath = filepath;
            this.DateModified = dateModified;
            this.FileSize = fileSize;
            this.FileName = fileName;
        }

        /// <summary>
        /// Opens the file with read access and closes immediately after reading 4 bytes.
        /// The purpose is to update the file's Last Access Time without modifying its content.
        /// This operation sets the <see cref="IsTouched"/> flag and updates <see cref="LastTouchTime"/>.
        /// Subsequent calls are ignored unless <paramref name="force"/> is set to true.
        /// </summary>
        /// <param name="force">
        /// If true, forces the touch operation to run even if the file is already touched.
        /// </param>
        public void Touch(bool force = false)
        {
            if (!this.IsTouched || force)
            {
                // FileShare.ReadWrite lets the open succeed while other handles have the file open
                // for reading or writing. If the file was deleted since its metadata was read, the
                // open throws and Touch does not catch it.
                using var stream = System.IO.File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // A file shorter than four bytes returns fewer bytes. The count is ignored because
                // only the access matters.
                stream.Read(new byte[4], 0, 4);
                stream.Close();
                // The flag is set only after a successful read. An exception leaves IsTouched
                // unchanged, so a later call tries again.
                this.IsTouched = true;
                this.LastTouchTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Asynchronously opens the file with read access and closes immediately after reading 4 bytes.
        /// The purpose is to update the file's Last Access Time without modifying its content.
        /// This operation sets the <see cref="IsTouched"/> flag and updates <see cref="LastTouchTime"/>.
        /// Subsequent calls are ignored unless <paramref name="force"/> is set to true.
        /// </summary>
        /// <param name="force">
        /// If true, forces the touch operation to run even if the file is already touched.
        /// </param>
        /// <returns>A Task that represents the asynchronous operation.</returns>
        public async Task TouchAsync(bool force = false)
        {
            if (!this.IsTouched || force)
            {
                // Same sharing mode as Touch, so the open also succeeds while other handles have
                // the file open.
                using var fs = System.IO.File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                await fs.ReadAsync(new byte[4], 0, 4);
                fs.Close();
                // As in Touch, the state is recorded only after the read completes without an
                // exception.
                this.IsTouched = true;
                this.LastTouchTime = DateTime.UtcNow;
            }
        }
    }
}
