/*
 * Implements the distributed-lock interfaces with objects that do nothing. Every lock name gives a
 * new lock. Each acquire method, whether sync or async and whether or not it is a Try variant,
 * succeeds at once with a fresh handle. Disposing that handle releases nothing. Code that needs a
 * lock provider can run with these in place, but it gets no mutual exclusion.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Medallion.Threading;

namespace PelsaVik.ServiceBus.Management.Messaging
{
    internal class NoOpDistributedLockProvider : IDistributedLockProvider
    {
        public IDistributedLock CreateLock(string name)
        {
            return new NoOpDistributedLock();
        }
    }

    internal class NoOpDistributedLock : IDistributedLock
    {
        /// <summary>
        /// The timeout and cancellation token are ignored, and this never returns null, so callers
        /// always see the lock as taken.
        /// </summary>
        public IDistributedSynchronizationHandle TryAcquire(TimeSpan timeout = default, CancellationToken cancellationToken = default)
        {
            return new NoOpDistributedSynchronizationHandle();
        }

        public IDistributedSynchronizationHandle Acquire(TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            return new NoOpDistributedSynchronizationHandle();
        }

        public ValueTask<IDistributedSynchronizationHandle> TryAcquireAsync(TimeSpan timeout = default,
            CancellationToken cancellationToken = default)
        {
            return new ValueTask<IDistributedSynchronizationHandle>(new NoOpDistributedSynchronizationHandle());
        }

        public ValueTask<IDistributedSynchronizationHandle> AcquireAsync(TimeSpan? timeout = null,
            CancellationToken cancellationToken = default)
        {
            return new ValueTask<IDistributedSynchronizationHandle>(new NoOpDistributedSynchronizationHandle());
        }

        /// <summary>
        /// Never assigned, so this is null whatever name was passed to CreateLock.
        /// </summary>
        public string Name { get; }
    }

    internal class NoOpDistributedSynchronizationHandle : IDistributedSynchronizationHandle
    {
        public void Dispose()
        {
        }

        public ValueTask DisposeAsync()
        {
            return new ValueTask(Task.FromResult(0));
        }

        /// <summary>
        /// Never cancelled, so a holder watching this token never sees its lock lost.
        /// </summary>
        public CancellationToken HandleLostToken => CancellationToken.None;
    }
}
