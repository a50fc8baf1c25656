/*
 * Turns the current system and device description into HTTP header pairs, giving each key a fixed
 * prefix. The environment is read again on every enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.DeviceInformation;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace ManicTime.Client.ServerCommunication
{
    public class ServerHttpHeaders
    {
        private readonly IDeviceInfoReader _deviceInfoReader;

        public ServerHttpHeaders(IDeviceInfoReader deviceInfoReader)
        {
            _deviceInfoReader = deviceInfoReader;
        }

        public IEnumerable<KeyValuePair<string, string>> Enumerate()
        {
            // SystemInfo.Current and the device reader are queried on each call. The result is
            // lazy, so the reads happen when it is enumerated.
            return SystemEnvironment.CreateCurrent(SystemInfo.Current, _deviceInfoReader.GetDeviceInfo())
                .Select(kv => SystemHeader(kv.Key, kv.Value));
        }

        private static KeyValuePair<string, string> SystemHeader(string name, string value)
        {
            // The key goes through ToPascalCase and is then prefixed, giving a header name of the
            // form ManicTime-Env-<converted key>.
            return new KeyValuePair<string, string>($"ManicTime-Env-{name.ToPascalCase()}", value);
        }
    }
}
