/*
 * Holds the immutable values through which timelines are passed around: a Timeline with its two
 * change logs and properties, the input for creating one, a page of changes read from one, and a
 * list of pending property edits. TimelineService builds Timeline values from the Timeline and
 * TimelineChange tables and applies the property edits to storage. A null PrivateChangeLog marks a
 * master and a non-null one a replica. The cache interface at the end exposes the set of timelines
 * TimelineService keeps in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    /// <summary>
    /// From is the first and To the last change id of a log in row order; TimelineService builds a
    /// range only for a log that has rows.
    /// </summary>
    public class ChangeRange
    {
        public ChangeRange(RandomSequence from, RandomSequence to)
        {
            From = from;
            To = to;
        }

        public RandomSequence From { get; }
        public RandomSequence To { get; }
    }

    /// <summary>
    /// One change log of a timeline: the ids it holds (null when empty) and the last id removed
    /// from its start.
    /// </summary>
    public class ChangeLog
    {
        public ChangeLog(ChangeRange commitedRange, RandomSequence lastGarbageCollectedChangeId)
        {
            CommitedRange = commitedRange;
            LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
        }

        public ChangeRange CommitedRange { get; }
        public RandomSequence LastGarbageCollectedChangeId { get; }
    }

    public class TimelineProperty
    {
        public const string LastMasterChangeSequence = "lastMasterChangeSequence";

        public TimelineProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }

        public static TimelineProperty Create(string name, string value)
        {
            return new TimelineProperty(name, value);
        }
    }

    /// <summary>
    /// A timeline as stored: a master keeps all its changes in the public log; a replica also
    /// has a private log of changes not yet published.
    /// </summary>
    public class Timeline
    {
        public Timeline(string timelineKey, string name, string environmentId, ChangeLogSchema schema,
            ChangeLog publicChangeLog, ChangeLog privateChangeLog, IReadOnlyDictionary<string, TimelineProperty> properties)
        {
            TimelineKey = timelineKey;
            Name = name;
            EnvironmentId = environmentId;
            Schema = schema;
            PublicChangeLog = publicChangeLog;
            PrivateChangeLog = privateChangeLog;
            Properties = properties;
        }

        public string TimelineKey { get; }
        public string Name { get; }
        public string EnvironmentId { get; }
        public ChangeLogSchema Schema { get; }
        public ChangeLog PublicChangeLog { get; }
        public ChangeLog PrivateChangeLog { get; }
        public IReadOnlyDictionary<string, TimelineProperty> Properties { get; }

        /// <summary>
        /// Returns a new Timeline and stores nothing. Any entry with the same name is left out
        /// first, so ToDictionary never meets a duplicate key.
        /// </summary>
        public Timeline SetProperty(string name, string value)
        {
            return WithProperties(Properties.Values.Where(p => p.Name != name).Concat(new[] { new TimelineProperty(name, value) }));
        }

        public Timeline DeleteProperty(string name)
        {
            // Deleting a name that is not present returns an equal copy.
            return WithProperties(Properties.Values.Where(p => p.Name != name));
        }

        private Timeline WithProperties(IEnumerable<TimelineProperty> properties)
        {
            return new Timeline(TimelineKey, Name, EnvironmentId, Schema, PublicChangeLog, PrivateChangeLog, properties.ToDictionary(p => p.Name));
        }
    }

    public class CreateTimeline
    {
        public CreateTimeline(string timelineKey, string name, string environmentId, int schemaId, TimelineProperty[] properties)
        {
            TimelineKey = timelineKey;
            Name = name;
            EnvironmentId = environmentId;
            SchemaId = schemaId;
            Properties = properties;
        }

        public string TimelineKey { get; }
        public string Name { get; }
        public string EnvironmentId { get; }
        public int SchemaId { get; }
        /// <summary>
        /// May be null; CreateTimelineAsync then stores an empty object, and a name given twice
        /// makes it throw.
        /// </summary>
        public TimelineProperty[] Properties { get; }
    }

    public class TimelineChanges
    {
        public TimelineChanges(Timeline timeline, Change[] changes)
        {
            Timeline = timeline;
            Changes = changes;
        }

        public Timeline Timeline { get; }
        public Change[] Changes { get; }
    }

    /// <summary>
    /// Property changes to apply together; a null value deletes the property.
    /// </summary>
    public class TimelinePropertyUpdates
    {
        /// <summary>
        /// Applied in list order by UpdateTimelinePropertiesAsync, so the last entry for a name
        /// decides its value.
        /// </summary>
        internal readonly List<TimelineProperty> Updates = new List<TimelineProperty>();

        public TimelinePropertyUpdates Set(string name, string value)
        {
            Updates.Add(new TimelineProperty(name, value));
            return this;
        }

        public TimelinePropertyUpdates Delete(string name)
        {
            Updates.Add(new TimelineProperty(name, null));
            return this;
        }
    }

    public class TimelineNotFoundException : Exception
    {
        public TimelineNotFoundException(string timelineKey)
            : base("Timeline not found: " + timelineKey)
        {
            TimelineKey = timelineKey;
        }

        public string TimelineKey { get; }
    }

    public class TimelineEnvironment
    {
        public TimelineEnvironment(SystemEnvironment environment)
        {
            Environment = environment;
        }

        public SystemEnvironment Environment { get; }
    }
}

namespace Shared.Storage.Timelines.Caching
{
    /// <summary>
    /// The stored timelines, kept current as they change.
    /// </summary>
    public interface ITimelineCache
    {
        /// <summary>
        /// TimelineService loads the set on first read and returns a copied array.
        /// </summary>
        IEnumerable<Timeline> Timelines { get; }
    }
}
