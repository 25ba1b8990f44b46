/*
 * Carries the id of a tenant removed from the configured list.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public class TenantRemovedEventArgs(string tenantId) : System.EventArgs
{
    public string TenantId { get; set; } = tenantId;
}
