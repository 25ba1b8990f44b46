using System.Linq;
using PelsaVik.Client.Auth.Contracts;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.Services.ApplicationRequirements
{
    /// <summary>
    /// Visibility rule: the tenant must hold one of this application's identity apps, and the user
    /// must match one of its roles.
    /// </summary>
    public abstract class BaseVisibilityManager : IEnabledRequirement, IAuth0Apps
    {
        private readonly System.Collections.Generic.IEnumerable<string> _roles;
        private readonly string[] _auth0Apps;

        protected IUserInfoProvider UserInfoProvider { get; }

        protected BaseVisibilityManager(IUserInfoProvider userInfoProvider, System.Collections.Generic.IEnumerable<string> roles, System.Collections.Generic.IEnumerable<string> auth0Apps)
        {
            UserInfoProvider = userInfoProvider;
            _roles = roles;
            // A null app list becomes empty, so IsEnabled then always returns false.
            _auth0Apps = auth0Apps?.ToArray() ?? System.Array.Empty<string>();
        }

        public bool IsEnabled(TenantInfoResource tenant)
        {
            // Users of the "pelsavik" tenant pass the role check. This holds only when at
            // least one role is configured, because Any over no roles is false.
            return tenant.Auth0Apps.Any(a => _auth0Apps.Contains(a.Name)) &&
                   _roles.Any(r => UserInfoProvider.User.Roles.Contains(r) ||
                                   UserInfoProvider.User.TenantId == "pelsavik");
        }

        public string[] Apps => _auth0Apps;
    }
}
