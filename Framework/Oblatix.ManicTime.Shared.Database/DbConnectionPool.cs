/*
 * Pools database connections: a semaphore sized maxSize counts the connections handed out at once,
 * and an idle list holds released ones newest first with their release time. GetConnectionAsync
 * takes a semaphore slot, then reuses the newest idle connection or opens a new one;
 * ReleaseConnection puts it back, trims stale idle ones and frees the slot. Each successful
 * GetConnectionAsync needs one ReleaseConnection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Shared.Database
{
    /// <summary>
    /// Hands out open connections, at most maxSize at a time; a released connection waits idle for
    /// reuse, and idle ones beyond minSize are closed once they idled longer than idleTimeout.
    /// </summary>
    public class DbConnectionPool : IDisposable
    {
        private readonly Func<IDbConnection> _createConnection;
        private readonly int _minSize;
        private readonly TimeSpan _idleTimeout;
        private readonly SemaphoreSlim _available;
        private readonly LinkedList<Tuple<IDbConnection, DateTime>> _idle = new LinkedList<Tuple<IDbConnection, DateTime>>();

        public DbConnectionPool(Func<IDbConnection> createConnection, int minSize, int maxSize, TimeSpan idleTimeout, string name)
        {
            _createConnection = createConnection;
            _minSize = minSize;
            _idleTimeout = idleTimeout;
            _available = new SemaphoreSlim(maxSize, maxSize);
            Name = name;
        }

        public string Name { get; }

        public async Task<IDbConnection> GetConnectionAsync(CancellationToken cancellationToken)
        {
            // Waits here while maxSize connections are out; a cancellation throws before a slot is
            // taken, so no release is owed.
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                lock (_idle)
                {
                    if (_idle.Count > 0)
                    {
                        // Newest first: recently used connections are reused, leaving the oldest
                        // at the end of the list for trimming.
                        var connection = _idle.First.Value.Item1;
                        _idle.RemoveFirst();
                        return connection;
                    }
                }
                var newConnection = _createConnection();
                try
                {
                    newConnection.Open();
                }
                catch
                {
                    // A connection that fails to open is disposed, never pooled.
                    newConnection.Dispose();
                    throw;
                }
                return newConnection;
            }
            catch
            {
                // Gives the slot back when reuse or opening fails, so failures don't shrink the
                // pool.
                _available.Release();
                throw;
            }
        }

        public void ReleaseConnection(IDbConnection connection)
        {
            var now = DateTime.UtcNow;
            lock (_idle)
            {
                _idle.AddFirst(Tuple.Create(connection, now));
                // Trims from the oldest end while more than minSize stay idle. Example: minSize 1,
                // timeout 5 minutes, idle A released 10 minutes ago; releasing B gives B, A, and A
                // is disposed since 2 > 1 and 10 > 5, then the loop stops at one.
                while (_idle.Count > _minSize && now - _idle.Last.Value.Item2 > _idleTimeout)
                {
                    _idle.Last.Value.Item1.Dispose();
                    _idle.RemoveLast();
                }
            }
            _available.Release();
        }

        /// <summary>
        /// Closes the idle connections; those in use come back to the pool as usual.
        /// </summary>
        public Task CloseAsync(CancellationToken cancellationToken)
        {
            lock (_idle)
            {
                foreach (var entry in _idle)
                    entry.Item1.Dispose();
                _idle.Clear();
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseAsync(CancellationToken.None).Wait();
        }
    }
}
