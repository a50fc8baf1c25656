/*
 * Stores SslCertificateException records in a DocumentDatabase, keyed by certificate thumbprint.
 * The constructor configures the document mapping once, so it runs before any load or save. Saving
 * goes through the DTO, and the record is then read back so the caller receives the stored
 * metadata.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateExceptionDatabase : ISslCertificateExceptionDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;

			// The thumbprint serves as a non-identity document id. Per-document sequences are
			// disabled. The timestamp is kept as metadata rather than in the body: it is computed
			// by parsing the given value and formatting its Next() sequence.
			_documentDatabase.Configure(DocumentConfiguration.Create<SslCertificateExceptionDto>()
				.SetDocumentType("SslCertificateException")
				.SetId(c => c.CertificateThumbprint, isIdentity: false)
				.DisableSequence()
				.SetComputedTimestamp(c => c.Timestamp, t => RandomSequence.Parse(t).Next().Format())
				.DoNotSerialize(t => t.Timestamp)
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime)
				.SetUpdateDocumentMetadata((ct, dm) =>
				{
					// After a load, this copies the id, timestamp and update time from document
					// metadata back into the DTO, because Timestamp is not serialized into the
					// body.
					ct.CertificateThumbprint = dm.Id;
					ct.Timestamp = dm.Timestamp;
					ct.UpdatedUtcTime = dm.UpdatedUtcTime;
					return ct;
				}));
		}

		public async System.Threading.Tasks.Task<SslCertificateException> GetAsync(string certificateThumbprint, System.Threading.CancellationToken cancellationToken)
		{
			// Loads by a single key. SingleOrDefault then yields null when nothing is stored under
			// that thumbprint.
			var dtos = await _documentDatabase.LoadAsync<SslCertificateExceptionDto, string>(new[] { certificateThumbprint }, cancellationToken).ConfigureAwait(false);
			return dtos.Select(c => c.CreateSslCertificateException()).SingleOrDefault();
		}

		public async System.Threading.Tasks.Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, System.Threading.CancellationToken cancellationToken)
		{
			// A null record produces an empty bulk update, so nothing is written.
			await _documentDatabase.BulkUpdateAsync(
				sslCertificateException == null
					? Enumerable.Empty<DocumentUpdate<SslCertificateExceptionDto>>()
					: new[] { DocumentUpdate<SslCertificateExceptionDto>.Save(SslCertificateExceptionDto.CreateFromSslCertificateException(sslCertificateException)) },
				cancellationToken).ConfigureAwait(false);

			if (sslCertificateException == null)
				return null;
			// The record is re-read after saving so the result carries the stored timestamp and
			// update time. The read-back value is passed to ThrowIfNull with a failure message.
			return (await this.GetAsync(sslCertificateException.CertificateThumbprint, cancellationToken).ConfigureAwait(false))
				.ThrowIfNull($"Failed to save SslCertificateException: {sslCertificateException}");
		}
	}
}
