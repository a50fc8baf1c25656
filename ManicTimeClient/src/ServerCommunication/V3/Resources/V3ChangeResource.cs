/*
 * Wire form of one change-log entry and the conversion in both directions between it and the
 * storage Change type. Outgoing changes turn the change id into text and the change type into its
 * enum name. Incoming ones parse both back and are stamped with the current UTC time. Old and new
 * entity values pass through unchanged in both directions.
 */
using ManicTime.Storage;
using System;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;
using Shared.Storage.Databases.Timelines;
using Oblatix.ManicTime.Shared.Clock;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangeResource
    {
        public string ChangeId { get; set; }
        public string ChangeType { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public EntityValues OldValues { get; set; }
        public EntityValues NewValues { get; set; }

        /// <summary>
        /// A null change gives null. The change type is written as its enum member name, which is
        /// the form CreateChange parses back.
        /// </summary>
        public static V3ChangeResource Create(Change change)
        {
            return change == null ? null : new V3ChangeResource
            {
                ChangeId = change.ChangeId.Format(),
                ChangeType = change.ChangeType.ToString(),
                EntityId = change.EntityId,
                EntityType = change.EntityType,
                OldValues = change.OldValues,
                NewValues = change.NewValues
            };
        }

        /// <summary>
        /// Enum.Parse throws ArgumentException for a name that is not a ChangeType member. The
        /// timestamp is the local clock at conversion time, because the resource carries no time of
        /// its own.
        /// </summary>
        public Change CreateChange()
        {
            return new Change(RandomSequence.Parse(ChangeId),
                              (ChangeType)Enum.Parse(typeof(ChangeType), ChangeType),
                              EntityType,
                              EntityId,
                              OldValues,
                              NewValues,
                              false,
                              DateTimeUtcNow.Invoke());
        }
    }
}
