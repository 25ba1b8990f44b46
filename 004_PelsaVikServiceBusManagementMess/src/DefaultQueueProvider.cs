/*
 * Passes each queue initialization to a CustomQueueProvider built from the given client and lock
 * providers, with a configuration callback that changes nothing.
 */
using System.Threading.Tasks;
using Medallion.Threading;

namespace PelsaVik.ServiceBus.Management.Messaging
{
    public class DefaultQueueProvider : IQueueProvider
    {
        private readonly IQueueProvider _queueProviderImplementation;

        /// <summary>
        /// The lock provider defaults to null and goes to CustomQueueProvider unchanged.
        /// </summary>
        public DefaultQueueProvider(IServiceBusClientProvider clientProvider, IDistributedLockProvider distributedLockProvider = null)
        {
            _queueProviderImplementation = new CustomQueueProvider(clientProvider, distributedLockProvider, _ => { });
        }

        public Task<QueueInitializationResponse> Initialize(string tenantId, string queueName, string description)
        {
            return _queueProviderImplementation.Initialize(tenantId, queueName, description);
        }
    }
}
