/*
 * Gives the application the tenant's key-value storage service and caches some of its values. The
 * constructor needs a logged-in user because it reads the tenant's service resources from User. It
 * sets IsProduction from the tenancy URL and creates a storage client, authenticated as that user,
 * only when the tenant lists a storage service. The service bus value is fetched once under a
 * lock, plugins once without one, and the theme on every call, with failures swallowed.
 */
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using PelsaVik.ArcFMConnectivityEvaluator.Contracts;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.KvStorage.SDK;
using PelsaVik.KvStorage.Contracts.Resources;
using PelsaVik.KvStorage.SDK.Operations;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.SDK.Extensions;
using PelsaVik.Services.Tenancy.Contracts;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

[Export(typeof(IServiceClients))]
public class ServiceClients : IServiceClients
{
    private const string KvStorageServiceName = "KvStorage";

    private KvStorageClient _kvStorage = null!;
    private KeyValueResource? _connection;
    /// <summary>
    /// Static, so the first fetch is serialized across all instances.
    /// </summary>
    private static SemaphoreSlim _connectionLock = new SemaphoreSlim(1,1);
    
    public IUserInfoProvider UserInfo { get; }

    public bool IsProduction { get; }

    [ImportingConstructor]
    public ServiceClients(IUserInfoProvider userInfoProvider)
    {
        UserInfo = userInfoProvider;
        var config = userInfoProvider.User!.TenantInfo.ServiceResource(KvStorageServiceName);

        IsProduction = UserInfo.User.TenantInfo.RequiredServiceResource(ServiceNames.Tenancy).Url == new Uri("https://tenancy.platform.example");

        // With no storage resource, config is null, the check fails and _kvStorage stays null.
        if (!string.IsNullOrEmpty(config?.Url.ToString()))
        {
            _kvStorage = new KvStorageClient(config.CreateDefaultConfig());
            _kvStorage.UseUserAuthenticator(userInfoProvider, userInfoProvider.User.TenantInfo.ServiceResource(KvStorageServiceName));
        }
    }
    
    public async Task<KeyValueResource?> GetServiceBusConnectionStringAsync()
    {
        // Checked again inside the lock so a waiting caller reuses a value loaded meanwhile; a
        // null result is not cached, so a missing key is requested again on the next call.
        if (_connection == null)
        {
            await _connectionLock.WaitAsync();
            try
            {
               if(_connection == null)
               {
                   // A tenant without a storage service has no value to give.
                   _connection = _kvStorage == null ? null : await _kvStorage.Kv.GetKeyOrNullAsync(ServiceBusKey).ConfigureAwait(false);
               }
            }
            finally
            {
                _connectionLock.Release();
            }
        }
        return _connection;
    }

    private const string ServiceBusKey = "PelsaVik.ServiceBus/General";
    private const string PluginKey = "SolutionCenter/Plugins/Services";
    private const string ThemeKey = "ConnectivityEvaluator/Theme";

    public Uri TenancyUrl => new Uri(IsProduction ? "https://tenancy.platform.example" : "https://tenancy-dev.platform.example");

    private KeyValueResource? _plugins;
    public async Task<KeyValueResource?> GetPluginsAsync()
    {
        // No lock here: concurrent first calls may each fetch, and the last result is kept.
        if (_plugins == null)
        {
            _plugins = _kvStorage == null ? null : await _kvStorage.Kv.GetKeyOrNullAsync(PluginKey).ConfigureAwait(false);
        }
        return _plugins;
    }

    public async Task<KeyValueResource?> GetTheme()
    {
        KeyValueResource? keyValueResource = null;
        try
        {
             // Without a storage client this throws too, and the catch turns it into null.
             keyValueResource = await _kvStorage.My.GetKeyOrNullAsync(ThemeKey).ConfigureAwait(false);

        }
        catch (Exception)
        {
            //ignore, older api doesn't contain My, will return null
        }
        return keyValueResource;
    }

    public async Task PutTheme(WindowsPresentation.Theme theme)
    {
        try
        {
            // Without a storage client the theme is silently not saved.
            await _kvStorage.My.PutKeyAsync(ThemeKey, theme);
        }
        catch (Exception)
        {
            //ignore, older api doesn't contain My so will not save to cloud
        }
    }
}
