/*
 * Keeps a single tag combination list as a document in the local document database and announces
 * each save through the event publisher. The constructor registers the document layout. Reads load
 * the stored document and convert it. Saves create or update depending on whether the list already
 * has a timestamp. Deletes read the list first to get that timestamp.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Android.TagCombinations
{
    public class TagCombinationDto
    {
        public TagCombinationDto()
        {
        }

        public TagCombinationDto(string[] tags)
        {
            Tags = tags;
        }

        public string[] Tags { get; set; }

        public TagCombination CreateTagCombination()
        {
            return new TagCombination(Tags);
        }

        public static TagCombinationDto CreateDto(TagCombination tagCombination)
        {
            // A null combination maps to a null DTO; otherwise the DTO shares the same Tags array
            // instance rather than a copy.
            return tagCombination == null ? null : new TagCombinationDto { Tags = tagCombination.Tags };
        }
    }

    public class TagCombination
    {
        public TagCombination(string[] tags)
        {
            Tags = tags;
        }

        public string[] Tags { get; set; }
    }

    public class TagCombinationListDatabase : ITagCombinationListDatabase
    {
        private readonly DocumentDatabase _documentDatabase;
        private readonly IEventPublisher _eventPublisher;

        public TagCombinationListDatabase(DocumentDatabase documentDatabase, IEventPublisher eventPublisher)
        {
            _documentDatabase = documentDatabase;
            _eventPublisher = eventPublisher;

            // The computed-timestamp lambda parses a timestamp string as a RandomSequence and
            // formats its next value; Timestamp is kept out of the serialized body and is written
            // back from the document metadata after each update.
            _documentDatabase.Configure(DocumentConfiguration.Create<TagCombinationListDto>().SetDocumentType("TagCombinationList").SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format()).DoNotSerialize(c => c.Timestamp).SetUpdateDocumentMetadata((c, dm) => { c.Timestamp = dm.Timestamp; return c; }));
        }

        public async Task<TagCombinationList> GetTagCombinationListAsync(CancellationToken cancellationToken)
        {
            // SingleOrDefault gives null when nothing is stored and throws when more than one list
            // document exists.
            var tagCombination = (await _documentDatabase.GetAsync<TagCombinationListDto>(DocumentQuery.All, cancellationToken).ConfigureAwait(false)).SingleOrDefault();

            return tagCombination != null ? tagCombination.CreateTagCombinationList() : null;
        }

        public async Task<TagCombinationList> SaveTagCombinationListAsync(TagCombinationList tagCombinationList, CancellationToken cancellationToken)
        {
            TagCombinationList tagCombination = null;
            var dtoData = TagCombinationListDto.CreateDto(tagCombinationList);

            TagCombinationListDto result;
            // A list without a timestamp has never been stored and is created; one with a
            // timestamp must still exist in storage, or the save fails with DBConcurrencyException
            // before any update is sent.
            if (tagCombinationList.Timestamp == null)
            {
                result = await _documentDatabase.CreateAsync(dtoData, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                tagCombination = await GetTagCombinationListAsync(cancellationToken).ConfigureAwait(false);

                if (tagCombination == null)
                {
                    throw new DBConcurrencyException("TagCombination not found");
                }

                result = await _documentDatabase.UpdateAsync(dtoData, cancellationToken).ConfigureAwait(false);
            }

            var newTagCombinationList = result?.CreateTagCombinationList();

            // On the create path the stored list is null, so any non-null CacheTimestamp on the
            // result raises an invalidation; on update it fires only when the cache timestamp
            // differs from the stored one.
            if (tagCombination?.CacheTimestamp != result?.CacheTimestamp)
            {
                _eventPublisher.Publish(new TagCombinationListInvalidated());
            }

            _eventPublisher.Publish(new TagCombinationListSaved(newTagCombinationList));

            return newTagCombinationList;
        }

        public async Task DeleteTagCombinationListAsync(CancellationToken cancellationToken)
        {
            // The delete call needs the stored list's Timestamp as the document id; with nothing
            // stored, the method returns without deleting.
            var tagCombinationList = await GetTagCombinationListAsync(cancellationToken).ConfigureAwait(false);

            if (tagCombinationList == null)
            {
                return;
            }

            await _documentDatabase.DeleteByIdAsync<TagCombinationListDto>(tagCombinationList.Timestamp, cancellationToken).ConfigureAwait(false);
        }
    }
}
