/*
 * Registers tenant-scoped handlers for events and commands. Event subscriptions default to
 * ServiceBusListener.DefaultTopicPath and may name their subscription and description. Commands
 * take only a description, and multicast events take a topic and a description. A Stop method is
 * also declared.
 */
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IServiceBusListener
{
    Task SubscribeToEvent<TEvent>(IHandleEventWithContext<TEvent> eventHandler, string tenantId, string topicPath = ServiceBusListener.DefaultTopicPath,
        string? subscriptionName = null, string? description = null) where TEvent : IEvent;
    
    Task SubscribeToCommand<TCommand>(IHandleCommandWithContext<TCommand> commandHandler, string tenantId,
        string? description = null) where TCommand : ICommand;

    Task SubscribeToMulticastEvent<TEvent>(IHandleEventWithContext<TEvent> handler, string tenantId, string topicPath = ServiceBusListener.DefaultTopicPath,
        string? description = null) where TEvent : IEvent;
    
    Task Stop();
}
