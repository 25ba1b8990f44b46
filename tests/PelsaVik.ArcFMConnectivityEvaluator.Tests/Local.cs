/*
 * Sets up the shared local state of the test run, and helpers built on it. A module initializer
 * points the local service store and Akavache's user-account cache at one temporary folder. Tenant
 * writes a tenant record into the store's folder for a tenancy address. LocalServer is a loopback
 * HTTP server that issues JWTs with roles and a lifetime the test chooses, answers with any status
 * a path asks for, and counts token requests.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text;
using Akavache;
using Akavache.Sqlite3;
using Newtonsoft.Json;
using PelsaVik.Services.Common.ResourceObjects;
using PelsaVik.Services.Common.SDK;
using PelsaVik.Services.Tenancy.Contracts;
using PelsaVik.Services.Tenancy.Contracts.Resources;

namespace PelsaVik.ArcFMConnectivityEvaluator.Tests;

/// <summary>Points the service replacements and the user cache of the whole test run at a temporary folder.</summary>
public static class Local
{
    /// <summary>
    /// One fresh folder per test process. The tenant records, the per-tenant kv folders and the
    /// user-blob database all sit under it.
    /// </summary>
    public static readonly string Root = Directory.CreateTempSubdirectory("evaluator").FullName;

    /// <summary>
    /// A module initializer runs when the test assembly loads, before any test. Code that reads
    /// this environment variable later therefore already finds it set.
    /// </summary>
    [ModuleInitializer]
    public static void Initialize()
    {
        Environment.SetEnvironmentVariable(LocalServiceStore.RootSetting, Root);
        // The user-account cache is an SQLite file inside this run's folder, so the data cached
        // during the run stays with the run.
        BlobCache.UserAccount = new SqlRawPersistentBlobCache(Path.Combine(Root, "userblobs.db"));
    }

    /// <summary>A tenant as the tenancy service at the address gives it.</summary>
    public static TenantInfoResource Tenant(string tenantId, string authDomain = "https://login.example/", string tenancy = "https://tenancy.platform.example")
    {
        // The KvStorage address is a local folder under Root, for example Root/kv/t1/. Its
        // trailing slash makes relative paths resolve inside the tenant's folder rather than
        // beside it.
        var tenant = new TenantInfoResource
        {
            TenantId = tenantId,
            Auth0Domain = authDomain,
            Auth0Apps = { new Auth0AppResource { Name = "Editor (OIDC)", ClientId = "editor-client" } },
            Regions = { new RegionResource { IPAddress = "10.0.0.1" }, new RegionResource { IPAddress = "10.0.0.2" } },
            Services =
            {
                new TenantServiceResource { Name = "Access", Url = new Uri("https://access.example/"), Auth0ApiIdentifier = "https://access.example/api" },
                new TenantServiceResource { Name = "Tenancy", Url = new Uri(tenancy) },
                new TenantServiceResource { Name = "KvStorage", Url = new Uri(Path.Combine(Root, "kv", tenantId) + "/") }
            }
        };
        // The record is saved as the tenant id plus .json, for example report-tenant.json. A
        // second call with the same id and address overwrites the first record.
        var folder = LocalServiceStore.FolderFor(tenancy);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, tenantId + ".json"), JsonConvert.SerializeObject(tenant));
        return tenant;
    }
}

/// <summary>An HTTP server on 127.0.0.1: a token endpoint that issues JWTs, and pages by status.</summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalServer()
    {
        // Binding port 0 lets the system pick a free port. Releasing the port straight away leaves
        // it for HttpListener, whose prefix has to end in a slash.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }
    /// <summary>
    /// A field rather than a property, so Interlocked.Increment can take it by ref. It counts the
    /// /oauth/token requests.
    /// </summary>
    public int TokenRequests;
    public string LastTokenRequest;
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public string[] Roles { get; set; } = ["Editor.Admin"];

    public Uri Url(string path) => new(BaseUrl + path);

    /// <summary>
    /// Requests are served one at a time. A /slow request therefore holds back every later request
    /// until it is answered.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            var path = context.Request.Url!.AbsolutePath;
            var body = "";
            if (path == "/oauth/token")
            {
                Interlocked.Increment(ref TokenRequests);
                LastTokenRequest = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                // The sub and tenant_id claims are fixed. Each entry of Roles adds one role claim.
                var claims = new[] { new Claim("sub", "client@clients"), new Claim("tenant_id", "t1") }.Concat(Roles.Select(r => new Claim("role", r)));
                // With the default one-hour lifetime, the token is valid from two hours before it
                // is issued until one hour after. A zero or negative lifetime gives a token that
                // has already expired when issued.
                var jwt = new JwtSecurityToken(claims: claims, notBefore: DateTime.UtcNow.AddHours(-2), expires: DateTime.UtcNow + TokenLifetime);
                body = JsonConvert.SerializeObject(new { access_token = new JwtSecurityTokenHandler().WriteToken(jwt), token_type = "Bearer" });
            }
            else if (path.StartsWith("/status/"))
            {
                // For example, /status/503 answers 503 with an empty body.
                context.Response.StatusCode = int.Parse(path["/status/".Length..]);
            }
            else if (path == "/slow")
            {
                await Task.Delay(TimeSpan.FromSeconds(30));
            }

            // Any other path gets status 200 and an empty body. The same happens to /slow after
            // its 30-second wait.
            var bytes = Encoding.UTF8.GetBytes(body);
            try
            {
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client gave up on the request.
            }
        }
    }

    public void Dispose() => _listener.Close();
}
