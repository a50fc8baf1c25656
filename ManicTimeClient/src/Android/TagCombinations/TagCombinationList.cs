/*
 * Read-only model of the allowed tag combinations with two timestamps, one a plain string and one
 * a RandomSequence. Both constructors convert their input into TagCombination objects at once,
 * either from DTOs or from raw strings.
 */
using System.Linq;
using Oblatix.ManicTime.Shared.Tags;
using ManicTime.Storage;

namespace ManicTime.Client.Android.TagCombinations
{
	public class TagCombinationList
	{
	    public TagCombinationList(string cacheTimestamp,
	        TagCombinationDto[] allowedTagCombinations,
	        RandomSequence timestamp)
		{
		    CacheTimestamp = cacheTimestamp;
		    AllowedTagCombinations = allowedTagCombinations
		        .Select(x => x.CreateTagCombination()).ToArray();
		    Timestamp = timestamp;
		}

		/// <summary>
		/// Each string is reduced by TagUtil to its single tags in one casing before it becomes a
		/// TagCombination.
		/// </summary>
		public TagCombinationList(string cacheTimestamp,
            string[] allowedTagCombinations,
            RandomSequence timestamp)
        {
            CacheTimestamp = cacheTimestamp;
            AllowedTagCombinations = allowedTagCombinations
                .Select(tc => 
                    new TagCombination(TagUtil
                        .GetAllSingleTagsInSingleCasingFromTagCombination(tc))).ToArray();
            Timestamp = timestamp;
        }

        public RandomSequence Timestamp { get; }
	    public string CacheTimestamp { get; }
		public TagCombination[] AllowedTagCombinations { get; }
	}
}
