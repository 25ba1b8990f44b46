/*
 * Construction blocks until the key-value listener is registered and the first tenant list has
 * been loaded. A failure in that load is rethrown from the constructor. After that, each key
 * update re-reads the whole list, updates the concurrent set of tenant ids, and raises the removal
 * and addition events for the difference.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using PelsaVik.Services.Common.Security;

namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Keeps the live tenant list from the "pelsavik" key-value entry and raises an event for each
/// tenant added or removed.
/// </summary>
[UsedImplicitly]
public class KvTenantListSubscriber : ITenantListSubscriber, ITenantIdListProvider
{
    private const string PelsaVik = "pelsavik";

    private readonly ManualResetEvent _initializationCompleted = new(false);
    private readonly ConcurrentDictionary<string, string> _tenants = [];
    private readonly IMultiTenantKvUpdatesSubscriber _multiTenantKvUpdatesSubscriber;
    private readonly string _key;
    private volatile bool _initializationFaulted;

    public KvTenantListSubscriber(IMultiTenantKvUpdatesSubscriber multiTenantKvUpdatesSubscriber, string key)
    {
        _multiTenantKvUpdatesSubscriber = multiTenantKvUpdatesSubscriber;
        _key = key;

        // The load runs on the thread pool while the constructor waits on the reset event, which
        // the finally block always sets. If the load faulted, waiting on the task synchronously
        // rethrows its exception here.
        var listener = Task.Run(EnsureListening);
        _initializationCompleted.WaitOne();
        if (_initializationFaulted)
        {
            listener.GetAwaiter().GetResult();
        }
    }

    private async Task EnsureListening()
    {
        try
        {
            // The listener is registered before the first read, so a change made during that read
            // still triggers CallBackEvent.
            _multiTenantKvUpdatesSubscriber.ListenForKeyUpdate(_key, PelsaVik, CallBackEvent);
            var tenantIds = (await _multiTenantKvUpdatesSubscriber.GetKey<ConfiguredTenants>(_key, PelsaVik)).Tenants;
            foreach (var tenantId in tenantIds)
            {
                _tenants.TryAdd(tenantId, tenantId);
            }
        }
        catch (Exception)
        {
            _initializationFaulted = true;
            throw;
        }
        finally
        {
            _initializationCompleted.Set();
        }
    }

    public event System.EventHandler<TenantAddedEventArgs> TenantAdded;
    
    public event System.EventHandler<TenantRemovedEventArgs> TenantRemoved;

    /// <summary>
    /// ConcurrentDictionary.Keys returns a snapshot, so callers get a copy rather than a live view.
    /// </summary>
    public ICollection<string> TenantIds => _tenants.Keys;
    
    private async Task CallBackEvent(KeyUpdate arg)
    {
        var currentlyConfiguredTenants = await _multiTenantKvUpdatesSubscriber.GetKey<ConfiguredTenants>(_key, PelsaVik);
        // The differences are taken before the set changes. For example, holding {a, b} while {b,
        // c} is configured removes a and adds c. The update argument is not inspected; the key is
        // read again every time.
        var tenantsToRemove = TenantIds.Except(currentlyConfiguredTenants.Tenants).ToList();
        var tenantsToAdd = currentlyConfiguredTenants.Tenants.Except(TenantIds).ToList();
        
        foreach (var tenantId in currentlyConfiguredTenants.Tenants)
        {
            _tenants.TryAdd(tenantId, tenantId);
        }

        foreach (var tenantId in tenantsToRemove)
        {
            _tenants.TryRemove(tenantId, out _);
        }
        
        tenantsToRemove.ForEach(tenantId => TenantRemoved?.Invoke(this, new TenantRemovedEventArgs(tenantId)));
        tenantsToAdd.ForEach(tenantId => TenantAdded?.Invoke(this, new TenantAddedEventArgs(tenantId)));
    }
}
