/*
 * Supplies a per-installation id, created once as a GUID in a file under the data directory and
 * read back on later runs, paired with the machine name.
 */
using System;
using System.IO;

namespace Oblatix.ManicTime.Shared.DeviceInformation
{
    public class DeviceInfo
    {
        public DeviceInfo(string environmentId, string deviceName)
        {
            EnvironmentId = environmentId;
            DeviceName = deviceName;
        }

        public string EnvironmentId { get; }
        public string DeviceName { get; }
    }

    public interface IDeviceInfoReader
    {
        DeviceInfo GetDeviceInfo();
    }

    /// <summary>
    /// This installation's environment id, made once and kept in the data directory, with the
    /// machine name as the device name.
    /// </summary>
    public class DeviceInfoReader : IDeviceInfoReader
    {
        private readonly Lazy<DeviceInfo> _deviceInfo;

        public DeviceInfoReader(IGlobalAppSettingsSnapshot settings)
        {
            // Lazy reads the file at most once per reader, on the first GetDeviceInfo call; the
            // data directory is asked for at that point, not at construction.
            _deviceInfo = new Lazy<DeviceInfo>(() => Read(settings.DataDir()));
        }

        public DeviceInfo GetDeviceInfo() => _deviceInfo.Value;

        private static DeviceInfo Read(string dataDir)
        {
            var path = Path.Combine(dataDir, "environment-id");
            if (!File.Exists(path))
            {
                // Creates the directory first, since writing the file fails when it is missing.
                Directory.CreateDirectory(dataDir);
                File.WriteAllText(path, Guid.NewGuid().ToString());
            }
            return new DeviceInfo(File.ReadAllText(path).Trim(), Environment.MachineName);
        }
    }
}
