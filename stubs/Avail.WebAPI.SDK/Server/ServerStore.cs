// Stand-in for the content server: one process-wide store of the server's state, which the
// stand-in client library (Avail.WebAPI.SDK.Clients) reads and changes in place of HTTP calls.
//
// Setting: environment variable AVAIL_SERVER_DATA = path of a JSON data file. The store is loaded
// from it at first use (a missing file = empty store) and written back after each change. Without
// the setting the store starts empty and lives in memory only.
//
// Data file shape (every part optional; names are matched case-insensitively; ids are GUIDs):
// {
//   "tokenLifetimeMinutes": 60,
//   "unsupportedCalls": [ "Applications", "ChannelGroups.GetApplicationsAsync" ],      // answered 405
//   "accounts": [ { "id", "name", "namespaceId", "s3AccessKey", "s3SecretKey", "s3SessionToken",
//                   "settings": { "<claim type>": "<value>" } } ],
//   "users": [ { "id", "email", "password", "displayName", "accountId", "priravioUserId",
//                "isAnonymous", "instanceId", "settings": { "ThumbnailLocation": "...", "IsRegistered": "true" } } ],
//   "plans": [ { "accountId", "downloadLocation", "contentThreshold": 100, "channelThreshold": 1 } ],
//                // absent = those defaults; a plan read from the file is unpaid ("TRIAL") and unlicensed
//                // whatever its "status" and "isLicensed" say: only an in-process Change sets them
//   "tokens": [ { "accessToken", "refreshToken", "userId", "instanceId", "expiry", "authorityAccessToken" } ],
//   "channels": [ { "id", "name", "description", "type": "INDEX|Marketplace", "publishStatus", "creatorUserId",
//                   "authorName", "userEmail", "dateCreated", "dateModified", "downloadLocation", "previewImage",
//                   "isGlobal", "sourceChannelId", "cloudChannelId",
//                   "permissions": { "<userId or email>": [ "Read", "Edit", "AddTag", "Flag", "Download", "Copy", ... ] },
//                   "flags": [ "IsLocked" ], "restrictedKeys": [ "<tag key>" ],
//                   "publishedContent": [ { "content": { ...Content... }, "associatedFiles": [ "<url>" ] } ] } ],
//   "content": [ { "id", "avaid", "title", "displayTitle", "indexPath", "dateCreated", "dateModified",
//                  "locations": [ "<path or url>" ], "channelIds": [ ],
//                  "parameters": [ { "key", "value", "channelId", "isGlobal", "namespaceId" } ],
//                  "metadata": [ { "owner", "collection": [ { "key", "value", "type", "isVisible", "displayKey" } ] } ],
//                  "thumbnail": { "smallPreview", "largePreview" },
//                  "comments": [ { "id", "availUserId", "channelId", "text", "isSystem", "dateCreated" } ],
//                  "flags": [ { "key", "value", "channelId", "availUserId", "dateCreated" } ],
//                  "related": [ { "targetContentId", "categoryId" } ],
//                  "connectorId", "connectorContentId" } ],
//   "categories": [ { "id", "name" } ],
//   "channelGroups": [ { "id", "name", "channelIds": [ ] } ],
//   "applications": [ { "id", "name", "channelGroupIds": [ ] } ],
//   "dynamicPaths": [ { "id", "path" } ],
//   "dynamicPathConfig": [ { "id", "name", "value" } ],
//   "links": [ { "id", "type": "<ILink class>, <assembly>", "data": { ... }, "creatorUserId", "dateCreated" } ],
//   "keyCardLayouts": [ { "id", "channelId", "name", "keyCards": [ { "id", "key", "value" } ] } ],
//   "recentSearches": [ { "id", "userId", "channelId", "searchText", "dateCreated" } ],
//   "flagConfigurations": [ { "accountId", "key", "value" } ],                      // accountId null = every account
//   "applicationConfiguration": { "values": { "<name>": "<value>" } },
//   "syncSequences": [ { "id", "availUserId", "sequenceId", "objectId", "objectType" } ],
//   "changeLogs": [ { "channelId", "changeDate", "authorId", "authorName", "type", "change": { "content": { } } } ],
//   "fileRootFolders": [ { "accountId", "pathRoot", "id" } ]
// }
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Avail.WebAPI.SDK.Server
{
    /// <summary>
    /// The process-wide state of the server stand-in. Every read and change runs under one lock; a
    /// change that throws leaves the state as it was before it.
    /// </summary>
    public static class ServerStore
    {
        public const string DATA_FILE_SETTING = "AVAIL_SERVER_DATA";

        private static readonly object mLock = new object();
        private static readonly JsonSerializerSettings mJsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter() },
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };

        private static ServerData mData;
        private static string mSaved;

        /// <summary>
        /// The data file named by the setting, or null.
        /// </summary>
        public static string DataFile
        {
            get
            {
                var path = Environment.GetEnvironmentVariable(DATA_FILE_SETTING);
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
        }

        /// <summary>
        /// Runs <paramref name="read"/> on the state; it must not change it.
        /// </summary>
        public static T Read<T>(Func<ServerData, T> read)
        {
            lock (mLock)
            {
                EnsureLoaded();
                return read(mData);
            }
        }

        /// <summary>
        /// Runs <paramref name="change"/> on the state and saves it; if it throws, the state is put
        /// back as it was and the exception goes to the caller.
        /// </summary>
        public static T Change<T>(Func<ServerData, T> change)
        {
            lock (mLock)
            {
                EnsureLoaded();
                T result;
                try
                {
                    result = change(mData);
                }
                catch
                {
                    mData = Deserialize(mSaved);
                    throw;
                }

                Save();
                return result;
            }
        }

        public static void Change(Action<ServerData> change)
        {
            Change<object>(data =>
            {
                change(data);
                return null;
            });
        }

        /// <summary>
        /// Forgets the state; the next use loads it again from the data file (or starts empty).
        /// </summary>
        public static void Reload()
        {
            lock (mLock)
            {
                mData = null;
                mSaved = null;
            }
        }

        private static void EnsureLoaded()
        {
            if (mData != null)
            {
                return;
            }

            var path = DataFile;
            var json = path != null && File.Exists(path) ? File.ReadAllText(path) : null;
            mData = string.IsNullOrWhiteSpace(json) ? new ServerData() : Deserialize(json);
            mData.Plans.ForEach(plan => { plan.Status = "TRIAL"; plan.IsLicensed = false; });
            mSaved = JsonConvert.SerializeObject(mData, mJsonSettings);
        }

        private static void Save()
        {
            mSaved = JsonConvert.SerializeObject(mData, mJsonSettings);
            var path = DataFile;
            if (path == null)
            {
                return;
            }

            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            var temp = path + ".tmp";
            File.WriteAllText(temp, mSaved);
            // Replaced in one step: another process (the sign-in stand-in's host, a test) may read it meanwhile.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }

        private static ServerData Deserialize(string json)
        {
            return JsonConvert.DeserializeObject<ServerData>(json, mJsonSettings) ?? new ServerData();
        }
    }
}
