/*
 * Declares how usage events and plug-in events are recorded. Only general events default
 * isUserActivity to true.
 */
using AvailAnalytics.Activities;
using Hydrogen.Net.Core.Models.Analytics;

namespace AVAIL.Infrastructure.Interfaces
{
    /// <summary>
    /// Records usage analytics.
    /// </summary>
    public interface IAnalyticsService
    {
        void Track(EventActivity activity, bool isUserActivity = true);

        void PluginTrack(PluginEventActivity activity, bool isUserActivity);
    }
}
