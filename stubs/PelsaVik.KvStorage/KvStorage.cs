// Stand-in for the maker's key-value storage service and its SDK (not available). It does the
// service's work without a server: each key is a JSON file under the folder that the tenant's
// KvStorage service address names (see LocalServiceStore), read back as it was written.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PelsaVik.KvStorage.Contracts.Resources;
using PelsaVik.KvStorage.SDK.Operations;
using PelsaVik.Services.Common.Extensions;
using PelsaVik.Services.Common.Messaging;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Common.SDK.Exceptions;
using PelsaVik.Services.Common.SDK.Extensions;

namespace PelsaVik.KvStorage.Contracts.Resources
{
    public class KeyValueResource
    {
        public string Key { get; set; }
        public JToken Value { get; set; }
    }
}

namespace PelsaVik.KvStorage.Contracts.Messages
{
    /// <summary>Published on the kvupdates topic when a tenant's key is written.</summary>
    public class KeyUpdated : IEvent
    {
        public string Key { get; set; }
        public string TenantId { get; set; }
    }

    /// <summary>Published on the kvupdates topic when a tenant's key is deleted.</summary>
    public class KeyDeleted : IEvent
    {
        public string Key { get; set; }
        public string TenantId { get; set; }
    }
}

namespace PelsaVik.KvStorage.SDK.Operations
{
    /// <summary>Keys under one folder; a '/' in a key makes a subfolder.</summary>
    public class KvOperations
    {
        private static readonly char[] InvalidFileNameChars = Path.GetInvalidFileNameChars();

        private readonly string _folder;

        public KvOperations(string folder)
        {
            _folder = folder;
        }

        public async Task<KeyValueResource> GetKeyOrNullAsync(string key)
        {
            var path = PathFor(key);
            if (!File.Exists(path))
            {
                return null;
            }

            return new KeyValueResource { Key = key, Value = JToken.Parse(await File.ReadAllTextAsync(path)) };
        }

        /// <summary>Throws DetailedHttpRequestException with NotFound when the key is missing.</summary>
        public async Task<KeyValueResource> GetKeyAsync(string key)
        {
            return await GetKeyOrNullAsync(key)
                   ?? throw new DetailedHttpRequestException($"Key {key} was not found", HttpStatusCode.NotFound);
        }

        public async Task PutKeyAsync(string key, object value)
        {
            var path = PathFor(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllTextAsync(path, (value as JToken ?? JToken.FromObject(value)).ToString());
        }

        private string PathFor(string key)
        {
            var segments = key.Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s == ".." ? "_" : string.Concat(s.Select(c => InvalidFileNameChars.Contains(c) ? '_' : c)));
            return Path.Combine(_folder, Path.Combine(segments.ToArray()) + ".json");
        }
    }
}

namespace PelsaVik.KvStorage.SDK
{
    public class KvStorageClient : ServiceClientBase
    {
        public KvStorageClient(Config config) : base(config)
        {
            var folder = LocalServiceStore.FolderFor(config.BaseUrl);
            Kv = new KvOperations(folder);
            My = new KvOperations(Path.Combine(folder, "_my"));
        }

        /// <summary>The tenant's keys.</summary>
        public KvOperations Kv { get; }

        /// <summary>The signed-in user's own keys.</summary>
        public KvOperations My { get; }
    }

    public static class ArcFmServicesExtensions
    {
        /// <summary>The key-value storage of the tenant, at the KvStorage address its tenant info gives.</summary>
        public static KvStorageClient KvStorage(this ArcFmServices services, string tenantId)
        {
            var tenantInfo = services.Config.TenantInfoProvider.GetTenantInfo(tenantId)
                             ?? throw new DetailedHttpRequestException($"Tenant {tenantId} was not found", HttpStatusCode.NotFound);
            return new KvStorageClient(tenantInfo.RequiredServiceResource("KvStorage").CreateDefaultConfig());
        }
    }
}
