/*
 * Runs a Service Bus processor for the queue of one command type and hands each matching message
 * to an IHandleCommandWithContext handler. CreateAsync builds the handler and then runs
 * Initialize, which makes sure the queue exists, loads its properties and starts a session or
 * non-session processor according to RequiresSession. Both processor callbacks lead into one
 * private ProcessMessagesAsync. It drops resubmitted dead letters meant for another queue and
 * foreign message types, deserializes the JSON body, builds a CommandContext and completes the
 * message on success. A thrown failure is rethrown for retry until the delivery count reaches
 * MaxDeliveryCount, and is then dead-lettered.
 */
using System;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Newtonsoft.Json;
using PelsaVik.Services.Common;
using PelsaVik.Services.Common.Messaging;
using Serilog;

namespace PelsaVik.ServiceBus.Management.Messaging;

internal class CommandHandler<TCommand> : ICommandHandler where TCommand : ICommand
{
    private readonly IQueueProvider _queueProvider;
    private readonly ServiceBusProcessorOptions _processorOptions;
    private readonly ServiceBusSessionProcessorOptions _sessionProcessorOptions;
    private readonly string _tenantId;
    private readonly IServiceBusClientProvider _serviceBusClientProvider;
    /// <summary>
    /// Set once in Initialize before processing starts and read on every message, both for the
    /// context and for the retry limit.
    /// </summary>
    private QueueProperties _queueProperties;
    private readonly string _queuePath;
    private readonly IHandleCommandWithContext<TCommand> _commandHandlerWithContext;
    private readonly string _description;
    /// <summary>
    /// Only one of the two processors is created, chosen by RequiresSession. The other stays null,
    /// which CloseAsync and ProcessErrorAsync check for.
    /// </summary>
    private ServiceBusProcessor _processor;
    private ServiceBusSessionProcessor _sessionProcessor;

    /// <summary>
    /// A constructor cannot await, so queue setup and processor start happen in Initialize. The
    /// returned handler is already receiving messages.
    /// </summary>
    public static async Task<CommandHandler<TCommand>> CreateAsync(IHandleCommandWithContext<TCommand> commandHandler, IQueueProvider queueProvider,
        ServiceBusSessionProcessorOptions sessionProcessorOptions, ServiceBusProcessorOptions processorOptions, string tenantId,
        IServiceBusClientProvider serviceBusClientProvider, string description = null)
    {
        var handler = new CommandHandler<TCommand>(commandHandler, queueProvider, sessionProcessorOptions, processorOptions, tenantId,
            serviceBusClientProvider, description);
        await handler.Initialize();
        return handler;
    }

    private CommandHandler(IHandleCommandWithContext<TCommand> commandHandlerWithContext, IQueueProvider queueProvider,
        ServiceBusSessionProcessorOptions sessionProcessorOptions, ServiceBusProcessorOptions processorOptions, string tenantId,
        IServiceBusClientProvider serviceBusClientProvider, string description = null)
    {
        _commandHandlerWithContext = commandHandlerWithContext;
        _queueProvider = queueProvider;
        _processorOptions = processorOptions;
        _sessionProcessorOptions = sessionProcessorOptions;
        this._tenantId = tenantId;
        _serviceBusClientProvider = serviceBusClientProvider;
        _description = description;
        // The queue path always comes from PathFactory for TCommand. A non-null description
        // argument only replaces the description.
        var queueInformation = PathFactory.QueuePathWithDescriptionFor(typeof(TCommand));

        if (description == null)
        {
            _description = queueInformation.description;
            _queuePath = queueInformation.queuePath;
        }
        else
        {
            _description = description;
            _queuePath = queueInformation.queuePath;
        }
    }

