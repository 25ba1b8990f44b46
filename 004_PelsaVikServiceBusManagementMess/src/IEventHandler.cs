/*
 * Internal contract for an event handler that can be closed asynchronously.
 */
namespace PelsaVik.ServiceBus.Management.Messaging
{
    internal interface IEventHandler
    {
        Task CloseAsync();
    }
}
