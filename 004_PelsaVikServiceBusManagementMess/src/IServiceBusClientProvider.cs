/*
 * Resolves the Service Bus clients to use for a given tenant.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IServiceBusClientProvider
{
    Task<ServiceBusClients> GetServiceBusClients(string tenantId);
}
