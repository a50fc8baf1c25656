/*
 * JSON-serializable form of TagCombinationList for Newtonsoft.Json, with the RandomSequence
 * timestamp held as a string. CreateDto and CreateTagCombinationList convert in each direction,
 * formatting and parsing that timestamp.
 */
using System.Linq;
using ManicTime.Storage;
using Newtonsoft.Json;

namespace ManicTime.Client.Android.TagCombinations
{
	public class TagCombinationListDto
	{
	    public TagCombinationListDto()
	    {
	    }

	    /// <summary>
	    /// Leaves Timestamp null, and CreateTagCombinationList passes that value on to
	    /// RandomSequence.Parse.
	    /// </summary>
	    public TagCombinationListDto(string cacheTimestamp,
            TagCombinationDto[] allowedTagCombinations)
        {
            CacheTimestamp = cacheTimestamp;
            AllowedTagCombinations = allowedTagCombinations;
        }

        public string Timestamp { get; set; }

        public string CacheTimestamp { get; set; }
        public TagCombinationDto[] AllowedTagCombinations { get; set; }

        public TagCombinationList CreateTagCombinationList()
		{
		    return new TagCombinationList(
		        CacheTimestamp,
                AllowedTagCombinations,
                RandomSequence.Parse(Timestamp));
		}

	    /// <summary>
	    /// A null list yields a null DTO, and a null Timestamp stays null because Format is reached
	    /// through a null-conditional call.
	    /// </summary>
	    public static TagCombinationListDto CreateDto(TagCombinationList tagCombinationList)
	    {
	        if(tagCombinationList == null)
	            return null;

	        return new TagCombinationListDto
	        {
	            AllowedTagCombinations = tagCombinationList.AllowedTagCombinations
                    .Select(TagCombinationDto.CreateDto)
                    .ToArray(),
                CacheTimestamp = tagCombinationList.CacheTimestamp,
                Timestamp = tagCombinationList.Timestamp?.Format()
	        };
	    }
    }
}
