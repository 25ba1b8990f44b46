/*
 * Internal contract for a command handler that can be closed asynchronously.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

internal interface ICommandHandler
{
    Task CloseAsync();
}
