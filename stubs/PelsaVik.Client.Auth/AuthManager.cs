// Stand-in for the maker's client authentication library (not available). AuthManager looks the
// organization up in the tenancy service (its local replacement), signs the user in through the
// identity-provider client it is given, checks the required scope (the program passes no minimum
// requirements), and hands on the signed-in user. The interactive identity-provider sign-in
// itself is a plain stand-in (see WpfAuth0ClientFactory).
using System;
using System.Net.Http;
using System.Threading.Tasks;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts.Resources;
using PelsaVik.Services.Tenancy.SDK;

namespace PelsaVik.Client.Auth
{
    /// <summary>Signs a user in to a tenant's identity-provider application.</summary>
    public interface IAuth0ClientFactory
    {
        Task<User> SignInAsync(TenantInfoResource tenant, string clientName, string[] apiNames);
    }

    /// <summary>A user passes when the required scope is among the user's scopes.</summary>
    public class UserScopeEvaluator
    {
        private readonly string _requiredScope;

        public UserScopeEvaluator(string requiredScope)
        {
            _requiredScope = requiredScope;
        }

        public bool HasRequiredScope(User user) => user.Scopes?.Contains(_requiredScope) == true;
    }

    public class AuthManager : IAuthManager
    {
        private readonly string _clientName;
        private readonly string[] _apiNames;
        private readonly IAuthenticationSettingsStorage _storage;
        private readonly UserScopeEvaluator _scopeEvaluator;
        private readonly IAuth0ClientFactory _clientFactory;

        public AuthManager(string clientName, string[] apiNames, IAuthenticationSettingsStorage storage, UserScopeEvaluator scopeEvaluator,
            IAuth0ClientFactory clientFactory, IMinimumRequirementsEvaluator requirements, DelegatingHandler handler, Guid sessionId)
        {
            _clientName = clientName;
            _apiNames = apiNames;
            _storage = storage;
            _scopeEvaluator = scopeEvaluator;
            _clientFactory = clientFactory;
            SessionId = sessionId;
        }

        public event EventHandler<UserEventArgs> LoggedIn;

        public Guid SessionId { get; }

        public TenantInfoResource TenantInfo { get; private set; }

        /// <summary>Throws when the tenant is unknown, the sign-in fails or the user is refused.</summary>
        public async Task LoginAsync(string organizationName)
        {
            var tenancy = new TenancyServiceClient(new Config { BaseUrl = await _storage.GetTenancyServiceUri() });
            tenancy.UseAnonymous();
            TenantInfo = await tenancy.Tenants.GetPublicAsync(organizationName);
            await _storage.SetTenantInfo(TenantInfo);
            await _storage.SetOrganizationNameAsync(organizationName);

            var user = await _clientFactory.SignInAsync(TenantInfo, _clientName, _apiNames);
            if (!_scopeEvaluator.HasRequiredScope(user))
            {
                throw new UnauthorizedAccessException($"{user.DisplayName} may not use {_clientName}.");
            }

            LoggedIn?.Invoke(this, new UserEventArgs(new SignedInUser(user, SessionId)));
        }

        private sealed class SignedInUser : IUserInfoProvider
        {
            public SignedInUser(User user, Guid sessionId)
            {
                User = user;
                SessionId = sessionId;
            }

            public event EventHandler<UserEventArgs> TokenRefreshed;
            public event EventHandler LoggingOut;
            public event EventHandler LoggedOut;
            public event EventHandler<ConnectionStatusEventArgs> ConnectionStatusChanged;

            public Guid SessionId { get; }
            public User User { get; }
            public bool IsOnline => true;

            public Task LogoutAsync()
            {
                LoggingOut?.Invoke(this, EventArgs.Empty);
                LoggedOut?.Invoke(this, EventArgs.Empty);
                return Task.CompletedTask;
            }

            public Task RequestTokenRefreshAsync() => Task.CompletedTask;
        }
    }

    /// <summary>
    /// The user's authenticator for a service. The local replacements send no requests and never
    /// ask it, so it gives no Authorization header.
    /// </summary>
    public class UserAuthenticator : IAuthenticator
    {
        public UserAuthenticator(IUserInfoProvider userInfoProvider, TenantServiceResource service)
        {
        }

        public Task<string> AuthenticateAsync() => Task.FromResult<string>(null);

        public string Authenticate() => null;
    }

    public static class ServiceClientExtensions
    {
        public static void UseUserAuthenticator(this ServiceClientBase client, IUserInfoProvider userInfoProvider, TenantServiceResource service) =>
            client.UseAuthenticator(new UserAuthenticator(userInfoProvider, service));
    }
}

namespace PelsaVik.Client.Auth.Desktop
{
    /// <summary>
    /// Plain stand-in for the interactive identity-provider sign-in, a service that can't be had: it
    /// signs in the local account with the role "Any" and the scope that the program asks for
    /// ("Application:ACETool"), and issues no tokens.
    /// </summary>
    public class WpfAuth0ClientFactory : IAuth0ClientFactory
    {
        public Task<User> SignInAsync(TenantInfoResource tenant, string clientName, string[] apiNames)
        {
            var user = new User
            {
                Auth0User = new UserInfo { UserId = "local|" + Environment.UserName, FullName = Environment.UserName },
                TenantInfo = tenant,
                Scopes = new[] { "Application:ACETool" }
            };
            user.Auth0User.AdditionalClaims[System.Security.Claims.ClaimTypes.Role] = new Newtonsoft.Json.Linq.JArray("Any");
            return Task.FromResult(user);
        }
    }
}
