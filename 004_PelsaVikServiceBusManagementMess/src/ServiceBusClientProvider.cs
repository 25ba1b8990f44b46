/*
 * Builds Service Bus client and admin client pairs per tenant and caches them for the life of the
 * provider. When the configuration has a connection string override, one shared pair, stored under
 * a reserved key, is returned for every tenant. Otherwise each tenant's connection string is read
 * from its key-value storage under "PelsaVik.ServiceBus/General", field connectionString. A single
 * semaphore serializes creation, and each key is checked again after waiting, so each pair is
 * built only once.
 */
using System.Collections.Concurrent;

using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;

using PelsaVik.KvStorage.SDK;
using PelsaVik.ServiceBus.Management.Messaging.Configuration;
using PelsaVik.ServiceBus.Management.Messaging.Exceptions;
using PelsaVik.Services.Common.SDK;


namespace PelsaVik.ServiceBus.Management.Messaging;

/// <summary>
/// Bundles the two clients with the connection string they were built from.
/// </summary>
public record ServiceBusClients(ServiceBusClient Client, ServiceBusAdministrationClient AdminClient, string ConnectionString);

public class ServiceBusClientProvider : IServiceBusClientProvider {
    private readonly ServiceBusConfiguration  _serviceBusConfig;
    private readonly ArcFmServices            _arcFm;
    private readonly ServiceBusRetryOptions   _serviceBusRetryOptions;

    /// <summary>
    /// Cache key for the override pair. Once this key is present, its pair is returned whatever
    /// tenantId is asked for.
    /// </summary>
    private const string OverriddenKey = "__overridden";
    
    readonly ConcurrentDictionary<string, ServiceBusClients> _cachedClients = new();

    /// <summary>
    /// One semaphore serves all keys, so creating clients for different tenants also happens one at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _lockObj = new (1);

    public ServiceBusClientProvider(ArcFmServices client, ServiceBusRetryOptions serviceBusRetryOptions = null, ServiceBusConfiguration serviceBusConfig = null) {
        _arcFm                  = client;
        _serviceBusRetryOptions = serviceBusRetryOptions ?? new ServiceBusRetryOptions();
        _serviceBusConfig       = serviceBusConfig;
    }

    public async Task<ServiceBusClients> GetServiceBusClients(string tenantId) {
        // Options are built on every call but are used only when a new pair is created. Transport
        // defaults to AmqpTcp when no configuration or transport type is given.
        var options = new ServiceBusClientOptions {
            TransportType = _serviceBusConfig?.TransportType ?? ServiceBusTransportType.AmqpTcp,
            RetryOptions = _serviceBusRetryOptions
        };

        if (_cachedClients.ContainsKey(OverriddenKey)) {
            return _cachedClients[OverriddenKey];
        }

        if (!string.IsNullOrWhiteSpace(_serviceBusConfig?.ConnectionStringOverride) && !_cachedClients.ContainsKey(OverriddenKey)) {
            await _lockObj.WaitAsync();

            try {
                // Checked again under the semaphore because another caller may have created the
                // override clients while this one waited; that caller's clients are returned.
                if (!string.IsNullOrWhiteSpace(_serviceBusConfig?.ConnectionStringOverride) && !_cachedClients.ContainsKey(OverriddenKey)) {
                    var clients = new ServiceBusClients(new ServiceBusClient(_serviceBusConfig.ConnectionStringOverride, options), new ServiceBusAdministrationClient(_serviceBusConfig.ConnectionStringOverride), _serviceBusConfig.ConnectionStringOverride);
            
                    _cachedClients[OverriddenKey] = clients;
                }

                return _cachedClients[OverriddenKey];
            }
            finally {
                _lockObj.Release();
            }
        }
        
        if (!_cachedClients.ContainsKey(tenantId)) {
            await _lockObj.WaitAsync();
        
            try {
                //Check again because it could have been added on another thread after we passed the first check but before we got the lock
                if (!_cachedClients.ContainsKey(tenantId)) {
                    // A missing setting or a missing connectionString field throws before anything
                    // is cached, so the next call for this tenant repeats the lookup.
                    var setting = await _arcFm.KvStorage(tenantId).Kv.GetKeyOrNullAsync("PelsaVik.ServiceBus/General");
                    if (setting?.Value?["connectionString"] is not { } v) {
                        throw new MissingConnectionStringException(tenantId);
                    }

                    var connectionString = v.ToString();
                    
                    var clients = new ServiceBusClients(new ServiceBusClient(connectionString, options), new ServiceBusAdministrationClient(connectionString), connectionString);
        
                    _cachedClients[tenantId] = clients;
                }
            }
            finally {
                _lockObj.Release();
            }
        }

        // When this line is reached, the entry exists, because it was either already cached or
        // added under the semaphore above.
        return _cachedClients[tenantId];
    }
}
