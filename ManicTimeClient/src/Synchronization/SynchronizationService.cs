/*
 * Adapts the timeline synchronization controller to the application's service start and stop
 * contract. StartAsync awaits the controller's start, so any exception it throws propagates, and
 * reports success only after that start finishes. StopAsync returns the controller's stop task
 * directly.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Services;

namespace ManicTime.Client.Synchronization
{
    public class SynchronizationService : IService
    {
        private readonly TimelineSynchronizationController _timelineSynchronizationController;

        public SynchronizationService(TimelineSynchronizationController timelineSynchronizationController)
        {
            _timelineSynchronizationController = timelineSynchronizationController;
        }

        public async Task<ServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            await _timelineSynchronizationController.StartAsync(cancellationToken);
            return ServiceStartResult.Successfull;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return _timelineSynchronizationController.StopAsync(cancellationToken);
        }
    }
}
