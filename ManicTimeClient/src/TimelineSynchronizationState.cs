/*
 * Holds, immutably, what synchronization needs to know about one timeline: its key and name, home
 * environment, change-log schema, last public change id, whether private changes exist, last
 * garbage-collected change id and whether it is master.
 */
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using ManicTime.Storage;

namespace ManicTime.Client
{
    public class TimelineSynchronizationState
    {
        /// <summary>
        /// Nothing is validated, so null keys, names or change ids are stored as given and readers
        /// must handle them.
        /// </summary>
        public TimelineSynchronizationState(
            string timelineKey,
            string timelineName,
            SystemEnvironment homeEnvironment,
            ChangeLogSchemaType schemaType,
            RandomSequence lastPublicChangeId,
            bool privateChangesExist,
            RandomSequence lastGarbageCollectedChangeId,
            bool isMaster)
        {
            TimelineKey = timelineKey;
            TimelineName = timelineName;
            HomeEnvironment = homeEnvironment;
            SchemaType = schemaType;
            LastPublicChangeId = lastPublicChangeId;
            PrivateChangesExist = privateChangesExist;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
            IsMaster = isMaster;
        }

        public string TimelineKey { get; }

        public string TimelineName { get; }

        public SystemEnvironment HomeEnvironment { get; }

        public ChangeLogSchemaType SchemaType { get; }

        public RandomSequence LastPublicChangeId { get; }

        public bool PrivateChangesExist { get; }

        public RandomSequence LastGarbageCollectedChangeId { get; }

        public bool IsMaster { get; }
    }
}
