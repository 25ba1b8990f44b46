/*
 * Queue provider that creates nothing and always reports null properties and not created.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public class NothingQueueProvider : IQueueProvider {
    public Task<QueueInitializationResponse> Initialize(string tenantId, string queuePath, string description) {
        return Task.FromResult(new QueueInitializationResponse(null, false));
    }
}
