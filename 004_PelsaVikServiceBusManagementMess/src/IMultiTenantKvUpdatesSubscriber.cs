/*
 * Reads key-value entries per tenant and registers callbacks for changes to a single key or a
 * folder, optionally recursive. A Stop method is also declared.
 */
namespace PelsaVik.ServiceBus.Management.Messaging;

public interface IMultiTenantKvUpdatesSubscriber
{
    Task<T> GetKey<T>(string key, string tenantId);

    Task<T> GetKeyOrNull<T>(string key, string tenantId);

    void ListenForKeyUpdate(string key, string tenantId, Func<KeyUpdate, Task> callBackEvent);

    void ListenForFolderUpdate(string key, string tenantId, bool recursive, Func<KeyUpdate, Task> callBackEvent);

    Task Stop();
}
