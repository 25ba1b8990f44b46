/*
 * Contract for preparing a tenant's topic subscription with a description and a desired rule set,
 * returning its initialization result.
 */
using Azure.Messaging.ServiceBus.Administration;

namespace PelsaVik.ServiceBus.Management.Messaging;

public interface ISubscriptionProvider
{
    Task<SubscriptionInitializationResponse> Initialize(string tenantId, string topicName, string subscriptionName,
        string? description, IReadOnlyCollection<CreateRuleOptions> desiredRules);
}
