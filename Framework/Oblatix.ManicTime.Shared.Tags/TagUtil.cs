using System;
using System.Linq;

namespace Oblatix.ManicTime.Shared.Tags
{
    public static class TagUtil
    {
        /// <summary>
        /// The tags of a comma separated combination, trimmed, each once in the casing it first
        /// has: "a, B, b" gives "a" and "B".
        /// </summary>
        public static string[] GetAllSingleTagsInSingleCasingFromTagCombination(string tagCombination)
        {
            return (tagCombination ?? "").Split(',')
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }
}
