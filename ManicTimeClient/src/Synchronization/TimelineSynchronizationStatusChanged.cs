/*
 * Carries one timeline's synchronization status change as an immutable record: the settings-server
 * timeline, the kind of change, and an exception that the constructor stores without checks, so it
 * may be null.
 */
using System;

namespace ManicTime.Client.Synchronization
{
    public class TimelineSynchronizationStatusChanged
    {
        public TimelineSynchronizationStatusChanged(
            SettingsServerTimeline timeline,
            TimelineStatusChangeType changeType,
            Exception exception)
        {
            Timeline = timeline;
            ChangeType = changeType;
            Exception = exception;
        }

        public SettingsServerTimeline Timeline { get; }

        public TimelineStatusChangeType ChangeType { get; }

        public Exception Exception { get; }
    }
}
