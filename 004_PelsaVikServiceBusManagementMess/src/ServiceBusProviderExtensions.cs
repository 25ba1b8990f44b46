using Azure.Messaging.ServiceBus;
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Provides extension methods for <see cref="IServiceBusProvider"/> to send and publish messages to the Service Bus.
/// </summary>
public static class ServiceBusProviderExtensions
{
    /// <summary>
    /// Sends a command asynchronously with a delay after a specified time span.
    /// </summary>
    /// <param name="busProvider">The instance of the <see cref="IServiceBusProvider"/> interface.</param>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="command">The command to send.</param>
    /// <param name="timeSpan">The time span to wait before sending the command.</param>
    /// <param name="requiresSession">True if the command requires a session; otherwise, false.</param>
    /// <param name="configureMessage">The action to configure the service bus message.</param>
    public static async Task SendAfter<T>(
        this IServiceBusProvider busProvider,
        string tenantId,
        T command,
        TimeSpan timeSpan,
        bool requiresSession = false,
        Action<ServiceBusMessage> configureMessage = null)
        where T : ICommand
    {
        // The target time is fixed before the send starts, so the delay counts from this call
        // rather than from when the message reaches the bus.
        var timeToSend = DateTime.UtcNow.Add(timeSpan);
        await busProvider.SendAsync(tenantId, command, requiresSession, message =>
        {
            configureMessage?.Invoke(message);
            // Set after the caller's delegate runs, so it always overrides any
            // ScheduledEnqueueTime the caller chose.
            message.ScheduledEnqueueTime = timeToSend;
        });
    }

    /// <summary>
    /// Publishes a message to the Azure Service Bus after a certain time span.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    /// <param name="busProvider">The service bus provider instance.</param>
    /// <param name="tenantId">The tenant ID.</param>
    /// <param name="event">The event to be published.</param>
    /// <param name="timeSpan">The time span to wait before publishing the event.</param>
    /// <param name="configureMessage">
    /// Optional action to configure the Azure Service Bus message. Pass null if no configuration is required.
    /// </param>
    /// <param name="topicName"></param>
    public static async Task PublishAfter<T>(
        this IServiceBusProvider busProvider,
        string tenantId,
        T @event,
        TimeSpan timeSpan,
        Action<ServiceBusMessage> configureMessage = null,
        string topicName = ServiceBusListener.DefaultTopicPath
    ) where T : IEvent
    {
        // UTC time is captured now. A negative or zero span gives a time that is not in the
        // future.
        var timeToSend = DateTime.UtcNow.Add(timeSpan);
        await busProvider.PublishMessage(tenantId, @event, message =>
        {
            configureMessage?.Invoke(message);
            // Applied last so that the scheduled time wins over any value set by configureMessage.
            message.ScheduledEnqueueTime = timeToSend;
        }, topicName);
    }
}
