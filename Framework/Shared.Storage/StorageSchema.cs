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

        public static ISqlDatabaseVersionUpdater[] All => new[] { Sequence };
    }
}
