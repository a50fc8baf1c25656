/*
 * Async persistence contract for one tag combination list, with load, save and delete calls that
 * each take a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Android.TagCombinations
{
    public interface ITagCombinationListDatabase
    {
        Task<TagCombinationList> GetTagCombinationListAsync(
            CancellationToken cancellationToken);

        /// <summary>
        /// Save hands back a TagCombinationList rather than returning nothing.
        /// </summary>
        Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList,
            CancellationToken cancellationToken);

        Task DeleteTagCombinationListAsync(CancellationToken cancellationToken);
    }
}
