// Stand-in for the analytics back end: receives the activities the application tracks and records them, in
// AnalyticsBackend.Records (process-wide) and, when the environment variable AVAIL_ANALYTICS_LOG names a file, as one
// JSON line each: {"Time":"<ISO 8601>","ActivityType":"<class name>","IsUserActivity":true,"FromPlugin":false,
// "Activity":{<the activity's public properties>}}.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Hydrogen.Net.Stubs.Analytics
{
    public class AnalyticsRecord
    {
        public DateTime Time { get; set; }

        public string ActivityType { get; set; }

        public bool IsUserActivity { get; set; }

        public bool FromPlugin { get; set; }

        public object Activity { get; set; }
    }

    public static class AnalyticsBackend
    {
        public const string LOG_SETTING = "AVAIL_ANALYTICS_LOG";

        private static readonly List<AnalyticsRecord> mRecords = new List<AnalyticsRecord>();

        /// <summary>
        /// The recorded activities, oldest first.
        /// </summary>
        public static IReadOnlyList<AnalyticsRecord> Records
        {
            get
            {
                lock (mRecords)
                {
                    return mRecords.ToArray();
                }
            }
        }

        public static void Record(object activity, bool isUserActivity, bool fromPlugin)
        {
            if (activity == null)
            {
                throw new ArgumentNullException(nameof(activity));
            }

            AnalyticsRecord record = new AnalyticsRecord
            {
                Time = DateTime.Now,
                ActivityType = activity.GetType().Name,
                IsUserActivity = isUserActivity,
                FromPlugin = fromPlugin,
                Activity = activity
            };

            lock (mRecords)
            {
                mRecords.Add(record);

                string logFile = Environment.GetEnvironmentVariable(LOG_SETTING);
                if (!string.IsNullOrEmpty(logFile))
                {
                    File.AppendAllText(logFile, JsonConvert.SerializeObject(record, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore }) + Environment.NewLine);
                }
            }
        }
    }
}
