/*
 * Checks a timeline against a server timeline setting, using the timeline's schema type name and a
 * given home value.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
    public static class TimelineExtensions
    {
        public static bool IsIncludedByServerTimeline(this Timeline timeline, string timelineHome, SettingsServerTimeline serverTimeline)
        {
            return serverTimeline.Includes(timeline.Schema.Type.Name, timelineHome);
        }
    }
}
