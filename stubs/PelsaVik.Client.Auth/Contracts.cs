// Stand-in for the contracts of the maker's client authentication library (not available): the
// signed-in user, where sign-in settings are kept, and who provides the user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.Client.Auth.Contracts
{
    public interface IUserInfoProvider
    {
        event EventHandler<UserEventArgs> TokenRefreshed;
        event EventHandler LoggingOut;
        event EventHandler LoggedOut;
        event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

        Guid SessionId { get; }
        User User { get; }
        bool IsOnline { get; }

        Task LogoutAsync();
        Task RequestTokenRefreshAsync();
    }

    public class UserInfo
    {
        public string UserId { get; set; }
        public string FullName { get; set; }
        public string Picture { get; set; }
        public Dictionary<string, JToken> AdditionalClaims { get; set; } = new();
    }

    public class TokenInfo
    {
        public string AccessToken { get; set; }
        public DateTime AccessTokenExpiration { get; set; }
    }

    public class User
    {
        private IEnumerable<string> _tenants;

        public UserInfo Auth0User { get; set; }
        public TenantInfoResource TenantInfo { get; set; }
        public string[] Scopes { get; set; } = Array.Empty<string>();

        /// <summary>Access tokens by the API identifier they are for.</summary>
        public Dictionary<string, TokenInfo> TokenCache { get; set; } = new();

        /// <summary>The tenants the user may switch to; by default only the user's own.</summary>
        public IEnumerable<string> Tenants
        {
            get => _tenants ?? (TenantId == null ? Array.Empty<string>() : new[] { TenantId });
            set => _tenants = value;
        }

        [JsonIgnore] public string TenantId => TenantInfo?.TenantId;
        [JsonIgnore] public string UserId => Auth0User?.UserId;
        [JsonIgnore] public string DisplayName => Auth0User?.FullName;

        /// <summary>The role claim's values.</summary>
        [JsonIgnore]
        public IEnumerable<string> Roles =>
            Auth0User?.AdditionalClaims != null && Auth0User.AdditionalClaims.TryGetValue(ClaimTypes.Role, out var roles)
                ? roles is JArray array ? array.Select(r => r.ToString()) : new[] { roles.ToString() }
                : Enumerable.Empty<string>();
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(IUserInfoProvider userInfoProvider)
        {
            UserInfoProvider = userInfoProvider;
        }

        public IUserInfoProvider UserInfoProvider { get; }
    }

    public class ConnectionStatusEventArgs : EventArgs
    {
    }

    public interface IAuthenticationSettingsStorage
    {
        Task<string> GetOrganizationNameAsync();
        Task SetOrganizationNameAsync(string organizationName);
        Task<string> GetTenancyServiceUri();
        Task SetTenancyServiceUri(string tenancyUri);
        Task<TenantInfoResource> GetTenantInfoAsync();
        Task SetTenantInfo(TenantInfoResource tenantInfo);
    }

    /// <summary>Decides whether a signed-in user may use the application.</summary>
    public interface IMinimumRequirementsEvaluator
    {
        bool MeetsRequirements(User user, out string failureMessage);
    }

    public interface IAuthManager
    {
        /// <summary>Raised with the user's provider once a sign-in succeeds.</summary>
        event EventHandler<UserEventArgs> LoggedIn;

        Guid SessionId { get; }

        /// <summary>The tenant of the organization last looked up, or null.</summary>
        TenantInfoResource TenantInfo { get; }

        Task LoginAsync(string organizationName);
    }
}
