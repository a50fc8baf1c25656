/*
 * Holds one SSL certificate exception record: its thumbprint, a RandomSequence timestamp and a UTC
 * update time, all set once in the constructor. SslCertificateExceptionDatabase stores and loads
 * it through SslCertificateExceptionDto.
 */
using ManicTime.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateException
	{
		public SslCertificateException(string certificateThumbprint, RandomSequence timestamp, System.DateTime updatedUtcTime)
		{
			CertificateThumbprint = certificateThumbprint;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}

		public string CertificateThumbprint { get; }
		public RandomSequence Timestamp { get; }
		public System.DateTime UpdatedUtcTime { get; }
	}
}
