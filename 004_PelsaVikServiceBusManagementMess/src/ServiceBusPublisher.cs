using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;
/// <summary>
/// Provides functionality for publishing and sending messages using Azure Service Bus.
/// </summary>
public static class ServiceBusPublisher
{
    /// <summary>
    /// Represents the media type for JSON content.
    /// </summary>
    public const string JsonMediaType = "application/json";

    /// <summary>
    /// Asynchronously publishes an event to the specified service bus topic.
    /// </summary>
    /// <typeparam name="T">The type of the event.</typeparam>
    /// <param name="clients">An instance of the ServiceBusClients class.</param>
    /// <param name="event">The event to publish.</param>
    /// <param name="configureMessage">An action to configure the ServiceBusMessage before sending. Can be null.</param>
    /// <param name="topicName"></param>
    /// <returns>A task representing the asynchronous operation.</returns>
    public static async Task Publish<T>(
        ServiceBusClients clients,
        T @event,
        Action<ServiceBusMessage> configureMessage = null,
        string topicName = ServiceBusListener.DefaultTopicPath
    ) where T : IEvent
    {
        // A sender is created and disposed for every publish, so there is no long-lived sender to
        // manage.
        await using var sender = clients.Client.CreateSender(topicName);
        // The caller's delegate runs after conversion, so it can change any property of the built
        // message.
        var message = MessagingExtensions.ToMessage(@event);
        configureMessage?.Invoke(message);
        await sender.SendMessageAsync(message);
    }

    private static async Task CreateQueueIfNotExist<T>(
        ServiceBusClients clients,
        (string StringValue, string ShortSubscriptionName) names,
        bool requireSession = false)
        where T : ICommand
    {
        ServiceBusAdministrationClient managementClient = clients.AdminClient;
        // Create or check if a queue exists
        if ((await managementClient.QueueExistsAsync(names.StringValue)).Value is not true)
        {
            // Sessions are fixed when the queue is created. A later send with a different
            // requireSession does not change an existing queue. The short name is kept as user
            // metadata.
            var queueOptions = new CreateQueueOptions(names.StringValue)
            { RequiresSession = requireSession, EnableBatchedOperations = true, UserMetadata = names.ShortSubscriptionName };
                await managementClient.CreateQueueAsync(queueOptions);
        }
    }

    /// <summary>
    /// Sends a command to the Azure Service Bus.
    /// </summary>
    /// <typeparam name="T">The type of the command.</typeparam>
    /// <param name="clients">The ServiceBusClients object.</param>
    /// <param name="command">The command to be sent.</param>
    /// <param name="requireSession"></param>
    /// <param name="configureMessage">
    /// Optional. A delegate that configures the Azure.Messaging.ServiceBus.ServiceBusMessage instance.
    /// </param>
    public static async Task Send<T>(ServiceBusClients clients, T command, bool requireSession = false,
        Action<ServiceBusMessage> configureMessage = null)
        where T : ICommand
    {
        // Create or check if a queue exists
        var names = command.MessageName();
        // The queue must exist before sending, because a sender to a missing queue fails. This
        // costs an admin existence check on every send.
        await CreateQueueIfNotExist<T>(clients, names, requireSession);

        // The queue name from MessageName is used both to create the queue and as the send target,
        // so the two always match.
        await using var sender = clients.Client.CreateSender(names.StringValue);
        var message = MessagingExtensions.ToMessage(command);
        configureMessage?.Invoke(message);
        await sender.SendMessageAsync(message);
    }
}
