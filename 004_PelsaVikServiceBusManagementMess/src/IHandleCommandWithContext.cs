/*
 * Handles one command type with its CommandContext and returns a HandleResult.
 */
using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IHandleCommandWithContext<in T> where T : ICommand
{
    Task<HandleResult> Handle(T message, CommandContext context);
}
