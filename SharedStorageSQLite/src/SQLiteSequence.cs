/*
 * Keeps named integer sequences in a Sequence table with Name and Value columns, using any
 * IDatabaseQueryable. The stored Value is the last number handed out for a name. GetNextValue
 * reserves a block of incrementBy numbers by raising Value and returns the block's first number,
 * creating the row when none exists. SQLiteHelper builds a "Data Source=" connection string from a
 * file path.
 */
using System;
using System.IO;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;
using Profiler = Oblatix.ManicTime.Shared.Profiling.Profiler;

namespace Shared.Storage.SQLite
{
    public class SQLiteSequence : ISqlSequence
    {
        public SQLiteSequence()
        {
        }

        public Int32? GetCurrentValue(IDatabaseQueryable queryable, String name)
        {
            return queryable.ExecuteScalar("select Value From Sequence where Name = @Name",
                                           DbQueryParameter.Create("Name", name)).AsNullableInt32();
        }

        public virtual Int32 GetNextValue(IDatabaseQueryable queryable, String name, Int32 incrementBy, Boolean immediateCommit)
        {
            using(Profiler.Task("SQLiteSequence.GetNextValue"))
            {
                try
                {
                    Int32 count = queryable.ExecuteNonQuery("update Sequence set Value = Value + @IncrementBy where Name = @Name",
                                                            DbQueryParameter.Create("Name", name),
                                                            DbQueryParameter.Create("IncrementBy", incrementBy));

                    // An update count of zero means no row exists for the name, so one is inserted
                    // with Value = incrementBy and 1 is returned. For example, incrementBy 10
                    // stores 10, and the caller owns 1 through 10.
                    if(count == 0)
                    {
                        queryable.ExecuteNonQuery("insert into Sequence(Name, Value) values(@Name, @Value)",
                                                  DbQueryParameter.Create("Name", name),
                                                  DbQueryParameter.Create("Value", incrementBy));
                        return 1;
                    }

                    Int32 lastValue = queryable
                        .ExecuteScalar("select Value from Sequence where Name = @Name",
                                       DbQueryParameter.Create("Name", name))
                        .AsInt32();
                    // After the update, Value is the block's last number. For example, a stored 10
                    // with incrementBy 5 becomes 15, and 15 − 5 + 1 = 11 is returned, so the
                    // caller owns 11 through 15.
                    return lastValue - incrementBy + 1;
                }
                catch(Exception ex)
                {
                    // Any failure is rethrown with the sequence name and increment in the message,
                    // and the original exception kept as inner.
                    throw new InvalidOperationException(String.Format("Error updating sequence: {0}, {1}", name, incrementBy), ex);
                }
            }
        }

        public Boolean Delete(IDatabaseQueryable queryable, String name)
        {
            // True only when exactly one row was deleted.
            return queryable.ExecuteNonQuery("delete from Sequence where Name = @Name",
                                             DbQueryParameter.Create("Name", name)) == 1;
        }
    }

    public static class SQLiteHelper
    {
        public static String CreateConnectionString(String databasePath)
        {
            // Path.GetFullPath resolves a relative path against the process's current directory.
            return String.Format("Data Source={0}", Path.GetFullPath(databasePath));
        }
    }
}
