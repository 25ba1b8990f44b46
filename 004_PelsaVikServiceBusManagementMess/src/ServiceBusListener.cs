using System.Collections.Concurrent;
using Azure.Messaging.ServiceBus;
using Medallion.Threading;
using PelsaVik.Services.Common.Messaging;
using Serilog;

namespace PelsaVik.ServiceBus.Management.Messaging;
/// <summary>
/// Represents a listener for handling commands and events from a service bus.
/// </summary>
public class ServiceBusListener : IServiceBusListener
{
    /// <summary>
    /// Tenant-independent settings shared by every subscription this listener creates.
    /// </summary>
    private readonly string _applicationName;
    private readonly IServiceBusClientProvider _serviceBusClientProvider;
    private readonly ISubscriptionProvider _subscriptionProvider;
    private readonly IQueueProvider _queueProvider;
    private readonly ServiceBusProcessorOptions _processorOptions;
    private readonly ServiceBusSessionProcessorOptions _sessionProcessorOptions;
    /// <summary>
    /// Bags allow handlers to be added from concurrent subscribe calls. Stop swaps them for fresh
    /// bags, so they are not readonly.
    /// </summary>
    private ConcurrentBag<IEventHandler> _eventHandlers = new();
    private ConcurrentBag<ICommandHandler> _commandHandlers = new();
    /// <summary>
    /// Computed once per process in the static constructor. They identify this process in multicast
    /// subscription names.
    /// </summary>
    private static readonly string MachineName;
    private static readonly string SiteName;
    private static readonly int ProcessId;

    internal const string DefaultTopicPath = "JobServices";
    
    
    /// <summary>
    /// Represents a ServiceBusListener instance.
    /// </summary>
    public ServiceBusListener(
        string applicationName,
        IServiceBusClientProvider serviceBusClientProvider,
        ISubscriptionProvider subscriptionProvider = null,
        IQueueProvider queueProvider = null,
        ServiceBusSessionProcessorOptions sessionProcessorOptions = null,
        ServiceBusProcessorOptions processorOptions = null,
        IDistributedLockProvider distributedLockProvider = null)
    {
        // Defaults turn off auto-complete, so handlers must settle each message themselves. Lock
        // renewal runs up to two hours for long work.
        var defaultProcessorOptions = new ServiceBusProcessorOptions
        {
            MaxConcurrentCalls = 5,
            AutoCompleteMessages = false,
            MaxAutoLockRenewalDuration = TimeSpan.FromHours(2)
        };
        var defaultSessionProcessorOptions = new ServiceBusSessionProcessorOptions
        {
            MaxConcurrentSessions = 5,
            AutoCompleteMessages = false,
            MaxAutoLockRenewalDuration = TimeSpan.FromHours(2)
        };
        _applicationName = applicationName;
        _serviceBusClientProvider = serviceBusClientProvider;
        // Without an injected provider, the default provider shares the same client provider and
        // optional distributed lock provider.
        _subscriptionProvider =
            subscriptionProvider ??
            new DefaultSubscriptionProvider(_serviceBusClientProvider, distributedLockProvider);
        _queueProvider = queueProvider ?? new DefaultQueueProvider(_serviceBusClientProvider, distributedLockProvider);
        _processorOptions = processorOptions ?? defaultProcessorOptions;
        _sessionProcessorOptions = sessionProcessorOptions ?? defaultSessionProcessorOptions;
    }


    /// <summary>
    /// Runs once per process, before any instance is used, so every multicast name in the process
    /// sees the same values.
    /// </summary>
    static ServiceBusListener()
    {
        MachineName = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? Environment.MachineName;
        // ExpandEnvironmentVariables returns the token unchanged when the variable is unset. An
        // unchanged token therefore means no site name, and it is stored as empty.
        SiteName = Environment.ExpandEnvironmentVariables("%WEBSITE_SITE_NAME%") == "%WEBSITE_SITE_NAME%"
            ? ""
            : Environment.ExpandEnvironmentVariables("%WEBSITE_SITE_NAME%");
        // Lower-cased, with a fixed prefix stripped, so the site name keeps subscription names
        // short and consistent.
        SiteName = SiteName.ToLower().Replace("arcfm-", "");
        ProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
    }

    /// <summary>
    /// Subscribes to an event and handles it with the provided event handler.
    /// </summary>
    /// <typeparam name="TEvent">The type of the event.</typeparam>
    /// <param name="eventHandler">The event handler that handles the event.</param>
    /// <param name="tenantId">The ID of the tenant.</param>
    /// <param name="topicPath">The path of the topic.</param>
    /// <param name="subscriptionName">The name of the subscription.</param>
    /// <param name="description">The description of the subscription.</param>
    public virtual async Task SubscribeToEvent<TEvent>(
        IHandleEventWithContext<TEvent> eventHandler,
        string tenantId,
        string topicPath = DefaultTopicPath,
        string subscriptionName = null,
        string description = null)
        where TEvent : IEvent
    {
        // Setup is retried up to six times with growing delays, and the last exception is rethrown
        // if every attempt fails. The handler is only added after it was created successfully.
        await TryAction(async () =>
        {
            var handler =
                await EventHandler<TEvent>.CreateAsync(eventHandler, _subscriptionProvider, _sessionProcessorOptions,
                    _processorOptions,
                    _applicationName, tenantId, _serviceBusClientProvider, topicPath, subscriptionName, description);
            _eventHandlers.Add(handler);
        }, true, 6);
    }

