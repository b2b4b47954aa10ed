namespace Hydrogen.Net.Utilities
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Threading.Tasks;
    using Hydrogen.Net.Core.Extensions;

    /// <summary>
    /// Provides utility methods for retrieving file information with caching support to minimize redundant disk access.
    /// </summary>
    public static class File
    {
        // Thread-safe dictionary to cache FileInformation by file path
        private static readonly ConcurrentDictionary<string, CachedFileInformation> _cache = new ConcurrentDictionary<string, CachedFileInformation>();

        // Lock object to manage exclusive access when retrieving information from disk
        private static readonly object _lock = new object();

        /// <summary>
        /// Retrieves file information synchronously, utilizing caching to reduce disk access when the file exists.
        /// If the file does not exist, the method retrieves the information but does not cache it.
        /// </summary>
        /// <param name="filePath">The absolute path of the file to retrieve information for.</param>
        /// <param name="touchFile">
        /// Optional. If set to true, the file is touched (a few bytes are read) to update its last access time.
        /// Cached information is still returned when valid.
        /// </param>
        /// <returns>A FileInformation object containing metadata about the file, or null if the file does not exist.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="filePath"/> is null or empty.</exception>
        public static FileInformation GetFileInformation(string filePath, bool touchFile = false)
        {
            // Null and empty paths throw instead of returning null, so callers must check before
            // calling.
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // Attempt to get cached information if file exists and cache is valid
            if (_cache.TryGetValue(filePath.ToLowerInvariant(), out var cached) && !cached.IsExpired())
            {
                // A fresh cache entry is used only while the file still exists. If it was deleted
                // within the five minutes, control falls through to the disk read below, which
                // returns null for a missing file.
                if (System.IO.File.Exists(filePath))
                {
                    // With force false, only the first hit on this cached instance reads the file.
                    // Later hits within the cache lifetime cause no further reads.
                    if (touchFile)
                    {
                        // On cache hit, if touchFile is true, touch the cached file unless already touched
                        cached.FileInfo.Touch(force: false);
                    }
                    return cached.FileInfo;
                }
            }

            // If there is no valid cached entry but file exists, retrieve and cache it

            lock (_lock)
            {
                // Double-check cache inside lock to avoid race conditions
                if (_cache.TryGetValue(filePath, out var doubleCheckCached) && !doubleCheckCached.IsExpired())
                {
                    // This hit inside the lock returns without touching the file, even when
                    // touchFile is true.
                    return doubleCheckCached.FileInfo;
                }

                // Runs inside the shared lock, so only one disk read at a time happens across
                // callers of both methods.
                var fileInfo = RetrieveFileInformation(filePath, touchFile);
                // Missing files are never cached, so every call for a missing path goes back to
                // disk.
                if (fileInfo != null)
                {
                    var cachedFileInfo = new CachedFileInformation(fileInfo);
                    // Stored under the lower-cased path. Replacing an existing entry restarts its
                    // five-minute lifetime from now.
                    _cache.AddOrUpdate(filePath.ToLowerInvariant(), cachedFileInfo, (key, oldValue) => cachedFileInfo);
                }
                // Null here means the file did not exist at the moment of the read.
                return fileInfo;
            }
        }

        /// <summary>
        /// Asynchronously retrieves file information, using caching to avoid repeated disk reads for existing files.
        /// Files that do not exist are not cached; URLs yield null.
        /// </summary>
        /// <param name="filePath">The absolute path of the file.</param>
        /// <param name="touchFile">
        /// Optional. If true, the file is touched (a few bytes are read) to update its last access time.
        /// Cached information is still returned when valid.
        /// </param>
        /// <returns>A Task that represents the asynchronous operation, with a FileInformation result or null if the file does not exist.</returns>
        /// <exception cref="ArgumentNullException">Thrown if <paramref name="filePath"/> is null or empty.</exception>
        public static async Task<FileInformation> GetFileInformationAsync(string filePath, bool touchFile = false)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            // Stays null when the path is a URL, so URLs return null without a cache lookup or
            // disk access.
            FileInformation fileInfo = null;

            // Skip caching and async disk reads for URLs; return null
            if (!filePath.IsValidUrl())
            {
                // Attempt to use cache if valid
                if (_cache.TryGetValue(filePath, out var cachedFileInfo) && !cachedFileInfo.IsExpired())
                {
                    if (touchFile)
                    {
                        // With the default force false, this reads the file at most once per
                        // cached instance.
                        await cachedFileInfo.FileInfo.TouchAsync();
                    }

                    return cachedFileInfo.FileInfo;
                }

                // If not valid in cache, retrieve and cache only if file exists

                lock (_lock)
                {
                    // Check once more inside lock to handle race conditions
                    if (_cache.TryGetValue(filePath, out var doubleCheckCached) && !doubleCheckCached.IsExpired())
                    {
                        // Returned without touching the file, even when touchFile is true.
                        return doubleCheckCached.FileInfo;
                    }

                    // Synchronous disk read while holding the lock. An await cannot appear inside
                    // a lock block.
                    fileInfo = RetrieveFileInformation(filePath, touchFile);
                    if (fileInfo != null)
                    {
                        var newCached = new CachedFileInformation(fileInfo);
                        _cache.AddOrUpdate(filePath, newCached, (key, oldValue) => newCached);
                    }
                }
            }

            return fileInfo;
        }

        /// <summary>
        /// Performs the actual retrieval of file metadata from disk for a given file path.
        /// </summary>
        /// <param name="filePath">The absolute file path.</param>
        /// <param name="touchFile">If true, the file will be touched (read) to optionally update access times.</param>
        /// <returns>FileInformation instance if the file exists, otherwise null.</returns>
        private static FileInformation RetrieveFileInformation(string filePath, bool touchFile = false)
        {
            // Checked first because FileInfo.Length throws for a missing file. A missing file
            // yields null instead.
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            var fileInfo = new System.IO.FileInfo(filePath);
            var fileInformation = new FileInformation(filePath, System.IO.File.GetLastWriteTimeUtc(filePath), fileInfo.Length, fileInfo.Name);
            if (touchFile)
            {
                // This instance is new and untouched, so Touch always opens and reads the file
                // here.
                fileInformation.Touch();
            }
            return fileInformation;
        }

        /// <summary>
        /// Encapsulates file information cached for quick retrieval to minimize disk I/O.
        /// </summary>
        private class CachedFileInformation
        {
            /// <summary>
            /// Gets the cached file information.
            /// </summary>
            public FileInformation FileInfo { get; }

            /// <summary>
            /// Gets the UTC time the information was cached.
            /// </summary>
            public DateTime CacheTime { get; }

            /// <summary>
            /// Time-to-live for the cached entry, indicating when the cache should refresh.
            /// </summary>
            private readonly TimeSpan _ttl;

            /// <summary>
            /// Initializes a new instance of the <see cref="CachedFileInformation"/> class with the specified file information.
            /// Sets the cache timestamp to the current UTC time and uses a default TTL of 5 minutes.
            /// </summary>
            /// <param name="fileInfo">The FileInformation instance to be cached.</param>
            public CachedFileInformation(FileInformation fileInfo)
                : this(fileInfo, TimeSpan.FromMinutes(5))
            {
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="CachedFileInformation"/> class with the specified file information and TTL.
            /// </summary>
            /// <param name="fileInfo">The FileInformation instance to cache.</param>
            /// <param name="ttl">The time-to-live duration for which the cache is valid.</param>
            public CachedFileInformation(FileInformation fileInfo, TimeSpan ttl)
            {
                FileInfo = fileInfo;
                // Expiry is measured from construction. With the default TTL, an entry cached at
                // 12:00:00 UTC is still fresh at exactly 12:05:00 because IsExpired uses a strict
                // greater-than, and it expires just after.
                CacheTime = DateTime.UtcNow;
                _ttl = ttl;
            }

            /// <summary>
            /// Determines whether the cached file information has expired based on the TTL.
            /// </summary>
            /// <returns>true if the cache has expired; otherwise, false.</returns>
            public bool IsExpired() => (DateTime.UtcNow - CacheTime) > _ttl;
        }
    }
}
