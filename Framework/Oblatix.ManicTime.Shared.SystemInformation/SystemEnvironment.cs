/*
 * Describes the current installation: the id and device name from DeviceInfo and the operating
 * system string, produced as named pairs.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation
{
    /// <summary>
    /// The environment (an installation on one device) a timeline belongs to.
    /// </summary>
    public partial class SystemEnvironment
    {
        public string EnvironmentId { get; set; }
        public string DeviceName { get; set; }
    }
}

namespace Oblatix.ManicTime.Shared.SystemInformation
{
    using System;
    using System.Collections.Generic;
    using Oblatix.ManicTime.Shared.DeviceInformation;

    public partial class SystemEnvironment
    {
        /// <summary>
        /// The current environment as named values, for example "environment id".
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> CreateCurrent(SystemInfo systemInfo, DeviceInfo deviceInfo)
        {
            // Lazy iterator: the arguments are read only as pairs are enumerated, and again on
            // each enumeration, so a null argument fails on enumeration, not on the call.
            yield return new KeyValuePair<string, string>("environment id", deviceInfo.EnvironmentId);
            yield return new KeyValuePair<string, string>("device name", deviceInfo.DeviceName);
            yield return new KeyValuePair<string, string>("operating system", systemInfo.OperatingSystem);
        }
    }

    public class SystemInfo
    {
        /// <summary>
        /// Private, so instances come only from Current.
        /// </summary>
        private SystemInfo(string operatingSystem)
        {
            OperatingSystem = operatingSystem;
        }

        public string OperatingSystem { get; }

        /// <summary>
        /// Builds a new instance on each access, reading the OS version string again.
        /// </summary>
        public static SystemInfo Current => new SystemInfo(Environment.OSVersion.VersionString);
    }
}