    private async Task Initialize()
    {
        Log.Information("Subscribing to command {@Command} on queue: {@Queue} For Tenant {@TenantId}", typeof(TCommand).Name, _queuePath, _tenantId);

        // The queue provider initializes the queue first and the admin client then reads it back,
        // so RequiresSession and MaxDeliveryCount come from the entity itself.
        _queueProperties = await GetOrCreateCommandQueueAsync();
         var serviceBus = await _serviceBusClientProvider.GetServiceBusClients(_tenantId);


        if (_queueProperties.RequiresSession)
        {
            _sessionProcessor = serviceBus.Client.CreateSessionProcessor(_queuePath, _sessionProcessorOptions);
            _sessionProcessor.ProcessMessageAsync += ProcessMessagesAsync;
            _sessionProcessor.ProcessErrorAsync += ProcessErrorAsync;
            // Messages can arrive as soon as processing starts, so _queueProperties has to be set
            // before this call.
            await _sessionProcessor.StartProcessingAsync();
        }
        else
        {
            _processor = serviceBus.Client.CreateProcessor(_queuePath, _processorOptions);
            _processor.ProcessMessageAsync += ProcessMessagesAsync;
            _processor.ProcessErrorAsync += ProcessErrorAsync;
            await _processor.StartProcessingAsync();
        }
    }


    /// <summary>
    /// Only MessagingEntityNotFound on this handler's own entity path counts as resolved. In that
    /// case the queue is initialized again and the error is logged as information rather than as an
    /// error. Every other error is only logged and nothing is rethrown.
    /// </summary>
    private async Task ProcessErrorAsync(ProcessErrorEventArgs args)
    {
        var isResolved = false;

        // Verify that this specific error was related to the queue or subscription
        if (args.Exception is ServiceBusException sbException &&
            sbException.Reason == ServiceBusFailureReason.MessagingEntityNotFound)
        {
            if (_processor is not null &&
                _processor.EntityPath == args.EntityPath)
            {
                await GetOrCreateCommandQueueAsync();
                isResolved = true;
            }

            if (_sessionProcessor is not null &&
                _sessionProcessor.EntityPath == args.EntityPath)
            {
                await GetOrCreateCommandQueueAsync();
                isResolved = true;
            }
        }

        var errorMessage = $"Message handler encountered an exception {args.Exception}." +
                           $"{Environment.NewLine}Exception context for troubleshooting:" +
                           $"{Environment.NewLine}- Entity Path: {args.EntityPath}" +
                           $"{Environment.NewLine}- Automatically Resolved: {isResolved}" +
                           $"{Environment.NewLine}";

        if (isResolved)
        {
            Log.Information(errorMessage);
        }
        else
        {
            Log.Error(errorMessage);
        }
    }

    protected virtual async Task ProcessMessagesAsync(ProcessMessageEventArgs args)
    { 
        await ProcessMessagesAsync(args, null);
    }

    protected virtual async Task ProcessMessagesAsync(ProcessSessionMessageEventArgs args)
    { 
        await ProcessMessagesAsync(null, args);
    }

