using PelsaVik.Services.Common.Security;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Tenant ids come from ITenantIdListProvider, and add or remove events fire when the list changes.
/// </summary>
public interface ITenantListSubscriber : ITenantIdListProvider
{
    /// <summary>
    /// Event to fire when the tenant list is updated to add tenant ids
    /// Also can fire immediately if we are coming on as a new process
    /// </summary>
    event System.EventHandler<TenantAddedEventArgs>? TenantAdded;
    
    /// <summary>
    /// Event to fire when the tenant list is updated to remove tenant ids
    /// </summary>
    event System.EventHandler<TenantRemovedEventArgs>? TenantRemoved;
}
