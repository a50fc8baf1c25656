/*
 * V3 home document, made of relation links, plus a lookup from relation name to URL.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V3.Resources
{
    public class HomeResource
    {
        public Link[] Links { get; set; }
    }

    public class Link
    {
        public string Rel { get; set; }
        public string Href { get; set; }
    }

    public static class LinkExtensions
    {
        public static string Url(this Link[] links, string rel)
        {
            // Null array or no match gives null; more than one link with the same rel makes
            // SingleOrDefault throw.
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
