/*
 * Declares the client database schema as three numbered SQL script updaters. Version 1 creates the
 * Sequence table, version 2 the Document table, and version 3 the four timeline tables and their
 * index. All returns them in ascending version order.
 */
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage
{
    /// <summary>
    /// The tables of the client database, as updaters in version order.
    /// </summary>
    public static class StorageSchema
    {
        public static readonly ISqlDatabaseVersionUpdater Sequence = new SqlScriptDatabaseVersionUpdater(1,
            "create table Sequence(Name text not null primary key, Value integer not null)");

        /// <summary>
        /// The primary key is the pair (DocumentType, Id), so the same Id may be stored once under
        /// each document type.
        /// </summary>
        public static readonly ISqlDatabaseVersionUpdater Documents = new SqlScriptDatabaseVersionUpdater(2,
            "create table Document(DocumentType text not null, Id text not null, Timestamp text not null, UpdatedUtcTime text not null, Data text not null, primary key(DocumentType, Id))");

        /// <summary>
        /// One updater runs all four statements. The TimelineChange index on (TimelineKey,
        /// IsPrivate, Id) matches reading one timeline's private or shared changes in Id order.
        /// </summary>
        public static readonly ISqlDatabaseVersionUpdater Timelines = new SqlScriptDatabaseVersionUpdater(3,
            "create table TimelineEnvironment(EnvironmentId text not null primary key, DeviceName text)",
            "create table Timeline(TimelineKey text not null primary key, Name text, EnvironmentId text, SchemaId integer not null, " +
            "IsMaster integer not null, LastGarbageCollectedChangeId text, Properties text not null)",
            "create table TimelineChange(Id integer primary key autoincrement, TimelineKey text not null, IsPrivate integer not null, ChangeId text not null, " +
            "ChangeType text not null, EntityType text, EntityId integer not null, OldValues text, NewValues text, CreatedUtcTime text not null)",
            "create index TimelineChangeByTimeline on TimelineChange(TimelineKey, IsPrivate, Id)");

        /// <summary>
        /// Each read builds a new array, in the order 1, 2, 3 of the version numbers.
        /// </summary>
        public static ISqlDatabaseVersionUpdater[] All => new[] { Sequence, Documents, Timelines };
    }
}
