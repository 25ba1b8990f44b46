using Azure.Messaging.ServiceBus;
using Newtonsoft.Json;
using PelsaVik.Services.Common.Messaging;
using Serilog;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Provides methods for publishing messages to a service bus.
/// </summary>
public class ServiceBusProvider : IServiceBusProvider
{
    private readonly IServiceBusClientProvider _serviceBusClientProvider;
    /// <summary>
    /// Optional; when null, publishing and sending are not logged.
    /// </summary>
    private readonly ILogger _log;


    /// <summary>
    /// Represents a provider for Azure Service Bus.
    /// </summary>
    public ServiceBusProvider(IServiceBusClientProvider serviceBusClientProvider, ILogger log = null)
    {
        _serviceBusClientProvider = serviceBusClientProvider;
        _log = log;
    }

    /// <summary>
    /// Publishes a message to the specified topic.
    /// </summary>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="message">The message to publish.</param>
    /// <param name="configureMessage">Optional. A delegate to configure the Azure Service Bus message.</param>
    /// <param name="topicName"></param>
    public async Task PublishMessage<T>(string tenantId, T message, Action<ServiceBusMessage> configureMessage = null,
        string topicName = ServiceBusListener.DefaultTopicPath)
        where T : IEvent
    {
        // The whole message is serialized for the log on every publish, even though it is also
        // serialized again for sending.
        _log?.Information(
            "Publishing event: {@EventName} - {@Object} for {@TenantId}",
            typeof(T).Name,
            JsonConvert.SerializeObject(message),
            tenantId);
        // Clients are resolved per tenant on every call, so each tenant's messages go to that
        // tenant's bus.
        await ServiceBusPublisher.Publish(
            await _serviceBusClientProvider.GetServiceBusClients(tenantId),
            message,
            configureMessage, topicName);
    }

    /// <summary>
    /// Sends a command asynchronously to the Azure Service Bus.
    /// </summary>
    /// <param name="tenantId">The ID of the tenant.</param>
    /// <param name="message">The command to be sent.</param>
    /// <param name="requiresSessions"></param>
    /// <param name="configureMessage">Optional. A delegate to configure the Azure Service Bus message.</param>
    public async Task SendAsync<T>(string tenantId, T message, bool requiresSessions = false,
        Action<ServiceBusMessage> configureMessage = null) where T : ICommand
    {
        // Logged with the same "Publishing event" text as events, even though this sends a
        // command.
        _log?.Information(
            "Publishing event: {@EventName} - {@Object} for {@TenantId}",
            typeof(T).Name,
            JsonConvert.SerializeObject(message),
            tenantId);
        // Send also makes sure the command's queue exists before sending.
        await ServiceBusPublisher.Send(await _serviceBusClientProvider.GetServiceBusClients(tenantId), message,
            requiresSessions,
            configureMessage);
    }
}
