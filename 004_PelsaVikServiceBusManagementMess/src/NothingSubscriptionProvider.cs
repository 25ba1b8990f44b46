/*
 * Subscription provider that touches nothing: Initialize ignores its arguments and immediately
 * returns a result with no subscription properties and a false flag.
 */
using Azure.Messaging.ServiceBus.Administration;

namespace PelsaVik.ServiceBus.Management.Messaging;

public class NothingSubscriptionProvider : ISubscriptionProvider
{
    public Task<SubscriptionInitializationResponse> Initialize(string tenantId, string topicPath,
        string subscriptionName,
        string? description,
        IReadOnlyCollection<CreateRuleOptions> desiredRules)
    {
        return Task.FromResult(new SubscriptionInitializationResponse(null, false));
    }
}
