/*
 * Shared fixtures for messaging tests: sample event and command types, tenants backed by
 * per-tenant folders for key-value storage, a local Service Bus namespace with clients pointed at
 * it, and handlers that record what they receive. Tests wait for delivery by awaiting the
 * recorders' First sources with Within.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Newtonsoft.Json.Linq;
using PelsaVik.KvStorage.SDK;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.Services.Common;
using PelsaVik.Services.Common.Messaging;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Common.SDK;
using ServiceBusNamespace;

namespace PelsaVik.ServiceBus.Management.Messaging.Tests;

public class PoleInspected : IEvent
{
    public string Pole { get; set; }
}

public class InspectPole : ICommand, ITenantAware
{
    public string Pole { get; set; }
    public string TenantId { get; set; }
}

/// <summary>Tenants whose key-value storage lies in a folder of their own.</summary>
public sealed class Tenants : ITenantInfoProvider
{
    /// <summary>
    /// One temporary root per instance; each tenant's storage is the subfolder named by its id.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("kv").FullName;

    public ITenantInfo GetTenantInfo(string tenantId) => new Tenant(tenantId, Path.Combine(_root, tenantId));

    /// <summary>
    /// A new ArcFmServices is built on each access, using this object to look up tenants.
    /// </summary>
    public ArcFmServices Services => new(new ArcFmServicesConfig(null, this));

    public Task PutAsync(string tenantId, string key, object value) => Services.KvStorage(tenantId).Kv.PutKeyAsync(key, JToken.FromObject(value));

    private sealed class Tenant(string tenantId, string folder) : ITenantInfo
    {
        public string TenantId => tenantId;

        /// <summary>
        /// KvStorage is the only service resource; any other name gives null.
        /// </summary>
        public TenantServiceResource ServiceResource(string name) =>
            name == "KvStorage" ? new TenantServiceResource { Name = name, Url = new Uri(folder + "/") } : null;
    }
}

/// <summary>A Service Bus stand-in with the library's clients pointed at it.</summary>
public sealed class Bus : IAsyncDisposable
{
    public Bus(ServiceBusTransportType? transportType = null)
    {
        Clients = new ServiceBusClientProvider(null,
            serviceBusConfig: new ServiceBusConfiguration { ConnectionStringOverride = Host.ConnectionString, TransportType = transportType });
        Client = new ServiceBusClient(Host.ConnectionString);
        Admin = new ServiceBusAdministrationClient(Host.ConnectionString);
    }

    /// <summary>
    /// Property initializers run before the constructor body, so the host is started and its
    /// connection string ready when the clients are made.
    /// </summary>
    public ServiceBusNamespaceHost Host { get; } = ServiceBusNamespaceHost.Start();
    public ServiceBusClientProvider Clients { get; }
    public ServiceBusClient Client { get; }
    public ServiceBusAdministrationClient Admin { get; }

    public async Task<ServiceBusReceivedMessage> DeadLetteredAsync(string subscription)
    {
        await using var receiver = Client.CreateReceiver("JobServices", subscription, new ServiceBusReceiverOptions { SubQueue = SubQueue.DeadLetter });
        // Waits up to ten seconds on the dead-letter queue of the subscription under the
        // JobServices topic; the receiver returns null if no message arrives in time.
        return await receiver.ReceiveMessageAsync(TimeSpan.FromSeconds(10));
    }

    public async ValueTask DisposeAsync()
    {
        await Client.DisposeAsync();
        Host.Dispose();
    }
}

public class EventRecorder<T>(Func<T, EventContext, Task<HandleResult>> handle = null) : IHandleEventWithContext<T> where T : IEvent
{
    public List<(T Message, EventContext Context)> Received { get; } = new();
    public TaskCompletionSource<(T Message, EventContext Context)> First { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public async Task<HandleResult> Handle(T message, EventContext context)
    {
        // Handlers may run at once on several threads, so additions to the list are locked.
        lock (Received)
        {
            Received.Add((message, context));
        }

        // Without a handle function each event succeeds; First is set only after the handler's own
        // work.
        var result = handle == null ? HandleResult.Success : await handle(message, context);
        First.TrySetResult((message, context));
        return result;
    }
}

public class CommandRecorder<T> : IHandleCommandWithContext<T> where T : ICommand
{
    /// <summary>
    /// Continuations run asynchronously so a test awaiting First does not run inside the handler's
    /// call; only the first command is kept.
    /// </summary>
    public TaskCompletionSource<(T Message, CommandContext Context)> First { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Task<HandleResult> Handle(T message, CommandContext context)
    {
        First.TrySetResult((message, context));
        return Task.FromResult(HandleResult.Success);
    }
}

public static class Waiting
{
    /// <summary>
    /// Fails the wait after the given seconds, thirty by default.
    /// </summary>
    public static Task<T> Within<T>(this TaskCompletionSource<T> source, int seconds = 30) => source.Task.WaitAsync(TimeSpan.FromSeconds(seconds));
}
