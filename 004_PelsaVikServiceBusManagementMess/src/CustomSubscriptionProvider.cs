/*
 * Creates a tenant's topic subscription if it is missing and brings its rules into line with a
 * desired set. Initialize resolves the tenant's admin client and takes a distributed lock named
 * after the tenant, topic and subscription. Only while it holds that lock does it create the
 * subscription and call DeployDesiredRuleState to reconcile the rules. Whether or not the lock was
 * won, it ends by returning the subscription's properties together with a flag saying whether this
 * call did the work.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Medallion.Threading;

namespace PelsaVik.ServiceBus.Management.Messaging;

public class CustomSubscriptionProvider : ISubscriptionProvider
{
    /// <summary>
    /// Name of the rule Service Bus adds to every new subscription, which accepts all messages.
    /// </summary>
    private const string DefaultRuleName = "$Default";

    private readonly IServiceBusClientProvider _clientProvider;
    /// <summary>
    /// Caller's hook; it runs after the built-in defaults, so it can change any of them before
    /// creation.
    /// </summary>
    private readonly Action<CreateSubscriptionOptions> _setOptions;
    private readonly IDistributedLockProvider _distributedLockProvider;

    public CustomSubscriptionProvider(IServiceBusClientProvider clientProvider,
        IDistributedLockProvider? distributedLockProvider,
        Action<CreateSubscriptionOptions> setOptions)
    {
        _clientProvider = clientProvider;
        _setOptions = setOptions;
        // A missing lock provider is replaced by a no-op one, so callers can pass null.
        _distributedLockProvider = distributedLockProvider ?? new NoOpDistributedLockProvider();
    }

    public async Task<SubscriptionInitializationResponse> Initialize(string tenantId, string topicName,
        string subscriptionName,
        string? description, IReadOnlyCollection<CreateRuleOptions> desiredRules)
    {
        // A null rule collection is treated as empty.
        desiredRules ??= Enumerable.Empty<CreateRuleOptions>().ToArray();
        var update = false;
        SubscriptionProperties? newSub = null; 
        var serviceBusClient = await _clientProvider.GetServiceBusClients(tenantId); 
        var administratorClient = serviceBusClient.AdminClient; 
        // Lock key example: tenant t1, topic orders and subscription billing give
        // t1@orders/billing. TryAcquireAsync yields null when the lock is not obtained, so a
        // concurrent caller skips the setup below.
        using var sbLock = await _distributedLockProvider
                         .CreateLock($"{tenantId}@{topicName}/{subscriptionName}")
                         .TryAcquireAsync();
        if (sbLock != null)
        {
            try
            {
                var subExists = await administratorClient.SubscriptionExistsAsync(topicName, subscriptionName);
                if (!subExists)
                {
                    // New subscriptions require sessions, batch operations and dead-letter
                    // messages whose filter evaluation throws. They are removed after seven days
                    // idle.
                    var subscriptionOptions = new CreateSubscriptionOptions(topicName, subscriptionName)
                    {
                        RequiresSession = true,
                        EnableBatchedOperations = true,
                        EnableDeadLetteringOnFilterEvaluationExceptions = true,
                        AutoDeleteOnIdle = TimeSpan.FromDays(7)
                    };

                    if (description != null)
                    {
                        subscriptionOptions.UserMetadata = description;
                    }

                    // Runs after the defaults and the description are applied, so values set here
                    // win.
                    _setOptions(subscriptionOptions);
                    newSub = await administratorClient.CreateSubscriptionAsync(subscriptionOptions);

                    if (desiredRules.Any())
                    {
                        // When explicit rules are wanted, the catch-all $Default rule is removed
                        // right after creation.
                        await administratorClient.DeleteRuleAsync(topicName, subscriptionName, DefaultRuleName);
                    }
                }

                // Reconciliation also runs for subscriptions that already existed, so rule changes
                // reach them too.
                await DeployDesiredRuleState(administratorClient, topicName, subscriptionName, desiredRules);
                // Set only when creation and rule deployment both finish. An already-exists error
                // from a concurrent creator is swallowed below and leaves it false.
                update = true;
            }
            catch (ServiceBusException sbe) when (sbe.Reason == ServiceBusFailureReason.MessagingEntityAlreadyExists)
            {
                // ignored
            }
            finally
            {
                try
                {
                    // Errors while releasing the lock are swallowed so they do not replace the
                    // result.
                    await sbLock.DisposeAsync();
                }
                catch (Exception)
                {
                    //nothing to release
                }
            }
        }

        // When this call did not create the subscription, because it already existed or the lock
        // was not won, its current properties are read from the service.
        newSub ??= await administratorClient.GetSubscriptionAsync(topicName, subscriptionName);
        return new SubscriptionInitializationResponse(newSub, update);
    }

    /// <summary>
    /// Reconciles the subscription's rules with desiredRules: rules that exist but are not desired
    /// are deleted, and rules that are desired but absent are created. For example, current
    /// {$Default, A} and desired {A, B} delete $Default and create B. An empty desired set deletes
    /// every current rule.
    /// </summary>
    private async Task DeployDesiredRuleState(ServiceBusAdministrationClient adminClient, string topicName,
        string subscriptionName,
        IReadOnlyCollection<CreateRuleOptions> desiredRules)
    {
        // load current state
        var currentRules = new List<CreateRuleOptions>();
        await using (var enumerator = adminClient.GetRulesAsync(topicName, subscriptionName).GetAsyncEnumerator())
        {
            while (await enumerator.MoveNextAsync())
            {
                var currentRule = enumerator.Current;
                // Copying Action, Filter and Name into CreateRuleOptions puts current and desired
                // rules in one type, so Except can compare them.
                currentRules.Add(new CreateRuleOptions
                    { Action = currentRule.Action, Filter = currentRule.Filter, Name = currentRule.Name });
            }
        }

        var rulesToCreate = desiredRules.Except(currentRules);
        var rulesToDelete = currentRules.Except(desiredRules);

        // Deletes run before creates, so a desired rule can reuse the name of a rule being
        // removed.
        foreach (var currentRuleOptions in rulesToDelete)
        {
            await adminClient.DeleteRuleAsync(topicName, subscriptionName: subscriptionName,
                ruleName: currentRuleOptions.Name);
        }

        foreach (var ruleOptions in rulesToCreate)
        {
            // An already-exists error, for example from a concurrent reconciliation, is ignored,
            // and the remaining rules are still created.
            try
            {
                await adminClient.CreateRuleAsync(topicName, subscriptionName, ruleOptions);
            }
            catch (ServiceBusException sbe) when (sbe.Reason == ServiceBusFailureReason.MessagingEntityAlreadyExists)
            {
                // ignored
            }
        }
    }
}
