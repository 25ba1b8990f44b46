/*
 * Carries the tenant ids of an event together with the received message and the properties of its
 * subscription, so an event handler can inspect the message and dead-letter it. The factory
 * chooses the session or non-session subclass by whichever event args are non-null. Each subclass
 * hands dead-lettering to HandlerHelpers.DeadLetter with the args it holds. WillDeadLetterOnFault
 * compares the delivery count with the subscription's MaxDeliveryCount.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;

namespace PelsaVik.ServiceBus.Management.Messaging;

public abstract class EventContext
{
    public string TenantId { get; }
    public string AffectedTenantId { get; }

    public abstract Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties);

    /// <summary>
    /// Passes null additional properties to the subclass override.
    /// </summary>
    public virtual Task<HandleResult> DeadLetterMessageAsync(Exception ex) => DeadLetterMessageAsync(ex, null);

    public abstract ServiceBusReceivedMessage RawMessage { get; }

    public abstract SubscriptionProperties SubscriptionProperties { get; }

    /// <summary>
    /// True on the last delivery the subscription allows. With MaxDeliveryCount 10, DeliveryCount
    /// 10 gives true. SubscriptionProperties must be non-null.
    /// </summary>
    public bool WillDeadLetterOnFault()
    {
        return RawMessage.DeliveryCount >= SubscriptionProperties.MaxDeliveryCount;
    }

    protected EventContext(string tenantId, string affectedTenantId)
    {
        TenantId = tenantId;
        AffectedTenantId = affectedTenantId;
    }
}

internal static class EventContextFactory
{
    /// <summary>
    /// Session args take precedence. With both args null, the non-session constructor throws
    /// ArgumentNullException.
    /// </summary>
    public static EventContext Build(string tenantId, string affectedTenantId, ProcessSessionMessageEventArgs sessionMessageEventArgs, ProcessMessageEventArgs processArgs, SubscriptionProperties properties)
    {
        if (sessionMessageEventArgs != null)
        {
            return new SessionEventContext(tenantId, affectedTenantId, sessionMessageEventArgs, properties);
        }

        return new NonSessionEventContext(tenantId, affectedTenantId, processArgs, properties);
    }
}

public class SessionEventContext : EventContext
{
    public ProcessSessionMessageEventArgs MessageEventArgs { get; }

    internal SessionEventContext(string tenantId,
        string affectedTenantId,
        ProcessSessionMessageEventArgs session,
        SubscriptionProperties properties) : base(tenantId, affectedTenantId)
    {
        // Only the args are null-checked, so the subscription properties may be stored as null.
        MessageEventArgs = session ?? throw new ArgumentNullException(nameof(session));
        RawMessage = session.Message;
        SubscriptionProperties = properties;
    }

    public override async Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties)
    {
        return await HandlerHelpers.DeadLetter(ex, MessageEventArgs, additionalProperties);
    }

    public override ServiceBusReceivedMessage RawMessage { get; }
    public override SubscriptionProperties SubscriptionProperties { get; }
}

public class NonSessionEventContext : EventContext
{
    public ProcessMessageEventArgs MessageEventArgs { get; }

    internal NonSessionEventContext(string tenantId,
                                            string affectedTenantId,
        ProcessMessageEventArgs eventArgs,
        SubscriptionProperties properties)
        : base(tenantId, affectedTenantId)
    {
        // The message is taken from the args, so RawMessage and MessageEventArgs always refer to
        // the same delivery.
        MessageEventArgs = eventArgs ?? throw new ArgumentNullException(nameof(eventArgs));
        RawMessage = eventArgs.Message;
        SubscriptionProperties = properties;
    }

    public override async Task<HandleResult> DeadLetterMessageAsync(Exception ex, Dictionary<string, object> additionalProperties)
    {
        return await HandlerHelpers.DeadLetter(ex, MessageEventArgs, additionalProperties);
    }

    public override ServiceBusReceivedMessage RawMessage { get; }
    public override SubscriptionProperties SubscriptionProperties { get; }
}
