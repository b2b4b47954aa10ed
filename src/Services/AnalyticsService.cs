/*
 * Forwards each tracked activity to AnalyticsBackend.Record with its user-activity flag, plus a
 * third argument that is false for ordinary events and true for plug-in events.
 */
using AvailAnalytics.Activities;
using AVAIL.Infrastructure.Interfaces;
using Hydrogen.Net.Core.Models.Analytics;
using Hydrogen.Net.Stubs.Analytics;

namespace Hydrogen.Net.Services
{
    /// <summary>
    /// Hands tracked activities to the analytics back end.
    /// </summary>
    public class AnalyticsService : IAnalyticsService
    {
        public void Track(EventActivity activity, bool isUserActivity = true)
        {
            AnalyticsBackend.Record(activity, isUserActivity, false);
        }

        /// <summary>
        /// Unlike Track, isUserActivity has no default here, so every caller must pass it.
        /// </summary>
        public void PluginTrack(PluginEventActivity activity, bool isUserActivity)
        {
            AnalyticsBackend.Record(activity, isUserActivity, true);
        }
    }
}
