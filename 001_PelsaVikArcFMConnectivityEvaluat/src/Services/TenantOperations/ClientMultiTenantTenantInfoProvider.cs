/*
 * Keeps an in-memory, case-insensitive map of every tenant the tenancy service returns. A
 * background loop refreshes the map every five minutes and mirrors it to the user-account Akavache
 * blob cache under this class's own key. The constructor attaches the authenticator, starts the
 * loop and blocks until the first pass ends. A failed first fetch falls back to a previously
 * cached list, and only when no cached list exists does the exception reach the caller. Later
 * failures keep the last snapshot and are logged, and lookups read whichever dictionary was last
 * swapped in.
 */
using System;
using Serilog;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Threading.Tasks;
using Akavache;
using System.Collections.Generic;
using System.Collections.Concurrent;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.Security;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using PelsaVik.Services.Tenancy.Contracts.Resources;
using PelsaVik.Services.Tenancy.SDK;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations
{

    /// <summary>
    /// Provides tenant information with cache aside
    /// </summary>
    internal class ClientMultiTenantTenantInfoProvider : ITenantListProvider, ITenantInfoProvider
    {        
        /// <summary>
        /// Differs from the other provider's key, so the two providers' cached lists stay separate.
        /// </summary>
        internal static string CacheName = "ClientMultiTenantTenantInfoProvider";

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientMultiTenantTenantInfoProvider"/> class.
        /// </summary>
        public ClientMultiTenantTenantInfoProvider(DeploymentEnvironment environment, IAuthenticator authenticator, HttpClientHandler innerHandler = null)
            : this(
                CancellationToken.None,
                new TenancyServiceClient(innerHandler, new Config { BaseUrl = environment == DeploymentEnvironment.Development ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example" }),
                authenticator)
        {
        }

        /// <summary>
        /// Written by the loop before it sets _firstRunCompleted; volatile so the constructor
        /// thread reads the current value.
        /// </summary>
        private volatile bool _firstRunFaulted;
        private readonly TenancyServiceClient _tenancyClient;
        /// <summary>
        /// Starts empty and is replaced by whole reference on each successful pass or startup cache
        /// load.
        /// </summary>
        private ConcurrentDictionary<string, TenantInfoResource> _tenants = new(StringComparer.OrdinalIgnoreCase);
        private readonly ManualResetEvent _firstRunCompleted = new(false);
        

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientMultiTenantTenantInfoProvider"/> class.
        /// </summary>
        private ClientMultiTenantTenantInfoProvider(CancellationToken token, TenancyServiceClient client, IAuthenticator authenticator)
        {            
            _tenancyClient = client;
            // Passing null leaves the client as constructed, with no authenticator attached here.
            if (authenticator != null)
            {
                _tenancyClient.UseAuthenticator(authenticator);
            }

            var task = Task.Run(() => CacheAsideTenantInfo(token));
            // Returns only after the first pass has loaded tenants, loaded the cached list or
            // recorded a failure.
            _firstRunCompleted.WaitOne();
            if (_firstRunFaulted)
            {
                // By now the loop has rethrown and ended, so this rethrows the startup exception
                // to the code that called the constructor.
                task.GetAwaiter().GetResult();
            }            
        }
        
        private async Task CacheAsideTenantInfo(CancellationToken token)
        {
            var firstRunDone = false;
            // With CancellationToken.None from the public constructor, the loop keeps running for
            // the object's lifetime.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var list = await GetTenantInfoFromStorageAsync();

                    // Don't await this, in case the tenant info provider is not actively operational
                    BlobCache.UserAccount.InsertObject(CacheName, list);
                    var tenants = new ConcurrentDictionary<string, TenantInfoResource>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in list)
                    {
                        // Of two ids that differ only in case, the first item seen is kept.
                        tenants.TryAdd(item.TenantId, item);
                    }
                    // One assignment publishes the complete new dictionary to readers.
                    _tenants = tenants;
                }
                catch (Exception ex)
                {
                    if (firstRunDone)
                    {
                        // The previous snapshot stays in use.
                        Log.Warning(ex, "Error updating tenancy information");
                    }
                    else
                    {
                        // Startup only: looks for a list persisted by an earlier run.
                        var cacheList = await BlobCache.UserAccount.GetAllKeys();
                        // if we already have a cache, then use it instead
                        if (cacheList.Any(k => k.Equals(CacheName)))
                        {
                            var tenants = new ConcurrentDictionary<string, TenantInfoResource>(StringComparer.OrdinalIgnoreCase);
                            var result = await BlobCache.UserAccount.GetObject<IEnumerable<TenantInfoResource>>(CacheName);
                            foreach (var item in result)
                            {
                                tenants.TryAdd(item.TenantId, item);
                            }
                            _tenants = tenants;
                        }
                        else
                        {
                            // if it's the first time we are starting up and we haven't been able to get a list, then fail
                            _firstRunFaulted = true;                            
                            // Rethrows with the original stack trace; the exception leaves the
                            // loop and faults the task after the finally below signals the
                            // constructor.
                            if (ex != null)
                                ExceptionDispatchInfo.Capture(ex).Throw();
                        }
                    }
                }
                finally
                {
                    // Covers success, cache fallback and the rethrow alike, so the constructor's
                    // WaitOne is released once.
                    if (!firstRunDone)
                    {
                        _firstRunCompleted.Set();                        
                        firstRunDone = true;
                    }
                }

                // Five-minute interval between refreshes.
                await Task.Delay(TimeSpan.FromMinutes(5), token);
            }
        }

        private async Task<IEnumerable<TenantInfoResource>> GetTenantInfoFromStorageAsync()
        {
            // One request returns all tenants. Only the values of the returned map are kept,
            // copied into a list that is both cached and indexed by TenantId.
            var allTenants = await _tenancyClient.Tenants.GetAllAsync();
            return allTenants.Values.ToList();
        }

        /// <inheritdoc/>
        public ITenantInfo GetTenantInfo(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return null;
            }

            // A miss returns null at once rather than querying the service, so the tenant becomes
            // visible only after a later refresh.
            if (!_tenants.TryGetValue(tenantId, out var result))
            {
                // We have decided not to call the client if the tenant isn't there, and instead fail straight away
                return null;
            }

            return result;
        }

        /// <inheritdoc/>
        public IEnumerable<TenantInfoResource> ListTenantResources()
        {
            return _tenants.Values;
        }

        /// <inheritdoc/>
        public TenantInfoResource GetTenantInfoResource(string tenantId)
        {
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return null;
            }

            // Same case-insensitive lookup as GetTenantInfo, but it returns the concrete resource.
            if (!_tenants.TryGetValue(tenantId, out var result))
            {
                // We have decided not to call the client if the tenant isn't there, and instead fail straight away
                return null;
            }

            return result;
        }

        /// <inheritdoc/>
        public IEnumerable<TenantInfoResource> Tenants => _tenants.Values;

        /// <inheritdoc/>
        public TenantInfoResource ActiveTenant { get; set; }
    }
}
