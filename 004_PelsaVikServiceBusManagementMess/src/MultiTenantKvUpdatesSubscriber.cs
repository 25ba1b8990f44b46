using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Medallion.Threading;
using Newtonsoft.Json.Linq;
using PelsaVik.KvStorage.Contracts.Messages;
using PelsaVik.KvStorage.SDK;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.Services.Common.SDK;
using Serilog;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Keeps one cached value per (key, tenant) pair. A KeyUpdated or KeyDeleted event evicts that
/// pair, so the next read goes back to the store. Callbacks are registered per pair as well.
/// </summary>
public class MultiTenantKvUpdatesSubscriber : IHandleEventWithContext<KeyUpdated>, IHandleEventWithContext<KeyDeleted>,
    IMultiTenantKvUpdatesSubscriber
{
    private const string TopicName = "kvupdates";

    private readonly IServiceBusListener _listener;

    public MultiTenantKvUpdatesSubscriber(
        string applicationName,
        ServiceBusConfiguration configuration,
        ArcFmServices arcFm,
        IDistributedLockProvider distributedLockProvider)
        : this(applicationName, new ServiceBusClientProvider(arcFm, null, configuration), arcFm, distributedLockProvider)
    {
    }

    /// <summary>
    ///     This is a dumb subscriber that just retains what it currently understands to be the kv store states
    /// </summary>
    public MultiTenantKvUpdatesSubscriber(
        string applicationName,
        IServiceBusClientProvider serviceBusClientProvider,
        ArcFmServices arcFm,
        IDistributedLockProvider distributedLockProvider)
    {
        _listener = new ServiceBusListener(
            applicationName,
            serviceBusClientProvider,
            new CustomSubscriptionProvider(serviceBusClientProvider, distributedLockProvider,
                cfg =>
                {
                    // Events here are not session-bound, and the bus removes the subscription
                    // after five idle minutes.
                    cfg.RequiresSession = false;
                    cfg.AutoDeleteOnIdle = TimeSpan.FromMinutes(5);
                }));
        _arcFm = arcFm;
    }

    /// <summary>
    ///     Direct Test Constructor
    /// </summary>
    public MultiTenantKvUpdatesSubscriber(
        IServiceBusListener serviceBusListener,
        ArcFmServices arcFm)
    {
        _listener = serviceBusListener;
        _arcFm = arcFm;
    }

    /// <summary>
    /// A null value is a cached "no value" from GetKeyOrNull. The entry's presence, not a null
    /// check, decides whether the store is queried.
    /// </summary>
    private readonly ConcurrentDictionary<(string key, string tenantId), JToken>
        _valuesCache = new();

    /// <summary>
    /// Exact-key callbacks, stored without a trailing '/'.
    /// </summary>
    private readonly ConcurrentDictionary<(string key, string tenantId), Func<KeyUpdate, Task>>
        _updatedEvents =
            new();

    /// <summary>
    /// Folder callbacks, stored with a trailing '/'. They fire only for keys directly inside that
    /// folder.
    /// </summary>
    private readonly ConcurrentDictionary<(string key, string tenantId), Func<KeyUpdate, Task>>
        _updatedFolderEvents =
            new();

    /// <summary>
    /// Recursive folder callbacks fire for keys at any depth below the folder.
    /// </summary>
    private readonly ConcurrentDictionary<(string key, string tenantId), Func<KeyUpdate, Task>>
        _updatedFolderEventsRecursive =
            new();

    /// <summary>
    /// Used as a set; only key presence matters.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _listeningTenants = new();
    private readonly ArcFmServices _arcFm;
    /// <summary>
    /// One semaphore serializes subscription setup for all tenants.
    /// </summary>
    private readonly SemaphoreSlim _guard = new(1);

    public async Task EnsureListening(string tenantId)
    {
        if (!_listeningTenants.ContainsKey(tenantId))
        {
            //for now we can have multiple clients for the same tenant therefore we need a
            //single check and double check to ensure we are locked to one listeners per
            //tenant kvupdate subscriber
            await _guard.WaitAsync();
            try
            {
                // Checked again under the semaphore because another caller may have subscribed
                // this tenant while this one waited.
                if (!_listeningTenants.ContainsKey(tenantId))
                {
                    Log.Information("KvUpdatesSubscriber:{@TenantId}:Subscribing to events", tenantId);
                    await _listener.SubscribeToMulticastEvent<KeyUpdated>(this, tenantId, TopicName);
                    await _listener.SubscribeToMulticastEvent<KeyDeleted>(this, tenantId, TopicName);
                    // The tenant is marked only after both subscriptions return. If either throws,
                    // the tenant stays unmarked and the next call tries again.
                    _listeningTenants[tenantId] = tenantId;
                }
            }
            finally
            {
                _guard.Release();
            }
        }
    }

    public async Task<T> GetKey<T>(string key, string tenantId)
    {
        // Subscribing before the read lets an event that arrives after the fetch evict the value
        // just cached.
        await EnsureListening(tenantId);
        if (_valuesCache.TryGetValue((key, tenantId), out var cached))
        {
            Log.Information("KvUpdatesSubscriber:{@TenantId}:GetKey using cached value {@key}", tenantId, key);
            return cached.ToObject<T>();
        }

        var response = await _arcFm.KvStorage(tenantId).Kv.GetKeyAsync(key);
        _valuesCache[(key, tenantId)] = response.Value;
        return response.Value.ToObject<T>();
    }

    public async Task<T> GetKeyOrNull<T>(string key, string tenantId)
    {
        await EnsureListening(tenantId);
        if (_valuesCache.TryGetValue((key, tenantId), out var cached))
        {
            Log.Information("KvUpdatesSubscriber:{@TenantId}:GetKey using cached value {@key}", tenantId, key);
            // A null entry means the store had no value, so default is returned without calling
            // the store again.
            return cached == null ? default : cached.ToObject<T>();
        }

        var response = await _arcFm.KvStorage(tenantId).Kv.GetKeyOrNullAsync(key);
        if (response == null)
        {
            Log.Information("KvUpdatesSubscriber:{@TenantId}:GetKey value is null {@key}", tenantId, key);
            _valuesCache[(key, tenantId)] = null;
        }
        else
        {
            _valuesCache[(key, tenantId)] = response.Value;
        }

        return response?.Value == null ? default : response.Value.ToObject<T>();
    }

    /// <summary>
    /// Returns before the callback is stored, because storing waits for the tenant's subscriptions.
    /// Key "a/b/" is stored as "a/b".
    /// </summary>
    public void ListenForKeyUpdate(string key, string tenantId, Func<KeyUpdate, Task> callBackEvent)
    {
        if (_updatedEvents.ContainsKey((RemoveTrailingWhack(key), tenantId)))
        {
            // Each key and tenant pair takes one callback; registering again for a stored pair
            // throws.
            throw new NotSupportedException("multiple subscriptions to the same key is not supported");
        }

        //need to prevent creating race conditions where we receive a message before we've finished listening
        EnsureListening(tenantId).ContinueWith(t => { _updatedEvents[(RemoveTrailingWhack(key), tenantId)] = callBackEvent; });
    }

    /// <summary>
    /// Folder "cfg" is stored as "cfg/".
    /// </summary>
    public void ListenForFolderUpdate(string key,
        string tenantId, bool recursive,
        Func<KeyUpdate, Task> callBackEvent)
    {
        if (_updatedFolderEventsRecursive.ContainsKey((AppendTrailingWhack(key), tenantId)) || _updatedFolderEvents.ContainsKey((AppendTrailingWhack(key), tenantId)))
        {
            throw new NotSupportedException("multiple subscriptions to the same key is not supported");
        }

        //need to prevent creating race conditions where we receive a message before we've finished listening
        EnsureListening(tenantId).ContinueWith(t =>
        {
            if (recursive)
            {
                _updatedFolderEventsRecursive[(AppendTrailingWhack(key), tenantId)] = callBackEvent;
            }
            else
            {
                _updatedFolderEvents[(AppendTrailingWhack(key), tenantId)] = callBackEvent;
            }
        });
    }

    private static string AppendTrailingWhack(string key)
    {
        // Null becomes the empty string, which names the root. Non-recursive, it matches keys with
        // no '/'; recursive, it matches every key.
        var folder = key ?? string.Empty;

        if (!string.IsNullOrEmpty(folder) && !folder.EndsWith("/"))
        {
            folder += "/";
        }

        return folder;
    }

    /// <summary>
    /// Only one trailing '/' is removed: "a/b//" becomes "a/b/".
    /// </summary>
    private static string RemoveTrailingWhack(string key)
    {
        var folder = key ?? string.Empty;

        if (!string.IsNullOrEmpty(folder) && folder.EndsWith("/"))
        {
            folder = folder.Remove(folder.Length - 1, 1);
        }

        return folder;
    }

    //allows broadcast events to be captured from any tenant, when using a multitenant listener we must expect an always receive all 
    //messages from the correct tenant queue.  therefore if the tenant is the pelsavik one, we must use the origin tenant id from 
    //the message to process correctly.  we use the context tenant id for all other configured listeners as the tenantid could come as anything
    //when listening for a shared message topic across multiple tenants
    async Task<HandleResult> IHandleEventWithContext<KeyUpdated>.Handle(KeyUpdated message, EventContext context)
    {
        var tenantId = context.TenantId;
        if (tenantId == "pelsavik")
        {
            tenantId = message.TenantId;
        }

        Log.Information("KvUpdatesSubscriber:{@TenantId}:IHandleEvent KeyUpdated {@key}", tenantId, message.Key);
        // Evicted before callbacks run, so a callback that reads the key fetches it from the
        // store.
        _valuesCache.TryRemove((message.Key, tenantId), out _);
        await RaiseEvents(message.Key, false, message.TenantId, context);

        return HandleResult.Success;
    }

    async Task<HandleResult> IHandleEventWithContext<KeyDeleted>.Handle(KeyDeleted message, EventContext context)
    {
        var tenantId = context.TenantId;
        if (tenantId == "pelsavik")
        {
            tenantId = message.TenantId;
        }

        Log.Information("KvUpdatesSubscriber:{@TenantId}:IHandleEvent KeyDeleted {@key}", tenantId, message.Key);
        // A delete also evicts rather than caching null, so GetKeyOrNull asks the store again.
        _valuesCache.TryRemove((message.Key, tenantId), out _);
        await RaiseEvents(message.Key, true, message.TenantId, context);

        return HandleResult.Success;
    }

    /// <summary>
    /// Callbacks run in a fixed order: direct-folder, then recursive-folder, then exact-key. Each
    /// is awaited in turn, so an exception stops the rest. Registrations are matched on the context
    /// tenant id as received, before any mapping.
    /// </summary>
    private async Task RaiseEvents(string messageKey, bool delete, string messageTenantId, EventContext context)
    {
        // "a/b/c" gives folder "a/b/". A key with no '/' gives "".
        var folder = messageKey.Substring(0, messageKey.LastIndexOf("/") + 1);

        var updatedFolderEvents = _updatedFolderEvents.Keys.Where(k => k.key.Equals(folder) && k.tenantId.Equals(context.TenantId)).ToList();
        foreach (var key in updatedFolderEvents)
        {
            Log.Debug("KvUpdatesSubscriber:{@TenantId}:RaiseEvents {@messageKey} for tenant {@messageTenantId}", context.TenantId, messageKey,
                messageTenantId);
            //for multitenant we map pelsavik to the message tenant id, for other we use the bound context tenant id
            var tenantId = context.TenantId;
            if (tenantId == "pelsavik")
            {
                tenantId = messageTenantId;
            }

            await _updatedFolderEvents[key].Invoke(new KeyUpdate(messageKey, tenantId, delete));
        }


        // A recursive registration matches when the key's folder starts with it: "a/" matches
        // "a/b/c" through folder "a/b/".
        var updatedFolderEventsRecursive = _updatedFolderEventsRecursive.Keys
            .Where(k => folder.StartsWith(k.key) && k.tenantId.Equals(context.TenantId)).ToList();
        foreach (var key in updatedFolderEventsRecursive)
        {
            Log.Debug("KvUpdatesSubscriber:{@TenantId}:RaiseEvents {@messageKey} for tenant {@messageTenantId}", context.TenantId, messageKey,
                messageTenantId);
            //for multitenant we map pelsavik to the message tenant id, for other we use the bound context tenant id
            var tenantId = context.TenantId;
            if (tenantId == "pelsavik")
            {
                tenantId = messageTenantId;
            }

            await _updatedFolderEventsRecursive[key].Invoke(new KeyUpdate(messageKey, tenantId, delete));
        }

        var updatedEvents = _updatedEvents.Keys.Where(k => k.key.Equals(messageKey) && k.tenantId.Equals(context.TenantId)).ToList();
        foreach (var key in updatedEvents)
        {
            Log.Debug("KvUpdatesSubscriber:{@TenantId}:RaiseEvents {@messageKey} for tenant {@messageTenantId}", context.TenantId, messageKey,
                messageTenantId);
            //for multitenant we map pelsavik to the message tenant id, for other we use the bound context tenant id
            var tenantId = context.TenantId;
            if (tenantId == "pelsavik")
            {
                tenantId = messageTenantId;
            }

            await _updatedEvents[key].Invoke(new KeyUpdate(messageKey, tenantId, delete));
        }
    }

    /// <summary>
    /// Only the listener stops; cached values and callbacks are kept.
    /// </summary>
    public async Task Stop()
    {
        if (_listener != null)
        {
            await _listener.Stop();
        }
    }
}
