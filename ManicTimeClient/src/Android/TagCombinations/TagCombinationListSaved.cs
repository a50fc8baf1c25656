/*
 * Wraps the TagCombinationList given at construction; the property remains settable afterwards.
 */
namespace ManicTime.Client.Android.TagCombinations
{
    public class TagCombinationListSaved
    {
        public TagCombinationListSaved(TagCombinationList updatedTagCombination)
        {
            UpdatedTagCombination = updatedTagCombination;
        }

        public TagCombinationList UpdatedTagCombination { get; set; }
    }
}
