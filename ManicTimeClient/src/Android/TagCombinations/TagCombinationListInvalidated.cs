/*
 * Carries no data; only its type distinguishes it.
 */
namespace ManicTime.Client.Android.TagCombinations
{
    public class TagCombinationListInvalidated
    {
    }
}
