/*
 * Bundles the tenant ids of a command with the received Service Bus message and the properties of
 * its queue, so a command handler can inspect the message and dead-letter it. The factory chooses
 * the session or non-session subclass by whichever event args are non-null. Each subclass keeps
 * its own event args, so dead-lettering goes through HandlerHelpers.DeadLetter with the matching
 * kind of args. WillDeadLetterOnFault tells a handler whether a failure on this delivery would end
 * in the dead-letter queue.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;

namespace PelsaVik.ServiceBus.Management.Messaging;

public abstract class CommandContext
{
    public string TenantId { get; }
    public string AffectedTenantId { get; }

    /// <summary>
    /// Subclasses send the message to the dead-letter queue through the event args they hold. The
    /// one-argument overload passes null for the additional properties.
    /// </summary>
    public abstract Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties);
    public virtual Task<HandleResult> DeadLetterMessageAsync(Exception ex) => DeadLetterMessageAsync(ex, null);

    public abstract ServiceBusReceivedMessage RawMessage { get; }
    public abstract QueueProperties QueueProperties { get; }

    /// <summary>
    /// True when this delivery is the last one the queue allows. With MaxDeliveryCount 5,
    /// DeliveryCount 5 gives true and 4 gives false. QueueProperties must be non-null here, because
    /// there is no fallback value.
    /// </summary>
    public bool WillDeadLetterOnFault()
    {
        return RawMessage.DeliveryCount >= QueueProperties.MaxDeliveryCount;
    }

    protected CommandContext(string tenantId, string affectedTenantId)
    {
        TenantId = tenantId;
        AffectedTenantId = affectedTenantId;
    }
}

internal static class CommandContextFactory
{
    /// <summary>
    /// Session args win when both are given. If the session args are null and processArgs is also
    /// null, the non-session constructor throws ArgumentNullException.
    /// </summary>
    public static CommandContext Build(string tenantId, string affectedTenantId, ProcessSessionMessageEventArgs sessionMessageEventArgs, ProcessMessageEventArgs processArgs, QueueProperties properties)
    {
        if (sessionMessageEventArgs != null)
        {
            return new SessionCommandContext(tenantId, affectedTenantId, sessionMessageEventArgs, properties);
        }

        return new NonSessionCommandContext(tenantId, affectedTenantId, processArgs, properties);
    }
}


public class SessionCommandContext : CommandContext
{

    internal SessionCommandContext(string tenantId,
                                    string affectedTenantId,
                                    ProcessSessionMessageEventArgs session,
                                    QueueProperties properties)
        : base(tenantId, affectedTenantId)
    {
        // Only the event args are null-checked, so properties may be stored as null.
        SessionMessageEventArgs = session ?? throw new ArgumentNullException(nameof(session));
        RawMessage = session.Message;
        QueueProperties = properties;
    }

    public ProcessSessionMessageEventArgs SessionMessageEventArgs { get; }

    public override async Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties)
    {
        return await HandlerHelpers.DeadLetter(ex, SessionMessageEventArgs, additionalProperties);
    }
    
    public override ServiceBusReceivedMessage RawMessage { get; }
    public override QueueProperties QueueProperties { get; }
}

public class NonSessionCommandContext : CommandContext
{
    internal NonSessionCommandContext(string tenantId,
                                    string affectedTenantId,
                                    ProcessMessageEventArgs eventArgs,
                                    QueueProperties properties)
        : base(tenantId, affectedTenantId)
    {
        // As in the session context, only the event args are checked for null, and the message is
        // taken from them.
        MessageEventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
        RawMessage = eventArgs.Message;
        QueueProperties = properties;
    }

    public ProcessMessageEventArgs MessageEventArgs { get; }

    public override async Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties)
    {
        return await HandlerHelpers.DeadLetter(ex, MessageEventArgs, additionalProperties);
    }

    public override ServiceBusReceivedMessage RawMessage { get; }
    public override QueueProperties QueueProperties { get; }
}
