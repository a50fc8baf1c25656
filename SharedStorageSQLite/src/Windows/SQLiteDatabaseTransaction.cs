/*
 * SQLite transaction type that passes DbTypeMap to the base class. It overrides the base class's
 * maximum insert batch size to 5 and its query batch size to 1.
 */
using System;
using System.Data;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.Windows
{
    public class SQLiteDatabaseTransaction : DatabaseTransaction
    {
        public SQLiteDatabaseTransaction(SQLiteDatabase database, IDbTransaction transaction, Action<IDbConnection> releaseConnection)
            : base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
        {
        }

        protected override int MaxInsertBatchSize
        {
            get { return 5; }
        }

        protected override int QueryBatchSize
        {
            get { return 1; }
        }
    }
}
