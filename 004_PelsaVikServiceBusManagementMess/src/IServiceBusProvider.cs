/*
 * Sends messages for a tenant. PublishMessage puts events on a topic, DefaultTopicPath unless
 * another is given, and SendAsync sends commands, optionally with sessions. Both accept a callback
 * that adjusts the ServiceBusMessage.
 */
using Azure.Messaging.ServiceBus;
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IServiceBusProvider
{
    Task PublishMessage<T>(string tenantId, T message, Action<ServiceBusMessage>? configureMessage = null,
        string topicName = ServiceBusListener.DefaultTopicPath) where T : IEvent;

    Task SendAsync<T>(
        string tenantId,
        T message,
        bool requiresSessions = false,
        Action<ServiceBusMessage>? configureMessage = null) where T : ICommand;
}
