using System;
using System.IO;

namespace Oblatix.ManicTime.Shared
{
    public static class Paths
    {
        /// <summary>
        /// Expands environment variables and resolves a relative path against the current
        /// directory.
        /// </summary>
        public static string GetAbsolutePath(string path)
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path));
        }
    }

    /// <summary>
    /// A read-only view of the application settings at one moment.
    /// </summary>
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>
        /// The explicit connection string of a database, or null when none is set.
        /// </summary>
        string GetConnectionString(string databaseName, string databaseType);

        /// <summary>
        /// One named setting of a database, or null when it is not set.
        /// </summary>
        string GetDatabaseSetting(string databaseName, string databaseType, string settingName);

        /// <summary>
        /// The absolute path of the data directory.
        /// </summary>
        string DataDir();
    }
}
