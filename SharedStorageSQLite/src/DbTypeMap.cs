using System;
using System.Collections.Generic;
using System.Data;

namespace Shared.Storage.SQLite
{
    /// <summary>
    /// The DbType that a parameter of a given CLR type gets; other types are left to the driver.
    /// </summary>
    public static class DbTypeMap
    {
        private static readonly Dictionary<Type, DbType> Map = new Dictionary<Type, DbType>
        {
            { typeof(string), DbType.String },
            { typeof(int), DbType.Int32 },
            { typeof(long), DbType.Int64 },
            { typeof(bool), DbType.Boolean },
            { typeof(double), DbType.Double },
            { typeof(byte[]), DbType.Binary },
            { typeof(DateTime), DbType.DateTime },
        };

        public static DbType GetDbType(Type type)
        {
            return Map.TryGetValue(type, out var dbType) ? dbType : DbType.Object;
        }
    }
}
