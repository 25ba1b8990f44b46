/*
 * Carries the id of a tenant added to the configured list.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public class TenantAddedEventArgs(string tenantId) : System.EventArgs
{
    public string TenantId { get; private set; } = tenantId;
}
