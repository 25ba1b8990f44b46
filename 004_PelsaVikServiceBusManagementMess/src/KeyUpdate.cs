/*
 * Immutable notice of one key change: which key, which tenant, and whether it was deleted.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public class KeyUpdate
{
    public KeyUpdate(string key, string tenantId, bool wasDeleted)
    {
        Key = key;
        TenantId = tenantId;
        WasDeleted = wasDeleted;
    }

    public string Key { get; }
    public string TenantId { get; }
    public bool WasDeleted { get; }
}
