/*
 * Tag-combination list body for the V2 API, plus a lookup that finds a link's URL by its relation
 * name.
 */
using System.Linq;

namespace ManicTime.Client.ServerCommunication.V2.Resources
{
    public class TagCombinationListResource
    {
        public string[] TagCombinations { get; set; }

        public V2Link[] Links { get; set; }
    }

    public static class V2LinkExtensions
    {
        public static string Url(this V2Link[] links, string rel)
        {
            // Returns null when the array is null or no link matches; SingleOrDefault throws if
            // two links share the same rel.
            return links?.SingleOrDefault(l => l.Rel == rel)?.Href;
        }
    }
}
