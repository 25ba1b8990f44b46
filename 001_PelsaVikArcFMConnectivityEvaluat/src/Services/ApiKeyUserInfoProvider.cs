/*
 * Signs in to a tenant with a client ID and secret rather than an interactive user, and exposes
 * the result through the user-info provider interface. LoginAsync fetches the tenant's public
 * details through an anonymous tenancy client and saves them to the settings storage. It then
 * authenticates against the tenant's identity domain for the access service and builds a User from
 * the token's claims. The token is cached under the access service's API identifier, the key
 * RequestTokenRefreshAsync overwrites before raising TokenRefreshed. LoginAsync must succeed
 * first, since the authenticator and User are only created there.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using PelsaVik.ArcFMConnectivityEvaluator.Services;
using PelsaVik.Client.Auth;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Client.Auth.Desktop;
using PelsaVik.Services.Common;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.SDK;
using PelsaVik.Services.Tenancy.SDK.Authentication;
using Serilog;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services;

public class ApiKeyUserInfoProvider : IUserInfoProvider
{
    private readonly string _clientId;
    private readonly string _clientSecret;
    private readonly string _tenantId;
    private readonly IAuthenticationSettingsStorage _authenticationSettingsStorage;
    private readonly string? _logsOutputFolder;
    private readonly TenancyServiceClient _tenancyClient;
    /// <summary>
    /// Set only by LoginAsync; until then it is null, so a refresh before login throws.
    /// </summary>
    private ClientCredentialsAuthenticator _authenticator = null!;

    /// <summary>
    /// When no session id is passed, SessionId is Guid.Empty; IsOnline is set true here and never
    /// changed.
    /// </summary>
    public ApiKeyUserInfoProvider(string clientId, string clientSecret, string tenantId,
        IAuthenticationSettingsStorage authenticationSettingsStorage, bool useDevTenancyService = false, Guid sessionId = new Guid(), string? logsOutputFolder = null)
    {
        _clientId = clientId;
        _clientSecret = clientSecret;
        _tenantId = tenantId;
        _authenticationSettingsStorage = authenticationSettingsStorage;
        _logsOutputFolder = logsOutputFolder;
        SessionId = sessionId;
        IsOnline = true;

        var url = useDevTenancyService ? "https://tenancy-dev.platform.example" : "https://tenancy.platform.example";
        _tenancyClient = new TenancyServiceClient(new Config() { BaseUrl = url});
        // Anonymous access serves the public tenant lookup, which runs before any token exists.
        _tenancyClient.UseAnonymous();
    }
    
    public async Task LoginAsync()
    {
        Serilog.ILogger? log = null;
        // A logger is built per login only when a folder is given, and is disposed in finally;
        // with no folder, log stays null and nothing is logged.
        if (!string.IsNullOrWhiteSpace(_logsOutputFolder))
        {
            log = new Serilog.LoggerConfiguration()
                .MinimumLevel.Verbose()
                .WriteTo.Console()
                .WriteTo.File($"{Path.Combine(_logsOutputFolder, "LoginLog.log")}", fileSizeLimitBytes: 1073741824L, rollingInterval: Serilog.RollingInterval.Day) // 1GB
                .CreateLogger();
        }
        try
        {
            log?.Information("Attempting to log in");
            var tenantInfo = await _tenancyClient.Tenants.GetPublicAsync(_tenantId);
            await _authenticationSettingsStorage.SetTenantInfo(tenantInfo);
            // The access service supplies the API identifier used to request the token and as its
            // cache key.
            var accessService = tenantInfo.ServiceResource(ServiceResourceNames.Web.Access);
            _authenticator = new ClientCredentialsAuthenticator(_clientId, _clientSecret, accessService.Auth0ApiIdentifier, tenantInfo.Auth0Domain);
            await _authenticator.AuthenticateAsync();
            
            var jwt = _authenticator.Jwt;
            // Read from the token only for the success log line.
            var tenantId = jwt.Claims.GetTenantId();
            // UserId is the token's sub claim, or null when the token has none; FullName is a
            // fixed label.
            var user = new UserInfo()
            {
                UserId = jwt.Claims.FirstOrDefault(c => c.Type == "sub")?.Value,
                FullName = "ApiKey",
                AdditionalClaims = new Dictionary<string, Newtonsoft.Json.Linq.JToken>()
            };
            // Role names from the token are stored as a JSON array under the standard role claim
            // type.
            user.AdditionalClaims[System.Security.Claims.ClaimTypes.Role] =
                new Newtonsoft.Json.Linq.JArray(jwt.Claims.GetRoleNames());
                
            User = new User
            {
                Auth0User = user,
                TenantInfo = tenantInfo,
            };
            // Only the access service's token is cached, expiring at the token's ValidTo.
            User.TokenCache[accessService.Auth0ApiIdentifier] = new TokenInfo
            {
                AccessToken = jwt.RawData,
                AccessTokenExpiration = jwt.ValidTo
            };

            log?.Information("Success logging in. TenantId: " + tenantId + ", UserId: " + user.UserId);
        }
        catch (Exception ex)
        {
            // Failures reach a log when a log folder was set, and are rethrown to the caller.
            log?.Error($"Error logging in: {ex}");
            throw;
        }
        finally
        {
            (log as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Completes at once; User and the token cache are left as they are.
    /// </summary>
    public Task LogoutAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reuses the authenticator from LoginAsync and writes under the same cache key, recomputed
    /// from the stored tenant info.
    /// </summary>
    public async Task RequestTokenRefreshAsync()
    {
        await _authenticator.AuthenticateAsync();
        // The token, renewed if it had expired, replaces the cached one before callers are told.
        User!.TokenCache[User.TenantInfo.ServiceResource(ServiceResourceNames.Web.Access).Auth0ApiIdentifier] = new TokenInfo
        {
            AccessToken = _authenticator.Jwt.RawData,
            AccessTokenExpiration = _authenticator.Jwt.ValidTo
        };
        TokenRefreshed?.Invoke(this, new UserEventArgs(this));
    }

    #region IUserInfoProvider Implementation

    public event EventHandler<UserEventArgs>? TokenRefreshed;
    public event EventHandler? LoggingOut;
    public event EventHandler? LoggedOut;
    public event EventHandler<ConnectionStatusEventArgs>? ConnectionStatusChanged;
    public Guid SessionId { get; }
    public User? User { get; private set; }
    public bool IsOnline { get; }

    #endregion
}
