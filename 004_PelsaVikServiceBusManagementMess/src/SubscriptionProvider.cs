using Azure.Messaging.ServiceBus.Administration;
using Medallion.Threading;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Represents a response to a subscription initialization request.
/// </summary>
public class SubscriptionInitializationResponse
{
    /// <summary>
    /// Internal, so only this assembly reports whether a subscription was created or updated.
    /// </summary>
    internal SubscriptionInitializationResponse(SubscriptionProperties subscription, bool createdOrUpdated)
    {
        Subscription = subscription;
        CreatedOrUpdated = createdOrUpdated;
    }

    /// <summary>
    /// Represents the properties of a subscription.
    /// </summary>
    public SubscriptionProperties Subscription { get; }

    /// <summary>
    /// Represents a value indicating whether an item was created or updated.
    /// </summary>
    public bool CreatedOrUpdated { get; }
}

/// <summary>
/// Default implementation of the ISubscriptionProvider interface.
/// </summary>
public class DefaultSubscriptionProvider : ISubscriptionProvider
{
    private readonly ISubscriptionProvider _subscriptionProviderImplementation;

    /// <summary>
    /// Represents a provider for subscriptions using the default implementation.
    /// </summary>
    public DefaultSubscriptionProvider(
        IServiceBusClientProvider clientProvider,
        IDistributedLockProvider distributedLockProvider = null)
    {
        // Wraps the custom provider with an empty configuration callback, so subscriptions get no
        // extra settings. A null lock provider is passed through unchanged.
        _subscriptionProviderImplementation =
            new CustomSubscriptionProvider(clientProvider, distributedLockProvider, _ => { });
    }


    /// <summary>
    /// Initializes a subscription with the specified tenant ID, topic name, subscription name, description, and desired rules.
    /// </summary>
    /// <param name="tenantId">The tenant ID of the subscription.</param>
    /// <param name="topicName">The name of the topic.</param>
    /// <param name="subscriptionName">The name of the subscription.</param>
    /// <param name="description">The description of the subscription.</param>
    /// <param name="desiredRules">The desired rules for the subscription.</param>
    /// <returns>
    /// A task representing the asynchronous operation. The task result contains a <see cref="SubscriptionInitializationResponse"/>
    /// object that contains the initialized subscription and its rules.
    /// </returns>
    public Task<SubscriptionInitializationResponse> Initialize(string tenantId, string topicName,
        string subscriptionName,
        string description, IReadOnlyCollection<CreateRuleOptions> desiredRules)
    {
        // Pure delegation: the rule reconciliation and any locking happen in the wrapped provider.
        return _subscriptionProviderImplementation.Initialize(tenantId, topicName, subscriptionName, description,
            desiredRules);
    }
}
