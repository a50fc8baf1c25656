/*
 * V2 home document, made of relation links, and the link type it contains.
 */
namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class V2HomeResource
    {
        public V2Link[] Links { get; set; }
    }

    public class V2Link
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }
}
