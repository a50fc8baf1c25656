/*
 * Declares named integer counters kept in the database; each call works on a connection or
 * transaction supplied by the caller, and DocumentDatabase draws ids from it.
 */
using System;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    /// <summary>
    /// Named counters kept in the database.
    /// </summary>
    public interface ISqlSequence
    {
        Int32? GetCurrentValue(IDatabaseQueryable queryable, String name);
        Int32 GetNextValue(IDatabaseQueryable queryable, String name, Int32 incrementBy, Boolean immediateCommit);
        Boolean Delete(IDatabaseQueryable queryable, String name);
    }
}
