/*
 * Serializable form of SslCertificateException, with the timestamp held as a formatted string. It
 * provides conversions in both directions that SslCertificateExceptionDatabase uses when saving
 * and loading.
 */
using ManicTime.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateExceptionDto
	{
		public string CertificateThumbprint { get; set; }
		public string Timestamp { get; set; }
		public System.DateTime UpdatedUtcTime { get; set; }

		public SslCertificateException CreateSslCertificateException()
		{
			// Timestamp must hold a string that RandomSequence.Parse accepts. After a load, the
			// database fills it from document metadata.
			return new SslCertificateException(this.CertificateThumbprint, RandomSequence.Parse(this.Timestamp), this.UpdatedUtcTime);
		}

		public static SslCertificateExceptionDto CreateFromSslCertificateException(SslCertificateException sslCertificateException)
		{
			// A null record maps to a null DTO, and a null Timestamp maps to a null string.
			return sslCertificateException == null
				? null
				: new SslCertificateExceptionDto
				{
					CertificateThumbprint = sslCertificateException.CertificateThumbprint,
					Timestamp = sslCertificateException.Timestamp?.Format(),
					UpdatedUtcTime = sslCertificateException.UpdatedUtcTime,
				};
		}
	}
}
