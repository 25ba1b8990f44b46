// Stand-in for the security and tenant contracts of the maker's PelsaVik.Services.Common library
// (not available).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.Security;

namespace PelsaVik.Services.Common.ResourceObjects
{
    /// <summary>One service that a tenant may use, by name, with its address.</summary>
    public class TenantServiceResource
    {
        public string Name { get; set; }
        public Uri Url { get; set; }
        public string Auth0ApiIdentifier { get; set; }
    }
}

namespace PelsaVik.Services.Common.Security
{
    public interface ITenantIdListProvider
    {
        ICollection<string> TenantIds { get; }
    }

    public interface ITenantInfo
    {
        string TenantId { get; }

        /// <summary>The tenant's service of that name, or null.</summary>
        TenantServiceResource ServiceResource(string name);
    }

    public interface ITenantInfoProvider
    {
        /// <summary>Null when the tenant is unknown.</summary>
        ITenantInfo GetTenantInfo(string tenantId);
    }

    /// <summary>Gives the value of an Authorization header.</summary>
    public interface IAuthenticator
    {
        Task<string> AuthenticateAsync();

        string Authenticate();
    }
}

namespace PelsaVik.Services.Common
{
    /// <summary>Reads the tenant and the roles that a token's claims carry.</summary>
    public static class ClaimsExtensions
    {
        public const string TenantIdClaim = "tenant_id";
        public const string RoleClaim = "role";

        public static string GetTenantId(this IEnumerable<System.Security.Claims.Claim> claims) =>
            claims.FirstOrDefault(c => c.Type == TenantIdClaim)?.Value;

        public static string[] GetRoleNames(this IEnumerable<System.Security.Claims.Claim> claims) =>
            claims.Where(c => c.Type == RoleClaim || c.Type == System.Security.Claims.ClaimTypes.Role).Select(c => c.Value).ToArray();
    }
}

namespace PelsaVik.Services.Common.Extensions
{
    public static class ServiceResourceNames
    {
        public static class Web
        {
            public const string Access = "Access";
        }
    }

    public static class TenantInfoExtensions
    {
        public static TenantServiceResource RequiredServiceResource(this ITenantInfo tenantInfo, string name)
        {
            return tenantInfo.ServiceResource(name)
                   ?? throw new KeyNotFoundException($"The tenant {tenantInfo.TenantId} has no {name} service");
        }
    }
}
