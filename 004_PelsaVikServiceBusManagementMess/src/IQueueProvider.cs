/*
 * Sets up a named queue for a tenant with a description.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IQueueProvider
{
    Task<QueueInitializationResponse> Initialize(string tenantId, string queueName, string description);
}
