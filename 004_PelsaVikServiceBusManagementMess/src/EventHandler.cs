/*
 * Subscribes one event type for one tenant to a Service Bus topic and passes matching messages to
 * a handler. CreateAsync builds the instance and runs Initialize. Initialize makes sure the
 * subscription exists with a rule filtering on the MessageType property, then starts a session
 * processor or a plain processor, depending on the subscription's RequiresSession. Each received
 * message goes through ProcessMessagesAsync, which completes resubmitted dead letters meant for
 * other entities, dead-letters messages without a type and completes messages of other types.
 * Otherwise it deserializes the JSON body and calls the handler with a context built from tenant
 * ids. Processor errors for a missing entity re-run the subscription setup, and CloseAsync stops
 * whichever processor was started.
 */
using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Newtonsoft.Json;
using PelsaVik.Services.Common.Messaging;
using Serilog;

namespace PelsaVik.ServiceBus.Management.Messaging;

internal class EventHandler<TEvent> : IEventHandler
    where TEvent : PelsaVik.Services.Common.Messaging.IEvent
{
    private const string DefaultRuleName = "$Default";

    private readonly ISubscriptionProvider _provider;
    private readonly ServiceBusProcessorOptions _processorOptions;
    private readonly ServiceBusSessionProcessorOptions _sessionProcessorOptions;
    private readonly string _tenantId;
    private readonly string _topicPath;
    private readonly string _description;
    private readonly string _subscriptionName;
    private readonly IHandleEventWithContext<TEvent> _eventHandlerWithContext;
    private readonly IServiceBusClientProvider _serviceBusClientProvider;
    private SubscriptionProperties _subscriptionProperties;
    private ServiceBusProcessor _processor;
    private ServiceBusSessionProcessor _sessionProcessor;

    /// <summary>
    /// The constructor is private, so this is the only way to get an instance; the handler it
    /// returns has already started receiving messages.
    /// </summary>
    public static async Task<EventHandler<TEvent>> CreateAsync(
        IHandleEventWithContext<TEvent> eventHandler,
        ISubscriptionProvider provider,
        ServiceBusSessionProcessorOptions sessionProcessorOptions,
        ServiceBusProcessorOptions processorOptions,
        string applicationName,
        string tenantId,
        IServiceBusClientProvider serviceBusClientProvider,
        string topicPath,
        string subscriptionName = null,
        string description = null)
    {
        var handler = new EventHandler<TEvent>(eventHandler,
            provider,
            sessionProcessorOptions,
            processorOptions,
            applicationName,
            tenantId,
            serviceBusClientProvider,
            topicPath,
            subscriptionName,
            description);

        await handler.Initialize();
        return handler;
    }

    private EventHandler(
        IHandleEventWithContext<TEvent> eventHandlerWithContext,
        ISubscriptionProvider provider,
        ServiceBusSessionProcessorOptions sessionProcessorOptions,
        ServiceBusProcessorOptions processorOptions,
        string applicationName,
        string tenantId,
        IServiceBusClientProvider serviceBusClientProvider,
        string topicPath,
        string subscriptionName = null,
        string description = null)
    {
        _eventHandlerWithContext = eventHandlerWithContext;
        _provider = provider;
        _processorOptions = processorOptions;
        _sessionProcessorOptions = sessionProcessorOptions;
        _tenantId = tenantId;
        _serviceBusClientProvider = serviceBusClientProvider;
        _topicPath = topicPath;

        // When neither name nor description is given, the derived pair is used. When a
        // subscription name is given, both it and the description come from the arguments. When
        // only a description is given, the derived subscription name is used.
        var (derivedDescription, derivedSubscriptionName) = PathFactory.SubscriptionNameWithDescriptionFor(applicationName, typeof(TEvent));
        if (description is null && subscriptionName is null)
        {
            _description = derivedDescription;
            _subscriptionName = derivedSubscriptionName;
        }
        else
        {
            if (subscriptionName is null)
            {
                _subscriptionName = derivedSubscriptionName;
            }
            else
            {
                _description = description;
                _subscriptionName = subscriptionName;
            }
        }
    }

    private async Task Initialize()
    {
        var messageType = typeof(TEvent);

        Log.Information("Subscribing to event {@MessageName} on subscription: {@Topic}-{@SubscriptionName} For {@TenantId}",
            messageType.Name,
            _topicPath,
            _subscriptionName,
            _tenantId);

        _subscriptionProperties = await GetOrCreateEventSubscriptionAsync();
        var client = await _serviceBusClientProvider.GetServiceBusClients(_tenantId);
        // A null subscription result counts as not session-based, so the plain processor is used.
        if (_subscriptionProperties?.RequiresSession ?? false)
        {
            _sessionProcessor = client.Client.CreateSessionProcessor(_topicPath, _subscriptionName, _sessionProcessorOptions);
            _sessionProcessor.ProcessMessageAsync += ProcessMessagesAsync;
            _sessionProcessor.ProcessErrorAsync += ProcessErrorAsync;
            await _sessionProcessor.StartProcessingAsync();
        }
        else
        {
            _processor = client.Client.CreateProcessor(_topicPath, _subscriptionName, _processorOptions);
            _processor.ProcessMessageAsync += ProcessMessagesAsync;
            _processor.ProcessErrorAsync += ProcessErrorAsync;
            await _processor.StartProcessingAsync();
        }
    }

    private async Task ProcessErrorAsync(ProcessErrorEventArgs args)
    {
        var autoResolveAttempted = false;

        // Only a missing-entity failure on this handler's own entity path re-runs the subscription
        // and rule setup. That case is logged at Information level; every other error is logged at
        // Error level.
        if (args.Exception is ServiceBusException serviceBusException
            && serviceBusException.Reason == ServiceBusFailureReason.MessagingEntityNotFound)
        {
            if (_processor is not null && _processor.EntityPath == args.EntityPath)
            {
                // Both path checks can run, but Initialize creates only one of the two processors,
                // so the setup is re-run at most once per error.
                await GetOrCreateEventSubscriptionAsync();
                autoResolveAttempted = true;
            }

            if (_sessionProcessor is not null && _sessionProcessor.EntityPath == args.EntityPath)
            {
                await GetOrCreateEventSubscriptionAsync();
                autoResolveAttempted = true;
            }
        }
        
        var message =
            $"Message handler encountered an exception {args.Exception}.{Environment.NewLine}Exception context for troubleshooting:{Environment.NewLine}- Entity Path: {args.EntityPath}{Environment.NewLine}- Automatically Resolved: {autoResolveAttempted}{Environment.NewLine}";

        if (autoResolveAttempted)
        {
            Log.Information(message);
        }
        else
        {
            Log.Error(message);
        }
    }

    /// <summary>
    /// Caters for session and non-session receivers.
    /// </summary>
    protected virtual async Task ProcessMessagesAsync(ProcessMessageEventArgs args)
    {
        await ProcessMessagesAsync(args, null);
    }

    protected virtual async Task ProcessMessagesAsync(ProcessSessionMessageEventArgs args)
    {
        await ProcessMessagesAsync(null, args);
    }

    /// <summary>
    /// Exactly one of the two argument sets is non-null. Session arguments are read first, and each
    /// settlement step goes through whichever set was supplied.
    /// </summary>
    protected virtual async Task ProcessMessagesAsync(ProcessMessageEventArgs nonSessionArgs, ProcessSessionMessageEventArgs sessionArgs)
    {
        string json = null;
        var entityPath = sessionArgs?.EntityPath ?? nonSessionArgs.EntityPath;
        var message = sessionArgs?.Message ?? nonSessionArgs.Message;
        try
        {
            Log.Debug("Begin handling event on subscription: {@EntityPath} {@TenantId}", entityPath, _tenantId);
            json =  message.Body.ToString();

            // A dead letter resubmitted to the topic carries the DeadLetterSource written by
            // HandlerHelpers.GetDeadLetterDetails. If that path names a different subscription,
            // the message is completed here, so only the subscription it failed on handles it
            // again.
            if (message.ApplicationProperties.TryGetValue("DeadLetterSource", out var value)
                && value is string deadLetterOriginalEntityPath
                && !string.IsNullOrEmpty(deadLetterOriginalEntityPath)
                && deadLetterOriginalEntityPath != entityPath)
            {
                Log.Debug("Resubmitted dead letter was not intended for me {@TenantId}", _tenantId);
                await CompleteMessage(nonSessionArgs, sessionArgs);
                return;
            }

            // A missing or empty MessageType property parses to null, and the message is
            // dead-lettered at once without retries.
            var parsedType = HandlerHelpers.ParseMessageType(message);
            if (parsedType is null)
            {
                if (sessionArgs is not null)
                {
                    await HandlerHelpers.DeadLetter(new NullReferenceException("message type is null"), sessionArgs);
                    return;
                }
                await HandlerHelpers.DeadLetter(new NullReferenceException("message type is null"), nonSessionArgs);
                return;
            }

            // Messages of other types are completed and dropped rather than left for redelivery.
            if (!parsedType.IsEquivalent(typeof(TEvent)))
            {
                Log.Warning("This message is not of type {@MessageType}. Ignoring. {@TenantId}",
                    typeof(TEvent).Name,
                    _tenantId);
                await CompleteMessage(nonSessionArgs, sessionArgs);
                return;
            }
            var e = JsonConvert.DeserializeObject<TEvent>(json);
            var sourceTenantId = _tenantId;
            // For the "pelsavik" tenant, the sending tenant is taken from the TenantId
            // property when it is present and not blank, and otherwise stays "pelsavik".
            if (_tenantId.Equals("pelsavik") &&
                message.ApplicationProperties.TryGetValue("TenantId", out var sourceTenantIdValue))
            {
                sourceTenantId = string.IsNullOrWhiteSpace(sourceTenantIdValue?.ToString()) ? _tenantId : sourceTenantIdValue.ToString();
            }
           
            Log.Information("Handling event: {@Command}={@Json} {@TenantId}", typeof(TEvent).Name, json, sourceTenantId);
            // The context receives both the sending tenant and the affected tenant. For any tenant
            // other than pelsavik, both are this handler's own tenant id.
            var result = await _eventHandlerWithContext.Handle(e, 
                EventContextFactory.Build(sourceTenantId, 
                    GetAffectedTenantId(e, _tenantId), 
                    sessionArgs, 
                    nonSessionArgs, 
                    _subscriptionProperties));
            
            // If the handler result is not successful, the message is left unsettled here: this
            // method neither completes nor dead-letters it.
            if (result.WasSuccessful)
            {
                await CompleteMessage(nonSessionArgs, sessionArgs);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error processing message of type: {@Command}={@Json}. Already attempted max number of retries. Creating DeadLetter.", typeof(TEvent).Name, json);
            // With MaxDeliveryCount 10, a failure on delivery 10 or later is dead-lettered with
            // the exception details. A failure on delivery 3 is rethrown, so the processor reports
            // it through ProcessErrorAsync and the message stays open for redelivery. Without
            // subscription properties the limit is 0, so every failure is dead-lettered.
            if (message.DeliveryCount >= (_subscriptionProperties?.MaxDeliveryCount ?? 0))
            {
                if (sessionArgs is not null)
                {
                    await HandlerHelpers.DeadLetter(ex, sessionArgs);
                }
                else
                {
                    await HandlerHelpers.DeadLetter(ex, nonSessionArgs);
                }
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>
    /// Only the "pelsavik" tenant takes the affected tenant from a tenant-aware event; every
    /// other tenant affects itself.
    /// </summary>
    private string GetAffectedTenantId(TEvent message, string tenantId)
    {
        if (string.Equals(tenantId, "pelsavik"))
        {
            if (message is PelsaVik.Services.Common.ITenantAware tenantEventMessage)
            {
                return tenantEventMessage.TenantId;
            }
        }

        return tenantId;
    }

    /// <summary>
    /// Closes whichever processor Initialize created.
    /// </summary>
    public async Task CloseAsync()
    {
        if (_sessionProcessor is not null)
        {
            await _sessionProcessor.CloseAsync();
        }

        if (_processor is not null)
        {
            await _processor.CloseAsync();
        }
    }

    /// <summary>
    /// The rule is named after the short type name and filters on the full name. For example, an
    /// event type Shop.Events.OrderPlaced gives a rule named "OrderPlaced" that keeps only messages
    /// whose MessageType property is "Shop.Events.OrderPlaced".
    /// </summary>
    private async Task<SubscriptionProperties> GetOrCreateEventSubscriptionAsync()
    {
        var messageType = typeof(TEvent);

        var customFilter = new CreateRuleOptions
        {
            Name = messageType.Name,
            Filter = new SqlRuleFilter($@"MessageType='{messageType.FullName}'")
        };
        var initializationResponse = await _provider.Initialize(_tenantId, _topicPath, _subscriptionName, _description, [customFilter]);
        return initializationResponse.Subscription;
    }

    /// <summary>
    /// After completing a session message, the session is also released, so the session processor
    /// can move on to another session instead of holding this one.
    /// </summary>
    private async Task CompleteMessage(ProcessMessageEventArgs nonSessionArgs, ProcessSessionMessageEventArgs sessionArgs)
    {
        if (sessionArgs is not null)
        {
            await sessionArgs.CompleteMessageAsync(sessionArgs.Message);
            sessionArgs.ReleaseSession();
        }
        else
        {
            await nonSessionArgs.CompleteMessageAsync(nonSessionArgs.Message);
        }
    }
}
