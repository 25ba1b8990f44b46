/*
 * Keeps an in-memory, case-insensitive map of public tenant information for a fixed set of tenant
 * ids. A background loop refreshes the map every five minutes and mirrors it to the user-account
 * Akavache blob cache. Construction starts that loop and blocks until its first pass finishes. If
 * the first fetch fails, the list cached by an earlier run is loaded instead, and the exception
 * reaches the constructor's caller only when no cached list exists. Each pass builds a new
 * dictionary and swaps it in whole, so every lookup reads one complete snapshot without locking.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Akavache;
using Serilog;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts.Resources;
using PelsaVik.Services.Tenancy.SDK;
using PelsaVik.Services.Tenancy.SDK.Authentication;
using PelsaVik.Services.Common.SDK.Exceptions;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.TenantOperations
{
    /// <summary>
    /// Provides a list of tenants with cache aside
    /// </summary>
    public class ClientManyTenantTenantInfoProvider : ITenantListProvider, ITenantInfoProvider
    {
        private readonly TenancyServiceClient _tenancyClient;        
        /// <summary>
        /// Key under which the fetched list is persisted; it differs from the other provider's key,
        /// so the two cached lists stay separate.
        /// </summary>
        internal static string CacheName = "ClientManyTenantTenantInfoProvider";

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientManyTenantTenantInfoProvider"/> class.
        /// </summary>
        public ClientManyTenantTenantInfoProvider(DeploymentEnvironment environment, IEnumerable<string> tenantIds, HttpClientHandler innerHandler = null)
            : this(
                CancellationToken.None,
                new TenancyServiceClient(innerHandler, new Config { BaseUrl = environment == DeploymentEnvironment.Development ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example" }),
                new TenantIdListProvider(tenantIds),
                new AnonymousAuthenticator())
        {
        }

        /// <summary>
        /// Set by the loop before it signals the first pass; volatile so the constructor thread
        /// reads the written value.
        /// </summary>
        private volatile bool _firstRunFaulted;
        /// <summary>
        /// Replaced by whole reference on each successful refresh or startup cache load, and not
        /// modified after being published; OrdinalIgnoreCase makes "Acme" and "acme" the same key.
        /// </summary>
        private ConcurrentDictionary<string, TenantInfoResource> _tenants = new (StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Signalled once, at the end of the first loop pass, whether that pass succeeded, fell
        /// back to the cache or failed.
        /// </summary>
        private readonly ManualResetEvent _firstRunCompleted = new (false);
        private readonly ITenantIdListProvider _tenantIdListProvider;
        

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientManyTenantTenantInfoProvider"/> class.
        /// </summary>
        private ClientManyTenantTenantInfoProvider(CancellationToken token, TenancyServiceClient client, ITenantIdListProvider tenantIdListProvider, IAuthenticator authenticator)
        {            
            _tenancyClient = client;
            // A null authenticator leaves the client as constructed, with nothing attached here.
            if (authenticator != null)
            {
                _tenancyClient.UseAuthenticator(authenticator);
            }
            _tenantIdListProvider = tenantIdListProvider;

            // Runs the refresh loop off the caller's thread; the task is kept only so that a
            // first-run failure can be observed below.
            var task = Task.Run(() => CacheAsideTenantInfo(token));
            // Blocks until the first pass has filled _tenants or given up, so lookups made right
            // after construction see data rather than the empty initial dictionary.
            _firstRunCompleted.WaitOne();
            if (_firstRunFaulted)
            {
                // The loop has already rethrown and exited, so GetResult rethrows that original
                // exception out of the constructor.
                task.GetAwaiter().GetResult();
            }            
        }
        
        private async Task CacheAsideTenantInfo(CancellationToken token)
        {
            // Separates the startup pass (cache fallback or failure) from later refreshes (log
            // only).
            var firstRunDone = false;
            // The public constructor passes CancellationToken.None, so on that path the loop runs
            // for the object's lifetime.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    var list = await GetTenantInfoFromStorageAsync();

                    // Don't await this, in case the tenant info provider is not actively operational
                    BlobCache.UserAccount.InsertObject(CacheName, list);
                    // TryAdd keeps the first entry for an id; items "Acme" then "ACME" leave only
                    // the first.
                    var tenants = new ConcurrentDictionary<string, TenantInfoResource>(StringComparer.OrdinalIgnoreCase);
                    foreach (var item in list)
                    {
                        tenants.TryAdd(item.TenantId, item);
                    }
                    // A single reference assignment publishes the new snapshot, and readers still
                    // holding the old dictionary keep a consistent view.
                    _tenants = tenants;
                }
                catch (Exception ex)
                {
                    // After startup, a failed refresh only logs and the previous snapshot stays in
                    // use.
                    if (firstRunDone)
                    {
                        Log.Warning(ex, "Error updating tenancy information");
                    }
                    else
                    {
                        // Startup fallback: checks whether an earlier run persisted a list under
                        // CacheName.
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
                            // loop and faults the task once the finally below has run.
                            if (ex is not null)
                                ExceptionDispatchInfo.Capture(ex).Throw();
                        }
                    }
                }
                finally
                {
                    // Runs for every outcome of the first pass, including the rethrow above, so an
                    // exception does not leave the waiting constructor blocked.
                    if (!firstRunDone)
                    {
                        _firstRunCompleted.Set();                        
                        firstRunDone = true;
                    }
                }

                // Waits five minutes between passes; cancelling the token makes the delay throw,
                // which ends the task.
                await Task.Delay(TimeSpan.FromMinutes(5), token);
            }
        }

        /// <summary>
        /// Fetches tenants one at a time in the provider's id order. An id the service reports as
        /// not found is logged and skipped, so ids a, b, c with b missing give [a, c]. Any other
        /// error aborts the whole pass.
        /// </summary>
        private async Task<IEnumerable<TenantInfoResource>> GetTenantInfoFromStorageAsync()
        {
            var tenantInfos = new List<TenantInfoResource>(); 
            foreach (string tenantId in _tenantIdListProvider.TenantIds)
            {
                try
                {
                    TenantInfoResource tenant = await _tenancyClient.Tenants.GetPublicAsync(tenantId);
                    tenantInfos.Add(tenant);
                }
                catch (DetailedHttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    Log.Error("Could not find " + tenantId + " Ignoring");
                }
            }
            
            return tenantInfos;
        }


        /// <summary>
        /// The IEnumerable constructor copies the ids into a list, so later changes to the caller's
        /// sequence are not seen; the params constructor keeps the array it is given.
        /// </summary>
        private class TenantIdListProvider : ITenantIdListProvider
        {
            public TenantIdListProvider(params string[] tenantIds)
            {
                TenantIds = tenantIds;
            }

            public TenantIdListProvider(IEnumerable<string> tenantIds)
            {
                TenantIds = tenantIds.ToList();
            }

            public ICollection<string> TenantIds { get; }
        }

        /// <inheritdoc/>
        public IEnumerable<TenantInfoResource> ListTenantResources()
        {
            // Returns the values of whichever snapshot is current at the time of the call.
            return _tenants.Values;
        }

        /// <inheritdoc/>
        public ITenantInfo GetTenantInfo(string tenantId)
        {
            // A null, empty or whitespace id returns null without a lookup.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return null;
            }

            // A miss returns null without contacting the service; a tenant missing here appears
            // only after a later refresh adds it.
            if (!_tenants.TryGetValue(tenantId, out var result))
            {
                // We have decided not to call the client if the tenant isn't there, and instead fail straight away
                return null;
            }

            return result;
        }

        /// <inheritdoc/>
        public TenantInfoResource GetTenantInfoResource(string tenantId)
        {
            // Same guard and lookup as GetTenantInfo, but it returns the concrete resource type.
            if (string.IsNullOrWhiteSpace(tenantId))
            {
                return null;
            }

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