    private async Task ProcessMessagesAsync(ProcessMessageEventArgs nonSessionArgs, ProcessSessionMessageEventArgs sessionArgs)
    {
        string json = null;
        // Exactly one of the two args is non-null, and the session args are read first.
        var entityPath = sessionArgs?.EntityPath ?? nonSessionArgs.EntityPath;
        var message = sessionArgs?.Message ?? nonSessionArgs.Message;
        
        try
        {
            Log.Debug("Begin handling command on queue: {@EntityPath}", entityPath);
            json = message.Body.ToString();
            var headers = message.ApplicationProperties;
                
            // A non-empty DeadLetterSource header that names another entity path means the
            // resubmitted message belongs elsewhere, so it is completed and dropped here. For
            // example, a header of "queue-a" on a message arriving at "queue-b" is completed. A
            // missing, empty or non-string value falls through to normal handling.
            if (headers.TryGetValue("DeadLetterSource", out var headerValue))
            {
                // We have a resubmitted DeadLetterMessage
                var deadLetterSource = headerValue as string;
                if (!String.IsNullOrEmpty(deadLetterSource))
                {
                    if (deadLetterSource != entityPath)
                    {
                        Log.Debug("Resubmitted dead letter was not intended for me");
                        await CompleteMessage(nonSessionArgs, sessionArgs);
                        return;
                    }
                }
            }
                
            // A message whose type cannot be parsed is dead-lettered at once, with no retries.
            var messageType = HandlerHelpers.ParseMessageType(message);

            if (messageType == null)
            {
                if (sessionArgs != null)
                {
                    await HandlerHelpers.DeadLetter(new NullReferenceException("message type is null"), sessionArgs);
                    return;
                }
                
                await HandlerHelpers.DeadLetter(new NullReferenceException("message type is null"), nonSessionArgs);
                return;
            }


            // Messages of another type are completed, so they leave this queue instead of being
            // redelivered.
            if (messageType.IsEquivalent(typeof(TCommand)) == false)
            {
                Log.Warning("This message is not of type {@MessageType}. Ignoring. {@TenantId}", typeof(TCommand).Name, _tenantId);
                await CompleteMessage(nonSessionArgs, sessionArgs);
                return;
            }

            var command = JsonConvert.DeserializeObject<TCommand>(json);
            Log.Information("Handling command: {@Command}={@Json} {@TenantId}", typeof(TCommand).Name, json, this._tenantId);
            
            // The context gets the tenant chosen by GetAffectedTenantId, whichever args are
            // non-null, and the queue properties loaded at startup.
            var handlerResult = await _commandHandlerWithContext.Handle(command, CommandContextFactory.Build(
                this._tenantId,
                GetAffectedTenantId(command, _tenantId),
                sessionArgs,
                nonSessionArgs,
                _queueProperties));
            
            // When the handler reports failure without throwing, this method neither completes nor
            // dead-letters the message.
            if (handlerResult.WasSuccessful)
            {
                await CompleteMessage(nonSessionArgs, sessionArgs);
            }
        }
        catch (Exception ex)
        {
            // On the last allowed delivery the message is dead-lettered, and the exception is
            // swallowed. If the queue properties are null, 0 is used, so any delivery counts as
            // the last. With MaxDeliveryCount 5, deliveries 1 to 4 rethrow and delivery 5
            // dead-letters.
            if (message.DeliveryCount >= (_queueProperties?.MaxDeliveryCount ?? 0))
            {
                Log.Error(ex, "Error processing message of type: {@Command}={@Json}. Already attempted max number of retries. Creating DeadLetter.", typeof(TCommand).Name,
                    json);
                
                if (sessionArgs != null)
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
                Log.Error(ex, "Error processing message of type: {@Command}={@Json}. Retrying: {@DeliveryCount}/{@MaxDeliveryCount}", typeof(TCommand).Name,
                    json, message.DeliveryCount, _queueProperties?.MaxDeliveryCount ?? -1);
                // Rethrowing hands the exception back to the processor, so the message is not
                // completed here and can be delivered again.
                throw;
            }
        }
    }

    /// <summary>
    /// Only for the tenant id "pelsavik" is the affected tenant taken from the message, and then
    /// only if the command is ITenantAware. Every other tenant gets its own id back.
    /// </summary>
    private string GetAffectedTenantId(TCommand message, string tenantId)
    {
        // The comparison is ordinal and case-sensitive, so "PelsaVik" does not match.
        if (string.Equals(tenantId, "pelsavik"))
        {
            if (message is ITenantAware tenantAware)
            {
                return tenantAware.TenantId;
            }
        }

        return tenantId;
    }

    /// <summary>
    /// Closes whichever processor Initialize created, and skips any that is null.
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
    /// Called at startup and again from ProcessErrorAsync. Each call fetches the clients for the
    /// tenant, has the queue provider initialize the queue, and then reads the queue's properties
    /// from the admin client.
    /// </summary>
    private async Task<QueueProperties> GetOrCreateCommandQueueAsync()
    {
        var serviceBus = await _serviceBusClientProvider.GetServiceBusClients(_tenantId);
        var managementClient = serviceBus.AdminClient;
        await _queueProvider.Initialize(_tenantId, _queuePath, _description);
        var commandQueue = await managementClient.GetQueueAsync(_queuePath);
        return commandQueue;
    }

    /// <summary>
    /// For sessions, the session is released after completion, so the processor can go on to
    /// another session instead of keeping this one open.
    /// </summary>
    private async Task CompleteMessage(ProcessMessageEventArgs nonSessionArgs, ProcessSessionMessageEventArgs sessionArgs)
    {
        if (sessionArgs != null)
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
