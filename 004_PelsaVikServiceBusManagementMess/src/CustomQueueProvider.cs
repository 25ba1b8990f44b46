/*
 * Creates a tenant's Service Bus queue at most once across processes and returns its properties
 * along with whether this call created it. Clients come from the client provider for the tenant. A
 * distributed lock named after the tenant and queue guards the check-and-create step. Fixed
 * defaults are applied to the new queue, and then the caller's delegate adjusts them. When this
 * call did not create the queue, its current properties are read from the admin client.
 */
using Medallion.Threading;

using Azure.Core;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;


namespace PelsaVik.ServiceBus.Management.Messaging;

public class CustomQueueProvider : IQueueProvider {

    private readonly IServiceBusClientProvider            _clientProvider;
    private readonly Action<CreateQueueOptions>           _setOptions;
    private readonly IDistributedLockProvider             _distributedLockProvider;

    public CustomQueueProvider(IServiceBusClientProvider clientProvider, IDistributedLockProvider distributedLockProvider, Action<CreateQueueOptions> setOptions) {
        _clientProvider          = clientProvider;
        _setOptions              = setOptions;
        // With a null lock provider, CreateLock below still has an object to call, so creation
        // runs without a null check.
        _distributedLockProvider = distributedLockProvider ?? new NoOpDistributedLockProvider();
    }

    public async Task<QueueInitializationResponse> Initialize(string tenantId, string queueName, string description) {
        var clients    = await _clientProvider.GetServiceBusClients(tenantId);
        var adminClient          = clients.AdminClient;
        QueueProperties response = null;
        
        var wasCreated = false;

        // Ignoring dispose exceptions because we don't know if this is necessary
        #pragma warning disable CA1031
        var lockHandle = await _distributedLockProvider.CreateLock(tenantId + "@" + queueName).TryAcquireAsync();
        // TryAcquireAsync yields null when the lock cannot be obtained. Creation is then skipped
        // entirely, and the queue is read at the end instead.
        if (lockHandle is not null) {
            try {
                try {
                    if (!await adminClient.QueueExistsAsync(queueName)) {
                        var options = new CreateQueueOptions(queueName) {
                            RequiresSession         = false,
                            EnableBatchedOperations = true
                        };
                        
                        if (description != null) {
                            options.UserMetadata = description;
                        }

                        // The caller's delegate runs after the defaults, so it can override them,
                        // for example by setting RequiresSession back to true.
                        _setOptions(options);
                        
                        response   = (await adminClient.CreateQueueAsync(options)).Value;
                        wasCreated = true;
                    }
                }
                catch (ServiceBusException e) when (e.Reason == ServiceBusFailureReason.MessagingEntityAlreadyExists) {
                    //ignore because we only want to create it once and it could be in the process of being created
                }
            }
            finally {
                try {
                    await lockHandle.DisposeAsync();
                }
                catch (Exception) {
                }
            }
        }
        #pragma warning restore CA1031

        // Response is still null when the queue already existed, the lock was not obtained, or
        // another creator won the race, so the existing queue's properties are fetched.
        response ??= (await adminClient.GetQueueAsync(queueName)).Value;

        return new QueueInitializationResponse(response, wasCreated);
    }
}
