/*
 * Holds shared string constants and a table of the lowest server version that offers each named
 * feature, so a client can check a feature against the version a server reports before using it.
 */
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Common
{
    public static class MediaTypes
    {
        public const string FormUrlEncoded = "application/x-www-form-urlencoded";
    }
}

namespace Oblatix.ManicTime.Common.Servers.Web
{
    /// <summary>
    /// Server features and the server version each first appeared in.
    /// </summary>
    public static class ServerFeatures
    {
        public const string ServerTagTimeline = "ServerTagTimeline";
        public const string CreateServerTagTimeline = "CreateServerTagTimeline";

        private static readonly Dictionary<string, Version> MinServerVersions = new Dictionary<string, Version>
        {
            { ServerTagTimeline, new Version(3, 0) },
            { CreateServerTagTimeline, new Version(4, 0) },
        };

        /// <summary>
        /// Throws KeyNotFoundException for a name not in the table, so only the feature constants
        /// above may be passed.
        /// </summary>
        public static Version GetMinServerVersionForFeature(string feature) => MinServerVersions[feature];

        /// <summary>
        /// False when the server version is unknown.
        /// </summary>
        public static bool SupportsFeature(string feature, Version serverVersion)
        {
            // Example: a server at 3.5 supports ServerTagTimeline (3.0) but not
            // CreateServerTagTimeline (4.0).
            return serverVersion != null && serverVersion >= GetMinServerVersionForFeature(feature);
        }
    }
}
