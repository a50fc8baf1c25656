/*
 * Stores typed objects as JSON rows of one Document table, each row tagged with a document type
 * and addressed by an id or, for types without an id member, by a timestamp. A type must be
 * registered through Configure, with a configuration built by DocumentConfiguration.Create<T> and
 * its fluent setters, before any read or write; otherwise GetConfiguration throws. Reads open a
 * plain connection, and each write runs in its own transaction that is committed only after its
 * rows are written. Every write goes through Write, which stamps the update time, drops excluded
 * members from the JSON, stores the row and returns a fresh copy deserialized from the stored
 * JSON. Both reads and writes pass that copy through the configured metadata hook.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.Sequences;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// What the store keeps beside a document's data.
    /// </summary>
    public class DocumentMetadata
    {
        public DocumentMetadata(string id, string timestamp, DateTime updatedUtcTime)
        {
            Id = id;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Id { get; }
        /// <summary>
        /// An opaque string made by the configured ComputeNextTimestamp; UpdateAsync compares it
        /// with the stored value to detect a write made in between.
        /// </summary>
        public string Timestamp { get; }
        /// <summary>
        /// Written with the round-trip "o" format and parsed back with RoundtripKind, so a UTC time
        /// read from the store comes back as UTC.
        /// </summary>
        public DateTime UpdatedUtcTime { get; }
    }

    /// <summary>
    /// The private constructor leaves All as the only instance, and GetAsync does not look at the
    /// query it is given.
    /// </summary>
    public sealed class DocumentQuery
    {
        private DocumentQuery()
        {
        }

        public static readonly DocumentQuery All = new DocumentQuery();
    }

    public class DocumentUpdate<T>
    {
        private DocumentUpdate(T document)
        {
            Document = document;
        }

        public T Document { get; }

        /// <summary>
        /// Creates the document, or replaces the one with the same id.
        /// </summary>
        public static DocumentUpdate<T> Save(T document)
        {
            return new DocumentUpdate<T>(document);
        }
    }

    public abstract class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }

        internal abstract Type ClrType { get; }

        /// <summary>
        /// Accepts lambdas such as x =&gt; x.Id. When the member's type is converted, for example a
        /// value type boxed to object, the body is a conversion node and its operand is used
        /// instead. A body that is not a member access, or a member that is a field, fails with
        /// InvalidCastException.
        /// </summary>
        protected static PropertyInfo GetProperty(LambdaExpression member)
        {
            var body = member.Body is UnaryExpression unary ? unary.Operand : member.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }

    /// <summary>
    /// How documents of type T are stored: their type name, id, timestamp and metadata.
    /// </summary>
    public class DocumentConfiguration<T> : DocumentConfiguration
    {
        internal override Type ClrType => typeof(T);
        /// <summary>
        /// Every query filters on this value, so two configurations given the same name read and
        /// write the same rows.
        /// </summary>
        internal string DocumentType = typeof(T).Name;
        internal PropertyInfo IdProperty;
        /// <summary>
        /// Read only when GetOrCreateId draws a sequence value; the value is then converted to the
        /// id member's type and written into the caller's document.
        /// </summary>
        internal bool IsIdentity;
        /// <summary>
        /// When false, GetOrCreateId never draws a sequence value and passes a null id on to
        /// ThrowIfNull.
        /// </summary>
        internal bool UseSequence = true;
        /// <summary>
        /// Read only by UpdateAsync, which uses it to get the version the caller expects to find in
        /// the store.
        /// </summary>
        internal Func<T, string> GetTimestamp;
        /// <summary>
        /// Called by every Write with the previous stored timestamp, or with null for a new
        /// document.
        /// </summary>
        internal Func<string, string> ComputeNextTimestamp;
        /// <summary>
        /// Names of members removed from the JSON before it is stored, so they are absent from
        /// every stored row and are not filled in when the row is read back.
        /// </summary>
        internal readonly List<string> NotSerialized = new List<string>();
        internal PropertyInfo UpdatedUtcTimeProperty;
        /// <summary>
        /// The default returns the document unchanged, so id and timestamp reach the caller's
        /// object only if a hook copies them in; the hook's result is what reads and writes return.
        /// </summary>
        internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata = (document, metadata) => document;

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        /// <summary>
        /// The member that holds the id; with isIdentity, a new document's id is taken from the
        /// sequence and written into it.
        /// </summary>
        public DocumentConfiguration<T> SetId<TId>(Expression<Func<T, TId>> id, bool isIdentity)
        {
            IdProperty = GetProperty(id);
            IsIdentity = isIdentity;
            return this;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            UseSequence = false;
            return this;
        }

        /// <summary>
        /// Each write stores computeNext(previous timestamp), with null for a new document.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> timestamp, Func<string, string> computeNext)
        {
            GetTimestamp = timestamp;
            ComputeNextTimestamp = computeNext;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize<TMember>(Expression<Func<T, TMember>> member)
        {
            NotSerialized.Add(GetProperty(member).Name);
            return this;
        }

        /// <summary>
        /// The member that each write sets to the time of the write.
        /// </summary>
        public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> member)
        {
            UpdatedUtcTimeProperty = GetProperty(member);
            return this;
        }

        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }
    }

    /// <summary>
    /// Documents kept as JSON rows of the Document table. A type with an id member is addressed by
    /// that id; a type without one is addressed by its timestamp.
    /// </summary>
    public class DocumentDatabase
    {
        private readonly ISqlDatabase _database;
        private readonly ISqlSequence _sequence;
        /// <summary>
        /// Keyed by CLR type; a second Configure call for the same type replaces the earlier
        /// configuration.
        /// </summary>
        private readonly Dictionary<Type, DocumentConfiguration> _configurations = new Dictionary<Type, DocumentConfiguration>();

        public DocumentDatabase(ISqlDatabase database, ISqlSequence sequence)
        {
            _database = database;
            _sequence = sequence;
        }

        public void Configure(DocumentConfiguration configuration)
        {
            _configurations[configuration.ClrType] = configuration;
        }

        /// <summary>
        /// The condition 1 = 1 selects every row of the type, ordered by Id.
        /// </summary>
        public async Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return Read(connection, configuration, "1 = 1", null).ToArray();
        }

        public async Task<T[]> LoadAsync<T, TId>(IEnumerable<TId> ids, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // Each id is formatted with invariant culture, as GetOrCreateId formats stored ids,
            // and looked up with its own query. Results follow the order of ids; an unknown id
            // adds nothing and a repeated id adds its document again.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return ids.SelectMany(id => Read(connection, configuration, "Id = @Value", Convert.ToString(id, CultureInfo.InvariantCulture))).ToArray();
        }

        /// <summary>
        /// Stores a new document; an id that is already stored violates the table's key.
        /// </summary>
        public async Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The id is read from the document or drawn from the sequence on this same
                // transaction; a null previous timestamp starts a new timestamp series, and
                // replace false means a plain insert.
                var result = Write(transaction, configuration, document, GetOrCreateId(transaction, configuration, document), null, false);
                // Reached only when Write returns, so nothing is committed if the insert throws.
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// Replaces the stored document, if it still has the timestamp the document carries; else
        /// DBConcurrencyException.
        /// </summary>
        public async Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // The timestamp the caller's copy carries is the version it expects to find stored.
            var timestamp = configuration.GetTimestamp(document);
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // A type without an id member is found by type and timestamp alone; a null result
                // means no stored row has the caller's timestamp.
                var id = configuration.IdProperty == null
                    ? (string)transaction.ExecuteScalar("select Id from Document where DocumentType = @Type and Timestamp = @Timestamp",
                        DbQueryParameter.Create("Type", configuration.DocumentType), DbQueryParameter.Create("Timestamp", timestamp))
                    : GetId(configuration, document);
                // A missing row makes the stored timestamp null, which never equals a non-null
                // expected one, so deleted and changed documents both throw. For example, if the
                // caller holds "3" and another write has since stored "4", the comparison fails
                // and nothing is written.
                if (id == null || GetStoredTimestamp(transaction, configuration, id) != timestamp)
                    throw new DBConcurrencyException(string.Format("Document {0} '{1}' was changed or deleted.", configuration.DocumentType, id ?? timestamp));
                // The checked timestamp is passed as the previous one, so the new timestamp is
                // computed from it.
                var result = Write(transaction, configuration, document, id, timestamp, true);
                transaction.Commit();
                return result;
            }
        }

        /// <summary>
        /// All saves share one transaction and one commit. No timestamp is checked: each write
        /// starts from whatever timestamp is stored for the id, or from null for an id not yet
        /// stored, and insert or replace either creates the row or overwrites it.
        /// </summary>
        public async Task BulkUpdateAsync<T>(IEnumerable<DocumentUpdate<T>> updates, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                foreach (var update in updates)
                {
                    var id = GetOrCreateId(transaction, configuration, update.Document);
                    Write(transaction, configuration, update.Document, id, GetStoredTimestamp(transaction, configuration, id), true);
                }
                transaction.Commit();
            }
        }

        public async Task DeleteByIdAsync<T>(object id, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // Types without an id member are deleted by timestamp. Only one of two fixed column
            // names is put into the SQL; the value is passed as a parameter, and finding no
            // matching row is not an error.
            var column = configuration.IdProperty == null ? "Timestamp" : "Id";
            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                transaction.ExecuteNonQuery("delete from Document where DocumentType = @Type and " + column + " = @Value",
                    DbQueryParameter.Create("Type", configuration.DocumentType),
                    DbQueryParameter.Create("Value", Convert.ToString(id, CultureInfo.InvariantCulture)));
                transaction.Commit();
            }
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            if (!_configurations.TryGetValue(typeof(T), out var configuration))
                throw new InvalidOperationException("Document type not configured: " + typeof(T).Name);
            // The cast holds because Configure keys each configuration by its ClrType, which is
            // typeof(T) for DocumentConfiguration<T>.
            return (DocumentConfiguration<T>)configuration;
        }

        private static string GetId<T>(DocumentConfiguration<T> configuration, T document)
        {
            // Null when the type has no id member; otherwise the member's value is formatted with
            // invariant culture, so an int id of 42 becomes "42".
            return configuration.IdProperty == null ? null : Convert.ToString(configuration.IdProperty.GetValue(document), CultureInfo.InvariantCulture);
        }

        private string GetOrCreateId<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, T document)
        {
            var id = GetId(configuration, document);
            if (id == null && configuration.UseSequence)
            {
                // Draws the next value of the sequence named after the document type, stepping by
                // 1, on the caller's queryable and with immediateCommit false.
                var value = _sequence.GetNextValue(queryable, configuration.DocumentType, 1, false);
                if (configuration.IsIdentity)
                    configuration.IdProperty.SetValue(document, Convert.ChangeType(value, configuration.IdProperty.PropertyType, CultureInfo.InvariantCulture));
                // Invariant formatting keeps the stored id in the same form that LoadAsync uses to
                // look it up.
                id = value.ToString(CultureInfo.InvariantCulture);
            }
            return id.ThrowIfNull("Document has no id: " + configuration.DocumentType);
        }

        /// <summary>
        /// Null when no row has this type and id.
        /// </summary>
        private static string GetStoredTimestamp<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, string id)
        {
            return (string)queryable.ExecuteScalar("select Timestamp from Document where DocumentType = @Type and Id = @Id",
                DbQueryParameter.Create("Type", configuration.DocumentType), DbQueryParameter.Create("Id", id));
        }

        private static T Write<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, T document, string id, string previousTimestamp, bool replace)
        {
            // Timestamp and update time are computed once and used for the row, for the caller's
            // document and for the metadata passed to the hook.
            var metadata = new DocumentMetadata(id, configuration.ComputeNextTimestamp(previousTimestamp), DateTime.UtcNow);
            // Sets the member on the caller's own object before serialization, so the time is both
            // in the JSON and visible to the caller.
            configuration.UpdatedUtcTimeProperty?.SetValue(document, metadata.UpdatedUtcTime);
            var data = JObject.FromObject(document);
            foreach (var name in configuration.NotSerialized)
                data.Remove(name);
            var json = data.ToString(Formatting.None);
            // The update time is stored as round-trip "o" text, which Read parses back with
            // RoundtripKind.
            var parameters = new[]
            {
                DbQueryParameter.Create("Type", configuration.DocumentType),
                DbQueryParameter.Create("Id", id),
                DbQueryParameter.Create("Timestamp", metadata.Timestamp),
                DbQueryParameter.Create("UpdatedUtcTime", metadata.UpdatedUtcTime.ToString("o", CultureInfo.InvariantCulture)),
                DbQueryParameter.Create("Data", json)
            };
            // With replace an existing row of the same type and id is overwritten; without it a
            // duplicate id fails as the CreateAsync comment describes.
            queryable.ExecuteNonQuery((replace ? "insert or replace" : "insert") + " into Document(DocumentType, Id, Timestamp, UpdatedUtcTime, Data) values(@Type, @Id, @Timestamp, @UpdatedUtcTime, @Data)", parameters);
            // Deserializing the stored JSON returns a new object without the excluded members,
            // matching what a later read gives.
            return configuration.UpdateDocumentMetadata(JsonConvert.DeserializeObject<T>(json), metadata);
        }

        private static IEnumerable<T> Read<T>(IDatabaseQueryable queryable, DocumentConfiguration<T> configuration, string condition, string value)
        {
            // The condition is pasted into the SQL and may refer to @Value; the Value parameter is
            // always bound, even for the 1 = 1 condition that does not use it. Metadata is taken
            // from the row's columns, not from the JSON.
            return queryable.ExecuteReader(
                "select Id, Timestamp, UpdatedUtcTime, Data from Document where DocumentType = @Type and " + condition + " order by Id",
                r => configuration.UpdateDocumentMetadata(
                    JsonConvert.DeserializeObject<T>(r.GetString(3)),
                    new DocumentMetadata(r.GetString(0), r.GetString(1), DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))),
                DbQueryParameter.Create("Type", configuration.DocumentType), DbQueryParameter.Create("Value", value));
        }
    }
}
