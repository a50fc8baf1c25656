/*
 * Body for posting changes: the schema, the expected last change id and the changes to send.
 */
namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class V3ChangesPostRequestResource
    {
        public V3TimelineSchemaResource Schema { get; set; }

        public string ExpectedLastChangeId { get; set; }

        public V3ChangeResource[] Changes { get; set; }
    }
}
