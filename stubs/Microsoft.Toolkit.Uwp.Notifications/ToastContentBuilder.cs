// Stand-in for Microsoft.Toolkit.Uwp.Notifications' ToastContentBuilder (Windows' toast notification centre).
// Show() records the toast instead of displaying it: in ToastContentBuilder.ShownToasts (process-wide) and, when the
// environment variable AVAIL_TOAST_LOG names a file, as one JSON line appended to that file:
//   {"Time":"<ISO 8601>","Texts":["...","..."],"Duration":"Short"}
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration
    {
        Short,
        Long
    }

    /// <summary>
    /// A toast as it was shown.
    /// </summary>
    public class ShownToast
    {
        public DateTime Time { get; set; }

        public List<string> Texts { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ToastDuration Duration { get; set; }
    }

    public class ToastContentBuilder
    {
        public const string LOG_SETTING = "AVAIL_TOAST_LOG";

        private const int MAX_KEPT = 100;
        private static readonly List<ShownToast> mShown = new List<ShownToast>();
        private static readonly object mFileLock = new object();

        private readonly List<string> mTexts = new List<string>();
        private ToastDuration mDuration = ToastDuration.Short;

        /// <summary>
        /// The last shown toasts (at most 100), oldest first.
        /// </summary>
        public static IReadOnlyList<ShownToast> ShownToasts
        {
            get
            {
                lock (mShown)
                {
                    return mShown.ToArray();
                }
            }
        }

        public ToastContentBuilder AddText(string text)
        {
            mTexts.Add(text);
            return this;
        }

        public ToastContentBuilder SetToastDuration(ToastDuration duration)
        {
            mDuration = duration;
            return this;
        }

        public void Show()
        {
            ShownToast toast = new ShownToast { Time = DateTime.Now, Texts = new List<string>(mTexts), Duration = mDuration };

            lock (mShown)
            {
                mShown.Add(toast);
                if (mShown.Count > MAX_KEPT)
                {
                    mShown.RemoveAt(0);
                }
            }

            string logFile = Environment.GetEnvironmentVariable(LOG_SETTING);
            if (!string.IsNullOrEmpty(logFile))
            {
                lock (mFileLock)
                {
                    File.AppendAllText(logFile, JsonConvert.SerializeObject(toast) + Environment.NewLine);
                }
            }
        }
    }
}
