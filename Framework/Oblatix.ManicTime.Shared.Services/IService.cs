using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Services
{
    public enum ServiceStartResult
    {
        Successfull
    }

    /// <summary>
    /// A part that the host starts at start-up and stops at shut-down.
    /// </summary>
    public interface IService
    {
        Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken);
        Task StopAsync(CancellationToken cancellationToken);
    }
}
