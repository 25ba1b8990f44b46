/*
 * Persists the client's authentication settings in Akavache caches. Organization name, last
 * connection, refresh token, user and tenant info go to the secure cache, while the tenancy
 * service address goes to the standard cache. Each getter uses GetOrCreateObject, so reading a
 * missing key stores and returns a default: an empty string, null, or the built-in address. Each
 * setter overwrites the value under its key.
 */
using Akavache;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Tenancy.Contracts.Resources;

using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace PelsaVik.ArcFMConnectivityEvaluator;

internal class AuthenticationSettingsStorage : IAuthenticationSettingsStorage
{
    /// <summary>
    /// These constant values are the keys stored in the cache, so changing one leaves entries saved
    /// under the old key unreachable.
    /// </summary>
    private const string OrganizationName = nameof(OrganizationName);
    private const string LastConnection = nameof(LastConnection);
    private const string RefreshToken = nameof(RefreshToken);
    private const string UserKey = nameof(UserKey);
    private const string TenancyServiceUrlKey = "TenancyServiceUrl";
    private const string TenantInfoKey = nameof(TenantInfoKey);
    private readonly ISecureBlobCache _secureBlobCache;

    private readonly IBlobCache _standardCache;
    public AuthenticationSettingsStorage(ISecureBlobCache secureBlobCache, IBlobCache standardCache)
    {
        // Assigns the global Akavache secure cache, so any code reading BlobCache.Secure shares
        // this same instance.
        BlobCache.Secure = secureBlobCache;
        _secureBlobCache = secureBlobCache;
        _standardCache = standardCache;
    }

    public async Task<string> GetOrganizationNameAsync()
    {
        return await _secureBlobCache.GetOrCreateObject(OrganizationName, () => "");
    }

    public async Task SetOrganizationNameAsync(string organizationName)
    {
        await _secureBlobCache.InsertObject(OrganizationName, organizationName);
    }

    public async Task<string> GetLastConnectionAsync()
    {
        return await _secureBlobCache.GetOrCreateObject(LastConnection, () => "");
    }

    public async Task SetLastConnectionAsync(string lastConnection)
    {
        await _secureBlobCache.InsertObject(LastConnection, lastConnection);
    }

    public async Task<string> GetRefreshTokenAsync()
    {
        return await _secureBlobCache.GetOrCreateObject(RefreshToken, () => "");
    }

    /// <summary>
    /// Gets the tenancy service URL from the standard (non-secure) cache.
    /// </summary>
    public async Task<string> GetTenancyServiceUri()
    {
        var tenancyServiceUrl = await _standardCache.GetOrCreateObject(TenancyServiceUrlKey, () => "https://tenancy.platform.example");
        // Guards against a null stored under the key, which GetOrCreateObject would return as is
        // instead of the default.
        return tenancyServiceUrl ?? "https://tenancy.platform.example";
    }

    public async Task SetRefreshTokenAsync(string refreshToken)
    {
        await _secureBlobCache.InsertObject(RefreshToken, refreshToken);
    }

    public async Task<User> GetUserAsync()
    {
        // When no user is stored, this returns null and also caches that null under the key.
        return await _secureBlobCache.GetOrCreateObject<User>(UserKey, () => null);
    }

    public async Task SetUserAsync(User user)
    {
        await _secureBlobCache.InsertObject(UserKey, user);
    }

    /// <summary>
    /// Sets the tenancy service URL in the standard (non-secure) cache.
    /// </summary>
    public async Task SetTenancyServiceUri(string tenancyUri)
    {
        await _standardCache.InsertObject(TenancyServiceUrlKey, tenancyUri);
        // Flushes so the address is written out at once rather than left pending in the cache.
        await _standardCache.Flush();
    }

    public async Task<TenantInfoResource> GetTenantInfoAsync()
    {
        // Like the user, this returns null when no tenant info has been stored.
        return await _secureBlobCache.GetOrCreateObject<TenantInfoResource>(TenantInfoKey, () => null);
    }

    public async Task SetTenantInfo(TenantInfoResource tenantInfo)
    {
        await _secureBlobCache.InsertObject(TenantInfoKey, tenantInfo);
    }
}
