using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Logging;

namespace ManicTime.Client.Synchronization
{
    public static class TimelineHome
    {
        public const string Device = "Device";
        public const string Server = "Server";
    }

    /// <summary>
    /// A timeline to synchronize: the server, the schema, and whether the timeline's home is this
    /// device or the server.
    /// </summary>
    public class SettingsServerTimeline
    {
        public string ServerUrl { get; set; }
        public string SchemaName { get; set; }
        public string Home { get; set; }

        public bool Includes(string schemaName, string home)
        {
            return SchemaName == schemaName && Home == home;
        }
    }

    /// <summary>
    /// The settings file as read at one moment. DataDir is relative to the file's folder;
    /// Databases holds the settings of each database under "name.type", with "connectionString"
    /// for an explicit connection string.
    /// </summary>
    public class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
    {
        [JsonProperty("DataDir")]
        private string _dataDir = "data";

        [JsonProperty("Databases")]
        private Dictionary<string, Dictionary<string, string>> _databases = new Dictionary<string, Dictionary<string, string>>();

        [JsonProperty("ServerTimelines")]
        public SettingsServerTimeline[] SettingsServerTimelines { get; private set; } = new SettingsServerTimeline[0];

        [JsonIgnore]
        internal string BaseDirectory { get; set; }

        public string GetConnectionString(string databaseName, string databaseType)
        {
            return GetDatabaseSetting(databaseName, databaseType, "connectionString");
        }

        public string GetDatabaseSetting(string databaseName, string databaseType, string settingName)
        {
            return _databases.TryGetValue(databaseName + "." + databaseType, out var settings) && settings.TryGetValue(settingName, out var value) ? value : null;
        }

        public string DataDir() => Path.GetFullPath(Path.Combine(BaseDirectory, _dataDir));
    }

    /// <summary>
    /// The settings file, read again each time it changes.
    /// </summary>
    public class GlobalAppSettings : IDisposable
    {
        private readonly string _path;
        private readonly FileSystemWatcher _watcher;
        private readonly Subject<GlobalAppSettingsSnapshot> _updates = new Subject<GlobalAppSettingsSnapshot>();

        public GlobalAppSettings(string path)
        {
            _path = Path.GetFullPath(path);
            Current = Read();
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(_path), Path.GetFileName(_path));
            _watcher.Changed += (sender, e) => Reload();
            _watcher.Created += (sender, e) => Reload();
            _watcher.Renamed += (sender, e) => Reload();
            _watcher.EnableRaisingEvents = true;
        }

        public GlobalAppSettingsSnapshot Current { get; private set; }

        /// <summary>
        /// Emits the new settings each time the file changed and was read again.
        /// </summary>
        public IObservable<GlobalAppSettingsSnapshot> ObserveUpdates() => _updates;

        public void Dispose()
        {
            _watcher.Dispose();
        }

        private GlobalAppSettingsSnapshot Read()
        {
            var snapshot = JsonConvert.DeserializeObject<GlobalAppSettingsSnapshot>(File.ReadAllText(_path));
            snapshot.BaseDirectory = Path.GetDirectoryName(_path);
            return snapshot;
        }

        private void Reload()
        {
            try
            {
                Current = Read();
                _updates.OnNext(Current);
            }
            catch (Exception ex) when (ex is IOException || ex is JsonException)
            {
                // A file still being written is read again on its next change.
                ApplicationLog.WriteError(ex);
            }
        }
    }
}
