// Stand-in for the service client base of the maker's PelsaVik.Services.Common library (not
// available). The maker's services can't be reached, so their replacements keep their data in a
// local folder that each service address names (see LocalServiceStore).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.Security;

namespace PelsaVik.Services.Common.SDK
{
    /// <summary>Where a service client sends its requests.</summary>
    public class Config
    {
        public string BaseUrl { get; set; }
    }

    /// <summary>
    /// Base of the service clients. The local replacements send no requests, so neither the HTTP
    /// handlers nor the authenticator is kept.
    /// </summary>
    public abstract class ServiceClientBase
    {
        protected ServiceClientBase(Config config, HttpMessageHandler innerHandler = null)
        {
        }

        /// <summary>Kept for the maker's signature; the local replacements send no requests, so no handler is made.</summary>
        public static void AddDefaultPreHandler(Func<DelegatingHandler> factory)
        {
        }

        public void UseAuthenticator(IAuthenticator authenticator)
        {
        }

        public void UseAnonymous()
        {
        }
    }

    /// <summary>The authenticator and the HTTP handler are taken for the maker's signature; the local replacements send no requests.</summary>
    public class ArcFmServicesConfig
    {
        public ArcFmServicesConfig(IAuthenticator authenticator, ITenantInfoProvider tenantInfoProvider, HttpMessageHandler innerHandler = null)
        {
            TenantInfoProvider = tenantInfoProvider;
        }

        public ITenantInfoProvider TenantInfoProvider { get; }
    }

    /// <summary>Entry to each tenant's services; the service clients hang off it as extensions.</summary>
    public class ArcFmServices
    {
        public ArcFmServices(ArcFmServicesConfig config)
        {
            Config = config;
        }

        public ArcFmServicesConfig Config { get; }
    }

    /// <summary>
    /// The folder that stands for a service address: a file: address names it directly; any other
    /// address maps to host and path under the folder that the PELSAVIK_SERVICES_ROOT setting
    /// names (by default PelsaVik/Services in the user's local application data).
    /// </summary>
    public static class LocalServiceStore
    {
        public const string RootSetting = "PELSAVIK_SERVICES_ROOT";

        public static string FolderFor(string baseUrl)
        {
            var url = new Uri(baseUrl);
            if (url.IsFile)
            {
                return url.LocalPath;
            }

            var root = Environment.GetEnvironmentVariable(RootSetting);
            if (string.IsNullOrEmpty(root))
            {
                root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelsaVik", "Services");
            }

            var host = url.IsDefaultPort ? url.Host : $"{url.Host}_{url.Port}";
            return Path.Combine(root, host, Uri.UnescapeDataString(url.AbsolutePath).Trim('/'));
        }
    }
}

namespace PelsaVik.Services.Common.SDK.Extensions
{
    public static class ServiceResourceExtensions
    {
        /// <summary>Puts the handler in front of the inner one.</summary>
        public static HttpMessageHandler DecorateWith(this HttpMessageHandler inner, DelegatingHandler outer)
        {
            outer.InnerHandler = inner;
            return outer;
        }

        public static Config CreateDefaultConfig(this TenantServiceResource serviceResource)
        {
            return new Config { BaseUrl = serviceResource.Url.ToString() };
        }
    }
}

namespace PelsaVik.Services.Common.SDK.Exceptions
{
    /// <summary>A failed service request, with the status that the service answered.</summary>
    public class DetailedHttpRequestException : HttpRequestException
    {
        public DetailedHttpRequestException(string message, HttpStatusCode statusCode) : base(message, null, statusCode)
        {
        }
    }
}
