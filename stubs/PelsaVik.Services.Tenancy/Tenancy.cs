// Stand-in for the maker's tenancy service and its SDK (not available). It does the service's
// work without a server: each tenant is a JSON file, TENANT.json, in the folder that the tenancy
// service address names (see LocalServiceStore), read back as TenantInfoResource.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.SDK.Exceptions;
using PelsaVik.Services.Common.Security;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.Services.Tenancy.Contracts
{
    /// <summary>An identity-provider application that the tenant may sign in to.</summary>
    public class Auth0AppResource
    {
        public string Name { get; set; }
        public string ClientId { get; set; }
    }

    /// <summary>A region that serves the tenant, with the address its traffic comes from.</summary>
    public class RegionResource
    {
        public string IPAddress { get; set; }
    }
}

namespace PelsaVik.Services.Tenancy.Contracts.Resources
{
    public class TenantInfoResource : ITenantInfo
    {
        public string TenantId { get; set; }
        public string TenantAlias { get; set; }
        public bool IsProductionTenant { get; set; }

        /// <summary>The identity domain, ending with '/'.</summary>
        public string Auth0Domain { get; set; }

        public List<Auth0AppResource> Auth0Apps { get; set; } = new();
        public List<RegionResource> Regions { get; set; } = new();
        public List<TenantServiceResource> Services { get; set; } = new();

        public TenantServiceResource ServiceResource(string name) =>
            Services.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

namespace PelsaVik.Services.Tenancy.SDK
{
    public enum DeploymentEnvironment
    {
        Development,
        Production
    }

    public class TenancyServiceClient : ServiceClientBase
    {
        public TenancyServiceClient(Config config) : this(null, config)
        {
        }

        public TenancyServiceClient(HttpMessageHandler innerHandler, Config config) : base(config, innerHandler)
        {
            Tenants = new TenantOperations(LocalServiceStore.FolderFor(config.BaseUrl));
        }

        public TenantOperations Tenants { get; }
    }

    public class TenantOperations
    {
        private readonly string _folder;

        public TenantOperations(string folder)
        {
            _folder = folder;
        }

        /// <summary>Throws DetailedHttpRequestException with NotFound for an unknown tenant.</summary>
        public async Task<TenantInfoResource> GetPublicAsync(string tenantId)
        {
            var path = Path.Combine(_folder, Path.GetFileName(tenantId ?? "") + ".json");
            if (string.IsNullOrWhiteSpace(tenantId) || !File.Exists(path))
            {
                throw new DetailedHttpRequestException($"Tenant {tenantId} was not found", HttpStatusCode.NotFound);
            }

            return JsonConvert.DeserializeObject<TenantInfoResource>(await File.ReadAllTextAsync(path));
        }

        /// <summary>Every tenant, by id.</summary>
        public async Task<IDictionary<string, TenantInfoResource>> GetAllAsync()
        {
            var tenants = new Dictionary<string, TenantInfoResource>();
            foreach (var path in Directory.Exists(_folder) ? Directory.GetFiles(_folder, "*.json") : Array.Empty<string>())
            {
                var tenant = JsonConvert.DeserializeObject<TenantInfoResource>(await File.ReadAllTextAsync(path));
                tenants[tenant.TenantId] = tenant;
            }

            return tenants;
        }
    }
}

namespace PelsaVik.Services.Tenancy.SDK.Authentication
{
    /// <summary>Sends no credentials.</summary>
    public class AnonymousAuthenticator : IAuthenticator
    {
        public Task<string> AuthenticateAsync() => Task.FromResult<string>(null);

        public string Authenticate() => null;
    }
}
