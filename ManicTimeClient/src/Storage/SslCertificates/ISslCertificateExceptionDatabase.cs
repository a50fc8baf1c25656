/*
 * Async store of SSL certificate exceptions: it looks one up by certificate thumbprint and saves a
 * whole record, returning a record.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.SslCertificates
{
    public interface ISslCertificateExceptionDatabase
    {
        Task<SslCertificateException> GetAsync(string certificateThumbprint,
            CancellationToken cancellationToken);

        Task<SslCertificateException> SaveAsync(
            SslCertificateException sslCertificateException,
            CancellationToken cancellationToken);
    }
}
