/*
 * Server representation of one timeline: its keys, name, owner, schema, environment, last update
 * and change-log position. The same shape is returned by the get, publish and change calls, so it
 * can also carry changes and links.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class TimelineResource
    {
        public string TimelineKey { get; set; }

        public string PublishKey { get; set; }

        public string Name { get; set; }

        public V3UserResource Owner { get; set; }

        public V3TimelineSchemaResource Schema { get; set; }

        public V3SystemEnvironment HomeEnvironment { get; set; }

        public string DeviceDisplayName { get; set; }

        public V3TimelineUpdateResource LastUpdate { get; set; }

        public string LastChangeId { get; set; }

        public string LastGarbageCollectedChangeId { get; set; }

        public string UpdateProtocol { get; set; }

        public string UpdateState { get; set; }

        public string Timestamp { get; set; }

        /// <summary>
        /// Nullable, so a response without a creation time deserializes without error.
        /// </summary>
        public System.DateTimeOffset? CreatedAt { get; set; }

        public bool? Republish { get; set; }

        /// <summary>
        /// Filled by change requests; the shared serializer settings leave it out of outgoing JSON
        /// when null.
        /// </summary>
        public V3ChangeResource[] Changes { get; set; }

        public Link[] Links { get; set; }
    }
}