    /// <summary>
    /// Subscribes to a multicast event and handles it with the provided event handler.
    /// </summary>
    /// <typeparam name="TEvent">The type of the event.</typeparam>
    /// <param name="handler">The event handler that handles the event.</param>
    /// <param name="tenantId">The ID of the tenant.</param>
    /// <param name="topicPath">The path of the topic.</param>
    ///<param name="description">The description of the subscription.</param>
    public Task SubscribeToMulticastEvent<TEvent>(
        IHandleEventWithContext<TEvent> handler,
        string tenantId,
        string topicPath = DefaultTopicPath,
        string description = null)
        where TEvent : IEvent
    {
        // The name includes the site, machine and process id, so each running process gets its own
        // subscription and receives every event, broadcast style.
        var name = MulticastSubscriptionName<TEvent>();
        return SubscribeToEvent(handler, tenantId, topicPath, name.ShortSubscriptionName, description ?? name.LongName);
    }

    /// <summary>
    /// Subscribes to a command and handles it with the provided command handler.
    /// </summary>
    /// <typeparam name="TCommand">The type of the command.</typeparam>
    /// <param name="commandHandler">The command handler that handles the command.</param>
    /// <param name="tenantId">The ID of the tenant.</param>
    /// <param name="description">The description of the subscription.</param>
    public virtual async Task SubscribeToCommand<TCommand>(
        IHandleCommandWithContext<TCommand> commandHandler,
        string tenantId,
        string description = null
    )
        where TCommand : ICommand
    {
        // Same retry policy as event subscriptions: six attempts, then the last error is rethrown.
        await TryAction(async () =>
        {
            var handler = await CommandHandler<TCommand>.CreateAsync(commandHandler, _queueProvider,
                _sessionProcessorOptions,
                _processorOptions,
                tenantId, _serviceBusClientProvider, description);
            _commandHandlers.Add(handler);
        }, true, 6);
    }

    /// <summary>
    /// Stops the service bus listener.
    /// </summary>
    public async Task Stop()
    {
        // Handlers are closed one at a time, in order. If a close throws, later handlers stay open
        // and the bags are not cleared.
        foreach (var handler in _eventHandlers)
        {
            await handler.CloseAsync();
        }

        foreach (var handler in _commandHandlers)
        {
            await handler.CloseAsync();
        }

        // Fresh bags are used instead of clearing, so a later subscribe starts from an empty set.
        _eventHandlers = [];
        _commandHandlers = [];
    }

    private (string LongName, string ShortSubscriptionName) MulticastSubscriptionName<TEvent>()
    {
        // With no site name, only the machine name is used, e.g. "host1.4242" rather than
        // "site.host1.4242".
        var siteWithMachineName = string.IsNullOrEmpty(SiteName) ? MachineName : $"{SiteName}.{MachineName}";
        var topicSubscriptionPath = $"{siteWithMachineName}.{ProcessId}";
        // The long name is "app.site.machine.pid.EventType" and is used as the default
        // description. The short name from PathFactory becomes the actual subscription name.
        var longName = string.Join(".", _applicationName, string.Join(".", topicSubscriptionPath, typeof(TEvent).Name));
        var shortName = PathFactory.SubscriptionNameFor(_applicationName, topicSubscriptionPath, typeof(TEvent));


        return (longName, shortName);
    }

    /// <summary>
    /// Try to process message with retries if handler throw an exception
    /// </summary>
    /// <param name="action"></param>
    /// <param name="throwIfExceedRetry"></param>
    /// <param name="attempts"></param>
    /// <returns></returns>
    public static async Task TryAction(Func<Task> action, bool throwIfExceedRetry, int attempts = 6)
    {
        // Thrown only if attempts is zero or less, because the loop then never runs.
        Exception last = new Exception("Failed to process task");
        for (int i = 0; i < attempts; i++)
        {
            try
            {
                await action().ConfigureAwait(false);
                return;
            }
            catch (Exception e)
            {
                last = e;
                Log.Error($"Error processing action trying again {e.Message}  {e}");

                // No delay after the final attempt, so giving up is not held back by a pointless
                // wait.
                if (i < attempts - 1)
                {
                    // Attempt i waits Delay(i+1). With six attempts the waits are 1, 8, 27, 64 and
                    // 125 seconds.
                    await Delay(i + 1).ConfigureAwait(false);
                }
            }
        }

        Log.Error("Failed to process action, giving up.");
        if (throwIfExceedRetry)
        {
            throw last;
        }
    }

    /// <summary>
    /// n cubed: 3 gives 27.
    /// </summary>
    private static int Cube(int n) => n * (int)Math.Pow(n, 2);

    /// <summary>
    /// Default cap is two hours in milliseconds (7,200,000). The product is plain int arithmetic.
    /// </summary>
    internal static async Task Delay(int count, int maxDelay = 1000 * 60 * 60 * 2)
    {
        // Seconds converted to milliseconds: count 4 gives 64 * 1000 = 64000 ms.
        var nextDelay = Cube(count) * 1000;
        if (nextDelay > maxDelay)
        {
            await Task.Delay(maxDelay).ConfigureAwait(false);
            return;
        }

        await Task.Delay(nextDelay).ConfigureAwait(false);
    }
}
