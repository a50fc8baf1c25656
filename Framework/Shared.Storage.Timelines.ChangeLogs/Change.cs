/*
 * Defines an immutable entry of a timeline's change log, holding the entity's values before and
 * after the change, together with the fixed set of change-log schemas that a timeline names by
 * numeric id. TimelineService writes and reads Change rows and maps each stored SchemaId back
 * through ChangeLogSchemas.Get.
 */
using System;
using System.Linq;
using ManicTime.Storage;
using Shared.Storage.Databases.Timelines;

namespace Shared.Storage.Timelines.ChangeLogs
{
    /// <summary>
    /// Stored as its member name through ToString and read back with Enum.Parse, so renaming a
    /// member makes rows already stored unreadable.
    /// </summary>
    public enum ChangeType
    {
        Insert,
        Update,
        Delete
    }

    /// <summary>
    /// One entry of a timeline's change log.
    /// </summary>
    public class Change
    {
        public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId,
            EntityValues oldValues, EntityValues newValues, bool isPrivate, DateTime createdUtcTime)
        {
            ChangeId = changeId;
            ChangeType = changeType;
            EntityType = entityType;
            EntityId = entityId;
            OldValues = oldValues;
            NewValues = newValues;
            IsPrivate = isPrivate;
            CreatedUtcTime = createdUtcTime;
        }

        /// <summary>
        /// Its Sequence gives the change's position in the log; TimelineService renumbers private
        /// changes by rewriting this id.
        /// </summary>
        public RandomSequence ChangeId { get; }
        public ChangeType ChangeType { get; }
        public string EntityType { get; }
        public int EntityId { get; }
        public EntityValues OldValues { get; }
        public EntityValues NewValues { get; }
        public bool IsPrivate { get; }
        public DateTime CreatedUtcTime { get; }
    }
}

namespace Shared.Storage.Timelines.ChangeLogs.Schema
{
    /// <summary>
    /// A schema name and version, with the schema it extends, if any.
    /// </summary>
    public class ChangeLogSchemaType
    {
        public ChangeLogSchemaType(ChangeLogSchemaType baseType, string name, Version version)
        {
            BaseType = baseType;
            Name = name;
            Version = version;
        }

        public ChangeLogSchemaType BaseType { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public class ChangeLogSchema
    {
        public ChangeLogSchema(int id, ChangeLogSchemaType type)
        {
            Id = id;
            Type = type;
        }

        public int Id { get; }
        public ChangeLogSchemaType Type { get; }
    }

    /// <summary>
    /// The schemas this client knows; a timeline refers to its schema by Id.
    /// </summary>
    public static class ChangeLogSchemas
    {
        public static readonly ChangeLogSchema Tag = new ChangeLogSchema(1, new ChangeLogSchemaType(null, "Tags", new Version(1, 0)));

        public static readonly ChangeLogSchema Activity = new ChangeLogSchema(2, new ChangeLogSchemaType(null, "Activities", new Version(1, 0)));

        public static readonly ChangeLogSchema[] All = { Tag, Activity };

        /// <summary>
        /// Single throws for an id not in All, so a timeline row with an unknown SchemaId cannot be
        /// read.
        /// </summary>
        public static ChangeLogSchema Get(int id) => All.Single(s => s.Id == id);
    }
}
