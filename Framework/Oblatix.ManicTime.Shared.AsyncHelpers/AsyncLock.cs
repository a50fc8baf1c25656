using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.AsyncHelpers
{
    /// <summary>
    /// A lock that can be awaited; it is held until the result is disposed.
    /// </summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public async Task<IDisposable> AquireLockAsync()
        {
            await _semaphore.WaitAsync().ConfigureAwait(false);
            return Disposable.Create(() => _semaphore.Release());
        }
    }
}
