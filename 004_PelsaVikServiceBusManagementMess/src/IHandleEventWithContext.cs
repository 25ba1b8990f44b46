/*
 * Handles one event type with its EventContext and returns a HandleResult.
 */
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IHandleEventWithContext<in T> where T : IEvent
{
    Task<HandleResult> Handle(T message, EventContext context);
}
