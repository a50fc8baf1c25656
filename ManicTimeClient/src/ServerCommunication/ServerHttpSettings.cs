/*
 * Shared JSON settings for all server request and response bodies. Null properties are omitted,
 * dates parse as DateTimeOffset, and entity values use a custom converter.
 */
using Newtonsoft.Json;
using Shared.Storage.Databases.Timelines;

namespace ManicTime.Client.ServerCommunication
{
    public static class ServerHttpSettings
    {
        /// <summary>
        /// A single static instance is reused by every request, so changing it affects all
        /// serialization.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTimeOffset,
            Converters = new JsonConverter[] { new EntityValuesConverter() }
        };
    }
}
