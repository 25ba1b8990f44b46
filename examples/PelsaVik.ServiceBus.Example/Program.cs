// The 004 library's example: starts the Service Bus stand-in, subscribes one handler to an event
// and one to a command through the library's own classes, publishes the event and sends the
// command with the values given on the command line, and prints what each handler received.
using PelsaVik.ServiceBus.Management.Messaging;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.Services.Common.Messaging;
using ServiceBusNamespace;

var eventText = args.Length > 0 ? args[0] : "pole 7 inspected";
var commandText = args.Length > 1 ? args[1] : "inspect pole 8";
const string tenantId = "example-tenant";

using var standIn = ServiceBusNamespaceHost.Start();
Console.WriteLine($"Service Bus stand-in on {standIn.ConnectionString}");

var clients = new ServiceBusClientProvider(null, serviceBusConfig: new ServiceBusConfiguration { ConnectionStringOverride = standIn.ConnectionString });
var listener = new ServiceBusListener("example", clients);
var provider = new ServiceBusProvider(clients);
var eventHandler = new EventPrinter();
var commandHandler = new CommandPrinter();

await listener.SubscribeToEvent(eventHandler, tenantId);
await listener.SubscribeToCommand(commandHandler, tenantId);
await provider.PublishMessage(tenantId, new NoteEvent { Text = eventText });
await provider.SendAsync(tenantId, new NoteCommand { Text = commandText });

await Task.WhenAll(eventHandler.Received.Task, commandHandler.Received.Task).WaitAsync(TimeSpan.FromSeconds(60));
await listener.Stop();

public class NoteEvent : IEvent
{
    public string Text { get; set; }
}

public class NoteCommand : ICommand
{
    public string Text { get; set; }
}

internal class EventPrinter : IHandleEventWithContext<NoteEvent>
{
    public TaskCompletionSource Received { get; } = new();

    public Task<HandleResult> Handle(NoteEvent message, EventContext context)
    {
        Console.WriteLine($"Event handler received \"{message.Text}\" for tenant {context.TenantId}");
        Received.TrySetResult();
        return Task.FromResult(HandleResult.Success);
    }
}

internal class CommandPrinter : IHandleCommandWithContext<NoteCommand>
{
    public TaskCompletionSource Received { get; } = new();

    public Task<HandleResult> Handle(NoteCommand message, CommandContext context)
    {
        Console.WriteLine($"Command handler received \"{message.Text}\" for tenant {context.TenantId}");
        Received.TrySetResult();
        return Task.FromResult(HandleResult.Success);
    }
}
